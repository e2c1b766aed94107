/*
 * Mutable settings with a parameterless constructor. Mode, Limit, MinValue and MaxValue are
 * nullable and start null. IsVisible starts true, IsLocked and IsSorted start false, and Page
 * starts at zero.
 */
namespace CadTools
{
    public sealed class QueryOptions
    {
        public string Title { get; set; } = Resources.ResourceStrings.C();

        public string Subtitle { get; set; } = Resources.ResourceStrings.C();

        public bool IsLocked { get; set; }

        public ViewMode? Mode { get; set; }

        public int? Limit { get; set; }

        public bool IsVisible { get; set; } = true;

        public bool IsSorted { get; set; }

        public int Page { get; set; }

        public double? MinValue { get; set; }

        public double? MaxValue { get; set; }

        public string Filter { get; set; } = Resources.ResourceStrings.C();
    }
}
