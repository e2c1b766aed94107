/*
 * Plain data classes with property defaults and no behaviour beyond one derived size. A Node holds
 * a list of Frame dimension sets, a Panel2 holds Curve2 point lists within its start and end
 * coordinates, and Options carries display settings.
 */
using System;
using System.Collections.Generic;

namespace CadTools
{
    public sealed class Frame
    {
        public string Label { get; set; } = "";
        public double Width { get; set; } = 0.0;
        public double Height { get; set; } = 0.0;
        public double Depth { get; set; } = 0.0;
    }

    public sealed class Node
    {
        public int Level { get; set; } = 1;
        public string Title { get; set; } = "";
        public List<Frame> Children { get; set; } = new List<Frame>();
        public string Kind { get; set; } = "";
        public bool Visible { get; set; } = true;
        public string Tag { get; set; } = "";
    }

    public sealed class Curve2
    {
        public S Source { get; set; }
        /// <summary>
        /// Each tuple stores Y before X, so positional tuples must pass the vertical coordinate
        /// first. The list can only be replaced during initialization, but its contents stay
        /// mutable.
        /// </summary>
        public List<(double Y, double X)> Points { get; init; } = new List<(double Y, double X)>();
        public byte Opacity { get; set; } = 0;
        public byte Layer { get; set; } = 0;
        public byte Order { get; set; } = 0;
        public bool Closed { get; set; } = true;
        public double Tension { get; set; } = 0.22;
        public string Caption { get; set; } = "";
        public double Speed { get; set; } = 1.0;
        /// <summary>
        /// Unlike Speed, this has no default, so a new curve starts with Scale 0.
        /// </summary>
        public double Scale { get; set; }
    }

    public sealed class Panel2
    {
        public double StartX { get; set; }
        public double EndX { get; set; }
        public double EndY { get; set; }
        public double StartY { get; set; }
        public string Name { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public List<Curve2> Curves { get; set; } = new List<Curve2>();
        /// <summary>
        /// The width is clamped to at least 1e-6 so dividing by it never divides by zero. For
        /// StartX 5 and EndX 3 the result is 1e-6, not -2.
        /// </summary>
        public double Width => Math.Max(1e-6, EndX - StartX);
        public double Height => Math.Max(1e-6, EndY - StartY);
    }

    public sealed class Options
    {
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public double Margin { get; set; } = 10;
        public bool ShowGrid { get; set; } = true;

        public double Timeout { get; set; } = 500;
        public string Footer { get; set; } = "Simplex";
        public bool ShowLegend { get; set; } = true;
        public bool Animate { get; set; } = true;
    }
}
