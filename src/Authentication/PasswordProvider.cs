using System;
using System.Security.Cryptography;
using System.Text;

namespace Elvavex.Authentication;
public class PasswordProvider : IPasswordProvider
{
    public virtual string GenerateSalt()
    {
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
    }


    public virtual string EncryptPassword(string pass, string salt)
    {
        byte[] bytes = Encoding.Unicode.GetBytes(pass);
        byte[] array = Convert.FromBase64String(salt);
        byte[] inArray = null;
        KeyedHashAlgorithm keyedHashAlgorithm = new HMACSHA1();
        keyedHashAlgorithm.Key = new byte[64];
        if (keyedHashAlgorithm.Key.Length == array.Length)
        {
            keyedHashAlgorithm.Key = array;
        }
        else if (keyedHashAlgorithm.Key.Length < array.Length)
        {
            byte[] array2 = new byte[keyedHashAlgorithm.Key.Length];
            Buffer.BlockCopy(array, 0, array2, 0, array2.Length);
            keyedHashAlgorithm.Key = array2;
        }
        else
        {
            int num;
            byte[] array3 = new byte[keyedHashAlgorithm.Key.Length];
            for (int i = 0; i < array3.Length; i += num)
            {
                num = Math.Min(array.Length, array3.Length - i);
                Buffer.BlockCopy(array, 0, array3, i, num);
            }
            keyedHashAlgorithm.Key = array3;
        }
        inArray = keyedHashAlgorithm.ComputeHash(bytes);
        return Convert.ToBase64String(inArray);
    }
}
