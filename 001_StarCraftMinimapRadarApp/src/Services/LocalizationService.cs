using System.Windows;

namespace StarCraftMinimapRadar.App.Services;

/// <summary>
/// UI 언어 전환 서비스 — `Strings.ko.xaml` / `Strings.en.xaml` ResourceDictionary 를
/// Application.MergedDictionaries 에 토글하고 <see cref="LanguageChanged"/> 를 발행합니다.
/// </summary>
public static class LocalizationService
{
    private static AppLanguage _current = AppLanguage.Korean;

    /// <summary>현재 UI 언어.</summary>
    public static AppLanguage Current => _current;

    /// <summary>언어가 바뀔 때 발행합니다.</summary>
    public static event Action? LanguageChanged;

    /// <summary>지정한 언어로 전환합니다.</summary>
    public static void SetLanguage(AppLanguage lang)
    {
        var uri = lang == AppLanguage.English
            ? new Uri("/Resources/Strings.en.xaml", UriKind.Relative)
            : new Uri("/Resources/Strings.ko.xaml", UriKind.Relative);

        // Load before removing anything: if LoadComponent throws, the current strings stay in
        // place.
        var dict = (ResourceDictionary)Application.LoadComponent(uri);

        // 기존 번역 dictionary 들을 제거(중복 누적 방지)
        var merged = Application.Current.Resources.MergedDictionaries;
        // Iterate backwards so RemoveAt does not skip entries. Dictionaries without a Source are
        // never removed.
        for (var i = merged.Count - 1; i >= 0; i--)
        {
            var src = merged[i].Source?.OriginalString ?? string.Empty;
            if (src.EndsWith("Strings.ko.xaml", StringComparison.OrdinalIgnoreCase) ||
                src.EndsWith("Strings.en.xaml", StringComparison.OrdinalIgnoreCase))
            {
                merged.RemoveAt(i);
            }
        }

        // Added last, so it wins key lookups over earlier merged dictionaries with the same keys.
        merged.Add(dict);
        // Current is updated before the event, so handlers see the new language.
        _current = lang;
        LanguageChanged?.Invoke();
    }

    /// <summary>키로 문자열을 조회합니다 — 누락 시 <c>!key!</c> 반환.</summary>
    public static string L(string key)
    {
        var res = Application.Current?.TryFindResource(key);
        // A missing key, or no Application, yields "!key!" so the gap is visible in the UI.
        return res as string ?? $"!{key}!";
    }

    /// <summary>서식 문자열을 조회해 인자를 채웁니다 — 서식 오류 시 조회한 문자열을 그대로 반환.</summary>
    public static string F(string key, params object[] args)
    {
        try
        {
            return string.Format(L(key), args);
        }
        catch (Exception)
        {
            return L(key);
        }
    }
}
