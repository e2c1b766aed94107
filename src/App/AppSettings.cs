/*
 * Holds a set of mutable settings with defaults: Title, Prefix and Suffix come from
 * ResourceStrings, Enabled starts true, LowerBound and UpperBound start at 200 and 5000, and the
 * other numbers start at zero.
 */
namespace App
{
    public sealed class AppSettings
    {
        public string Title { get; set; } = global::Resources.ResourceStrings.be();

        public bool Enabled { get; set; } = true;

        public double LowerBound { get; set; } = 200.0;

        public double UpperBound { get; set; } = 5000.0;

        public double Ratio { get; set; }

        public double Offset { get; set; }

        public double Gain { get; set; }

        public double Bias { get; set; }

        public double Limit { get; set; }

        public string Prefix { get; set; } = global::Resources.ResourceStrings.C();

        public string Suffix { get; set; } = global::Resources.ResourceStrings.C();
    }
}
