/*
 * Sends JSON GET and POST requests through a single HttpClient whose base address comes from the
 * environment and which carries a fixed API key header. Before each request, EnsureToken copies
 * the signed-in user's JWT from the shared AuthState into the client's default Authorization
 * header, or clears it. Auth therefore follows whoever is signed in at the moment of the call.
 * Both request methods throw on a non-success status or a null body, logging the path before
 * rethrowing.
 */
using Lanvavia.App.Models;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;

namespace Lanvavia.App.Services;

public class ApiClient : IApiClient
{
    private readonly HttpClient _httpClient;
    private readonly AuthState _authState;
    private readonly ILogger<ApiClient> _logger;

    public ApiClient(AuthState authState, ILogger<ApiClient> logger)
    {
        _authState = authState;
        _logger = logger;

        // LANVAVIA_API_URL points the app at another team-tracker server, such as a local one.
        var baseUrl = Environment.GetEnvironmentVariable("LANVAVIA_API_URL") ?? "https://teamtracker.example";

        var handler = new HttpClientHandler();
        _httpClient = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl)
        };

        // The key goes into the default headers once, so every request from this client carries
        // it.
        _httpClient.DefaultRequestHeaders.Add("X-Api-Key", "YOUR_API_KEY");
    }

    /// <summary>
    /// Default headers are shared by all later requests, so a sign-out or user switch takes effect
    /// on the next call; clearing on a blank token keeps the previous user's token from being sent.
    /// </summary>
    private void EnsureToken()
    {
        var token = _authState.CurrentUser?.JwtToken;
        if (!string.IsNullOrWhiteSpace(token))
        {
            _httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }
        else
        {
            _httpClient.DefaultRequestHeaders.Authorization = null;
        }
    }

    public async Task<T> GetAsync<T>(string path)
    {
        EnsureToken();
        try
        {
            var response = await _httpClient.GetAsync(path);
            response.EnsureSuccessStatusCode();
            // For bool the body is never read, so any success status yields true; a failure status
            // throws at EnsureSuccessStatusCode rather than returning false.
            if (typeof(T) == typeof(bool))
            {
                return (T)(object)true;
            }

            var result = await response.Content.ReadFromJsonAsync<T>();
            // A JSON null body becomes an exception, so callers never receive null from this
            // method.
            return result ?? throw new Exception("Null response");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GET request failed for {Path}", path);
            // The bare throw keeps the original exception and stack trace; logging is the only
            // handling done here.
            throw;
        }
    }

    public async Task<T> PostAsync<T>(string path, object body)
    {
        EnsureToken();
        try
        {
            var response = await _httpClient.PostAsJsonAsync(path, body);
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadFromJsonAsync<T>();
            return result ?? throw new Exception("Null response");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "POST request failed for {Path}", path);
            throw;
        }
    }
}
