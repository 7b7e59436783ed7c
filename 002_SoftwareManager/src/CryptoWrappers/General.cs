using System;
using System.Linq;
using System.Security.Cryptography;

namespace CryptoWrappers
{
    public static class General
    {
        //  SHA1HashString
        //
        //  SHA-1 of the salt followed by the data, hashed again until the given number of rounds
        //  is done, as a hex string.
        //
        public static string SHA1HashString(byte[] Data, byte[] Salt, int Iterations)
        {
            using (var SHA = SHA1.Create())
            {
                byte[] Hash = SHA.ComputeHash(Salt.Concat(Data).ToArray());
                for (int i = 1; i < Iterations; i++)
                {
                    Hash = SHA.ComputeHash(Hash);
                }
                return BitConverter.ToString(Hash).Replace("-", "");
            }
        }
    }
}
