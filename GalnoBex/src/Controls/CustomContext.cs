/*
 * Plain data holder that pairs a display string and an integer value with a menu image and a
 * default flag, all set by the constructor and still writable.
 */
using System.Drawing;

namespace GalnoBex.Controls
{
    public class CustomContext
    {
        public string Display { get; set; }
        public int Value { get; set; }
        public Image MenuImage { get; set; }
        public bool IsDefault { get; set; }

        public CustomContext(string display, int value, Image menuImage, bool isDefault)
        {
            Display = display;
            Value = value;
            MenuImage = menuImage;
            IsDefault = isDefault;
        }
    }
}
