/*
 * Parses pickup-radius commands and decides whether a wanted radius still needs applying.
 */
namespace ZalraRia.Thing.WorldAdmin
{
    using System;
    using System.Globalization;

    // Bounded request syntax and apply predicate for the pickup radius.
    public static class PickupRadius
    {
        public const float Min = 1f;
        public const float Max = 10f;

        public static bool TryParse(string text, out float? radius)
        {
            radius = null;
            string value = (text ?? "").Trim();
            // "reset" succeeds with a null radius, which Reapply treats as nothing to apply.
            if (value.Equals("reset", StringComparison.OrdinalIgnoreCase)) return true;

            float parsed;
            // AllowDecimalPoint rejects signs, exponents and group separators, and the value must
            // lie in 1 to 10 inclusive.
            if (!float.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out parsed) ||
                !(parsed >= Min) || !(parsed <= Max))
                return false;
            radius = parsed;
            return true;
        }

        public static bool Reapply(float? wanted, float live)
        {
            // Differences of 0.001 or less count as already applied.
            return wanted.HasValue && Math.Abs(wanted.Value - live) > 0.001f;
        }
    }
}
