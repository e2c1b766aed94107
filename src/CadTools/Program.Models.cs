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

        public string GetLabel() => Label;
        public void SetLabel(string value) => Label = value;
        public double GetWidth() => Width;
        public void SetWidth(double value) => Width = value;
        public double GetHeight() => Height;
        public void SetHeight(double value) => Height = value;
        public double GetDepth() => Depth;
        public void SetDepth(double value) => Depth = value;
    }

    public sealed class Node
    {
        public int Level { get; set; } = 1;
        public string Title { get; set; } = "";
        public List<Frame> Children { get; set; } = new List<Frame>();
        public string Kind { get; set; } = "";
        public bool Visible { get; set; } = true;
        public string Tag { get; set; } = "";

        public int GetLevel() => Level;
        public void SetLevel(int value) => Level = value;
        public string GetTitle() => Title;
        public void SetTitle(string value) => Title = value;
        public List<Frame> GetChildren() => Children;
        public void SetChildren(List<Frame> value) => Children = value;
        public string GetKind() => Kind;
        public void SetKind(string value) => Kind = value;
        public void SetVisible(bool value) => Visible = value;
        public string GetTag() => Tag;
        public void SetTag(string value) => Tag = value;
    }

    public sealed class Curve2
    {
        public ShapeKind Source { get; set; }
        /// <summary>
        /// Each tuple stores Y before X, so positional tuples must pass the vertical coordinate
        /// first. The list can be replaced and its contents stay mutable.
        /// </summary>
        public List<(double Y, double X)> Points { get; set; } = new List<(double Y, double X)>();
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

        public ShapeKind GetSource() => Source;
        public void SetSource(ShapeKind value) => Source = value;
        public byte GetOpacity() => Opacity;
        public void SetOpacity(byte value) => Opacity = value;
        public byte GetLayer() => Layer;
        public void SetLayer(byte value) => Layer = value;
        public byte GetOrder() => Order;
        public void SetOrder(byte value) => Order = value;
        public bool GetClosed() => Closed;
        public void SetClosed(bool value) => Closed = value;
        public double GetTension() => Tension;
        public void SetTension(double value) => Tension = value;
        public string GetCaption() => Caption;
        public void SetCaption(string value) => Caption = value;
        public double GetSpeed() => Speed;
        public void SetSpeed(double value) => Speed = value;
        public double GetScale() => Scale;
        public void SetScale(double value) => Scale = value;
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

        public double GetStartX() => StartX;
        public void SetStartX(double value) => StartX = value;
        public double GetEndX() => EndX;
        public void SetEndX(double value) => EndX = value;
        public double GetEndY() => EndY;
        public void SetEndY(double value) => EndY = value;
        public double GetStartY() => StartY;
        public void SetStartY(double value) => StartY = value;
        public string GetName() => Name;
        public void SetName(string value) => Name = value;
        public bool GetEnabled() => Enabled;
        public void SetEnabled(bool value) => Enabled = value;
        public List<Curve2> GetCurves() => Curves;
        public void SetCurves(List<Curve2> value) => Curves = value;
        public double GetWidth() => Width;
        public double GetHeight() => Height;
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

        public string GetTitle() => Title;
        public void SetTitle(string value) => Title = value;
        public string GetSubtitle() => Subtitle;
        public void SetSubtitle(string value) => Subtitle = value;
        public double GetMargin() => Margin;
        public void SetMargin(double value) => Margin = value;
        public bool GetShowGrid() => ShowGrid;
        public void SetShowGrid(bool value) => ShowGrid = value;
        public double GetTimeout() => Timeout;
        public void SetTimeout(double value) => Timeout = value;
        public string GetFooter() => Footer;
        public void SetFooter(string value) => Footer = value;
        public bool GetShowLegend() => ShowLegend;
        public void SetShowLegend(bool value) => ShowLegend = value;
        public bool GetAnimate() => Animate;
        public void SetAnimate(bool value) => Animate = value;
    }
}
