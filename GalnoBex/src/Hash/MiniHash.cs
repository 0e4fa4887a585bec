/*
 * Derives short codes from strings by hashing their UTF-16 bytes with MD5 and mapping hash bytes
 * onto a 32-symbol alphabet. It also measures how often such codes repeat across random GUIDs.
 * Characters are produced in groups of three: one from a cursor moving forward from the first
 * byte, one from a cursor moving back from the last byte, and one mixing a middle cursor with
 * both. The cursors wrap around, so codes longer than the 16 hash bytes keep going.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GalnoBex.Hash
{
    public class MiniHash
    {
        /// <summary>
        /// Holds 32 symbols, so each character is a byte value modulo 32, which is its low five
        /// bits.
        /// </summary>
        const string alphabet = "1234567890bcdghjklmnpqrtvwxyz&*("; 

        public static String GetMiniHash(string original, int length)
        {
            
            // UnicodeEncoding is UTF-16 little-endian, so equal strings always give equal bytes. A
            // null original throws here.
            byte[] buff = new UnicodeEncoding().GetBytes(original);
            
            MD5 md5 = MD5.Create();                     
            byte[] hash = md5.ComputeHash(buff);

            if (hash.Length < 0)
            {
                throw new ArgumentException("Invalid Hashable String");
            }            

            string mini = "";

            // MD5 yields 16 bytes, so startA starts at 0, endA at 15 and mid at 7.
            int startA = 0;
            int endA = hash.Length - 1;
            int mid = endA / 2;
            int alf = alphabet.Length;

            // For length 4, the characters come from hash[0], hash[15], (hash[7]+hash[1]+hash[14])
            // mod 32, then hash[1]. A length of 0 or less returns an empty string.
            while (mini.Length < length)
            {                
                int index = hash[startA] % alf;
                mini += alphabet[index];
                startA++;
                if (startA >= hash.Length)
                {
                    startA = 0;
                }

                if (mini.Length >= length)
                {
                    break;
                }

                index = hash[endA] % alf;
                mini += alphabet[index];
                endA--;
                if (endA < 0)
                {
                    endA = hash.Length - 1;
                }

                if (mini.Length >= length)
                {
                    break;
                }

                // Reads the start and end cursors after they have moved, so it mixes the next
                // bytes due to be used, not the ones just used.
                index = ((hash[mid] + hash[startA] + hash[endA]) % alf);
                mini += alphabet[index];

                mid++;
                if (mid >= hash.Length)
                {
                    mid = 0;
                }
            }

            return mini;
        }

        /// <summary>
        /// Counts codes from new random GUID strings that match an earlier code in the same run, so
        /// a code seen three times counts twice. List.Contains is a linear search, so the cost
        /// grows with the square of the number of iterations.
        /// </summary>
        public static int GetGuidCollisionTest(int iterations, int length)
        {
            int ret = 0;

            List<string> collisions = new List<string>();

            for (int i = 0; i < iterations; i++)
            {
                Guid guid = System.Guid.NewGuid();
                string miniHash = GetMiniHash(guid.ToString(), length);

                if (collisions.Contains(miniHash))
                {
                    ret++;
                }
                else
                {
                    collisions.Add(miniHash);
                }
            }

            return ret;
        }
    }
}
