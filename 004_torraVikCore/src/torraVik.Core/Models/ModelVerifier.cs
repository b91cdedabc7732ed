/*
 * Checks a list of model specifications against the files under a models root. For each file it
 * checks existence, then exact size, then the SHA-256 digest. Each model's file problems are
 * reduced to one status. Only when every model is Ok is a VerifiedModelSet built, which is the
 * source of verified file paths. Models, and files within a model, are started together and
 * awaited together, with no concurrency limit applied here.
 */
using System.Linq;
using System.Security.Cryptography;

namespace torraVik.Core.Models;

/// <summary>
/// Проверяет, что все модели лежат на диске и неизменны.
///
/// SHA-256 считается потоковым чтением <see cref="FileStream"/> с
/// <see cref="FileOptions.SequentialScan"/>: файл не читается в память целиком.
/// </summary>
public sealed class ModelVerifier
{
    /// <param name="modelsRoot">Абсолютный путь к корню моделей.</param>
    /// <param name="models">Ожидаемые модели.</param>
    public async Task<ModelVerificationReport> VerifyAsync(
        string modelsRoot,
        IReadOnlyList<ModelSpec> models,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsRoot);
        ArgumentNullException.ThrowIfNull(models);

        // The timestamp gives the elapsed time reported at the end, including all hashing.
        var started = TimeProvider.System.GetTimestamp();
        var root = Path.GetFullPath(modelsRoot);
        // Checked once. If the root is missing, every model becomes RootNotFound without touching
        // its files.
        var rootExists = Directory.Exists(root);

        // Модели проверяются параллельно.
        var results = await Task.WhenAll(models
            .Select(model => CheckModelAsync(root, rootExists, model, cancellationToken)).ToArray()).ConfigureAwait(false);

        // All returns true for an empty model list, so an empty list still yields a verified set.
        var verified = results.All(r => r.Status == ModelCheckStatus.Ok)
            ? new VerifiedModelSet(root, results)
            : null;

        return new ModelVerificationReport(
            root,
            results,
            verified,
            TimeProvider.System.GetElapsedTime(started));
    }

    private static async Task<ModelCheckResult> CheckModelAsync(
        string root,
        bool rootExists,
        ModelSpec model,
        CancellationToken cancellationToken)
    {
        // The directory is resolved even when the root is missing, so the result shows where the
        // model was expected.
        var directory = Path.GetFullPath(Path.Combine(root, VerifiedModelSet.ToNativeSeparators(model.RelativeDirectory)));

        if (!rootExists)
        {
            return new ModelCheckResult(model, directory, ModelCheckStatus.RootNotFound, []);
        }

        // A null result means the file passed. OfType drops the nulls and keeps only the problems.
        var problems = (await Task.WhenAll(model.Files
            .Select(file => CheckFileAsync(directory, file, cancellationToken)).ToArray()).ConfigureAwait(false)).OfType<ModelFileProblem>().ToArray();

        return new ModelCheckResult(model, directory, AggregateStatus(problems), problems);
    }

    /// <summary>
    /// The priority is device errors, then damage, then absence. Example: one NotFound file and one
    /// HashMismatch file give Corrupted. AccessDenied combined with anything gives Unreadable. No
    /// problems gives Ok.
    /// </summary>
    private static ModelCheckStatus AggregateStatus(IReadOnlyList<ModelFileProblem> problems)
    {
        if (problems.Any(p => p.Kind is ModelFileProblemKind.AccessDenied or ModelFileProblemKind.Unreadable))
        {
            // Нет доступа или диск выдал ошибку — это проблема не модели, а устройства;
            // такой случай не должен выглядеть как повреждение. Нужен отдельный диагноз.
            return ModelCheckStatus.Unreadable;
        }
        if (problems.Any(p => p.Kind is ModelFileProblemKind.SizeMismatch or ModelFileProblemKind.HashMismatch))
        {
            return ModelCheckStatus.Corrupted;
        }
        if (problems.Any(p => p.Kind == ModelFileProblemKind.NotFound))
        {
            return ModelCheckStatus.Missing;
        }
        return ModelCheckStatus.Ok;
    }

    private static async Task<ModelFileProblem?> CheckFileAsync(string directory, ModelFileSpec file, CancellationToken cancellationToken)
    {
        // Путь внутри набора записан с '/', на диске нужен системный разделитель.
        var fullPath = Path.GetFullPath(Path.Combine(directory, VerifiedModelSet.ToNativeSeparators(file.RelativePath)));

        try
        {
            // The catches below also cover a file that disappears between the existence check and
            // hashing.
            var info = new FileInfo(fullPath);
            if (!info.Exists)
            {
                return new ModelFileProblem(fullPath, ModelFileProblemKind.NotFound);
            }

            var actualSize = info.Length;
            if (actualSize != file.SizeBytes)
            {
                // Размер сверяется до хеширования: несовпадение видно без чтения файла.
                return new ModelFileProblem(
                    fullPath,
                    ModelFileProblemKind.SizeMismatch,
                    ActualSizeBytes: actualSize,
                    Message: $"файл повреждён или другой версии: размер {actualSize} байт вместо {file.SizeBytes}");
            }

            var actualHash = await ComputeSha256Async(fullPath, cancellationToken).ConfigureAwait(false);
            // The case-insensitive comparison accepts a specified digest in upper case, while the
            // computed digest is always lower case.
            if (!string.Equals(actualHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return new ModelFileProblem(
                    fullPath,
                    ModelFileProblemKind.HashMismatch,
                    ActualSizeBytes: actualSize,
                    ActualSha256: actualHash,
                    Message: "файл повреждён или другой версии: SHA-256 не совпадает");
            }

            // Cancellation during hashing is not caught by the handlers below. It propagates
            // through Task.WhenAll to the caller.
            return null;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return new ModelFileProblem(fullPath, ModelFileProblemKind.NotFound);
        }
        catch (UnauthorizedAccessException ex)
        {
            return new ModelFileProblem(fullPath, ModelFileProblemKind.AccessDenied, Message: $"нет доступа: {ex.Message}");
        }
        catch (IOException ex)
        {
            // Это не повреждение: файл может быть целым, просто диск его не отдаёт.
            // Ошибка устройства — отдельный диагноз.
            return new ModelFileProblem(fullPath, ModelFileProblemKind.Unreadable, Message: $"ошибка чтения: {ex.Message}");
        }
    }

    private static async Task<string> ComputeSha256Async(string fullPath, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1,                  // внутренний буфер не нужен: HashDataAsync читает крупными блоками
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // Produces 64 lowercase hex characters from the 32-byte digest.
        return Convert.ToHexStringLower(hash);
    }
}
