/*
 * Classifies a color by which of its channels are dominant, then shifts those channels. A channel
 * counts as dominant when it plus 50 is greater than each of the other two. Several channels can
 * be dominant at once, and for near-gray colors all three are. Darken uses the three tests to
 * raise the dominant channels, or to lower every channel when all three are dominant.
 */
namespace GalnoBex.Drawing
{
    public static class ColorExtension
    {
        public static bool IsRedDominate(this Color sourceColor)
        {
            return sourceColor.R + 50 > sourceColor.G && sourceColor.R + 50 > sourceColor.B;
        }
        public static bool IsGreenDominate(this Color sourceColor)
        {
            return sourceColor.G + 50 > sourceColor.R && sourceColor.G + 50 > sourceColor.B;
        }
        public static bool IsBlueDominate(this Color sourceColor)
        {
            return sourceColor.B + 50 > sourceColor.R && sourceColor.B + 50 > sourceColor.G;
        }
        public static Color Darken(this Color sourceColor, int factor)
        {
            int red = sourceColor.R;
            int green = sourceColor.G;
            int blue = sourceColor.B;

            bool redDom = sourceColor.IsRedDominate();
            bool greenDom = sourceColor.IsGreenDominate();
            bool blueDom = sourceColor.IsBlueDominate();

            // All three tests pass only when no channel leads another by 50 or more, and then the
            // factor is negated so every channel drops; for example (128,128,128) with factor 30
            // becomes (98,98,98).
            if(greenDom && redDom && blueDom)
            {
                factor = -factor;
            }

            if (redDom)
            {
                red = red + factor;
                // On overflow the channel is clamped to 255 and half the factor, by integer
                // division, is taken from each non-dominant channel instead; for example
                // (200,100,50) with factor 80 gives red 280, clamped to 255, then green 60 and
                // blue 10.
                if (red > 255)
                {
                    red = 255;
                    if (!greenDom)
                    {
                        green -= factor / 2;
                    }
                    if (!blueDom)
                    {
                        blue -= factor / 2;
                    }
                }
            }
            if (greenDom)
            {

                green = green + factor;
                if (green > 255)
                {
                    green = 255;
                    if (!redDom)
                    {
                        red -= factor / 2;
                    }
                    if (!blueDom)
                    {
                        blue -= factor / 2;
                    }
                }
            }
            if (blueDom)
            {
                blue = blue + factor;
                if (blue > 255)
                {
                    blue = 255;
                    if (!redDom)
                    {
                        red -= factor / 2;
                    }
                    if (!greenDom)
                    {
                        green -= factor / 2;
                    }
                }
            }

            // Only the low end is clamped here, since each branch above already caps at 255 any
            // channel it raises.
            if (red < 0)
            {
                red = 0;
            }
            if (green < 0)
            {
                green = 0;
            }
            if (blue < 0)
            {
                blue = 0;
            }
            // The three-argument FromArgb yields an opaque color, so the source alpha is not
            // carried over.
            return Color.FromArgb(red, green, blue);
        }



    }
}
