/*
 * Lists the flat indices of square-grid cells that fall inside a circle, and checks that arrays
 * match the grid size.
 */
namespace ZalraRia.Thing.WorldAdmin
{
    using System;
    using System.Collections.Generic;

    // Pure, row-major cell enumeration for a circle centered at grid (centerX,
    // centerY), with grid offsets scaled by spacing. Cells exactly on the radius
    // are included (<=).
    public static class TerrainCells
    {
        /// <summary>
        /// Because this is an iterator, the argument checks run only when enumeration starts.
        /// Example: pitch 3, center (1,1), radius 1 and spacing 1 yield 1, 3, 4, 5 and 7.
        /// </summary>
        public static IEnumerable<int> InRadius(int pitch, float centerX, float centerY, float radius, float spacing)
        {
            if (pitch <= 0 || pitch > 1024 || !Finite(centerX) || !Finite(centerY) ||
                !Finite(radius) || radius < 0f || !Finite(spacing) || spacing <= 0f)
                throw new ArgumentOutOfRangeException("pitch", "Invalid terrain grid.");
            float squaredRadius = radius * radius;
            for (int z = 0; z < pitch; z++)
            for (int x = 0; x < pitch; x++)
            {
                float dx = (x - centerX) * spacing;
                float dz = (z - centerY) * spacing;
                if (dx * dx + dz * dz <= squaredRadius) yield return z * pitch + x;
            }
        }

        /// <summary>
        /// True only when at least one length is given and every length equals pitch squared, so
        /// pitch 4 needs 16.
        /// </summary>
        public static bool Shape(int pitch, params int[] lengths)
        {
            if (pitch <= 0 || pitch > 1024) return false;
            foreach (int length in lengths) if (length != checked(pitch * pitch)) return false;
            return lengths.Length != 0;
        }

        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
