// Stand-in for the client library that the program was written against: keys, AES-GCM and the
// strings that carry encrypted bytes and wrapped keys.
using System.Security.Cryptography;
using System.Text;
using Obvino.Common.Proto.Crypto;

namespace Obvino.Common.Proto.Crypto
{
    public class CryptoKey
    {
        public byte[] Bytes { get; set; } = [];
    }

    /// <summary>Nonce, tag and ciphertext of one AES-GCM encryption, written as one base64 string.</summary>
    public class SymEncryptedBytes
    {
        public byte[] Nonce { get; set; } = [];
        public byte[] Tag { get; set; } = [];
        public byte[] CipherText { get; set; } = [];

        public string GetBase64String() => Convert.ToBase64String([.. Nonce, .. Tag, .. CipherText]);

        public static SymEncryptedBytes Create(string base64)
        {
            byte[] bytes = Convert.FromBase64String(base64);
            int tagEnd = AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize;
            return new SymEncryptedBytes { Nonce = bytes[..AesGcm.NonceByteSizes.MaxSize], Tag = bytes[AesGcm.NonceByteSizes.MaxSize..tagEnd], CipherText = bytes[tagEnd..] };
        }
    }

    public class AssociatedData2
    {
        public string KekName { get; set; } = "";
        public List<AssociatedDataItem> AssociatedDataItems { get; set; } = [];
    }

    public class AssociatedDataItem
    {
        public string Key { get; set; } = "";
        public string? Value { get; set; }
    }
}

namespace Obvino.Common.Crypto
{
    public interface IAsymKeyItemProvider
    {
    }

    public static class CryptoUtils
    {
        private const int BlockSize = 16;

        public static CryptoKey GetRandomSymKey() => new() { Bytes = RandomNumberGenerator.GetBytes(32) };

        /// <summary>Pads the UTF-8 text to a whole block (each pad byte holds the pad length), then encrypts it.</summary>
        public static SymEncryptedBytes SymEncryptPaddedString(string text, CryptoKey key, byte[] associatedData)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            int padLength = BlockSize - plain.Length % BlockSize;
            plain = [.. plain, .. Enumerable.Repeat((byte)padLength, padLength)];

            var encrypted = new SymEncryptedBytes { Nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize), Tag = new byte[AesGcm.TagByteSizes.MaxSize], CipherText = new byte[plain.Length] };
            using var aes = new AesGcm(key.Bytes, AesGcm.TagByteSizes.MaxSize);
            aes.Encrypt(encrypted.Nonce, plain, encrypted.CipherText, encrypted.Tag, associatedData);
            return encrypted;
        }

        /// <summary>Throws a CryptographicException when the key or the associated data differ from the encryption's.</summary>
        public static string SymDecryptPaddedString(SymEncryptedBytes encrypted, CryptoKey key, byte[] associatedData)
        {
            byte[] plain = new byte[encrypted.CipherText.Length];
            using var aes = new AesGcm(key.Bytes, AesGcm.TagByteSizes.MaxSize);
            aes.Decrypt(encrypted.Nonce, encrypted.CipherText, encrypted.Tag, plain, associatedData);
            return Encoding.UTF8.GetString(plain, 0, plain.Length - plain[^1]);
        }
    }
}

namespace Qrs.Proto
{
    /// <summary>The wrapped key that the phone returns.</summary>
    public class QrsEnvelope
    {
        public byte[] Bytes { get; set; } = [];

        public string GetBase64String() => Convert.ToBase64String(Bytes);

        public static QrsEnvelope Create(string base64) => new() { Bytes = Convert.FromBase64String(base64) };
    }
}

namespace Qrs.Shared.Data
{
    /// <summary>A wrapped key with its type, as one string: "KeyType:WrappedKey".</summary>
    public class KeyString
    {
        public string KeyType { get; set; } = "";
        public string WrappedKey { get; set; } = "";

        public string ToQrString() => $"{KeyType}:{WrappedKey}";

        public static KeyString? Create(string? keyString)
        {
            string[] parts = keyString?.Split(':', 2) ?? [];
            return parts.Length == 2 && parts[0] != "" && parts[1] != "" ? new KeyString { KeyType = parts[0], WrappedKey = parts[1] } : null;
        }
    }
}
