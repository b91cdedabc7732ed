/*
 * Async pickers: save returns a nullable path, and open returns a list of paths.
 */
using torraVik.Core.Export;

namespace torraVik.WinApp.Services;

public interface IFilePickers
{
  Task<string?> PickSaveFileAsync(string suggestedFileName, ExportFormat format);

  Task<IReadOnlyList<string>> PickOpenFilesAsync(IReadOnlyList<string> extensions);
}
