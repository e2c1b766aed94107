/*
 * A mutable bag of settings with a getter method and a setter method for each value: seventeen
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
    /// Scale starts at 0.0, not 1, so any product with it is zero until SetScale is called.
    /// </summary>
    private double scale;
    private string separator = Resources.ResourceStrings.ju();
    private string defaultFileName = Resources.ResourceStrings.Fh();

    /// <summary>
    /// Each getter returns the stored field as is, and each setter overwrites it with no
    /// validation.
    /// </summary>
    public bool Flag1() => flag1;
    public void SetFlag1(bool value) => flag1 = value;
    public bool Flag2() => flag2;
    public void SetFlag2(bool value) => flag2 = value;
    public bool Flag3() => flag3;
    public void SetFlag3(bool value) => flag3 = value;
    public bool Flag4() => flag4;
    public void SetFlag4(bool value) => flag4 = value;
    public bool Flag5() => flag5;
    public void SetFlag5(bool value) => flag5 = value;
    public bool Flag6() => flag6;
    public void SetFlag6(bool value) => flag6 = value;
    public bool Flag7() => flag7;
    public void SetFlag7(bool value) => flag7 = value;
    public bool Flag8() => flag8;
    public void SetFlag8(bool value) => flag8 = value;
    public bool Flag9() => flag9;
    public void SetFlag9(bool value) => flag9 = value;
    public bool Flag10() => flag10;
    public void SetFlag10(bool value) => flag10 = value;
    public bool Flag11() => flag11;
    public void SetFlag11(bool value) => flag11 = value;
    public bool Flag12() => flag12;
    public void SetFlag12(bool value) => flag12 = value;
    public bool Flag13() => flag13;
    public void SetFlag13(bool value) => flag13 = value;
    public bool Flag14() => flag14;
    public void SetFlag14(bool value) => flag14 = value;
    public bool Flag15() => flag15;
    public void SetFlag15(bool value) => flag15 = value;
    public bool Flag16() => flag16;
    public void SetFlag16(bool value) => flag16 = value;
    public bool Flag17() => flag17;
    public void SetFlag17(bool value) => flag17 = value;
    public string TitleText() => titleText;
    /// <summary>
    /// The text setters accept null, after which the matching getter returns null rather than the
    /// resource default.
    /// </summary>
    public void SetTitleText(string value) => titleText = value;
    public string FooterText() => footerText;
    public void SetFooterText(string value) => footerText = value;
    public string HeaderText() => headerText;
    public void SetHeaderText(string value) => headerText = value;
    public string PrefixText() => prefixText;
    public void SetPrefixText(string value) => prefixText = value;
    public string SuffixText() => suffixText;
    public void SetSuffixText(string value) => suffixText = value;
    public int MaxRows() => maxRows;
    public void SetMaxRows(int value) => maxRows = value;
    public int MaxColumns() => maxColumns;
    public void SetMaxColumns(int value) => maxColumns = value;
    public double Scale() => scale;
    /// <summary>
    /// Accepts negative values and NaN as given.
    /// </summary>
    public void SetScale(double value) => scale = value;
    public string Separator() => separator;
    public void SetSeparator(string value) => separator = value;
    public string DefaultFileName() => defaultFileName;
    public void SetDefaultFileName(string value) => defaultFileName = value;
}
