/*
 * Dimensions a parcel in model space at a plot scale: each vertex gets its label, each side its
 * length, each corner its interior angle, and the centre the title with area and perimeter. The
 * texts are 2.5 mm high on paper at that scale, on the model dimensioning layer, and the polyline
 * is tagged so that the other commands know it was dimensioned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace App;

public static partial class ParcelCommands
{
    public static bool AnnotateParcel(ObjectId polylineId, double scale, string labelMode, string labelPrefix,
        int areaDecimals, out string message, string title, bool metric)
    {
        if (polylineId.IsNull || polylineId.IsErased) { message = "No hay polilinea seleccionada."; return false; }
        if (scale <= 0) { message = "La escala debe ser mayor que cero."; return false; }
        Database db = polylineId.Database;
        using Transaction tr = db.TransactionManager.StartTransaction();
        if (tr.GetObject(polylineId, OpenMode.ForWrite) is not Polyline pl || !pl.Closed)
        {
            message = "La polilinea debe estar cerrada.";
            return false;
        }
        List<Point2d> verts = GetVertices(pl);
        if (verts.Count < 3) { message = "La polilinea necesita al menos 3 vertices."; return false; }
        BlockTableRecord btr = GetCurrentSpace(db, tr);
        ObjectId styleId = GetTextStyleId(db, tr, TextosKey);
        double height = scale * 2.5 / 1000.0;
        bool isCW = SignedArea(verts) < 0;
        int n = verts.Count;
        string lengthFormat = "F" + Math.Max(0, areaDecimals).ToString(CultureInfo.InvariantCulture);
        for (int i = 0; i < n; i++)
        {
            Point2d prev = verts[(i + n - 1) % n], curr = verts[i], next = verts[(i + 1) % n];
            // The vertex label sits outside the corner, along the bisector away from the interior.
            Vector2d outward = ((curr - prev).GetNormal() + (curr - next).GetNormal());
            outward = outward.Length < 1e-9 ? new Vector2d(0, 1) : outward.GetNormal();
            if (InteriorAngle(prev, curr, next, isCW) > 180) outward = outward.Negate();
            AddText(db, btr, tr, VertexLabel(labelMode, labelPrefix, i), new Point3d(curr.X + outward.X * height * 1.5, curr.Y + outward.Y * height * 1.5, 0),
                height, 0, 7, AcotadoModeloTag, styleId, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);
            AddText(db, btr, tr, FormatDms(InteriorAngle(prev, curr, next, isCW)), new Point3d(curr.X - outward.X * height * 2, curr.Y - outward.Y * height * 2, 0),
                height * 0.8, 0, 3, AcotadoModeloTag, styleId, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);
            // The side length is written at the middle of the side, turned to read along it.
            Vector2d side = next - curr;
            double rotation = Math.Atan2(side.Y, side.X);
            if (rotation > Math.PI / 2) rotation -= Math.PI;
            if (rotation <= -Math.PI / 2) rotation += Math.PI;
            AddText(db, btr, tr, side.Length.ToString(lengthFormat, CultureInfo.InvariantCulture),
                new Point3d((curr.X + next.X) / 2, (curr.Y + next.Y) / 2, 0), height, rotation, 2, AcotadoModeloTag, styleId,
                TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom);
        }
        double area = pl.Area, perimeter = pl.Length;
        string areaText = metric
            ? string.Format(CultureInfo.InvariantCulture, "AREA = {0} m2 ({1:F4} ha)", area.ToString(lengthFormat, CultureInfo.InvariantCulture), area / 10000.0)
            : "AREA = " + area.ToString(lengthFormat, CultureInfo.InvariantCulture) + " m2";
        Point3d center = LotTools.GetPolygonCentroid(pl);
        AddText(db, btr, tr, string.IsNullOrWhiteSpace(title) ? areaText : title, center, height * 1.4, 0, 1, AcotadoModeloTag, styleId,
            TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom);
        AddText(db, btr, tr, string.IsNullOrWhiteSpace(title) ? "PERIMETRO = " + perimeter.ToString(lengthFormat, CultureInfo.InvariantCulture) + " m" : areaText,
            new Point3d(center.X, center.Y - height * 2, 0), height, 0, 1, AcotadoModeloTag, styleId, TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom);
        SetParcelXData(pl, AcotadoModeloTag);
        tr.Commit();
        message = string.Format(CultureInfo.InvariantCulture, "{0} vertices acotados a escala 1/{1}. Area {2} m2, perimetro {3} m.", n, scale,
            area.ToString(lengthFormat, CultureInfo.InvariantCulture), perimeter.ToString(lengthFormat, CultureInfo.InvariantCulture));
        return true;
    }
}
