/*
 * Dimensions a parcel in model space at a plot scale with the saved sheet styles
 * (StandardsManager.LoadConfig): each vertex gets its label and circle, each side its length,
 * each corner its interior angle and arc, and the centre the title with area and perimeter, with the
 * styles' text styles, sizes (millimetres on paper at that scale), colours and switches, on the model
 * dimensioning layer; the polyline takes the styles' colour and weight, and the parcel their
 * hatch. The polyline is tagged so that the other commands know it was dimensioned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadTools;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using ResourceStrings = Resources.ResourceStrings;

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
        // The saved sheet styles give each kind of text its own style, and every size in millimetres on paper: times scale/1000 in the drawing.
        TORRINOR.ConfigSflp config = StandardsManager.LoadConfig(metric);
        ObjectId distStyleId = StandardsManager.EnsureTextStyle(db, tr, config.EstiloDistancias, config.FuenteDistancias, config.NegritaDistancias, config.CursivaDistancias);
        ObjectId vertStyleId = StandardsManager.EnsureTextStyle(db, tr, config.EstiloVertices, config.FuenteVertices, config.NegritaVertices, config.CursivaVertices);
        ObjectId angStyleId = StandardsManager.EnsureTextStyle(db, tr, config.EstiloAngulos, config.FuenteAngulos, config.NegritaAngulos, config.CursivaAngulos);
        ObjectId centerStyleId = StandardsManager.EnsureTextStyle(db, tr, config.EstiloCentro, config.FuenteCentro, config.NegritaCentro, config.CursivaCentro);
        double factor = scale / 1000.0;
        double distHeight = config.AlturaDistMm * factor, vertHeight = config.AlturaVertMm * factor;
        double angHeight = config.AlturaAngMm * factor, centerHeight = config.AlturaCentroMm * factor;
        double distOffset = config.OffsetDistMm * factor, vertOffset = config.OffsetVertMm * factor;
        bool isCW = SignedArea(verts) < 0;
        int n = verts.Count;
        string lengthFormat = "F" + Math.Max(0, areaDecimals).ToString(CultureInfo.InvariantCulture);
        if (config.AplicarEstiloPolilinea)
        {
            pl.ColorIndex = config.ColorPolilinea;
            // The weight in millimetres becomes the nearest standard line weight (hundredths of a millimetre).
            pl.LineWeight = ((LineWeight[])Enum.GetValues(typeof(LineWeight))).Where(w => w >= 0)
                .OrderBy(w => Math.Abs((int)w - config.GrosorPolilineaMm * 100)).First();
        }
        for (int i = 0; i < n; i++)
        {
            Point2d prev = verts[(i + n - 1) % n], curr = verts[i], next = verts[(i + 1) % n];
            // The vertex label sits outside the corner, along the bisector away from the interior.
            Vector2d outward = ((curr - prev).GetNormal() + (curr - next).GetNormal());
            outward = outward.Length < 1e-9 ? new Vector2d(0, 1) : outward.GetNormal();
            double interior = InteriorAngle(prev, curr, next, isCW);
            if (interior > 180) outward = outward.Negate();
            AddText(db, btr, tr, VertexLabel(labelMode, labelPrefix, i), new Point3d(curr.X + outward.X * vertOffset, curr.Y + outward.Y * vertOffset, 0),
                vertHeight, 0, config.ColorVertices, AcotadoModeloTag, vertStyleId, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);
            if (config.DibujarCirculoVertice)
            {
                Circle circle = new Circle(new Point3d(curr.X, curr.Y, 0), Vector3d.ZAxis, config.RadioCirculoMm * factor)
                {
                    ColorIndex = config.ColorCirculoVertice,
                    Layer = AcotadoModeloTag
                };
                btr.AppendEntity(circle);
                tr.AddNewlyCreatedDBObject(circle, true);
                if (config.RellenarCirculoVertice)
                    AddHatch(db, btr, tr, circle.ObjectId, ResourceStrings.Hv(), 1.0, config.ColorCirculoVertice, 0.0, null);
            }
            if (config.MostrarAngulos)
            {
                AddText(db, btr, tr, FormatDms(interior), new Point3d(curr.X - outward.X * angHeight * 2, curr.Y - outward.Y * angHeight * 2, 0),
                    angHeight, 0, config.ColorAngulos, AcotadoModeloTag, angStyleId, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);
                // The arc turns counter-clockwise through the interior: from the next side when the
                // parcel runs counter-clockwise, from the previous side when it runs clockwise.
                Vector2d from = isCW ? prev - curr : next - curr;
                double startAngle = Math.Atan2(from.Y, from.X);
                Arc arc = new Arc(new Point3d(curr.X, curr.Y, 0), config.RadioArcoAngMm * factor, startAngle, startAngle + interior * Math.PI / 180)
                {
                    ColorIndex = config.ColorArcoAngulo,
                    Layer = AcotadoModeloTag
                };
                btr.AppendEntity(arc);
                tr.AddNewlyCreatedDBObject(arc, true);
            }
            // The side length is written beside the middle of the side, outside it, turned to read along it.
            Vector2d side = next - curr;
            Vector2d sideOutward = isCW ? new Vector2d(-side.Y, side.X).GetNormal() : new Vector2d(side.Y, -side.X).GetNormal();
            double rotation = Math.Atan2(side.Y, side.X);
            if (rotation > Math.PI / 2) rotation -= Math.PI;
            if (rotation <= -Math.PI / 2) rotation += Math.PI;
            AddText(db, btr, tr, side.Length.ToString(lengthFormat, CultureInfo.InvariantCulture) + config.SufijoDistancias,
                new Point3d((curr.X + next.X) / 2 + sideOutward.X * distOffset, (curr.Y + next.Y) / 2 + sideOutward.Y * distOffset, 0),
                distHeight, rotation, config.ColorDistancias, AcotadoModeloTag, distStyleId, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);
        }
        double area = pl.Area, perimeter = pl.Length;
        string areaText = metric
            ? string.Format(CultureInfo.InvariantCulture, "AREA = {0} m2 ({1:F4} ha)", area.ToString(lengthFormat, CultureInfo.InvariantCulture), area / 10000.0)
            : "AREA = " + area.ToString(lengthFormat, CultureInfo.InvariantCulture) + " m2";
        // The centre stacks the title and the area and perimeter, each as the saved styles ask.
        var centerLines = new List<string>();
        if (config.MostrarRotuloCentroModelo && !string.IsNullOrWhiteSpace(title)) centerLines.Add(title);
        if (config.MostrarAreaYPerimetroCentro)
        {
            centerLines.Add(areaText);
            centerLines.Add("PERIMETRO = " + perimeter.ToString(lengthFormat, CultureInfo.InvariantCulture) + " m");
        }
        Point3d center = LotTools.GetPolygonCentroid(pl);
        for (int i = 0; i < centerLines.Count; i++)
            AddText(db, btr, tr, centerLines[i], new Point3d(center.X, center.Y - i * centerHeight * 2, 0), centerHeight, 0, config.ColorCentro,
                AcotadoModeloTag, centerStyleId, TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom);
        if (config.DibujarHatchModelo)
        {
            // The parcel's hatch goes beside the parcel in its own space, made as the lot hatch is:
            // a transparency percentage becomes an alpha between 25 and 255.
            byte? alpha = config.TransparenciaHatchPorc > 0
                ? (byte)Utilities.Clamp((int)Math.Round(255.0 * (100 - config.TransparenciaHatchPorc) / 100.0), 25, 255)
                : null;
            AddHatch(db, (BlockTableRecord)tr.GetObject(pl.OwnerId, OpenMode.ForWrite), tr, polylineId,
                string.IsNullOrWhiteSpace(config.PatronHatch) ? "ANSI31" : config.PatronHatch,
                Math.Max(0.05, config.EscalaHatch), config.ColorHatch, config.AnguloHatchGrados, alpha);
        }
        SetParcelXData(pl, AcotadoModeloTag);
        tr.Commit();
        message = string.Format(CultureInfo.InvariantCulture, "{0} vertices acotados a escala 1/{1}. Area {2} m2, perimetro {3} m.", n, scale,
            area.ToString(lengthFormat, CultureInfo.InvariantCulture), perimeter.ToString(lengthFormat, CultureInfo.InvariantCulture));
        return true;
    }
}
