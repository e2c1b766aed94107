// Stand-in for the CAD host's colour types (Autodesk.AutoCAD.Colors): an index (ACI) or RGB colour. Not the host.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, None = 200 }

    public sealed class Color
    {
        public ColorMethod ColorMethod { get; private set; }
        public short ColorIndex { get; private set; }
        public byte Red { get; private set; }
        public byte Green { get; private set; }
        public byte Blue { get; private set; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(Red, Green, Blue);

        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (method == ColorMethod.ByLayer) index = 256;
            if (method == ColorMethod.ByBlock) index = 0;
            var c = new Color { ColorMethod = method, ColorIndex = index };
            // Only indexes 1 to 6, 8 and 9 get their palette colour; every other index, such as 10
            // or 250, reads as white here, unlike AutoCAD's full palette.
            var rgb = index == 1 ? 0xFF0000 : index == 2 ? 0xFFFF00 : index == 3 ? 0x00FF00 : index == 4 ? 0x00FFFF
                    : index == 5 ? 0x0000FF : index == 6 ? 0xFF00FF : index == 8 ? 0x808080 : index == 9 ? 0xC0C0C0 : 0xFFFFFF;
            c.Red = (byte)(rgb >> 16); c.Green = (byte)(rgb >> 8); c.Blue = (byte)rgb;
            return c;
        }

        public static Color FromRgb(byte r, byte g, byte b) => new Color { ColorMethod = ColorMethod.ByColor, ColorIndex = 256, Red = r, Green = g, Blue = b };
        public static Color FromColor(System.Drawing.Color c) => FromRgb(c.R, c.G, c.B);
        public override string ToString() => ColorMethod == ColorMethod.ByColor ? $"{Red},{Green},{Blue}" : ColorMethod == ColorMethod.ByLayer ? "BYLAYER" : ColorIndex.ToString();
    }

    public struct EntityColor
    {
        public byte Red, Green, Blue;
        public EntityColor(byte r, byte g, byte b) { Red = r; Green = g; Blue = b; }
    }
}
