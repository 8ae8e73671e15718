/*
 * Stateless sizing helpers for a panel: clamping a saved width, splitting widths and rows into
 * tiles and header columns, cutting text to fit with an ellipsis, and timing a scrolling text
 * offset.
 */
using System;
using System.Globalization;

namespace Stencil
{
    public static class PanelLayout
    {
        public const float DefaultWidth = 465f;
        public const float MinWidth = 360f;
        public const float MaxWidth = 1000f;

        /// <summary>
        /// NaN or infinity gives the default; anything else is clamped, so 200 becomes 360.
        /// </summary>
        public static float NormalizeWidth(float width)
        {
            if (float.IsNaN(width) || float.IsInfinity(width))
            {
                return DefaultWidth;
            }

            return Math.Max(MinWidth, Math.Min(MaxWidth, width));
        }

        public static float ReadWidth(string savedWidth)
        {
            float width;
            // Invariant-culture parsing reads a saved width the same under any locale; null or
            // unparsable text gives the default.
            return float.TryParse(savedWidth, NumberStyles.Float, CultureInfo.InvariantCulture, out width)
                ? NormalizeWidth(width)
                : DefaultWidth;
        }

        public static float TileWidth(float availableWidth)
        {
            // Two tiles with an 8-unit gap: 408 available gives 200 each.
            return Math.Max(0f, (availableWidth - 8f) * 0.5f);
        }

        public static void HeaderColumns(FloatRect row, float titleWidth, float unitWidth, out FloatRect title, out FloatRect name, out FloatRect unit)
        {
            title = name = unit = default(FloatRect);
            if (row.Width <= 0f || row.Height <= 0f)
            {
                return;
            }

            // Title is capped at 40% and unit at 20% of the row, and name is centred between
            // margins equal to the larger of the two plus 8. Example: row 400, title 120, unit 50
            // gives margins of 128 and a name width of 144.
            titleWidth = Math.Max(0f, Math.Min(titleWidth, row.Width * 0.4f));
            unitWidth = Math.Max(0f, Math.Min(unitWidth, row.Width * 0.2f));
            var outer = Math.Max(titleWidth, unitWidth) + 8f;
            if (titleWidth > 0f)
            {
                title = new FloatRect(row.X, row.Y, titleWidth, row.Height);
            }
            if (unitWidth > 0f)
            {
                unit = new FloatRect(row.X + row.Width - unitWidth, row.Y, unitWidth, row.Height);
            }

            var center = row.Width - (outer * 2f);
            if (center > 0f)
            {
                name = new FloatRect(row.X + outer, row.Y, center, row.Height);
            }
        }

        public static string Ellipsize(string text, float availableWidth, Func<string, float> measure)
        {
            if (string.IsNullOrEmpty(text) || availableWidth <= 0f) return string.Empty;
            if (measure(text) <= availableWidth) return text;
            if (measure("…") > availableWidth) return string.Empty;

            // A binary search over text element boundaries finds the longest prefix that fits with
            // the ellipsis, so combining sequences are never split.
            var boundaries = System.Globalization.StringInfo.ParseCombiningCharacters(text);
            int low = 0, high = boundaries.Length;
            while (low < high)
            {
                var mid = (low + high + 1) / 2;
                var end = mid == boundaries.Length ? text.Length : boundaries[mid];
                if (measure(text.Substring(0, end) + "…") <= availableWidth) low = mid;
                else high = mid - 1;
            }
            return text.Substring(0, low == boundaries.Length ? text.Length : boundaries[low]) + "…";
        }

        /// <summary>
        /// Holds at 0 for 0.6 s, scrolls at 40 units per second, pauses 1 s, scrolls back, then
        /// repeats. Example: an overflow of 80 gives a 6 s cycle, and a hover of 1.6 s gives 40.
        /// </summary>
        public static float MarqueeOffset(float textWidth, float viewportWidth, float hoverSeconds)
        {
            var max = Math.Max(0f, textWidth - viewportWidth);
            if (max <= 0f || hoverSeconds <= 0.6f) return 0f;
            var forward = max / 40f;
            var phase = (hoverSeconds - 0.6f) % ((forward + 1f) * 2f);
            if (phase < forward) return phase * 40f;
            phase -= forward;
            if (phase < 1f) return max;
            phase -= 1f;
            return phase < forward ? max - phase * 40f : 0f;
        }

    }
}
