/*
 * Calls a license HTTP service: validation posts a key and email and maps the JSON reply into
 * records, while activation posts key, email and device id. Validation signals failure by
 * returning null, whether from blank input, a non-success status or a reply without a license.
 * Activation instead throws HttpRequestException, with the server's error text or a status summary
 * from TryReadErrorAsync. Both build their URLs from BaseUrl.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace NorriLix.Desktop.Cloud;

public sealed class LicenseApiClient
{
    private readonly HttpClient _httpClient;

    public LicenseApiClient(string baseUrl, HttpClient? httpClient = null)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        // Only a client created here gets the 30-second timeout; a supplied client keeps its own
        // settings.
        _httpClient = httpClient ?? new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    public string BaseUrl { get; }

    public async Task<LicenseValidationInfo?> ValidateAsync(
        string licenseKey,
        string userEmail = "",
        CancellationToken cancellationToken = default)
    {
        // Both key and email must be non-blank; otherwise no request is sent and null is returned.
        if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(userEmail))
        {
            return null;
        }

        using var response = await _httpClient.PostAsJsonAsync(
            $"{BaseUrl}/api/license/validate",
            new
            {
                licenseKey,
                userEmail = string.IsNullOrWhiteSpace(userEmail) ? null : userEmail,
            },
            cancellationToken);

        // A rejected or failed request yields null rather than an exception.
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var result = await response.Content.ReadFromJsonAsync<ValidateLicenseResponse>(cancellationToken: cancellationToken);
        // Usage may be null in the result; only a missing license makes the whole result null.
        return result?.License is null ? null : new LicenseValidationInfo(result.License, result.Usage);
    }

    public async Task ActivateAsync(
        string licenseKey,
        string userEmail,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"{BaseUrl}/api/license/activate",
            new
            {
                licenseKey,
                userEmail,
                deviceId,
            },
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            // On success the response body is not read and the task simply completes.
            throw new HttpRequestException(await TryReadErrorAsync(response, cancellationToken));
        }
    }

    /// <summary>
    /// Any failure while reading or parsing the body is swallowed and falls through to the status
    /// message, e.g. a 403 with a non-JSON body gives "Request failed with status 403 (Forbidden)."
    /// </summary>
    internal static async Task<string> TryReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<ErrorResponse>(cancellationToken: cancellationToken);
            if (!string.IsNullOrWhiteSpace(body?.Error))
            {
                return body.Error;
            }
        }
        catch
        {
        }

        return $"Request failed with status {(int)response.StatusCode} ({response.StatusCode}).";
    }

    public sealed record LicenseValidationInfo(
        DesktopLicenseInfo License,
        DesktopUsageInfo? Usage);

    public sealed record DesktopLicenseInfo(
        [property: JsonPropertyName("licenseKey")] string LicenseKey,
        [property: JsonPropertyName("plan")] string Plan,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("maxDevices")] int MaxDevices,
        [property: JsonPropertyName("boundDevices")] string[] BoundDevices,
        [property: JsonPropertyName("userEmail")] string UserEmail,
        [property: JsonPropertyName("expiresAt")] string ExpiresAt);

    /// <summary>
    /// RemainingCount, Limit, MonthKey and PlanId are nullable, so these fields may come back as
    /// null.
    /// </summary>
    public sealed record DesktopUsageInfo(
        [property: JsonPropertyName("completedCount")] int CompletedCount,
        [property: JsonPropertyName("failedCount")] int FailedCount,
        [property: JsonPropertyName("pendingCount")] int PendingCount,
        [property: JsonPropertyName("remainingCount")] int? RemainingCount,
        [property: JsonPropertyName("limit")] int? Limit,
        [property: JsonPropertyName("monthKey")] string? MonthKey,
        [property: JsonPropertyName("planId")] string? PlanId);

    private sealed record ValidateLicenseResponse(
        [property: JsonPropertyName("license")] DesktopLicenseInfo? License,
        [property: JsonPropertyName("usage")] DesktopUsageInfo? Usage);

    private sealed record ErrorResponse(
        [property: JsonPropertyName("error")] string? Error);
}
