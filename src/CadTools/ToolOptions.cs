/*
 * A mutable bag of settings with a property for each value: seventeen
 * boolean switches, five text values, row and column limits, a scale, a separator and a default
 * file name. Setters assign without any checks. Each new instance starts from the defaults set in
 * the field initializers.
 */
namespace CadTools;

public sealed class ToolOptions
{
    /// <summary>
    /// Eleven switches start true; flag6, flag9, flag10, flag11, flag15 and flag16 start false by
    /// the bool default.
    /// </summary>
    private bool flag1 = true;
    private bool flag2 = true;
    private bool flag3 = true;
    private bool flag4 = true;
    private bool flag5 = true;
    private bool flag6;
    private bool flag7 = true;
    private bool flag8 = true;
    private bool flag9;
    private bool flag10;
    private bool flag11;
    private bool flag12 = true;
    private bool flag13 = true;
    private bool flag14 = true;
    private bool flag15;
    private bool flag16;
    private bool flag17 = true;
    /// <summary>
    /// Text defaults are read from resource strings each time an instance is constructed, not once
    /// per type.
    /// </summary>
    private string titleText = Resources.ResourceStrings.js();
    private string footerText = Resources.ResourceStrings.gz();
    private string headerText = Resources.ResourceStrings.jT();
    private string prefixText = Resources.ResourceStrings.jt();
    private string suffixText = Resources.ResourceStrings.jU();
    /// <summary>
    /// The defaults allow 2 rows by 4 columns; the setters accept zero or negative values
    /// unchanged.
    /// </summary>
    private int maxRows = 2;
    private int maxColumns = 4;
    /// <summary>
    /// Scale starts at 0.0, not 1, so any product with it is zero until Scale is set.
    /// </summary>
    private double scale;
    private string separator = Resources.ResourceStrings.ju();
    private string defaultFileName = Resources.ResourceStrings.Fh();

    /// <summary>
    /// Each property returns the stored field as is, and each set overwrites it with no
    /// validation.
    /// </summary>
    public bool ShowVertex { get => flag1; set => flag1 = value; }
    public bool ShowSegment { get => flag2; set => flag2 = value; }
    public bool ShowDistance { get => flag3; set => flag3 = value; }
    public bool ShowInteriorAngle { get => flag4; set => flag4 = value; }
    public bool ShowAzimuth { get => flag5; set => flag5 = value; }
    public bool ShowBearing { get => flag6; set => flag6 = value; }
    public bool ShowX { get => flag7; set => flag7 = value; }
    public bool ShowY { get => flag8; set => flag8 = value; }
    public bool ShowZ { get => flag9; set => flag9 = value; }
    public bool ShowGeographic { get => flag10; set => flag10 = value; }
    public bool ShowDeltas { get => flag11; set => flag11 = value; }
    public bool ShowSummary { get => flag12; set => flag12 = value; }
    public bool LabelVertices { get => flag13; set => flag13 = value; }
    public bool LabelDistances { get => flag14; set => flag14 = value; }
    public bool LabelAzimuths { get => flag15; set => flag15 = value; }
    public bool LabelAngles { get => flag16; set => flag16 = value; }
    public bool LabelArea { get => flag17; set => flag17 = value; }
    public string TitleText { get => titleText; set => titleText = value; }
    /// <summary>
    /// The text setters accept null, after which the matching getter returns null rather than the
    /// resource default.
    /// </summary>
    public string FooterText { get => footerText; set => footerText = value; }
    public string HeaderText { get => headerText; set => headerText = value; }
    public string PrefixText { get => prefixText; set => prefixText = value; }
    public string SuffixText { get => suffixText; set => suffixText = value; }
    public int MaxRows { get => maxRows; set => maxRows = value; }
    public int MaxColumns { get => maxColumns; set => maxColumns = value; }
    /// <summary>
    /// Accepts negative values and NaN as given.
    /// </summary>
    public double Scale { get => scale; set => scale = value; }
    public string Separator { get => separator; set => separator = value; }
    public string DefaultFileName { get => defaultFileName; set => defaultFileName = value; }

    /// <summary>
    /// The plot-preview table (PlotHelpers) sets these: owner, description, column captions, unit
    /// and where the table goes; its elevation, bearing, distance and angle switches are the
    /// ShowZ, ShowBearing, ShowDistance and ShowInteriorAngle values above.
    /// </summary>
    public string Owner { get; private set; }
    public string Description { get; private set; }
    public string FirstColumn { get; private set; }
    public string SecondColumn { get; private set; }
    public string Unit { get; private set; }
    public bool ExportCsv { get; private set; }
    public bool DrawInModel { get; private set; }
    public void SetOwner(string value) => Owner = value;
    public void SetDescription(string value) => Description = value;
    public void SetFirstColumn(string value) => FirstColumn = value;
    public void SetSecondColumn(string value) => SecondColumn = value;
    public void SetUnit(string value) => Unit = value;
    public void SetShowElevation(bool value) => ShowZ = value;
    public void SetShowBearing(bool value) => ShowBearing = value;
    public void SetShowDistance(bool value) => ShowDistance = value;
    public void SetShowAngle(bool value) => ShowInteriorAngle = value;
    public void SetExportCsv(bool value) => ExportCsv = value;
    public void SetDrawInModel(bool value) => DrawInModel = value;
}
