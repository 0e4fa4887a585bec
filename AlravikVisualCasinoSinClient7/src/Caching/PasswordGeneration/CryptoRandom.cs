namespace Alravik.VisualCasino.SinClient7.Caching.PasswordGeneration
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// Random numbers from the system's cryptographic generator, with Random's Next(min, max)
    /// rule: min inclusive, max exclusive, and min when the range is empty.
    /// </summary>
    public class CryptoRandom
    {
        private static readonly RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();

        public int Next(int minValue, int maxValue)
        {
            if (maxValue <= minValue)
                return minValue;
            byte[] bytes = new byte[8];
            rng.GetBytes(bytes);
            return minValue + (int)(BitConverter.ToUInt64(bytes, 0) % (ulong)((long)maxValue - minValue));
        }
    }
}
