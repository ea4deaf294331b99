using System;
using System.Security.Cryptography;

namespace Elvavex.Contents;

/// <summary>
/// Třída která generuje textové UUID hodnoty používané v databázích
/// </summary>
public class UUIDGenerator
{
    public UUIDGenerator()
    {
    }

    public void GetNext(byte[] bytes)
    {
        byte[] newbytes = RandomNumberGenerator.GetBytes(bytes.Length);
        newbytes.CopyTo(bytes, 0);
    }

    public string GetBase32UniqueId(int numDigits)
    {
        return GetBase32UniqueId(new byte[0], numDigits);
    }

    public string GetBase32UniqueId(byte[] basis, int numDigits)
    {
        int basisstart = 16;
        // A basis longer than 16 bytes makes this length negative, and the allocation throws.
        byte[] randomArray = new byte[basisstart - basis.Length];
        GetNext(randomArray);
        byte[] uidBytes = new byte[basisstart];
        Array.Copy(basis, 0, uidBytes, basisstart - basis.Length, basis.Length);
        Array.Copy(randomArray, 0, uidBytes, 0, randomArray.Length);
        ulong trancheHigh = (((ulong)BitConverter.ToUInt32(uidBytes, 8)) << 32) | BitConverter.ToUInt32(uidBytes, 12);
        ulong trancheLow = (((ulong)BitConverter.ToUInt32(uidBytes, 0)) << 32) | BitConverter.ToUInt32(uidBytes, 4);

        ulong bitmask = 31;
        char[] uidString = new char[26];
        int p = 25; ulong tranche = trancheHigh;
        // Characters are filled from the right. The first twelve take 60 bits of the high half,
        // the thirteenth joins its last 4 bits with bit 0 of the low half, and the last thirteen
        // take the remaining 63 bits, so the leftmost character is always '2' to '9'.
        for (int i = 0; i < 26; i++)
        {
            if (i == 12)
            {
                tranche = ((trancheLow & 1) << 4) | tranche;
            }
            else if (i == 13)
            {
                tranche = trancheLow >> 1;
            }
            byte fiveBits = (byte)(tranche & bitmask);
            uidString[p] = _charMap[fiveBits]; p--;
							 tranche >>= 5;
        }

        string result = new string(uidString, 26 - numDigits, numDigits);
        return result;
    }
    static char[] _charMap = new char[]{'2','3','4','5','6','7','8','9'
            ,'A','B','C','D','E','F','G','H','J','K','L','M','N','P','Q','R','S','T'
            ,'U','V','W','X','Y','Z'};

}
