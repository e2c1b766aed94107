/*
 * Holds page layout parameters as a mutable property bag. The sheet type and frame style default
 * to resource strings, the scale defaults to 500, and every margin, frame size and offset starts
 * at zero.
 */
using Resources;

namespace CadTools {
    public sealed class LayoutSettings {
        public string SheetType { get; set; } = ResourceStrings.TipoHojaDefecto();

        public double Scale { get; set; } = 500.0;

        public double MarginLeft { get; set; }

        public double MarginRight { get; set; }

        public double MarginTop { get; set; }

        public double MarginBottom { get; set; }

        public double FrameWidth { get; set; }

        public double FrameHeight { get; set; }

        public double OffsetX { get; set; }

        public double OffsetY { get; set; }

        public string FrameStyle { get; set; } = ResourceStrings.EstiloMarcoDefecto();
    }
}
