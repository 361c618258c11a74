/*
 * Keeps a product license as JSON in the user's roaming app-data folder and checks it against a
 * remote license API. LoadLicense fills CurrentLicense from the file, and the activate, validate
 * and deactivate calls update both that property and the file. A rejected, cancelled or expired
 * license deletes the file, while a network failure revokes only once the last successful check is
 * older than the offline grace period.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Solnevex;

/// <summary>
/// Shape of license.json; the attributes fix the JSON names, so renaming properties leaves the file
/// format unchanged.
/// </summary>
public sealed class LicenseData
{
    [JsonPropertyName("license_key")]
    public string LicenseKey { get; set; } = "";

    [JsonPropertyName("install_id")]
    public long InstallId { get; set; }

    [JsonPropertyName("uid")]
    public string Uid { get; set; } = "";

    [JsonPropertyName("activated_at")]
    public DateTime ActivatedAt { get; set; }

    [JsonPropertyName("last_validated")]
    public DateTime LastValidated { get; set; }

    [JsonPropertyName("email")]
    public string Email { get; set; } = "";
}

public sealed partial class LicenseService
{
    private const int ProductId = 0;
    private const string BaseUrl = "https://api.freemius.com/v1/products/PRODUCT_ID";

    /// <summary>
    /// Applied to every request; a request that runs past it throws TaskCanceledException, which
    /// callers map to a timeout message or a grace-period check.
    /// </summary>
    private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ValidationInterval = TimeSpan.FromHours(24);
    private static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(7);

    /// <summary>
    /// Case-insensitive names let a hand-edited file still load; indentation only affects writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static string LicenseDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solnevex");

    private static string LicensePath =>
        Path.Combine(LicenseDir, "license.json");

    public LicenseData? CurrentLicense { get; private set; }

    /// <summary>
    /// Returns false for a missing file, unreadable or malformed JSON, a file holding JSON null, or
    /// an empty key; after an empty key, a non-null CurrentLicense remains.
    /// </summary>
    public bool LoadLicense()
    {
        try
        {
            if (!File.Exists(LicensePath))
                return false;

            var json = File.ReadAllText(LicensePath);
            CurrentLicense = JsonSerializer.Deserialize<LicenseData>(json, JsonOptions);
            return CurrentLicense != null && !string.IsNullOrEmpty(CurrentLicense.LicenseKey);
        }
        catch
        {
            CurrentLicense = null;
            return false;
        }
    }

    /// <summary>
    /// True with no license or a last check over 24 hours old, e.g. validated 25 hours ago gives 25
    /// h &gt; 24 h, so true.
    /// </summary>
    public bool NeedsValidation()
    {
        if (CurrentLicense == null)
            return true;

        return (DateTime.UtcNow - CurrentLicense.LastValidated) > ValidationInterval;
    }

    /// <summary>
    /// Inclusive at 7 days: validated 6 days ago is within, 8 days ago is not; with no license it
    /// is false.
    /// </summary>
    public bool IsWithinGracePeriod()
    {
        if (CurrentLicense == null)
            return false;

        return (DateTime.UtcNow - CurrentLicense.LastValidated) <= OfflineGracePeriod;
    }

    /// <summary>
    /// Reuses the stored uid so reactivating on this machine sends the same identifier, else makes
    /// a GUID in 32-hex-digit form. On success the license is built from the response and saved; on
    /// failure the message comes from the body or falls back to the status, e.g. "Activation failed
    /// (HTTP 404)". Every exception becomes a message.
    /// </summary>
    public async Task<(bool Success, string ErrorMessage)> ActivateAsync(
        string licenseKey, string firstName, string lastName, string email)
    {
        try
        {
            var uid = CurrentLicense?.Uid;
            if (string.IsNullOrEmpty(uid))
                uid = Guid.NewGuid().ToString("N");

            // All parameters travel in the query string, with no request body, so each typed value
            // is escaped.
            var escapedKey = Uri.EscapeDataString(licenseKey);
            var escapedFirst = Uri.EscapeDataString(firstName);
            var escapedLast = Uri.EscapeDataString(lastName);
            var escapedEmail = Uri.EscapeDataString(email);

            var url = $"{BaseUrl}/licenses/activate.json" +
                      $"?uid={uid}&license_key={escapedKey}" +
                      $"&first_name={escapedFirst}&last_name={escapedLast}&email={escapedEmail}";

            using var client = CreateHttpClient();
            var response = await client.PostAsync(url, null);
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                var doc = JsonSerializer.Deserialize<JsonElement>(body);

                long installId = 0;
                string userEmail = "";

                // Install id comes from install_id, else id, and stays 0 if neither exists.
                if (doc.TryGetProperty("install_id", out var installIdProp))
                    installId = ParseJsonInt64(installIdProp);
                else if (doc.TryGetProperty("id", out var idProp))
                    installId = ParseJsonInt64(idProp);

                // Email prefers the top-level value, then user.email, then the address the user
                // typed.
                if (doc.TryGetProperty("email", out var emailProp))
                    userEmail = emailProp.GetString() ?? "";
                else if (doc.TryGetProperty("user", out var userProp) &&
                         userProp.TryGetProperty("email", out var userEmailProp))
                    userEmail = userEmailProp.GetString() ?? "";

                CurrentLicense = new LicenseData
                {
                    LicenseKey = licenseKey,
                    InstallId = installId,
                    Uid = uid,
                    ActivatedAt = DateTime.UtcNow,
                    LastValidated = DateTime.UtcNow,
                    Email = !string.IsNullOrEmpty(userEmail) ? userEmail : email
                };

                SaveLicense();
                return (true, "");
            }
            else
            {
                var errorMsg = ParseErrorMessage(body) ?? $"Activation failed (HTTP {(int)response.StatusCode})";
                return (false, errorMsg);
            }
        }
        catch (TaskCanceledException)
        {
            return (false, "Connection timed out. Please check your internet connection.");
        }
        catch (HttpRequestException ex)
        {
            return (false, $"Network error: {ex.Message}");
        }
        catch (Exception ex)
        {
            return (false, $"Unexpected error: {ex.Message}");
        }
    }

    /// <summary>
    /// (true, false) means confirmed; (false, true) means re-activation is needed; (false, false)
    /// means unreachable but still within the grace period. With no license it reports revoked
    /// without a request.
    /// </summary>
    public async Task<(bool Valid, bool Revoked)> ValidateAsync()
    {
        if (CurrentLicense == null)
            return (false, true);

        try
        {
            var escapedKey = Uri.EscapeDataString(CurrentLicense.LicenseKey);
            var url = $"{BaseUrl}/installs/{CurrentLicense.InstallId}/license.json" +
                      $"?uid={CurrentLicense.Uid}&license_key={escapedKey}";

            using var client = CreateHttpClient();
            var response = await client.GetAsync(url);
            var body = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                var doc = JsonSerializer.Deserialize<JsonElement>(body);

                bool isCancelled = false;
                if (doc.TryGetProperty("is_cancelled", out var cancelledProp))
                    isCancelled = ParseJsonBool(cancelledProp);

                bool isExpired = false;
                // Only a string expiration that parses is compared, so a null or missing one never
                // counts as expired.
                if (doc.TryGetProperty("expiration", out var expirationProp) &&
                    expirationProp.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(expirationProp.GetString(), out var expDate))
                {
                    isExpired = expDate < DateTime.UtcNow;
                }

                if (isCancelled || isExpired)
                {
                    DeleteLicenseFile();
                    CurrentLicense = null;
                    return (false, true);
                }

                if (doc.TryGetProperty("email", out var emailProp))
                    CurrentLicense.Email = emailProp.GetString() ?? CurrentLicense.Email;

                // Only a confirmed check moves LastValidated forward, which restarts the grace
                // period.
                CurrentLicense.LastValidated = DateTime.UtcNow;
                SaveLicense();
                return (true, false);
            }
            else
            {
                // Any non-success status counts as revoked and removes the license.
                DeleteLicenseFile();
                CurrentLicense = null;
                return (false, true);
            }
        }
        catch (TaskCanceledException)
        {
            // Network failures revoke only past the grace period, e.g. last validated 8 days ago
            // gives (false, true).
            return (false, !IsWithinGracePeriod());
        }
        catch (HttpRequestException)
        {
            return (false, !IsWithinGracePeriod());
        }
        catch
        {
            return (false, !IsWithinGracePeriod());
        }
    }

    /// <summary>
    /// Removes the local license whether the request succeeds, fails or throws, without reading the
    /// response, so with a license loaded the result is always success.
    /// </summary>
    public async Task<(bool Success, string ErrorMessage)> DeactivateAsync()
    {
        if (CurrentLicense == null)
            return (false, "No active license.");

        try
        {
            var escapedKey = Uri.EscapeDataString(CurrentLicense.LicenseKey);
            var url = $"{BaseUrl}/licenses/deactivate.json" +
                      $"?uid={CurrentLicense.Uid}&install_id={CurrentLicense.InstallId}&license_key={escapedKey}";

            using var client = CreateHttpClient();
            var response = await client.PostAsync(url, null);

            DeleteLicenseFile();
            CurrentLicense = null;

            return (true, "");
        }
        catch
        {
            DeleteLicenseFile();
            CurrentLicense = null;
            return (true, "");
        }
    }

    /// <summary>
    /// The directory is created first because writing fails without it; failures are swallowed, so
    /// memory and file can differ.
    /// </summary>
    private void SaveLicense()
    {
        try
        {
            Directory.CreateDirectory(LicenseDir);
            var json = JsonSerializer.Serialize(CurrentLicense, JsonOptions);
            File.WriteAllText(LicensePath, json);
        }
        catch
        {
            // Best effort
        }
    }

    private void DeleteLicenseFile()
    {
        try
        {
            if (File.Exists(LicensePath))
                File.Delete(LicensePath);
        }
        catch
        {
            // Best effort
        }
    }

    /// <summary>
    /// A new client per call, disposed by the caller's using, with the 10-second timeout and a
    /// fixed User-Agent.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        return new HttpClient
        {
            Timeout = HttpTimeout,
            DefaultRequestHeaders =
            {
                { "User-Agent", "Solnevex/1.0" }
            }
        };
    }

    /// <summary>
    /// Tries error.message, then a top-level message; anything that throws or finds neither yields
    /// null, so the caller uses the status code.
    /// </summary>
    private static string? ParseErrorMessage(string body)
    {
        try
        {
            var doc = JsonSerializer.Deserialize<JsonElement>(body);
            if (doc.TryGetProperty("error", out var errorProp) &&
                errorProp.TryGetProperty("message", out var msgProp))
                return msgProp.GetString();
            if (doc.TryGetProperty("message", out var directMsg))
                return directMsg.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Accepts a number or numeric string, e.g. "12345" gives 12345; anything else gives 0.
    /// </summary>
    private static long ParseJsonInt64(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Number)
            return element.GetInt64();
        if (element.ValueKind == JsonValueKind.String && long.TryParse(element.GetString(), out var val))
            return val;
        return 0;
    }

    /// <summary>
    /// Accepts true/false, a string equal to "true" ignoring case, or a number where non-zero is
    /// true; null and other kinds give false.
    /// </summary>
    private static bool ParseJsonBool(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.True) return true;
        if (element.ValueKind == JsonValueKind.False) return false;
        if (element.ValueKind == JsonValueKind.String)
            return string.Equals(element.GetString(), "true", StringComparison.OrdinalIgnoreCase);
        if (element.ValueKind == JsonValueKind.Number)
            return element.GetInt32() != 0;
        return false;
    }
}
