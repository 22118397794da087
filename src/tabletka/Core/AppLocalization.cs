namespace tabletka.Core;

/// <summary>Language codes as LocalizationService.CurrentLanguage reports them.</summary>
public static class AppLocalization
{
    public const string Ru = "ru";
}
