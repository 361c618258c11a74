/*
 * Tests LicenseService against license.json files in a throwaway config folder. Each test instance
 * creates a fresh temporary folder and points XDG_CONFIG_HOME at it, and Dispose restores the
 * previous value and deletes the folder. Load writes the given JSON into the Solnevex subfolder
 * (or nothing for null), then builds a service and calls LoadLicense. LoadValidatedAgo builds a
 * minimal file whose last_validated lies a given span in the past, to probe the one-day validation
 * and seven-day grace windows.
 */
namespace Solnevex.Tests;

/// <summary>
/// license.json lives under ApplicationData, which on Linux is XDG_CONFIG_HOME: a process-wide setting,
/// so these tests stay in one class and never run side by side. None of them reaches the licence server.
/// </summary>
public sealed class LicenseServiceTests : IDisposable
{
    private readonly string _configHome = Directory.CreateTempSubdirectory("solnevex-license-").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the value from before
    /// the override. Null restores the variable as unset.
    /// </summary>
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public LicenseServiceTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        Directory.Delete(_configHome, true);
    }

    private LicenseService Load(string? licenseJson, out bool loaded)
    {
        if (licenseJson != null)
        {
            var dir = Directory.CreateDirectory(Path.Combine(_configHome, "Solnevex")).FullName;
            File.WriteAllText(Path.Combine(dir, "license.json"), licenseJson);
        }
        var service = new LicenseService();
        loaded = service.LoadLicense();
        return service;
    }

    /// <summary>
    /// The round-trip "O" format of a UTC time: an age of 23 hours yields a timestamp 23 hours
    /// before now.
    /// </summary>
    private LicenseService LoadValidatedAgo(TimeSpan age) =>
        Load($$"""{"license_key":"KEY-1","last_validated":"{{DateTime.UtcNow - age:O}}"}""", out _);

    [Fact]
    public void LoadLicense_reads_the_saved_license()
    {
        var service = Load("""
            {"license_key":"ABCD-1234-EFGH","install_id":42,"uid":"u1","email":"a@b.c",
             "activated_at":"2026-01-02T03:04:05Z","last_validated":"2026-01-03T00:00:00Z"}
            """, out var loaded);

        Assert.True(loaded);
        Assert.Equal("ABCD-1234-EFGH", service.CurrentLicense!.LicenseKey);
        Assert.Equal(42, service.CurrentLicense.InstallId);
        Assert.Equal("a@b.c", service.CurrentLicense.Email);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ this is not json")]
    [InlineData("""{"license_key":"","install_id":42}""")]
    public void LoadLicense_refuses_a_missing_corrupt_or_keyless_file(string? licenseJson)
    {
        // Covers a missing file, malformed JSON and an empty license_key.
        Load(licenseJson, out var loaded);

        Assert.False(loaded);
    }

    [Fact]
    public void NeedsValidation_once_a_day_has_passed()
    {
        // A service that loaded no license always counts as needing validation; 23 hours falls
        // inside the one-day window and 25 hours outside it.
        Assert.True(new LicenseService().NeedsValidation());
        Assert.False(LoadValidatedAgo(TimeSpan.FromHours(23)).NeedsValidation());
        Assert.True(LoadValidatedAgo(TimeSpan.FromHours(25)).NeedsValidation());
    }

    [Fact]
    public void IsWithinGracePeriod_for_seven_days_after_the_last_validation()
    {
        // With no license there is no grace period; 6 days falls inside the seven-day window and 8
        // days outside it.
        Assert.False(new LicenseService().IsWithinGracePeriod());
        Assert.True(LoadValidatedAgo(TimeSpan.FromDays(6)).IsWithinGracePeriod());
        Assert.False(LoadValidatedAgo(TimeSpan.FromDays(8)).IsWithinGracePeriod());
    }

    [Fact]
    public async Task Validate_and_deactivate_without_a_license_refuse()
    {
        var service = new LicenseService();

        Assert.Equal((false, true), await service.ValidateAsync());
        Assert.Equal((false, "No active license."), await service.DeactivateAsync());
    }
}
