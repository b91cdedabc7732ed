using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;

namespace torraVik.WinApp.Controls;

/// <summary>UI-хелперы экрана поддержки: копирование адреса в буфер обмена.</summary>
internal static class SupportUi
{
    private static readonly TimeSpan ResultFor = TimeSpan.FromSeconds(2);

    /// <summary>Кладёт адрес в буфер обмена.
    /// На время показа результата блокирует кнопку и подменяет её текст, затем
    /// возвращает исходный. Сбой записи → «Не удалось».</summary>
    public static async Task CopyAddressAsync(Button button, string address)
    {
        ArgumentNullException.ThrowIfNull(button);
        ArgumentException.ThrowIfNullOrEmpty(address);

        button.IsEnabled = false;
        try
        {
            string result;
            try
            {
                await Clipboard.Default.SetTextAsync(address);
                FlushClipboard();
                result = Resources.Strings.AppResources.Support_AddressCopied;
            }
            catch (Exception)
            {
                result = Resources.Strings.AppResources.Support_CopyFailed;
            }

            button.Text = result;
            await Task.Delay(ResultFor);
        }
        finally
        {
            button.Text = Resources.Strings.AppResources.Support_CopyAddress;
            button.IsEnabled = true;
        }
    }

    /// <summary>Фиксирует содержимое буфера обмена WinUI; сбой Flush игнорируется.</summary>
    private static void FlushClipboard()
    {
        try
        {
            global::Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
        }
        catch (Exception)
        {
        }
    }
}
