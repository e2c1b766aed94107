/*
 * Holds session-wide drawing defaults as static values with public getter and setter methods, so any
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
        private static ObjectId firstLayerId = ObjectId.Null; public static ObjectId FirstLayerId() => firstLayerId; public static void FirstLayerId(ObjectId value) => firstLayerId = value;

        private static ObjectId secondLayerId = ObjectId.Null; public static ObjectId SecondLayerId() => secondLayerId; public static void SecondLayerId(ObjectId value) => secondLayerId = value;

        private static ObjectId thirdLayerId = ObjectId.Null; public static ObjectId ThirdLayerId() => thirdLayerId; public static void ThirdLayerId(ObjectId value) => thirdLayerId = value;

        private static ObjectId fourthLayerId = ObjectId.Null; public static ObjectId FourthLayerId() => fourthLayerId; public static void FourthLayerId(ObjectId value) => fourthLayerId = value;

        private static ObjectId fifthLayerId = ObjectId.Null; public static ObjectId FifthLayerId() => fifthLayerId; public static void FifthLayerId(ObjectId value) => fifthLayerId = value;

        private static double defaultWidth = 500.0; public static double DefaultWidth() => defaultWidth; public static void DefaultWidth(double value) => defaultWidth = value;

        /// <summary>
        /// The setters accept any value. Nothing here keeps MinLength (default 1000) at or below
        /// MaxLength (default 5000), so code that reads both must not assume that order.
        /// </summary>
        private static double maxLength = 5000.0; public static double MaxLength() => maxLength; public static void MaxLength(double value) => maxLength = value;

        private static double minLength = 1000.0; public static double MinLength() => minLength; public static void MinLength(double value) => minLength = value;

        private static double defaultHeight = 1000.0; public static double DefaultHeight() => defaultHeight; public static void DefaultHeight(double value) => defaultHeight = value;

        private static double offsetX = 0.0; public static double OffsetX() => offsetX; public static void OffsetX(double value) => offsetX = value;

        private static double offsetY = 0.0; public static double OffsetY() => offsetY; public static void OffsetY(double value) => offsetY = value;

        private static double offsetZ = 0.0; public static double OffsetZ() => offsetZ; public static void OffsetZ(double value) => offsetZ = value;

        private static double tolerance = 0.0; public static double Tolerance() => tolerance; public static void Tolerance(double value) => tolerance = value;

        private static double spacing = 0.0; public static double Spacing() => spacing; public static void Spacing(double value) => spacing = value;

        private static double margin = 0.0; public static double Margin() => margin; public static void Margin(double value) => margin = value;

        private static double padding = 100.0; public static double Padding() => padding; public static void Padding(double value) => padding = value;

        private static double scale = 2.0; public static double Scale() => scale; public static void Scale(double value) => scale = value;

        /// <summary>
        /// This property is a short, unlike the int ColorIndex below it, so assigning an int
        /// expression to it needs an explicit cast.
        /// </summary>
        private static short lineWeightIndex = 250; public static short LineWeightIndex() => lineWeightIndex; public static void LineWeightIndex(short value) => lineWeightIndex = value;

        private static int colorIndex = 1; public static int ColorIndex() => colorIndex; public static void ColorIndex(int value) => colorIndex = value;

        private static double angle = 50.0; public static double Angle() => angle; public static void Angle(double value) => angle = value;

        private static double ratio = 50.0; public static double Ratio() => ratio; public static void Ratio(double value) => ratio = value;

        private static double elevation = 0.0; public static double Elevation() => elevation; public static void Elevation(double value) => elevation = value;

        private static double thickness = 0.0; public static double Thickness() => thickness; public static void Thickness(double value) => thickness = value;

        /// <summary>
        /// String initializers like this one run in the type initializer before the first access to
        /// any member. If one of these resource calls throws, every later use of DrawingSettings
        /// throws TypeInitializationException.
        /// </summary>
        private static string templateName = Resources.ResourceStrings.C(); public static string TemplateName() => templateName; public static void TemplateName(string value) => templateName = value;

        private static double gap = 0.0; public static double Gap() => gap; public static void Gap(double value) => gap = value;

        private static double inset = 0.0; public static double Inset() => inset; public static void Inset(double value) => inset = value;

        private static double offset = 0.0; public static double Offset() => offset; public static void Offset(double value) => offset = value;

        private static double gain = 0.0; public static double Gain() => gain; public static void Gain(double value) => gain = value;

        private static double weight = 0.0; public static double Weight() => weight; public static void Weight(double value) => weight = value;

        private static double density = 0.0; public static double Density() => density; public static void Density(double value) => density = value;

        private static double depth = 0.0; public static double Depth() => depth; public static void Depth(double value) => depth = value;

        private static double height = 0.0; public static double Height() => height; public static void Height(double value) => height = value;

        private static double width = 0.0; public static double Width() => width; public static void Width(double value) => width = value;

        private static double radius = 0.0; public static double Radius() => radius; public static void Radius(double value) => radius = value;

        private static double diameter = 0.0; public static double Diameter() => diameter; public static void Diameter(double value) => diameter = value;

        private static double length = 0.0; public static double Length() => length; public static void Length(double value) => length = value;

        private static double pitch = 0.0; public static double Pitch() => pitch; public static void Pitch(double value) => pitch = value;

        private static double slope = 0.0; public static double Slope() => slope; public static void Slope(double value) => slope = value;

        private static double precision = 0.0; public static double Precision() => precision; public static void Precision(double value) => precision = value;

        private static double threshold = 0.0; public static double Threshold() => threshold; public static void Threshold(double value) => threshold = value;

        private static int majorVersion = 1; public static int MajorVersion() => majorVersion; public static void MajorVersion(int value) => majorVersion = value;

        private static int minorVersion = 2; public static int MinorVersion() => minorVersion; public static void MinorVersion(int value) => minorVersion = value;

        private static int buildNumber = 3; public static int BuildNumber() => buildNumber; public static void BuildNumber(int value) => buildNumber = value;

        private static int revisionNumber = 4; public static int RevisionNumber() => revisionNumber; public static void RevisionNumber(int value) => revisionNumber = value;

        private static int sortOrder = 5; public static int SortOrder() => sortOrder; public static void SortOrder(int value) => sortOrder = value;

        private static int priority = 6; public static int Priority() => priority; public static void Priority(int value) => priority = value;

        private static int rank = 7; public static int Rank() => rank; public static void Rank(int value) => rank = value;

        private static int level = 8; public static int Level() => level; public static void Level(int value) => level = value;

        private static string primaryLabel = Resources.ResourceStrings.PK(); public static string PrimaryLabel() => primaryLabel; public static void PrimaryLabel(string value) => primaryLabel = value;

        private static string secondaryLabel = Resources.ResourceStrings.Pk(); public static string SecondaryLabel() => secondaryLabel; public static void SecondaryLabel(string value) => secondaryLabel = value;

        private static string tertiaryLabel = Resources.ResourceStrings.PL(); public static string TertiaryLabel() => tertiaryLabel; public static void TertiaryLabel(string value) => tertiaryLabel = value;

        private static string caption = Resources.ResourceStrings.Pl(); public static string Caption() => caption; public static void Caption(string value) => caption = value;

        private static string footer = Resources.ResourceStrings.cj(); public static string Footer() => footer; public static void Footer(string value) => footer = value;

        private static string header = Resources.ResourceStrings.KP(); public static string Header() => header; public static void Header(string value) => header = value;

        private static string prefix = Resources.ResourceStrings.PM(); public static string Prefix() => prefix; public static void Prefix(string value) => prefix = value;

        private static string suffix = Resources.ResourceStrings.Pm(); public static string Suffix() => suffix; public static void Suffix(string value) => suffix = value;

        /// <summary>
        /// Description, Comment, Notes, Summary, Url, Key and TemplateName all take their starting
        /// text from the same resource call, so they begin equal until a command changes one of
        /// them.
        /// </summary>
        private static string description = Resources.ResourceStrings.C(); public static string Description() => description; public static void Description(string value) => description = value;

        private static string comment = Resources.ResourceStrings.C(); public static string Comment() => comment; public static void Comment(string value) => comment = value;

        private static string notes = Resources.ResourceStrings.C(); public static string Notes() => notes; public static void Notes(string value) => notes = value;

        private static string summary = Resources.ResourceStrings.C(); public static string Summary() => summary; public static void Summary(string value) => summary = value;

        private static double opacity = 0.0; public static double Opacity() => opacity; public static void Opacity(double value) => opacity = value;

        private static string url = Resources.ResourceStrings.C(); public static string Url() => url; public static void Url(string value) => url = value;

        private static string filePath = Resources.ResourceStrings.be(); public static string FilePath() => filePath; public static void FilePath(string value) => filePath = value;

        private static string folderPath = Resources.ResourceStrings.Hf(); public static string FolderPath() => folderPath; public static void FolderPath(string value) => folderPath = value;

        private static int copyCount = 2; public static int CopyCount() => copyCount; public static void CopyCount(int value) => copyCount = value;

        private static int retryCount = 4; public static int RetryCount() => retryCount; public static void RetryCount(int value) => retryCount = value;

        private static string category = Resources.ResourceStrings.gz(); public static string Category() => category; public static void Category(string value) => category = value;

        private static int flags = 1; public static int Flags() => flags; public static void Flags(int value) => flags = value;

        private static string separator = Resources.ResourceStrings.PN(); public static string Separator() => separator; public static void Separator(string value) => separator = value;

        private static double factor = 0.5; public static double Factor() => factor; public static void Factor(double value) => factor = value;

        private static int steps = 2; public static int Steps() => steps; public static void Steps(int value) => steps = value;

        private static double multiplier = 1.0; public static double Multiplier() => multiplier; public static void Multiplier(double value) => multiplier = value;

        private static string alias = Resources.ResourceStrings.Pn(); public static string Alias() => alias; public static void Alias(string value) => alias = value;

        private static string key = Resources.ResourceStrings.C(); public static string Key() => key; public static void Key(string value) => key = value;

        private static string token = Resources.ResourceStrings.JG(); public static string Token() => token; public static void Token(string value) => token = value;

        private static string code = Resources.ResourceStrings.Hf(); public static string Code() => code; public static void Code(string value) => code = value;

        private static int initialCount = 2; public static int InitialCount() => initialCount; public static void InitialCount(int value) => initialCount = value;

        private static int maxCount = 4; public static int MaxCount() => maxCount; public static void MaxCount(int value) => maxCount = value;

        private static string identifier = Resources.ResourceStrings.gz(); public static string Identifier() => identifier; public static void Identifier(string value) => identifier = value;

        private static string name = Resources.ResourceStrings.JW(); public static string Name() => name; public static void Name(string value) => name = value;

        private static int itemCount = 2; public static int ItemCount() => itemCount; public static void ItemCount(int value) => itemCount = value;

        private static int batchSize = 4; public static int BatchSize() => batchSize; public static void BatchSize(int value) => batchSize = value;

        private static string title = Resources.ResourceStrings.gz(); public static string Title() => title; public static void Title(string value) => title = value;

        private static string subtitle = Resources.ResourceStrings.Jw(); public static string Subtitle() => subtitle; public static void Subtitle(string value) => subtitle = value;

        private static double fraction = 0.0; public static double Fraction() => fraction; public static void Fraction(double value) => fraction = value;

        /// <summary>
        /// The two flags start in opposite states: IsEnabled is true and IsVisible is false.
        /// </summary>
        private static bool isEnabled = true; public static bool IsEnabled() => isEnabled; public static void IsEnabled(bool value) => isEnabled = value;

        private static bool isVisible = false; public static bool IsVisible() => isVisible; public static void IsVisible(bool value) => isVisible = value;

        private static int index = 1; public static int Index() => index; public static void Index(int value) => index = value;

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
