/*
 * Checks the license path from end to end with files that CryptoFues writes into the test output
 * folder. It covers valid, expired, unparsable, altered and missing licenses, the field checks in
 * ReadFromString, the monitor callback firing without a license, and Main returning nonzero. Test
 * parallelization is off for the whole assembly, so the file deletions and fixed ports here never
 * overlap another test.
 */
using EasyScreen_ServerTCP;
using EasyScreen_ServeurTCP;
using static EasyScreen_ServeurTCP.Program.LicenseChecker;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LicenseTests
{
    private static readonly string LicensePath = Path.Combine(AppContext.BaseDirectory, "license.fues");

    [Fact]
    public void LicenseFile_ValidExpiredTamperedOrMissing()
    {
        try
        {
            string future = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd");
            Assert.True(CryptoFues.WriteFuesFile(LicensePath, future, 1));
            Assert.Equal(LicenseCheckResult.Valid, ValidateLicenseBackground(out string date));
            Assert.Equal(future, date);

            CryptoFues.WriteFuesFile(LicensePath, DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), 1);
            Assert.Equal(LicenseCheckResult.Expired, ValidateLicenseBackground(out _));

            CryptoFues.WriteFuesFile(LicensePath, "bientot", 1);
            Assert.Equal(LicenseCheckResult.InvalidOrTampered, ValidateLicenseBackground(out _));

            CryptoFues.WriteFuesFile(LicensePath, future, 1);
            // Replacing the first character alters the signed content without re-signing it, which
            // ReadFuesFile reports as sig_invalid.
            File.WriteAllText(LicensePath, "9" + File.ReadAllText(LicensePath).Substring(1));
            Assert.Equal("sig_invalid", CryptoFues.ReadFuesFile(LicensePath).reason);
            Assert.Equal(LicenseCheckResult.InvalidOrTampered, ValidateLicenseBackground(out _));

            File.Delete(LicensePath);
            Assert.Equal("notfound", CryptoFues.ReadFuesFile(LicensePath).reason);
            Assert.Equal(LicenseCheckResult.InvalidOrTampered, ValidateLicenseBackground(out _));
        }
        finally
        {
            File.Delete(LicensePath);
        }
    }

    [Fact]
    public void ReadFromString_RefusesOtherMachineAndBadFields()
    {
        // Fields are separated by "|": a wrong machine id, a missing fourth field and a
        // non-numeric count each give their own reason.
        Assert.Equal("machine_mismatch", CryptoFues.ReadFromString("2099-01-01|1|autre-machine|AAAA").reason);
        Assert.Equal("badformat", CryptoFues.ReadFromString("2099-01-01|1|" + CryptoFues.GetMachineId()).reason);
        Assert.Equal("badcount", CryptoFues.ReadFromString("2099-01-01|x|" + CryptoFues.GetMachineId() + "|AAAA").reason);
    }

    [Fact]
    public async Task Monitor_StopsServer_WhenLicenseInvalid()
    {
        File.Delete(LicensePath);
        var stopped = new TaskCompletionSource();
        // A 50 ms interval makes the monitor check almost at once; with no license file, the
        // callback must fire within 10 s.
        await using var monitor = new LicenseMonitor(TimeSpan.FromMilliseconds(50), () =>
        {
            stopped.TrySetResult();
            return Task.CompletedTask;
        });
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Main_ExitsNonZero_WithoutLicense()
    {
        File.Delete(LicensePath);
        // With no license file, Main returns 1 before starting any listener.
        Assert.NotEqual(0, await Program.Main(Array.Empty<string>()));
    }
}
