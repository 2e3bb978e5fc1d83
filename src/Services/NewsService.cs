/*
 * Fetches the launcher news feed from the website as JSON and maps it onto LauncherNewsFeed,
 * NewsItem and NewsCategory. LoadFeedAsync never throws. Any failure, including cancellation, bad
 * JSON or a timeout, returns a built-in feed with fixed ro links, the default categories and a
 * single placeholder article. A feed that loads without error always has non-null Articles and
 * Categories, so callers can bind them without null checks.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralnodor.Launcher.Config;

namespace Ralnodor.Launcher.Services;

public sealed class NewsCategory
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("slug")]
    public string Slug { get; set; } = "";

    [JsonPropertyName("label")]
    public string Label { get; set; } = "";
}

public sealed class NewsItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("category")]
    public int Category { get; set; }

    [JsonPropertyName("date")]
    public string Date { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("excerpt")]
    public string Excerpt { get; set; } = "";

    [JsonPropertyName("body")]
    public string Body { get; set; } = "";

    /// <summary>
    /// Null when the article JSON has no url property.
    /// </summary>
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    /// <summary>Display line like legacy: [date] title</summary>
    public string DisplayLine => string.IsNullOrWhiteSpace(Date)
        ? Title
        : $"[{Date}] {Title}";
}

/// <summary>
/// Root object of news.json. The link fields stay null when the server omits them, and
/// LoadFeedAsync fills in the two lists if they are missing.
/// </summary>
public sealed class LauncherNewsFeed
{
    [JsonPropertyName("register_url")]
    public string? RegisterUrl { get; set; }

    [JsonPropertyName("home_url")]
    public string? HomeUrl { get; set; }

    [JsonPropertyName("forum_url")]
    public string? ForumUrl { get; set; }

    [JsonPropertyName("community_url")]
    public string? CommunityUrl { get; set; }

    [JsonPropertyName("categories")]
    public List<NewsCategory> Categories { get; set; }

    [JsonPropertyName("articles")]
    public List<NewsItem> Articles { get; set; }
}

public sealed class NewsService
{
    /// <summary>
    /// Shared by all instances, so repeated feed loads reuse pooled connections.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
        };
        // The 25 second overall timeout bounds each request; HTTP/1.1 is requested and lower
        // versions are allowed.
        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(25),
            DefaultRequestVersion = HttpVersion.Version11,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
    }

    public async Task<LauncherNewsFeed> LoadFeedAsync(
        string? lang = null,
        CancellationToken ct = default)
    {
        try
        {
            var url = AppConfig.NewsUrl;
            if (!string.IsNullOrWhiteSpace(lang))
            {
                // The language is URL-escaped and appended as a query parameter, so de gives
                // news.json?lang=de. The '?' check picks & instead when the base already has a
                // query.
                url += (url.Contains('?') ? "&" : "?") + "lang=" + Uri.EscapeDataString(lang.Trim());
            }

            var json = await Http.GetStringAsync(url, ct).ConfigureAwait(false);
            // A body that is the literal null deserializes to null and becomes an empty feed; ??=
            // then fills in any lists the JSON left out.
            var feed = JsonSerializer.Deserialize<LauncherNewsFeed>(json) ?? new LauncherNewsFeed();
            feed.Articles ??= new();
            feed.Categories ??= DefaultCategories();
            return feed;
        }
        catch
        {
            return new LauncherNewsFeed
            {
                RegisterUrl = AppConfig.RegisterUrl,
                HomeUrl = AppConfig.WebsiteUrl,
                ForumUrl = AppConfig.ForumUrl,
                Categories = DefaultCategories(),
                Articles = new List<NewsItem>
                {
                    new()
                    {
                        Id = 0,
                        Category = 0,
                        Date = DateTime.Now.ToString("yyyy-MM-dd"),
                        Title = "Welcome to Ralnodor",
                        Excerpt = "News from the website will appear here.",
                        Body = "Could not load articles. Check your connection or open the website.",
                        Url = AppConfig.WebsiteUrl,
                    },
                },
            };
        }
    }

    /// <summary>
    /// Returns a new list on each call, so callers may change it. Ids -1 to 3 are the ones
    /// LocalizationService.CategoryLabel translates, with -1 standing for all.
    /// </summary>
    public static List<NewsCategory> DefaultCategories() => new()
    {
        new() { Id = -1, Label = "All", Slug = "all" },
        new() { Id = 0, Label = "News", Slug = "news" },
        new() { Id = 1, Label = "Events", Slug = "events" },
        new() { Id = 2, Label = "Updates", Slug = "updates" },
        new() { Id = 3, Label = "Client", Slug = "client" },
    };
}
