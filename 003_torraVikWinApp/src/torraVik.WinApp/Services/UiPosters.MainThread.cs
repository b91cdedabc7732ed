/*
 * Provides a UiPoster that runs the handler immediately when already on the MAUI main thread and
 * otherwise queues it there.
 */
namespace torraVik.WinApp.Services;

/// <summary>Отправка обработчиков на главный поток MAUI.</summary>
public static partial class UiPosters
{
    public static readonly UiPoster MainThread = static action =>
    {
        if (Microsoft.Maui.ApplicationModel.MainThread.IsMainThread)
        {
            action();
        }
        else
        {
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(action);
        }
    };
}
