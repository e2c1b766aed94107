/*
 * Holds one label's title, its four box edges and an on/off flag, with nothing checking that the
 * edges agree.
 */
using Resources;

namespace App
{
    public sealed class LabelBox
    {
        public string Title { get; set; } = ResourceStrings.C();

        public double Left { get; set; }

        public double Right { get; set; }

        public double Top { get; set; }

        public double Bottom { get; set; }

        public bool IsEnabled { get; set; }
    }
}
