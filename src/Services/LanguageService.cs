using System.Globalization;

namespace ElriRia.SensorTerminal.Services;

/// <summary>
/// Switches the app culture between English and Thai. The choice is kept in Preferences and
/// applied when the service is built at start.
/// </summary>
public class LanguageService
{
    private const string PrefKey = "App_Language";
    private const string DefaultCulture = "en-US";

    public event Action? OnLanguageChanged;

    public LanguageService()
    {
        SetLanguage(Preferences.Get(PrefKey, DefaultCulture), false);
    }

    private CultureInfo _current = new(DefaultCulture);

    public bool IsThai => _current.TwoLetterISOLanguageName == "th";

    /// <summary>
    /// Sets current and default thread cultures; save=true also stores the choice.
    /// </summary>
    public void SetLanguage(string culture, bool save)
    {
        CultureInfo info;
        try { info = new CultureInfo(culture); }
        catch (CultureNotFoundException) { info = new CultureInfo(DefaultCulture); }

        _current = info;
        CultureInfo.CurrentCulture = info;
        CultureInfo.CurrentUICulture = info;
        CultureInfo.DefaultThreadCurrentCulture = info;
        CultureInfo.DefaultThreadCurrentUICulture = info;

        if (save) Preferences.Set(PrefKey, info.Name);
        OnLanguageChanged?.Invoke();
    }
}
