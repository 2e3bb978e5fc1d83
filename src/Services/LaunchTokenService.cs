/*
 * Fetches the one-time launch token that the game client reads at start. The launcher POSTs its
 * client version with the patcher API key, and writes the token from the answer into the client
 * folder. A refused request or an answer without a token throws an InvalidOperationException whose
 * text UserFacingError maps to a localized sentence.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Ralnodor.Launcher.Config;

namespace Ralnodor.Launcher.Services;

public sealed class LaunchTokenService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Requests a launch token and writes it to clientDir/AppConfig.LaunchTokenFileName.</summary>
    public async Task WriteLaunchTokenAsync(string clientDir, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, AppConfig.LaunchTokenUrl)
        {
            Content = JsonContent.Create(new { client_version = AppConfig.ClientAppVersion }),
        };
        request.Headers.Add("X-Api-Key", AppConfig.PatcherApiKey);

        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Launch token HTTP {(int)response.StatusCode}");
        }

        var answer = await response.Content.ReadFromJsonAsync<TokenAnswer>(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(answer?.Token))
        {
            throw new InvalidOperationException("Launch token missing");
        }

        Directory.CreateDirectory(clientDir);
        await File.WriteAllTextAsync(Path.Combine(clientDir, AppConfig.LaunchTokenFileName), answer.Token, ct)
            .ConfigureAwait(false);
    }

    private sealed class TokenAnswer
    {
        [JsonPropertyName("token")]
        public string? Token { get; set; }
    }
}
