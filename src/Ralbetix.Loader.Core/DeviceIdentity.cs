/*
 * Builds a per-machine identity for license binding: a SHA-256 hash of motherboard firmware data
 * as the hardware id, plus a persistent, non-exportable 2048-bit RSA signing key. The key lives in
 * the TPM provider or, when TPM isn't required, the software key storage provider. The constructor
 * reads the hardware id first, then opens or creates the key and exports its public half as base64
 * SubjectPublicKeyInfo. Sign reuses that key, and Dispose releases it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;

namespace Ralbetix.Loader.Core;

public sealed class DeviceIdentity : IDisposable
{
    readonly CngKey _key;
    public string Hwid { get; }
    public string PublicKey { get; }
    public string Provider { get; }
    public DeviceIdentity(bool requireTpm = true)
    {
        Hwid = ReadHwid();
        try
        {
            _key = OpenKey(new CngProvider("Microsoft Platform Crypto Provider"), "Ralbetix.Device.Tpm.v1");
            Provider = "tpm";
        }
        catch (CryptographicException) when (!requireTpm)
        {
            // Reached only when requireTpm is false and the TPM provider throws a
            // CryptographicException; otherwise that exception propagates.
            _key = OpenKey(CngProvider.MicrosoftSoftwareKeyStorageProvider, "Ralbetix.Device.Software.v1");
            Provider = "software";
        }
        using var rsa = new RSACng(_key);
        PublicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
    }
    static CngKey OpenKey(CngProvider provider, string name)
    {
        var key = CngKey.Exists(name, provider) ? CngKey.Open(name, provider)
            : CngKey.Create(CngAlgorithm.Rsa, name, new CngKeyCreationParameters
            {
                Provider = provider,
                ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.Signing,
                Parameters = { new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None) },
            });
        // Also applies to keys that already existed under this name, so one with another provider,
        // export policy or size is disposed and rejected.
        if (key.Provider?.Provider != provider.Provider || key.ExportPolicy != CngExportPolicies.None || key.KeySize != 2048)
        {
            key.Dispose();
            throw new CryptographicException("Cihaz anahtarı politikası geçersiz.");
        }
        return key;
    }
    public string Sign(string message)
    {
        // Only messages with the license prefix and at most 1000 characters are signed, so the key
        // never signs arbitrary data.
        if (!message.StartsWith("ralbetix-license-v1\n", StringComparison.Ordinal) || message.Length > 1000) throw new InvalidDataException("Cihaz doğrulama isteği geçersiz.");
        using var rsa = new RSACng(_key);
        return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint table, byte[]? buffer, uint size);

    public static string ReadHwid()
    {
        // A null-buffer call returns the needed size; sizes under 8 bytes or over 1 MiB are
        // refused before allocating.
        uint size = GetSystemFirmwareTable(0x52534D42, 0, null, 0);
        if (size is < 8 or > 1024 * 1024) throw new IOException("Anakart bilgisi okunamadı.");
        var data = new byte[size];
        // A byte count differing from the first call counts as a read failure.
        if (GetSystemFirmwareTable(0x52534D42, 0, data, size) != size) throw new IOException("Anakart bilgisi okunamadı.");
        return Fingerprint(data);
    }

    public static string Fingerprint(byte[] data)
    {
        // The uint at offset 4 is the table length after the 8-byte header and must fit in the
        // data.
        if (data.Length < 8 || BitConverter.ToUInt32(data, 4) > data.Length - 8) throw new InvalidDataException("SMBIOS tablosu geçersiz.");
        string serial="", manufacturer="", uuid="";
        int stop = 8 + (int)BitConverter.ToUInt32(data, 4), o = 8;
        while (o + 4 <= stop)
        {
            byte type = data[o], length = data[o + 1];
            if (length < 4 || o + length > stop) throw new InvalidDataException("SMBIOS kaydı geçersiz.");
            var strings = new List<string>();
            int i = o + length;
            // Each pass reads one NUL-terminated string; a record with no strings has two NULs
            // right after its fixed area, so the loop doesn't run.
            for (; i + 1 < stop && (data[i] != 0 || data[i + 1] != 0); i++)
            {
                int start=i; while (i<stop && data[i]!=0) i++; if (i>=stop) throw new InvalidDataException("SMBIOS metni geçersiz.");
                strings.Add(Encoding.ASCII.GetString(data,start,i-start));
                if (i+1<stop && data[i+1]==0) break;
            }
            if (i + 1 >= stop) throw new InvalidDataException("SMBIOS sonu geçersiz.");
            // Fields hold 1-based string indexes; 0 or out of range yields empty text.
            string Field(byte index) => index <= 0 || index > strings.Count ? "" : strings[index - 1].Trim().ToUpperInvariant();
            // Later type 2 records are read only while the serial is still empty.
            if (type == 2 && length >= 8 && serial.Length == 0) { manufacturer = Field(data[o + 4]); serial = Field(data[o + 7]); }
            if (type == 1 && length >= 24 && uuid.Length == 0)
            {
                var raw = data.AsSpan(o + 8, 16).ToArray();
                // A UUID of all 0x00 or all 0xFF bytes is treated as unset.
                if (raw.Any(v => v != 0) && raw.Any(v => v != 255)) uuid = Convert.ToHexString(raw);
            }
            // Skips the closing double NUL; type 127 ends the scan.
            o = i + 2;
            if (type == 127) break;
        }
        if (!Real(serial)) serial = "";
        if (serial.Length == 0 && uuid.Length == 0) throw new IOException("Anakart kimliği geçersiz; lisans bağlanamaz.");
        // The result is 64 lowercase hex characters, so manufacturer, serial and UUID must be
        // stable to keep the id.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("ralbetix-board-v1\n" + manufacturer + "\n" + serial + "\n" + uuid))).ToLowerInvariant();
    }
    /// <summary>
    /// For example "AB" fails on length, and "000 0" fails because every character is '0' or a
    /// space.
    /// </summary>
    static bool Real(string value)=>value.Length>2 && !new[]{"DEFAULT STRING","TO BE FILLED BY O.E.M.","NONE","UNKNOWN","SYSTEM SERIAL NUMBER","BASE BOARD SERIAL NUMBER","NOT SPECIFIED"}.Contains(value) && value.Any(c=>c!='0' && c!=' ');
    public void Dispose() => _key.Dispose();
}
