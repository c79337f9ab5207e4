// Stand-in for Excel's interop API: reads and writes the .xlsx file of a workbook. A workbook with
// a password is kept encrypted as Excel keeps it: the .xlsx package inside a compound file,
// encrypted with AES under a key that the password unlocks (the agile encryption of Office files).
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using ClosedXML.Excel;
using OpenMcdf;

namespace Microsoft.Office.Interop.Excel;

internal static class WorkbookFile
{
    private const int SpinCount = 100000;
    private const int SegmentSize = 4096;
    private static readonly XNamespace Encryption = "http://schemas.microsoft.com/office/2006/encryption";
    private static readonly XNamespace PasswordEncryptor = "http://schemas.microsoft.com/office/2006/keyEncryptor/password";
    private static readonly byte[] CompoundFile = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];
    private static readonly byte[] VerifierInputBlock = [0xFE, 0xA7, 0xD2, 0x76, 0x3B, 0x4B, 0x9E, 0x79];
    private static readonly byte[] VerifierHashBlock = [0xD7, 0xAA, 0x0F, 0x6D, 0x30, 0x61, 0x34, 0x4E];
    private static readonly byte[] KeyBlock = [0x14, 0x6E, 0x0B, 0xE7, 0xAB, 0xAC, 0xD0, 0xD6];
    private static readonly byte[] HmacKeyBlock = [0x5F, 0xB2, 0xAD, 0x01, 0x0C, 0xB9, 0xE1, 0xF6];
    private static readonly byte[] HmacValueBlock = [0xA0, 0x67, 0x7F, 0x02, 0xB2, 0x2C, 0x84, 0x33];

    public static XLWorkbook Load(string path, string password)
    {
        var bytes = File.ReadAllBytes(path);
        // A file that starts with the compound-file signature is always handled as an encrypted
        // package, so a legacy .xls workbook, which Excel opens, fails here. An encrypted file
        // opened with no password is tried with the empty password instead of prompting as Excel
        // does.
        return new XLWorkbook(new MemoryStream(bytes.AsSpan().StartsWith(CompoundFile) ? Decrypt(bytes, password ?? "") : bytes));
    }

    public static void Save(XLWorkbook book, string path, string password)
    {
        // ClosedXML reads the stream it last saved to on the next save, so that one stays open.
        var saved = new MemoryStream();
        book.SaveAs(saved);
        File.WriteAllBytes(path, string.IsNullOrEmpty(password) ? saved.ToArray() : Encrypt(saved.ToArray(), password));
    }

    private static byte[] Decrypt(byte[] file, string password)
    {
        using var root = RootStorage.Open(new MemoryStream(file));
        var info = Read(root.OpenStream("EncryptionInfo"));
        var xml = XDocument.Parse(Encoding.UTF8.GetString(info, 8, info.Length - 8));
        var keyData = xml.Root!.Element(Encryption + "keyData")!;
        var encryptor = xml.Descendants(PasswordEncryptor + "encryptedKey").Single();
        var salt = Bytes(encryptor, "saltValue");
        var passwordHash = PasswordHash(encryptor, password);
        var input = Cipher(false, BlockKey(encryptor, passwordHash, VerifierInputBlock), salt, Bytes(encryptor, "encryptedVerifierHashInput"));
        var expected = Cipher(false, BlockKey(encryptor, passwordHash, VerifierHashBlock), salt, Bytes(encryptor, "encryptedVerifierHashValue"));
        var hashSize = Number(encryptor, "hashSize");
        if (!Hash(encryptor, input[..Number(encryptor, "saltSize")]).AsSpan(0, hashSize).SequenceEqual(expected.AsSpan(0, hashSize)))
        {
            throw new COMException("The password you gave is not correct, so the workbook could not be opened.");
        }
        var key = Cipher(false, BlockKey(encryptor, passwordHash, KeyBlock), salt, Bytes(encryptor, "encryptedKeyValue"))[..(Number(encryptor, "keyBits") / 8)];
        var package = Read(root.OpenStream("EncryptedPackage"));
        var plain = new MemoryStream();
        for (var segment = 0; 8 + segment * SegmentSize < package.Length; segment++)
        {
            var offset = 8 + segment * SegmentSize;
            plain.Write(Cipher(false, key, SegmentIv(keyData, segment), package[offset..Math.Min(offset + SegmentSize, package.Length)]));
        }
        return plain.ToArray()[..(int)BitConverter.ToInt64(package, 0)];
    }

    private static byte[] Encrypt(byte[] plain, string password)
    {
        var keyData = Parameters("keyData", RandomNumberGenerator.GetBytes(16));
        var encryptor = Parameters("encryptedKey", RandomNumberGenerator.GetBytes(16));
        encryptor.SetAttributeValue("spinCount", SpinCount);
        var key = RandomNumberGenerator.GetBytes(32);
        var package = new MemoryStream();
        package.Write(BitConverter.GetBytes((long)plain.Length));
        for (var segment = 0; segment * SegmentSize < plain.Length; segment++)
        {
            package.Write(Cipher(true, key, SegmentIv(keyData, segment), plain[(segment * SegmentSize)..Math.Min((segment + 1) * SegmentSize, plain.Length)]));
        }
        var hmacKey = RandomNumberGenerator.GetBytes(64);
        var hmac = HMACSHA512.HashData(hmacKey, package.ToArray());
        var verifier = RandomNumberGenerator.GetBytes(16);
        var salt = Bytes(encryptor, "saltValue");
        var passwordHash = PasswordHash(encryptor, password);
        encryptor.SetAttributeValue("encryptedVerifierHashInput", Convert.ToBase64String(Cipher(true, BlockKey(encryptor, passwordHash, VerifierInputBlock), salt, verifier)));
        encryptor.SetAttributeValue("encryptedVerifierHashValue", Convert.ToBase64String(Cipher(true, BlockKey(encryptor, passwordHash, VerifierHashBlock), salt, Hash(encryptor, verifier))));
        encryptor.SetAttributeValue("encryptedKeyValue", Convert.ToBase64String(Cipher(true, BlockKey(encryptor, passwordHash, KeyBlock), salt, key)));
        var xml = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), new XElement(Encryption + "encryption",
            new XAttribute(XNamespace.Xmlns + "p", PasswordEncryptor),
            keyData,
            new XElement(Encryption + "dataIntegrity",
                new XAttribute("encryptedHmacKey", Convert.ToBase64String(Cipher(true, key, BlockIv(keyData, HmacKeyBlock), hmacKey))),
                new XAttribute("encryptedHmacValue", Convert.ToBase64String(Cipher(true, key, BlockIv(keyData, HmacValueBlock), hmac)))),
            new XElement(Encryption + "keyEncryptors", new XElement(Encryption + "keyEncryptor",
                new XAttribute("uri", PasswordEncryptor.NamespaceName), encryptor))));

        var file = new MemoryStream();
        using (var root = RootStorage.Create(file, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen))
        {
            using (var info = root.CreateStream("EncryptionInfo"))
            {
                info.Write([4, 0, 4, 0, 0x40, 0, 0, 0, .. Encoding.UTF8.GetBytes(xml.Declaration + xml.Root!.ToString(System.Xml.Linq.SaveOptions.DisableFormatting))]);
            }
            using var encrypted = root.CreateStream("EncryptedPackage");
            encrypted.Write(package.ToArray());
        }
        return file.ToArray();
    }

    private static XElement Parameters(string name, byte[] salt) => new(
        (name == "keyData" ? Encryption : PasswordEncryptor) + name,
        new XAttribute("saltSize", 16), new XAttribute("blockSize", 16), new XAttribute("keyBits", 256),
        new XAttribute("hashSize", 64), new XAttribute("cipherAlgorithm", "AES"),
        new XAttribute("cipherChaining", "ChainingModeCBC"), new XAttribute("hashAlgorithm", "SHA512"),
        new XAttribute("saltValue", Convert.ToBase64String(salt)));

    /// <summary>
    /// The hash of the salt and password, hashed again spinCount times with the count before it.
    /// </summary>
    private static byte[] PasswordHash(XElement encryptor, string password)
    {
        var hash = Hash(encryptor, [.. Bytes(encryptor, "saltValue"), .. Encoding.Unicode.GetBytes(password)]);
        var buffer = new byte[4 + hash.Length];
        for (var iteration = 0; iteration < Number(encryptor, "spinCount"); iteration++)
        {
            BitConverter.TryWriteBytes(buffer, iteration);
            hash.CopyTo(buffer, 4);
            hash = Hash(encryptor, buffer);
        }
        return hash;
    }

    /// <summary>
    /// The key for one use of the password: its hash hashed with the block's own bytes, cut or
    /// padded to the key's length.
    /// </summary>
    private static byte[] BlockKey(XElement encryptor, byte[] passwordHash, byte[] block) =>
        Fit(Hash(encryptor, [.. passwordHash, .. block]), Number(encryptor, "keyBits") / 8);

    private static byte[] SegmentIv(XElement keyData, int segment) => BlockIv(keyData, BitConverter.GetBytes(segment));

    private static byte[] BlockIv(XElement keyData, byte[] block) =>
        Fit(Hash(keyData, [.. Bytes(keyData, "saltValue"), .. block]), Number(keyData, "blockSize"));

    private static byte[] Fit(byte[] bytes, int length) =>
        bytes.Length >= length ? bytes[..length] : [.. bytes, .. Enumerable.Repeat((byte)0x36, length - bytes.Length)];

    private static byte[] Hash(XElement parameters, byte[] data) =>
        CryptographicOperations.HashData(new HashAlgorithmName(parameters.Attribute("hashAlgorithm")!.Value.ToUpperInvariant()), data);

    private static byte[] Cipher(bool encrypt, byte[] key, byte[] iv, byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        byte[] padded = [.. data, .. new byte[(16 - data.Length % 16) % 16]];
        return encrypt
            ? aes.EncryptCbc(padded, iv, PaddingMode.None)
            : aes.DecryptCbc(data, iv, PaddingMode.None);
    }

    private static byte[] Bytes(XElement element, string name) => Convert.FromBase64String(element.Attribute(name)!.Value);

    private static int Number(XElement element, string name) => int.Parse(element.Attribute(name)!.Value);

    private static byte[] Read(Stream stream)
    {
        var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
