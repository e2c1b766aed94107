/*
 * Holds session-wide drawing defaults as static auto-properties with public setters, so any
 * command can overwrite a value and every later reader in the process sees that change. Layer ids
 * start unset, numeric settings start from literal defaults, and text settings start from resource
 * calls that run once, when the type is first touched. ResolveLabel looks up a resource string
 * again on each call, and four query methods return fixed results.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadTools
{
    /// <summary>
    /// Because the class is static, one copy of every value is shared by all drawings and commands
    /// in the process. Nothing in this class resets the values between documents, and access to
    /// them is not synchronized.
    /// </summary>
    [BuildTier(1)]
    [Tag(0)]
    public static class DrawingSettings
    {
        /// <summary>
        /// All five layer ids start as ObjectId.Null and stay that way until a command assigns one.
        /// Callers should test IsNull before opening an id, because an unassigned slot holds no
        /// layer.
        /// </summary>
        public static ObjectId FirstLayerId { get; set; } = ObjectId.Null;

        public static ObjectId SecondLayerId { get; set; } = ObjectId.Null;

        public static ObjectId ThirdLayerId { get; set; } = ObjectId.Null;

        public static ObjectId FourthLayerId { get; set; } = ObjectId.Null;

        public static ObjectId FifthLayerId { get; set; } = ObjectId.Null;

        public static double DefaultWidth { get; set; } = 500.0;

        /// <summary>
        /// The setters accept any value. Nothing here keeps MinLength (default 1000) at or below
        /// MaxLength (default 5000), so code that reads both must not assume that order.
        /// </summary>
        public static double MaxLength { get; set; } = 5000.0;

        public static double MinLength { get; set; } = 1000.0;

        public static double DefaultHeight { get; set; } = 1000.0;

        public static double OffsetX { get; set; } = 0.0;

        public static double OffsetY { get; set; } = 0.0;

        public static double OffsetZ { get; set; } = 0.0;

        public static double Tolerance { get; set; } = 0.0;

        public static double Spacing { get; set; } = 0.0;

        public static double Margin { get; set; } = 0.0;

        public static double Padding { get; set; } = 100.0;

        public static double Scale { get; set; } = 2.0;

        /// <summary>
        /// This property is a short, unlike the int ColorIndex below it, so assigning an int
        /// expression to it needs an explicit cast.
        /// </summary>
        public static short LineWeightIndex { get; set; } = 250;

        public static int ColorIndex { get; set; } = 1;

        public static double Angle { get; set; } = 50.0;

        public static double Ratio { get; set; } = 50.0;

        public static double Elevation { get; set; } = 0.0;

        public static double Thickness { get; set; } = 0.0;

        /// <summary>
        /// String initializers like this one run in the type initializer before the first access to
        /// any member. If one of these resource calls throws, every later use of DrawingSettings
        /// throws TypeInitializationException.
        /// </summary>
        public static string TemplateName { get; set; } = Resources.ResourceStrings.C();

        public static double Gap { get; set; } = 0.0;

        public static double Inset { get; set; } = 0.0;

        public static double Offset { get; set; } = 0.0;

        public static double Gain { get; set; } = 0.0;

        public static double Weight { get; set; } = 0.0;

        public static double Density { get; set; } = 0.0;

        public static double Depth { get; set; } = 0.0;

        public static double Height { get; set; } = 0.0;

        public static double Width { get; set; } = 0.0;

        public static double Radius { get; set; } = 0.0;

        public static double Diameter { get; set; } = 0.0;

        public static double Length { get; set; } = 0.0;

        public static double Pitch { get; set; } = 0.0;

        public static double Slope { get; set; } = 0.0;

        public static double Precision { get; set; } = 0.0;

        public static double Threshold { get; set; } = 0.0;

        public static int MajorVersion { get; set; } = 1;

        public static int MinorVersion { get; set; } = 2;

        public static int BuildNumber { get; set; } = 3;

        public static int RevisionNumber { get; set; } = 4;

        public static int SortOrder { get; set; } = 5;

        public static int Priority { get; set; } = 6;

        public static int Rank { get; set; } = 7;

        public static int Level { get; set; } = 8;

        public static string PrimaryLabel { get; set; } = Resources.ResourceStrings.PK();

        public static string SecondaryLabel { get; set; } = Resources.ResourceStrings.Pk();

        public static string TertiaryLabel { get; set; } = Resources.ResourceStrings.PL();

        public static string Caption { get; set; } = Resources.ResourceStrings.Pl();

        public static string Footer { get; set; } = Resources.ResourceStrings.cj();

        public static string Header { get; set; } = Resources.ResourceStrings.KP();

        public static string Prefix { get; set; } = Resources.ResourceStrings.PM();

        public static string Suffix { get; set; } = Resources.ResourceStrings.Pm();

        /// <summary>
        /// Description, Comment, Notes, Summary, Url, Key and TemplateName all take their starting
        /// text from the same resource call, so they begin equal until a command changes one of
        /// them.
        /// </summary>
        public static string Description { get; set; } = Resources.ResourceStrings.C();

        public static string Comment { get; set; } = Resources.ResourceStrings.C();

        public static string Notes { get; set; } = Resources.ResourceStrings.C();

        public static string Summary { get; set; } = Resources.ResourceStrings.C();

        public static double Opacity { get; set; } = 0.0;

        public static string Url { get; set; } = Resources.ResourceStrings.C();

        public static string FilePath { get; set; } = Resources.ResourceStrings.be();

        public static string FolderPath { get; set; } = Resources.ResourceStrings.Hf();

        public static int CopyCount { get; set; } = 2;

        public static int RetryCount { get; set; } = 4;

        public static string Category { get; set; } = Resources.ResourceStrings.gz();

        public static int Flags { get; set; } = 1;

        public static string Separator { get; set; } = Resources.ResourceStrings.PN();

        public static double Factor { get; set; } = 0.5;

        public static int Steps { get; set; } = 2;

        public static double Multiplier { get; set; } = 1.0;

        public static string Alias { get; set; } = Resources.ResourceStrings.Pn();

        public static string Key { get; set; } = Resources.ResourceStrings.C();

        public static string Token { get; set; } = Resources.ResourceStrings.JG();

        public static string Code { get; set; } = Resources.ResourceStrings.Hf();

        public static int InitialCount { get; set; } = 2;

        public static int MaxCount { get; set; } = 4;

        public static string Identifier { get; set; } = Resources.ResourceStrings.gz();

        public static string Name { get; set; } = Resources.ResourceStrings.JW();

        public static int ItemCount { get; set; } = 2;

        public static int BatchSize { get; set; } = 4;

        public static string Title { get; set; } = Resources.ResourceStrings.gz();

        public static string Subtitle { get; set; } = Resources.ResourceStrings.Jw();

        public static double Fraction { get; set; } = 0.0;

        /// <summary>
        /// The two flags start in opposite states: IsEnabled is true and IsVisible is false.
        /// </summary>
        public static bool IsEnabled { get; set; } = true;

        public static bool IsVisible { get; set; } = false;

        public static int Index { get; set; } = 1;

        /// <summary>
        /// Returns true without reading any stored setting, so a caller that branches on it always
        /// takes the true path. IsLoaded, CanEdit and CanSave below behave the same way.
        /// </summary>
        public static bool IsReady()
        {
            return true;
        }

        public static bool IsLoaded()
        {
            return true;
        }

        public static bool CanEdit()
        {
            return true;
        }

        public static bool CanSave()
        {
            return true;
        }

        /// <summary>
        /// Maps an integer code to a resource string. Nothing is cached, so each call fetches the
        /// string again and reflects the current resource lookup.
        /// </summary>
        public static string ResolveLabel(int code)
        {
            string text;
            // Only 1, 3 and 4 have their own labels. For example, ResolveLabel(3) returns the
            // second resource string, while ResolveLabel(2) falls through to the default branch.
            switch (code)
            {
                case 1:
                    text = Resources.ResourceStrings.GG();
                    break;
                case 3:
                    text = Resources.ResourceStrings.ji();
                    break;
                case 4:
                    text = Resources.ResourceStrings.jf();
                    break;
                // The default branch covers 0, 2, negative codes and anything above 4, so this
                // method never fails on an unknown code and always returns the fallback string
                // instead.
                default:
                    text = Resources.ResourceStrings.jF();
                    break;
            }
            return text;
        }
    }
}
