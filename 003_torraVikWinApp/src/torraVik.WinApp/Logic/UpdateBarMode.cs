namespace torraVik.WinApp.Logic;

/// <summary>Что показывает полоса обновления сверху окна.</summary>
public enum UpdateBarMode
{
  /// <summary>
  /// Hidden is value 0, so an unset mode keeps the bar hidden.
  /// </summary>
  Hidden,
  Offer,
  Progress,
  Notice,
  Portable,
}
