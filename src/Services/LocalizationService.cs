/*
 * Holds the launcher's current UI language, loads its strings from embedded JSON resources and
 * builds the site links for that language. The language is read once at construction, from a saved
 * file or else from the OS UI culture. Every later change goes through SetLanguage, which swaps
 * the active dictionary, saves the code and raises LanguageChanged. T looks a key up in the active
 * dictionary, falls back to English and then to the key itself, and formats any arguments with the
 * invariant culture.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Ralnodor.Launcher.Config;

namespace Ralnodor.Launcher.Services;

public sealed class LocalizationService
{
    /// <summary>
    /// Only these codes survive Normalize; any other input becomes ro. Czech is kept as cz here,
    /// not cs.
    /// </summary>
    public static readonly string[] LanguageOrder =
    {
        "ro", "en", "de", "it", "tr", "pl", "hu", "es", "cz", "pt",
    };

    public static readonly IReadOnlyDictionary<string, string> NativeNames =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ro"] = "Română",
            ["en"] = "English",
            ["de"] = "Deutsch",
            ["it"] = "Italiano",
            ["tr"] = "Türkçe",
            ["pl"] = "Polski",
            ["hu"] = "Magyar",
            ["es"] = "Español",
            ["cz"] = "Čeština",
            ["pt"] = "Português",
        };

    /// <summary>
    /// Per-language path segments for the users section and the registration page, used by
    /// RegisterUrl; a language missing here uses the en pair.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Utilizatori, string Register)> UrlSlugs =
        new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            ["ro"] = ("utilizatori", "inregistrare"),
            ["en"] = ("users", "register"),
            ["de"] = ("benutzer", "registrieren"),
            ["it"] = ("utenti", "registrazione"),
            ["tr"] = ("kullanicilar", "kayit"),
            ["pl"] = ("uzytkownicy", "rejestracja"),
            ["hu"] = ("felhasznalok", "regisztracio"),
            ["es"] = ("usuarios", "registro"),
            ["cz"] = ("uzivatele", "registrace"),
            ["pt"] = ("usuarios", "registro"),
        };

    private static readonly IReadOnlyDictionary<string, string> DownloadSlugs =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ro"] = "descarcare",
            ["en"] = "download",
            ["de"] = "download",
            ["it"] = "download",
            ["tr"] = "indir",
            ["pl"] = "pobieranie",
            ["hu"] = "letoltes",
            ["es"] = "descargar",
            ["cz"] = "stahovani",
            ["pt"] = "download",
        };

    /// <summary>
    /// Parsed dictionaries keyed by language code. Empty ones are stored for missing resources too,
    /// so each resource is looked up and parsed at most once.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _cache = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _active = new(StringComparer.OrdinalIgnoreCase);

    public string Language { get; private set; } = "ro";

    public event Action? LanguageChanged;

    public LocalizationService()
    {
        SetLanguage(LoadSavedLanguage());
    }

    public void SetLanguage(string code)
    {
        // Normalizing first means Language, the cache key and the saved file always hold one of
        // the LanguageOrder codes; for example " CS " becomes cz.
        code = Normalize(code);
        Language = code;
        _active = LoadDict(code);
        // Saving is best effort: if the write fails, the language still changes in memory and
        // LanguageChanged is still raised.
        try
        {
            Directory.CreateDirectory(AppConfig.RoamingRoot);
            File.WriteAllText(LangFilePath(), code);
        }
        catch
        {
            /* ignore */
        }

        LanguageChanged?.Invoke();
    }

    public string T(string key, params object[] args)
    {
        // A missing or empty translation falls back to the en string, and if en lacks the key too,
        // the key itself is shown.
        if (!_active.TryGetValue(key, out var text) || string.IsNullOrEmpty(text))
        {
            text = LoadDict("en").TryGetValue(key, out var fb) ? fb : key;
        }

        if (args.Length == 0)
        {
            return text;
        }

        // A malformed format string or too few arguments makes string.Format throw, so the
        // unformatted text is returned instead.
        try
        {
            return string.Format(CultureInfo.InvariantCulture, text, args);
        }
        catch
        {
            return text;
        }
    }

    public string CategoryLabel(int id) => id switch
    {
        -1 => T("cat_all"),
        0 => T("cat_news"),
        1 => T("cat_events"),
        2 => T("cat_updates"),
        3 => T("cat_client"),
        _ => $"#{id}",
    };

    public string HomeUrl() => $"https://ralnodor.example/{Language}/";

    public string RegisterUrl()
    {
        var slugs = UrlSlugs.TryGetValue(Language, out var pair)
            ? pair
            : UrlSlugs["en"];
        return $"https://ralnodor.example/{Language}/{slugs.Utilizatori}/{slugs.Register}";
    }

    public string DownloadUrl()
    {
        var slug = DownloadSlugs.TryGetValue(Language, out var s) ? s : "download";
        return $"https://ralnodor.example/{Language}/{slug}";
    }

    private static string Normalize(string? code)
    {
        code = (code ?? "ro").Trim().ToLowerInvariant();
        if (code == "cs")
        {
            code = "cz";
        }

        return LanguageOrder.Contains(code) ? code : "ro";
    }

    private static string LangFilePath() => Path.Combine(AppConfig.RoamingRoot, "launcher_lang.txt");

    private static string LoadSavedLanguage()
    {
        try
        {
            var path = LangFilePath();
            if (File.Exists(path))
            {
                return Normalize(File.ReadAllText(path).Trim());
            }
        }
        catch
        {
            /* ignore */
        }

        // With no saved choice the OS UI language is used, so a de system starts in de and an
        // unsupported language starts in ro.
        var culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return Normalize(culture == "cs" ? "cz" : culture);
    }

    private Dictionary<string, string> LoadDict(string code)
    {
        if (_cache.TryGetValue(code, out var cached))
        {
            return cached;
        }

        var asm = Assembly.GetExecutingAssembly();
        var resName = $"Ralnodor.Launcher.Localization.{code}.json";
        using var stream = asm.GetManifestResourceStream(resName);
        if (stream is null)
        {
            var empty = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _cache[code] = empty;
            return empty;
        }

        using var reader = new StreamReader(stream);
        var json = reader.ReadToEnd();
        // A JSON null gives an empty map. The copy re-keys the result case-insensitively, because
        // the deserializer's dictionary compares keys case-sensitively.
        var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
        dict = new Dictionary<string, string>(dict, StringComparer.OrdinalIgnoreCase);
        _cache[code] = dict;
        return dict;
    }
}
