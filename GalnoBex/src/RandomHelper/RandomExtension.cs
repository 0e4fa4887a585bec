using System;
using System.Text;

namespace GalnoBex.RandomHelper
{
    /// <summary>
    /// Random values for test records.
    /// </summary>
    public static class RandomExtension
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// min to max, both included.
        /// </summary>
        public static int GetRandomInt(int min, int max)
        {
            lock (random)
                return random.Next(min, max + 1);
        }

        /// <summary>
        /// A capitalised random word followed by suffix.
        /// </summary>
        public static string GetRandomText(string suffix)
        {
            StringBuilder text = new StringBuilder();
            int length = GetRandomInt(5, 10);
            for (int i = 0; i < length; i++)
                text.Append((char)((i == 0 ? 'A' : 'a') + GetRandomInt(0, 25)));
            return text + suffix;
        }
    }

    /// <summary>
    /// Fills itself with random values.
    /// </summary>
    public interface IRandom
    {
        void SetRandomValues(object connectionFactory);
    }

    /// <summary>
    /// Saves itself (and random children) after SetRandomValues.
    /// </summary>
    public interface IRandomSave
    {
        void SaveRandom(object connectionFactory);
    }
}
