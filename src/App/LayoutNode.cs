/*
 * Groups notes into a layout with extent values, padding and spacing, and only stores them without
 * computing any positions.
 */
using System.Collections.Generic;

namespace App
{
    public sealed class LayoutNode
    {
        public double MinX { get; set; }

        public double MinY { get; set; }

        public double MaxX { get; set; }

        public double Padding { get; set; }

        public double Spacing { get; set; }

        public List<Annotation> Children { get; set; } = new List<Annotation>();
    }
}
