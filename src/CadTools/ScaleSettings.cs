/*
 * Holds a sheet type, a scale, seven paper sizes in millimetres and a notes text. Sheet type and
 * notes default to ResourceStrings values and the scale to 1000, while every size has no
 * initializer and reads as 0 until set.
 */
using Resources;

namespace CadTools
{
    public sealed class ScaleSettings
    {
        public string SheetType
        {
            get;
            set;
        } = ResourceStrings.be();
        public double Scale
        {
            get;
            set;
        } = 1000.0;
        public double PrimaryHeightMm
        {
            get;
            set;
        }
        public double SecondaryHeightMm
        {
            get;
            set;
        }
        public double TertiaryHeightMm
        {
            get;
            set;
        }
        public double TitleHeightMm
        {
            get;
            set;
        }
        public double MarkRadiusMm
        {
            get;
            set;
        }
        public double OffsetMm
        {
            get;
            set;
        }
        public double SpacingMm
        {
            get;
            set;
        }
        public string Notes
        {
            get;
            set;
        } = ResourceStrings.C();
    }
}
