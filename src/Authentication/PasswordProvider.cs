/*
 * Generates random base64 salts and hashes passwords with HMAC-SHA1. The HMAC key is the decoded
 * salt resized to exactly 64 bytes, and the result is returned as base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Elvavex.Authentication;
public class PasswordProvider : IPasswordProvider
{
    public virtual string GenerateSalt()
    {
        // 16 random bytes encode to a 24-character base64 string.
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
    }


    public virtual string EncryptPassword(string pass, string salt)
    {
        // Encoding.Unicode yields UTF-16 little-endian bytes.
        byte[] bytes = Encoding.Unicode.GetBytes(pass);
        byte[] saltBytes = Convert.FromBase64String(salt);
        KeyedHashAlgorithm keyedHashAlgorithm = new HMACSHA1();
        // The 64 zero bytes only fix the target key length used below.
        keyedHashAlgorithm.Key = new byte[64];
        if (keyedHashAlgorithm.Key.Length == saltBytes.Length)
        {
            keyedHashAlgorithm.Key = saltBytes;
        }
        else if (keyedHashAlgorithm.Key.Length < saltBytes.Length)
        {
            // Salts longer than 64 bytes keep their first 64 bytes.
            byte[] truncatedKey = new byte[keyedHashAlgorithm.Key.Length];
            Buffer.BlockCopy(saltBytes, 0, truncatedKey, 0, truncatedKey.Length);
            keyedHashAlgorithm.Key = truncatedKey;
        }
        else
        {
            int count;
            byte[] repeatedKey = new byte[keyedHashAlgorithm.Key.Length];
            // Shorter salts repeat to fill 64 bytes: a 16-byte salt is copied at offsets 0, 16, 32
            // and 48, and a 20-byte salt copies 20, 20, 20, then 4 bytes.
            for (int i = 0; i < repeatedKey.Length; i += count)
            {
                count = Math.Min(saltBytes.Length, repeatedKey.Length - i);
                Buffer.BlockCopy(saltBytes, 0, repeatedKey, i, count);
            }
            keyedHashAlgorithm.Key = repeatedKey;
        }
        return Convert.ToBase64String(keyedHashAlgorithm.ComputeHash(bytes));
    }
}
