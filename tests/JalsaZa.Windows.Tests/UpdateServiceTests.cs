/*
 * Checks the path from an update manifest to a checked installer. ToUpdateInfo must give update
 * details only when the version is strictly newer than the running product, the download address
 * is https on an elroro.net host and the hash is 64 hex digits; otherwise it gives null.
 * VerifySha256 must keep a downloaded file whose hash matches and delete it and throw
 * InvalidDataException when it does not.
 */
using System.Security.Cryptography;
using Xunit;

namespace JalsaZa.Windows.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 digest written in hex.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    /// <summary>
    /// An empty sha256 selects Hash, so each call breaks just one field.
    /// </summary>
    private static UpdateManifest Manifest(string version = "9.1.0", string url = "https://downloads.elroro.net/ELRORO-setup.exe", string sha256 = "")
        => new() { Version = version, DownloadUrl = url, Sha256 = sha256 == "" ? Hash : sha256, ReleaseNotes = "Faster sign-in", Mandatory = true };

    [Fact]
    public void ANewerTrustedManifestIsOffered()
    {
        var update = UpdateService.ToUpdateInfo(Manifest());

        Assert.NotNull(update);
        Assert.Equal(new Version(9, 1, 0), update.Version);
        Assert.Equal(new Uri("https://downloads.elroro.net/ELRORO-setup.exe"), update.DownloadUri);
        Assert.Equal(Hash, update.Sha256);
        Assert.Equal("Faster sign-in", update.ReleaseNotes);
        Assert.True(update.Mandatory);
    }

    [Fact]
    public void OldUntrustedOrMalformedManifestsAreNotOffered()
    {
        // Equal to the running version is refused too, not only older ones.
        Assert.Null(UpdateService.ToUpdateInfo(Manifest(version: AppInfo.ProductVersion)));
        Assert.Null(UpdateService.ToUpdateInfo(Manifest(version: "0.9")));
        Assert.Null(UpdateService.ToUpdateInfo(Manifest(version: "latest")));
        Assert.Null(UpdateService.ToUpdateInfo(Manifest(url: "https://evilelroro.net/ELRORO-setup.exe")));
        Assert.Null(UpdateService.ToUpdateInfo(Manifest(url: "http://elroro.net/ELRORO-setup.exe")));
        Assert.Null(UpdateService.ToUpdateInfo(Manifest(url: "/ELRORO-setup.exe")));
        // Sixty-three characters is one short, and 'g' is no hex digit.
        Assert.Null(UpdateService.ToUpdateInfo(Manifest(sha256: new string('a', 63))));
        Assert.Null(UpdateService.ToUpdateInfo(Manifest(sha256: new string('g', 64))));
    }

    [Fact]
    public void DownloadedInstallerMustMatchItsSha256()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "installer bytes");
        // Convert.ToHexString gives upper case, so the check must accept that casing.
        var expected = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToUpperInvariant();

        UpdateService.VerifySha256(path, expected);
        Assert.True(File.Exists(path));

        Assert.Throws<InvalidDataException>(() => UpdateService.VerifySha256(path, new string('0', 64)));
        Assert.False(File.Exists(path));
    }
}
