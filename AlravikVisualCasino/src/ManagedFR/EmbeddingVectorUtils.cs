/*
 * Resizes float embedding vectors to 512 entries, scales them to unit length, and averages a set
 * of them into a unit-length centroid. NormalizeInPlace is the shared last step of both public
 * paths.
 */
using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino.ManagedFR
{
    internal static class EmbeddingVectorUtils
    {
        public const int TargetDimension = 512;

        /// <summary>
        /// A 512-entry input is normalized and returned as the same array, so the caller's data
        /// changes. Any other length yields a new 512-entry array: longer input is cut, shorter is
        /// zero-padded. For example, 300 values are copied and then followed by 212 zeros.
        /// </summary>
        public static float[] EnsureTargetDimension(float[] source)
        {
            if (source == null)
            {
                return null;
            }

            int sourceLength = source.Length;
            if (sourceLength == TargetDimension)
            {
                NormalizeInPlace(source);
                return source;
            }

            float[] normalized = new float[TargetDimension];
            if (sourceLength > 0)
            {
                if (sourceLength >= TargetDimension)
                {
                    Array.Copy(source, normalized, TargetDimension);
                }
                else
                {
                    Array.Copy(source, normalized, sourceLength);
                }
            }

            // An empty source leaves every entry zero, which NormalizeInPlace returns unchanged.
            NormalizeInPlace(normalized);
            return normalized;
        }

        /// <summary>
        /// Sums the squares in double, then multiplies each entry by 1/sqrt(sum). For example,
        /// {3,4} gives a sum of 25 and a factor of 0.2, so the result is {0.6,0.8}. An empty or
        /// all-zero vector is left as is, avoiding a division by zero.
        /// </summary>
        public static void NormalizeInPlace(float[] vector)
        {
            if (vector == null)
            {
                return;
            }

            double energy = 0.0;
            for (int i = 0; i < vector.Length; i++)
            {
                energy += vector[i] * vector[i];
            }

            if (energy <= 0.0)
            {
                return;
            }

            float inv = (float)(1.0 / Math.Sqrt(energy));
            for (int i = 0; i < vector.Length; i++)
            {
                vector[i] *= inv;
            }
        }

        public static float[] ComputeCentroid(IReadOnlyList<float[]> vectors)
        {
            if (vectors == null || vectors.Count == 0)
            {
                return null;
            }

            // The first non-null, non-empty vector sets the length. Vectors of any other length
            // are skipped, not padded.
            int length = 0;
            foreach (var v in vectors)
            {
                if (v != null && v.Length > 0)
                {
                    length = v.Length;
                    break;
                }
            }

            if (length <= 0)
            {
                return null;
            }

            var centroid = new float[length];
            int used = 0;
            foreach (var v in vectors)
            {
                if (v == null || v.Length != length)
                {
                    continue;
                }

                for (int i = 0; i < length; i++)
                {
                    centroid[i] += v[i];
                }
                used++;
            }

            if (used == 0)
            {
                return null;
            }

            for (int i = 0; i < length; i++)
            {
                centroid[i] /= used;
            }

            NormalizeInPlace(centroid);
            return centroid;
        }
    }
}
