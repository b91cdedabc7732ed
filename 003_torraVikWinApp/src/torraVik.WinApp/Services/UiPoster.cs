/*
 * Delegate shape that takes one Action and returns void; callers supply the implementation.
 */
namespace torraVik.WinApp.Services;

public delegate void UiPoster(Action action);
