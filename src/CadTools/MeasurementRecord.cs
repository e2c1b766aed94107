/*
 * Holds one measured item: an index, a code, a name, seven unnamed numeric values, a tolerance, an
 * area, a perimeter and several text fields. Each field has a getter and a setter without checks.
 * Nothing here derives area or perimeter from the other values; they hold whatever was last set.
 */
namespace CadTools;

public sealed class MeasurementRecord
{
    /// <summary>
    /// Code and name start from the C resource, while description, unit, category and notes start
    /// from cA, so the two groups may begin with different text.
    /// </summary>
    private string code = Resources.ResourceStrings.C();
    private string name = Resources.ResourceStrings.C();
    /// <summary>
    /// Index and all numeric values start at 0, so an index of 0 cannot be told apart from one
    /// never set.
    /// </summary>
    private int index;
    private double value1;
    private double value2;
    private double value3;
    private double value4;
    private double value5;
    private double value6;
    private double value7;
    private string description = Resources.ResourceStrings.cA();
    /// <summary>
    /// Tolerance is stored as given; no range or sign is enforced.
    /// </summary>
    private double tolerance;
    private string unit = Resources.ResourceStrings.cA();
    private string category = Resources.ResourceStrings.cA();
    /// <summary>
    /// Area and perimeter are plain stored values, not computed from the points or values.
    /// </summary>
    private double area;
    private double perimeter;
    private string notes = Resources.ResourceStrings.cA();

    /// <summary>
    /// Getters return stored values as is; setters overwrite them, and the string setters accept
    /// null.
    /// </summary>
    public int Index() => index;
    public void SetIndex(int value) => index = value;
    public string Code() => code;
    public void SetCode(string value) => code = value;
    public string Name() => name;
    public void SetName(string value) => name = value;
    public double Value1() => value1;
    public void SetValue1(double value) => value1 = value;
    public double Value2() => value2;
    public void SetValue2(double value) => value2 = value;
    public double Value3() => value3;
    public void SetValue3(double value) => value3 = value;
    public double Value4() => value4;
    public void SetValue4(double value) => value4 = value;
    public double Value5() => value5;
    public void SetValue5(double value) => value5 = value;
    public double Value6() => value6;
    public void SetValue6(double value) => value6 = value;
    public double Value7() => value7;
    public void SetValue7(double value) => value7 = value;
    public string Description() => description;
    public void SetDescription(string value) => description = value;
    public double Tolerance() => tolerance;
    public void SetTolerance(double value) => tolerance = value;
    public string Unit() => unit;
    public void SetUnit(string value) => unit = value;
    public string Category() => category;
    public void SetCategory(string value) => category = value;
    public double Area() => area;
    public void SetArea(double value) => area = value;
    public double Perimeter() => perimeter;
    public void SetPerimeter(double value) => perimeter = value;
    public string Notes() => notes;
    public void SetNotes(string value) => notes = value;
}
