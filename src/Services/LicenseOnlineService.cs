/*
 * Talks to the online licence server: posts a LicenseOnlineRequest as JSON to
 * {apiUrl}/activate, /validate or /deactivate and reads the LicenseOnlineResponse from the body,
 * whatever the status code, since the server explains a refusal in its code and message.
 */
using System.Net.Http;
using System.Net.Http.Json;
using TicketPrinterAgent.Models;

namespace TicketPrinterAgent.Services;

public class LicenseOnlineService
{
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    public Task<LicenseOnlineResponse> ActivateAsync(string apiUrl, LicenseOnlineRequest request)
        => PostAsync(apiUrl, "activate", request);

    public Task<LicenseOnlineResponse> ValidateAsync(string apiUrl, LicenseOnlineRequest request)
        => PostAsync(apiUrl, "validate", request);

    public Task<LicenseOnlineResponse> DeactivateAsync(string apiUrl, LicenseOnlineRequest request)
        => PostAsync(apiUrl, "deactivate", request);

    private static async Task<LicenseOnlineResponse> PostAsync(string apiUrl, string action, LicenseOnlineRequest request)
    {
        using var response = await HttpClient.PostAsJsonAsync($"{apiUrl.TrimEnd('/')}/{action}", request);

        return await response.Content.ReadFromJsonAsync<LicenseOnlineResponse>()
               ?? throw new InvalidOperationException($"El servidor de licencias respondió sin contenido ({(int)response.StatusCode}).");
    }
}
