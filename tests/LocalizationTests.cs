/*
 * Tests LocalizationService through its public members, plus one reach by reflection into its
 * active dictionary. They cover choosing and restoring a language, the lookup chain, invariant
 * formatting, each embedded language file checked against en, and language-specific labels and
 * links. A chosen language outlives its instance, so every test sets the language it relies on
 * before asserting.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ralnodor.Launcher.Services;
using Xunit;

namespace Ralnodor.Launcher.Tests;

public class LocalizationTests
{
    [Fact]
    public void A_choice_is_normalized_announced_saved_and_restored()
    {
        var loc = new LocalizationService();
        var changes = 0;
        loc.LanguageChanged += () => changes++;

        // The padding and upper case are expected to go and cs to become cz, with exactly one
        // LanguageChanged event.
        loc.SetLanguage(" CS ");
        Assert.Equal("cz", loc.Language);
        Assert.Equal(1, changes);
        Assert.Equal("Hrát", loc.T("btn_play"));
        // A brand-new instance reporting cz shows that the choice is stored beyond the instance.
        Assert.Equal("cz", new LocalizationService().Language);

        loc.SetLanguage("xx");
        Assert.Equal("ro", loc.Language);
        Assert.Equal("Joacă", loc.T("btn_play"));
    }

    [Fact]
    public void A_key_comes_from_the_active_language_then_en_then_the_key_itself()
    {
        var loc = new LocalizationService();
        loc.SetLanguage("de");
        Assert.Equal("Spielen", loc.T("btn_play"));

        // GetField returns null if the field is renamed, and the null-forgiving operator then lets
        // that surface as a NullReferenceException here.
        var active = (Dictionary<string, string>)typeof(LocalizationService)
            .GetField("_active", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(loc)!;
        // Both a missing entry and an empty one must fall through to the en text.
        active.Remove("btn_play");
        active["btn_pause"] = "";
        Assert.Equal("Play", loc.T("btn_play"));
        Assert.Equal("Pause", loc.T("btn_pause"));
        Assert.Equal("no_such_key", loc.T("no_such_key"));
    }

    [Fact]
    public void Arguments_are_formatted_invariantly_and_bad_formats_stay_unformatted()
    {
        var saved = CultureInfo.CurrentCulture;
        // A clone of the invariant culture with a comma separator formats 2.5 as 2,5, so the
        // expected 2.5 shows that the arguments use the invariant culture.
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        CultureInfo.CurrentCulture = comma;
        try
        {
            var loc = new LocalizationService();
            loc.SetLanguage("en");
            Assert.Equal("Launcher v2.5 · Client v1.1.0", loc.T("version_fmt", 2.5, "1.1.0"));
            // Two placeholders with one argument would make string.Format throw; the template is
            // expected back unformatted instead.
            Assert.Equal("Launcher v{0} · Client v{1}", loc.T("version_fmt", "2.0.25"));
            Assert.Equal("broken {0", loc.T("broken {0", 1));
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    [Fact]
    public void Every_language_holds_every_en_key_with_the_same_placeholders()
    {
        Dictionary<string, string> Load(string code)
        {
            using var stream = typeof(LocalizationService).Assembly
                .GetManifestResourceStream($"Ralnodor.Launcher.Localization.{code}.json");
            Assert.True(stream is not null, code);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        }

        // Only single-digit placeholders match, and sorting makes their order irrelevant, so "{1}
        // of {0}" and "{0}/{1}" both give {0},{1}.
        string Placeholders(string text) =>
            string.Join(",", Regex.Matches(text, @"\{\d\}").Select(m => m.Value).Order());

        var en = Load("en");
        // Extra keys in a language go unchecked; only each en key must exist, be non-blank and
        // keep its placeholders.
        foreach (var code in LocalizationService.LanguageOrder)
        {
            var strings = Load(code);
            foreach (var (key, text) in en)
            {
                Assert.True(strings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value), $"{code}: {key}");
                Assert.Equal(Placeholders(text), Placeholders(value!));
            }
        }
    }

    [Fact]
    public void Category_labels_and_site_links_follow_the_active_language()
    {
        var loc = new LocalizationService();
        loc.SetLanguage("de");
        Assert.Equal("Alle", loc.CategoryLabel(-1));
        Assert.Equal("Neuigkeiten", loc.CategoryLabel(0));
        Assert.Equal("#7", loc.CategoryLabel(7));
        Assert.Equal("https://ralnodor.example/de/", loc.HomeUrl());
        Assert.Equal("https://ralnodor.example/de/benutzer/registrieren", loc.RegisterUrl());
        Assert.Equal("https://ralnodor.example/de/download", loc.DownloadUrl());
    }
}
