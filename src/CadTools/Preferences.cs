/*
 * Mutable panel settings whose initialisers give a new instance its starting state: enabled,
 * pinned, read-only and not hidden, with Size and Priority 17 and Layer 4.
 */
namespace CadTools
{
    public sealed class Preferences
    {
        public string Label { get; set; } = Resources.ResourceStrings.C();

        /// <summary>
        /// PrimaryMode and Anchor start at their enum's zero value, while SecondaryMode starts at
        /// Standard.
        /// </summary>
        public ViewMode PrimaryMode { get; set; }

        public int Size { get; set; } = 17;

        public bool Enabled { get; set; } = true;

        public bool IsHidden { get; set; } = false;

        public ViewMode SecondaryMode { get; set; } = ViewMode.Standard;

        public int Priority { get; set; } = 17;

        public bool IsPinned { get; set; } = true;

        public SortOrder Anchor { get; set; }

        public string Tooltip { get; set; } = Resources.ResourceStrings.In();

        /// <summary>
        /// X, Y and Z start at fixed non-zero values, while Scale, Opacity, Spacing and Tilt start
        /// at 0.0.
        /// </summary>
        public double X { get; set; } = -279.0;

        public double Y { get; set; } = 175.0;

        public double Z { get; set; } = -379.0;

        public double Scale { get; set; }

        public double Opacity { get; set; }

        public double Spacing { get; set; }

        public double Tilt { get; set; }

        public short Layer { get; set; } = 4;

        public bool IsExpanded { get; set; }

        public bool IsReadOnly { get; set; } = true;
    }
}
