/*
 * Holds one shape: a point list with a closed flag, a name, a length, a radius and an origin.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace CadTools;

public sealed class GeometryEntry
{
    /// <summary>
    /// Points returns the live list, so callers that add to it change this entry; SetPoints
    /// replaces the reference and accepts null.
    /// </summary>
    private List<Point3d> points = new();
    private bool flag;
    private string name = Resources.ResourceStrings.aL();
    private double length;
    private double radius;
    /// <summary>
    /// Point3d is a struct, so the origin defaults to (0,0,0).
    /// </summary>
    private Point3d origin;

    public List<Point3d> Points() => points;
    public void SetPoints(List<Point3d> value) => points = value;
    public bool IsClosed() => flag;
    public void SetClosed(bool value) => flag = value;
    public string Name() => name;
    public void SetName(string value) => name = value;
    public double Length() => length;
    public void SetLength(double value) => length = value;
    public double Radius() => radius;
    public void SetRadius(double value) => radius = value;
    public Point3d Origin() => origin;
    public void SetOrigin(Point3d value) => origin = value;
}
