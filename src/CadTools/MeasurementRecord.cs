/*
 * Holds one measured item: an index, a vertex name, a segment label, seven numeric values, a tolerance, an
 * area, a perimeter and several text fields. Each field has a property without checks.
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
    public int Index { get => index; set => index = value; }
    public string VertexName { get => code; set => code = value; }
    public string SegmentLabel { get => name; set => name = value; }
    public double X { get => value1; set => value1 = value; }
    public double Y { get => value2; set => value2 = value; }
    public double Z { get => value3; set => value3 = value; }
    public double Distance { get => value4; set => value4 = value; }
    public double DeltaX { get => value5; set => value5 = value; }
    public double DeltaY { get => value6; set => value6 = value; }
    public double InteriorAngle { get => value7; set => value7 = value; }
    public string Description { get => description; set => description = value; }
    public double Tolerance { get => tolerance; set => tolerance = value; }
    public string Unit { get => unit; set => unit = value; }
    public string Category { get => category; set => category = value; }
    public double Area { get => area; set => area = value; }
    public double Perimeter { get => perimeter; set => perimeter = value; }
    public string Notes { get => notes; set => notes = value; }
}
