/*
 * Mutable text marker over the Start to End range; nothing here keeps Start at or below End.
 */
namespace CadTools
{
    public sealed class Marker
    {
        public int Index { get; set; }

        public double Start { get; set; }

        public double End { get; set; }

        public string Text { get; set; } = Resources.ResourceStrings.IO();

        public string Hint { get; set; } = Resources.ResourceStrings.C();
    }
}
