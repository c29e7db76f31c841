/*
 * Runs the DWZ lookup and the update checker against a local web host that each test starts on a
 * free loopback port, with its own temporary data directory. The services take their URLs from
 * static properties, so each test points them at its host just before use.
 */
using Pribeno.Core.Licensing;
using Pribeno.Core.Services;
using Pribeno.Stubs.OnlineServices;
using Pribeno.WPF.Services;

namespace Pribeno.Tests.Online;

/// <summary>The program's online services against the local replacement in stubs/OnlineServices.</summary>
public class OnlineServicesTests
{
    private static async Task<(Microsoft.AspNetCore.Builder.WebApplication App, string BaseUrl)> StartAsync(string dataDir)
    {
        // Port 0 lets the operating system choose a free port, and the address actually bound is
        // then read back from the app's URL list.
        var app = await LocalOnlineServices.StartAsync("http://127.0.0.1:0", dataDir);
        return (app, app.Urls.First());
    }

    [Fact]
    public async Task DsbSearchAndClubImport_WithoutLicence_AreRefusedBeforeAnyRequest()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var (app, baseUrl) = await StartAsync(dir);
        // Disposing the host at the end of the test stops it and frees the port.
        await using var _ = app;
        DwzService.DwzListUrl = baseUrl + "/dwz/dwzliste";
        var dwz = new DwzService();

        var search = await Assert.ThrowsAsync<LicenseViolationException>(() => dwz.SearchAsync("Müller"));
        // The exception names the feature that was refused, here the DSB search.
        Assert.Equal(Feature.DsbSearch, search.Feature);
        await Assert.ThrowsAsync<LicenseViolationException>(() => dwz.SearchClubsAsync("C0101"));
        await Assert.ThrowsAsync<LicenseViolationException>(() => dwz.GetClubMembersAsync("C0101", "SK Beispielstadt"));
    }

    [Fact]
    public async Task UpdateCheck_ReportsTheOfferedNewerVersion_AndNullWhenNoneIsServed()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var (app, baseUrl) = await StartAsync(dir);
        await using var _ = app;
        UpdateChecker.UpdateInfoUrl = baseUrl + "/update.json";

        // The fresh data directory has no update.json yet, so the check returns null rather than
        // throwing.
        Assert.Null(await UpdateChecker.FetchUpdateInfoAsync());

        // The file is written after the host started, and the next request serves it from the data
        // directory.
        File.WriteAllText(Path.Combine(dir, "update.json"),
            """{ "version": "1.2.0", "downloadUrl": "http://127.0.0.1/PribenoSetup.exe", "releaseNotes": "Neu" }""");
        var info = await UpdateChecker.FetchUpdateInfoAsync();
        Assert.NotNull(info);
        Assert.Equal("1.2.0", info.Version);
        Assert.True(UpdateChecker.IsNewer(info.Version, "1.0.0"));
        // IsNewer is strict, so equal versions do not count as newer.
        Assert.False(UpdateChecker.IsNewer("1.0.0", "1.0.0"));
    }
}
