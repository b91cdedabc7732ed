/*
 * Opens a page from an address string, returning a result synchronously.
 */
namespace torraVik.WinApp.Services;

public interface IExternalPageOpener
{
  ExternalPageOpenResult Open(string address);
}
