using System.Collections.Generic;

namespace GalnoBex.Utils
{
    /// <summary>
    /// Orders strings with their digit runs compared as numbers ("A2" before "A10"), letters
    /// without case. Null sorts first.
    /// </summary>
    public class NumericStringComparer : IComparer<string>
    {
        /// <summary>
        /// True: strings starting with a letter come before strings starting with a digit.
        /// </summary>
        public bool AlphaBeforeNumbers { get; set; }

        public int Compare(string x, string y)
        {
            if (AlphaBeforeNumbers && x != null && y != null && StartsWithNumber(x) != StartsWithNumber(y))
                return StartsWithNumber(x) ? 1 : -1;
            return CompareStatic(x, y);
        }

        public static bool StartsWithNumber(string text)
        {
            return !string.IsNullOrEmpty(text) && char.IsDigit(text[0]);
        }

        public static int CompareStatic(string x, string y)
        {
            if (x == null || y == null)
                return x == null ? (y == null ? 0 : -1) : 1;
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                int result;
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    string a = x.Substring(si, i - si).TrimStart('0'), b = y.Substring(sj, j - sj).TrimStart('0');
                    result = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                }
                else
                {
                    result = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                    i++;
                    j++;
                }
                if (result != 0)
                    return result;
            }
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }

    /// <summary>
    /// Orders objects by their ToString() with NumericStringComparer.
    /// </summary>
    public class NumericObjectComparer<T> : IComparer<T>
    {
        public int Compare(T x, T y)
        {
            return NumericStringComparer.CompareStatic(x?.ToString(), y?.ToString());
        }
    }
}
