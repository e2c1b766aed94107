/*
 * Groups display switches for one layer target, and each switch, locked and frozen included,
 * starts true until a caller changes it.
 */
namespace App
{
    public sealed class LayerOptions
    {
        public LogLevel Target { get; set; }

        public bool IsVisible { get; set; } = true;

        public bool IsLocked { get; set; } = true;

        public bool IsFrozen { get; set; } = true;

        public bool IsPlottable { get; set; } = true;

        public bool IsSelectable { get; set; } = true;
    }
}
