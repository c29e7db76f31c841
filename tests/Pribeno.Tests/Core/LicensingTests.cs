/*
 * Checks the free edition through the shared LicenseService.Instance: activation fails and leaves
 * the edition unchanged, gated features throw LicenseViolationException with the feature and
 * reason, TRF file import is refused, and ReleaseDateGuard compares a release date with the run
 * date.
 */
using Pribeno.Core.Licensing;
using Pribeno.Core.Services;

namespace Pribeno.Tests.Core;

public class LicensingTests
{
    [Fact]
    public async Task ActivationIsRefusedAndTheFreeEditionStays()
    {
        var result = await LicenseService.Instance.ActivateAsync("AAAA-BBBB-CCCC");
        Assert.False(result.Success);
        Assert.Equal(LicenseEdition.Free, LicenseService.Instance.Edition);
        // A key made only of spaces is refused as well.
        Assert.False((await LicenseService.Instance.ActivateAsync("  ")).Success);
    }

    [Fact]
    public void GatedFeatureThrowsTheViolationOnTheFreeEdition()
    {
        var service = LicenseService.Instance;
        Assert.False(service.IsFeatureEnabled(Feature.PdfExport));
        var ex = Assert.Throws<LicenseViolationException>(() => service.RequireFeature(Feature.PdfExport));
        Assert.Equal(Feature.PdfExport, ex.Feature);
        Assert.Equal(LicenseViolationReason.NotLicensed, ex.Reason);
    }

    [Fact]
    public void TrfImportIsRefusedOnTheFreeEdition()
    {
        var path = Path.Combine(Path.GetTempPath(), $"pribeno-{Guid.NewGuid():N}.trf");
        // A minimal file is enough, because the licence check must throw regardless of its
        // content.
        File.WriteAllText(path, "012 Vereinsturnier\n062 0\n");
        try
        {
            var ex = Assert.Throws<LicenseViolationException>(() => TrfImportService.ParseFile(path));
            Assert.Equal(Feature.TrfImport, ex.Feature);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ReleaseDateRule()
    {
        var release = new DateTime(2026, 6, 1);
        // Running on the release day itself is allowed and the day before is not; a null release
        // date allows any run date.
        Assert.True(ReleaseDateGuard.MayRunForLicense(release, new DateTime(2026, 6, 1)));
        Assert.False(ReleaseDateGuard.MayRunForLicense(release, new DateTime(2026, 5, 31)));
        Assert.True(ReleaseDateGuard.MayRunForLicense(null, new DateTime(2020, 1, 1)));
        Assert.Null(ReleaseDateGuard.VerifyReleaseDate("{\"payload\":\"2026-06-01\",\"signature\":\"AAAA\"}"));
    }
}
