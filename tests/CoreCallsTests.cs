/*
 * Checks core helpers that need no network: key-code tables between systems, version comparison,
 * release JSON, trial day counting, signed licence tokens, serial numbers, the system label and
 * the log file's rollover. Each case pins an input to its exact output, including inputs that must
 * be refused.
 */
using System.Security.Cryptography;
using System.Text.Json;
using OneMouse.Core;

namespace OneMouse.Core.Tests;

public class CoreCallsTests
{
    [Fact]
    public void KeyMapsTranslateBetweenMacPcAndLinux()
    {
        Assert.Equal(new KeyMaps.Pc(0x1E, false), KeyMaps.MacToPc(0x00));   // A
        // A Mac code with no PC counterpart gives null rather than a default.
        Assert.Null(KeyMaps.MacToPc(0x34));
        Assert.Equal((ushort)0x00, KeyMaps.PcToMac(0x1E, false));
        // PcToMac looks for an entry for the extended scan first and falls back to the plain scan.
        // So 0x52 gives different codes with and without the extended flag, while extended 0x37
        // gives the plain scan's code.
        Assert.Equal((ushort)0x72, KeyMaps.PcToMac(0x52, true));            // E0 Insert has its own entry
        Assert.Equal((ushort)0x52, KeyMaps.PcToMac(0x52, false));           // keypad 0
        Assert.Equal((ushort)0x43, KeyMaps.PcToMac(0x37, true));            // falls back to the plain scan
        Assert.Null(KeyMaps.PcToMac(0x5B, false));
        Assert.Equal((ushort)30, KeyMaps.PcToLinux(0x1E, false));
        Assert.Null(KeyMaps.PcToLinux(0x59, false));
        Assert.Equal((ushort)103, KeyMaps.PcToLinux(0x48, true));
        // PcToLinux does not fall back: an extended scan with no extended entry gives null.
        Assert.Null(KeyMaps.PcToLinux(0x1E, true));
    }

    /// <summary>
    /// Leading spaces and a v prefix are ignored, "2.0.0" counts as newer than "2.0" while equal
    /// strings do not, and empty or non-numeric input is never newer.
    /// </summary>
    [Theory]
    [InlineData("2.0.1", "2.0", true)]
    [InlineData(" v2.1 ", "2.0.9", true)]
    [InlineData("2.0.0", "2.0", true)]
    [InlineData("3", "2.9", true)]
    [InlineData("2.0", "2.0", false)]
    [InlineData("", "2.0", false)]
    [InlineData("2.x", "1.0", false)]
    public void IsNewerComparesVersions(string latest, string current, bool newer) =>
        Assert.Equal(newer, Updates.IsNewer(latest, current));

    [Fact]
    public void AReleaseIsReadWithReleaseJson()
    {
        // Reads through the source-generated ReleaseJson context with lower-case property names; a
        // null url stays null.
        var r = JsonSerializer.Deserialize(
            """{"version":"2.1","released":"2026-11-30","notes":["Faster","Safer"],"url":null,"important":true}""",
            ReleaseJson.Default.ReleaseInfo)!;
        Assert.Equal(("2.1", "2026-11-30", 2, true, (string?)null), (r.Version, r.Released, r.Notes.Count, r.Important, r.Url));
    }

    [Fact]
    public void TrialDaysRoundUpAndEnd()
    {
        var start = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.Equal(new LicenseStatus(LicenseKind.Trial, 14), LicenseStatus.FromTrial(start, start, 14));
        // Partial days round up: 13.8 days into a 14-day trial leaves 1.
        Assert.Equal(new LicenseStatus(LicenseKind.Trial, 1), LicenseStatus.FromTrial(start, start.AddDays(13.8), 14));
        // Sharing stops at exactly the trial length.
        Assert.False(LicenseStatus.FromTrial(start, start.AddDays(14), 14).CanShare);
        // A clock twelve hours before the start still counts as a trial, but one two days before
        // gives Expired.
        Assert.Equal(LicenseKind.Trial, LicenseStatus.FromTrial(start, start.AddHours(-12), 14).Kind);
        Assert.Equal(LicenseKind.Expired, LicenseStatus.FromTrial(start, start.AddDays(-2), 14).Kind);
    }

    [Fact]
    public void ATokenVerifiesOnlyUntouchedOnItsOwnMachine()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pub = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        // The token is signed with a fresh P-256 key and checked against its public key, passed as
        // base64 SubjectPublicKeyInfo.
        var token = LicenseToken.Sign(new LicenseToken { Serial = "DL-1", Email = "a@b.c", Machine = "Desk" }, key);

        // Verify trims surrounding whitespace and compares the machine name without regard to
        // case.
        Assert.Equal("DL-1", LicenseToken.Verify(" " + token + "\n", "DESK", pub)!.Serial);
        Assert.Null(LicenseToken.Verify(token, "Other", pub));
        var parts = token.Split('.');
        var forged = LicenseToken.Sign(new LicenseToken { Serial = "DL-2", Machine = "Desk" }, key).Split('.')[0];
        // A token is two dot-separated parts; the first part of another token joined to this one's
        // second part fails.
        Assert.Null(LicenseToken.Verify(forged + "." + parts[1], "Desk", pub));
        // A token with Version 2 is refused even though its signature is valid.
        Assert.Null(LicenseToken.Verify(LicenseToken.Sign(new LicenseToken { Version = 2, Serial = "DL-1", Machine = "Desk" }, key), "Desk", pub));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Null(LicenseToken.Verify(token, "Desk", Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())));
    }

    /// <summary>
    /// Typed serials are upper-cased and joined by dashes behind DL, and I, L and O become 1, 1 and
    /// 0, as the first row shows; too few characters give an empty string.
    /// </summary>
    [Theory]
    [InlineData("dl abcde fghij klmno pqrst", "DL-ABCDE-FGH1J-K1MN0-PQRST")]
    [InlineData("abcde-fghij-klmno-pqrs", "")]
    public void SerialsAreNormalized(string typed, string serial) =>
        Assert.Equal(serial, LicenseToken.NormalizeSerial(typed));

    [Fact]
    public void OsInfoNamesThisSystem()
    {
        Assert.Equal(OperatingSystem.IsLinux(), OsInfo.Current is OsKind.Linux or OsKind.RaspberryPi);
        Assert.NotEqual("", OsInfo.Label(OsInfo.Current));
        Assert.Equal("", OsInfo.Label(OsKind.Unknown));
    }

    [Fact]
    public void TheLogAppendsLinesAndRollsOverPastOneMegabyte()
    {
        // Log.PathName is static, so it is pointed at a temporary folder and restored in finally
        // for the other tests.
        var path = Path.Combine(Loopback.TempDir(), "logs", "desklinke.log");
        var before = Log.PathName;
        Log.PathName = path;
        try
        {
            Log.Write("first");
            Log.Write("second");
            Assert.Contains(File.ReadAllLines(path), l => l.EndsWith("  second"));
            // Pushes the file past one million bytes; the next write moves it to .old and starts a
            // new file that holds third.
            File.AppendAllText(path, new string('x', 1_000_001));
            Log.Write("third");
            Assert.True(new FileInfo(path + ".old").Length > 1_000_000);
            Assert.Contains(File.ReadAllLines(path), l => l.EndsWith("  third"));
        }
        finally { Log.PathName = before; }
    }
}
