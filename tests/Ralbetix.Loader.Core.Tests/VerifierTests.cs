/*
 * Tests the loader's checks. ReleaseVerifier decodes releases signed by the release server's
 * Program.Sign, keeps paths inside their folder and compares files against the release's sizes and
 * hashes. SecureStore writes per-user ticket files that contain no plain text and are refused once
 * changed. DeviceIdentity fingerprints a firmware table that the test builds byte by byte.
 */
using System.Security.Cryptography;
using System.Text;
using Ralbetix.Loader.Core;
using Ralbetix.ReleaseServer;

namespace Ralbetix.Loader.Core.Tests;

public sealed class VerifierTests : IDisposable
{
    /// <summary>
    /// A well-formed release, and each bad case below changes exactly one thing about it.
    /// </summary>
    static readonly Release Good = new("1.2.3", "a.zip", 10, new string('a', 64), [new("Ralbetix.exe", 3, new string('b', 64))]);
    readonly Fixture _f = new();

    public void Dispose() => _f.Dispose();

    [Fact]
    public void Decode_RefusesBadReleasesAndForeignSignatures()
    {
        Assert.Equal(Good.Files, ReleaseVerifier.Decode(Program.Sign(Good)).Files);
        var file = Good.Files[0];
        Release[] bad =
        [
            Good with { Version = "yeni" }, Good with { Size = 0 }, Good with { Sha256 = new string('A', 64) }, Good with { Files = [file with { Sha256 = "12" }] },
            Good with { Files = [file with { Path = null! }] }, Good with { Files = [file with { Path = "../x" }] }, Good with { Files = [file, file with { Path = "RALBETIX.EXE" }] },
        ];
        foreach (var release in bad) Assert.Throws<InvalidDataException>(() => ReleaseVerifier.Decode(Program.Sign(release)));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Signing the same payload with a freshly made key gives a signature that the built-in key
        // rejects. The foreign key is accepted only when its public key is passed to Decode.
        var foreign = Program.Sign(Good) with { Signature = Convert.ToBase64String(other.SignData(Encoding.UTF8.GetBytes(Program.Sign(Good).Payload), HashAlgorithmName.SHA256)) };
        Assert.Throws<CryptographicException>(() => ReleaseVerifier.Decode(foreign));
        Assert.Equal("1.2.3", ReleaseVerifier.Decode(foreign, Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())).Version);
        // A signature that is not Base64 at all also ends in CryptographicException.
        Assert.Throws<CryptographicException>(() => ReleaseVerifier.Decode(foreign with { Signature = "imza değil" }));
    }

    [Fact]
    public async Task PathsAndFiles_StayInsideTheFolderAndMatchTheRelease()
    {
        ReleaseVerifier.CheckPath("lib/data.txt");
        // The refused paths are empty, absolute, containing a backslash, or climbing out with
        // "..", including after a normal segment.
        foreach (var name in new[] { "", "/etc/passwd", "lib\\x", "../x", "lib/../../x" })
            Assert.Throws<InvalidDataException>(() => ReleaseVerifier.CheckPath(name));
        Assert.Equal(Path.Combine(_f.Dir, "lib", "a"), ReleaseVerifier.ContainedPath(_f.Dir, "lib/a"));
        // This target resolves to a sibling folder whose name starts with Dir's own name, so the
        // containment check must be stricter than a string-prefix test.
        Assert.Throws<InvalidDataException>(() => ReleaseVerifier.ContainedPath(_f.Dir, "../" + Path.GetFileName(_f.Dir) + "2/a"));

        var path = Path.Combine(_f.Dir, "Ralbetix.exe");
        File.WriteAllText(path, "abc");
        var release = Good with { Files = [new("Ralbetix.exe", 3, await ReleaseVerifier.HashFile(path))] };
        // HashFile returns the SHA-256 as lowercase hex.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("abc"u8)), release.Files[0].Sha256);
        await ReleaseVerifier.VerifyFiles(_f.Dir, release);
        // Changing the content at the same length, adding a byte and deleting the file must each
        // fail verification.
        foreach (var change in new Action[] { () => File.WriteAllText(path, "abd"), () => File.WriteAllText(path, "abcd"), () => File.Delete(path) })
        {
            change();
            await Assert.ThrowsAsync<InvalidDataException>(() => ReleaseVerifier.VerifyFiles(_f.Dir, release));
        }
    }

    [Fact]
    public void SecureStore_KeepsTicketsForTheOwnerAndRefusesChangedOnes()
    {
        var path = Path.Combine(_f.Dir, "apply-x.bin");
        var ticket = new UpdateTicket("/hedef", "/stage-1", 42, 7, new string('a', 64), 1000);
        // A ticket file that does not exist loads as null rather than throwing.
        Assert.Null(SecureStore.Load<UpdateTicket>(path));
        SecureStore.Save(path, ticket);
        Assert.Equal(ticket, SecureStore.Load<UpdateTicket>(path));
        Assert.DoesNotContain("hedef", File.ReadAllText(path));
        // Both the ticket and the store key under the fixture's data folder are readable and
        // writable only by their owner.
        var key = Path.Combine(_f.Dir, "data", "Ralbetix", "store.key");
        Assert.All(new[] { path, key }, f => Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(f)));
        var data = File.ReadAllBytes(path);
        // Flipping the last bit of the stored bytes makes Load throw a CryptographicException.
        data[^1] ^= 1;
        File.WriteAllBytes(path, data);
        Assert.ThrowsAny<CryptographicException>(() => SecureStore.Load<UpdateTicket>(path));
    }

    /// <summary>
    /// Each string gets a null terminator and the set ends with one more, while a record with no
    /// strings ends with two zero bytes.
    /// </summary>
    static byte[] Record(byte[] formatted, params string[] strings)
        => [.. formatted, .. strings.Length == 0 ? [0, 0] : Encoding.ASCII.GetBytes(string.Concat(strings.Select(s => s + "\0")) + "\0")];

    static byte[] Table(string serial, byte[] uuid)
    {
        byte[] body = [.. Record([2, 8, 0, 0, 1, 0, 0, 2], "acme", serial), .. Record([1, 24, 0, 0, 0, 0, 0, 0, .. uuid]), .. Record([127, 4, 0, 0])];
        // The body is preceded by four zero bytes and the body length as a uint in the machine's
        // byte order.
        return [0, 0, 0, 0, .. BitConverter.GetBytes((uint)body.Length), .. body];
    }

    /// <summary>
    /// The expected fingerprint is the lowercase hex SHA-256 of a fixed prefix line followed by the
    /// text.
    /// </summary>
    static string Board(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("ralbetix-board-v1\n" + text)));

    [Fact]
    public void Fingerprint_HashesBoardSerialAndUuidAndRefusesUnusableTables()
    {
        byte[] uuid = [.. Enumerable.Range(1, 16).Select(i => (byte)i)];
        // The fingerprint text is the first string upper-cased, then the serial, then the UUID in
        // uppercase hex, each on its own line.
        Assert.Equal(Board("ACME\nSN12345\n" + Convert.ToHexString(uuid)), DeviceIdentity.Fingerprint(Table("SN12345", uuid)));
        // A placeholder serial becomes an empty line, and the other parts are unchanged.
        Assert.Equal(Board("ACME\n\n" + Convert.ToHexString(uuid)), DeviceIdentity.Fingerprint(Table("To be filled by O.E.M.", uuid)));
        // A "0000" serial together with an all-zero UUID is treated as unusable and raises
        // IOException.
        Assert.Throws<IOException>(() => DeviceIdentity.Fingerprint(Table("0000", new byte[16])));
        // Three bytes are too short to be a table, so InvalidDataException is raised.
        Assert.Throws<InvalidDataException>(() => DeviceIdentity.Fingerprint([1, 2, 3]));
    }
}
