namespace torraVik.Core.Settings;

/// <summary>Вид использования по лицензии.</summary>
public enum UsageType
{
    Personal,
    Commercial,
}
