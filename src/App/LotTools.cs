/*
 * Numbers, relabels and annotates closed lot outlines in the active drawing's model space. Each
 * public command first calls TextAndTableSetup.BuildDrawingStandards, and all but TagPolylines
 * then stop unless DrawingSettings.CanSave allows it. A picked outline is flattened to elevation 0
 * and checked by IsValidLot in its own transaction, then oriented counter-clockwise before it is
 * numbered or labelled. Outlines are gathered either one pick at a time or by drawing a temporary
 * path in PickPolylinesAlongPath, where the order of crossings along the path gives the numbering
 * order. The geometry helpers work on one shared form, a vertex list with arcs split into chords,
 * which the centroid, point-in-polygon and label-frame calculations all use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using CadTools;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace App {
  public static partial class LotTools {
    /// <summary>
    /// Layer names for the drawing standards; the layer tests below compare names
    /// case-insensitively.
    /// </summary>
    public const string EducationLayer = "CYLAVEL_MINEDU";
    public const string UsesLayer = "CYLAVEL_OUSOS";
    public const string LotLayer = "CYLAVEL_LOTE";
    public const string LotHatchLayer = "CYLAVEL_LOTE_HATCH";
    public const string BlockLayer = "CYLAVEL_MANZANA";
    public const string TextLayer = "CYLAVEL_TEXTO";
    public const string LotNumberLayer = "CYLAVEL_NLOTE";
    public const string LotEdgeLayer = "CYLAVEL_ELOTE";
    public const string RepublicLayer = "CYLAVEL_RPUBLICA";
    public const string ParkLayer = "CYLAVEL_SERPAR";
    /// <summary>
    /// Asks for a start number, then numbers up to 51 picked outlines (n runs 0..50) with
    /// consecutive values iN, iN+1, and so on. Any non-OK pick, such as Esc or an empty Enter, ends
    /// the loop; an invalid outline ends the whole command.
    /// </summary>
    public static void NumberSelectedPolygons() {
      TextAndTableSetup.BuildDrawingStandards();
      if (!DrawingSettings.CanSave()) return;
      var doc = AcadApp.DocumentManager.MdiActiveDocument;
      if (doc == null) return;
      var ed = doc.Editor;
      var db = doc.Database;
      var nOpts = new PromptStringOptions("Número inicial para el lote :") { AllowSpaces = false };
      var nRes = ed.GetString(nOpts);
      if (nRes.Status == PromptStatus.Cancel) return;
      // A blank or unparsable reply falls back to 1; "12,6" becomes 12.6 and rounds to 13.
      int iN = ParseInt(nRes.StringResult, 1);
      int n = 0;
      const int LOTE_MAX = 50;
      while (n <= LOTE_MAX) {
        var pts = new PromptEntityOptions(string.Format("\nSeleccione polilínea cerrada para lote {0}: ", iN + n));
        pts.SetRejectMessage("\nSolo polilíneas.");
        pts.AddAllowedClass(typeof(Polyline), true);
        var per = ed.GetEntity(pts);
        if (per.Status != PromptStatus.OK) break;
        using (var tr = db.TransactionManager.StartTransaction()) {
          var p = (Polyline)tr.GetObject(per.ObjectId, OpenMode.ForWrite);
          if (Math.Abs(p.Elevation) > 1e-9) p.Elevation = 0;
          // Returning here leaves the transaction uncommitted, so the elevation reset above is
          // rolled back along with the command.
          if (!IsValidLot(p, "lote")) return;
          tr.Commit();
        }
        // Orientation and numbering open their own transactions by ObjectId, so they run only
        // after this one has committed.
        TextAndTableSetup.OrientPolylineCounterClockwise(per.ObjectId);
        NumberLot(per.ObjectId, iN + n);
        n++;
      }
    }
    /// <summary>
    /// Numbers every closed polyline crossed by a drawn path, in order of first crossing along the
    /// path; with start 7, the first three crossed outlines get 7, 8 and 9.
    /// </summary>
    public static void NumberPickedPolygons() {
      TextAndTableSetup.BuildDrawingStandards();
      if (!DrawingSettings.CanSave()) return;
      var doc = AcadApp.DocumentManager.MdiActiveDocument;
      if (doc == null) return;
      var ed = doc.Editor;
      var nOpts = new PromptStringOptions("Número inicial para el lote :") { AllowSpaces = false };
      var nRes = ed.GetString(nOpts);
      if (nRes.Status == PromptStatus.Cancel) return;
      int n = ParseInt(nRes.StringResult, 1);
      var lotes = PickPolylinesAlongPath(ed, doc.Database);
      if (lotes.Count == 0) return;
      for (int i = 0; i < lotes.Count; i++) {
        TextAndTableSetup.OrientPolylineCounterClockwise(lotes[i]);
        NumberLot(lotes[i], n + i);
      }
      ed.Regen();
    }
    /// <summary>
    /// Uses one picked outline as a search area. It finds the CYLAVEL_LOTE polylines whose centroid
    /// falls inside that area, then numbers from 1, separately for each such lot, the
    /// CYLAVEL_MANZANA polylines whose centroid falls inside that lot.
    /// </summary>
    public static void NumberLotTexts() {
      TextAndTableSetup.BuildDrawingStandards();
      if (!DrawingSettings.CanSave()) return;
      var doc = AcadApp.DocumentManager.MdiActiveDocument;
      if (doc == null) return;
      var ed = doc.Editor;
      var db = doc.Database;
      var pts = new PromptEntityOptions("Seleccione polilínea cerrada de lote: ");
      pts.SetRejectMessage("\nSolo polilíneas.");
      pts.AddAllowedClass(typeof(Polyline), true);
      var per = ed.GetEntity(pts);
      if (per.Status != PromptStatus.OK) {
        ShowError("No se seleccionó polilínea.");
        return;
      }
      var created = new List<List<ObjectId>>();
      using (var tr = db.TransactionManager.StartTransaction()) {
        var lote = (Polyline)tr.GetObject(per.ObjectId, OpenMode.ForWrite);
        if (Math.Abs(lote.Elevation) > 1e-9) lote.Elevation = 0;
        // Arcs are split into 8 chords so the inside tests follow curved edges.
        var lv = GetPolylineVertices(lote, 8);
        var mts = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var lotesExist = new List<(ObjectId id, List<Point2d> verts)>();
        var manzanasExist = new List<(ObjectId id, Point2d pt)>();
        // A single pass over model space sorts closed polylines by layer; block outlines are kept
        // with their centroid whatever their position, and their containment is tested per lot
        // afterwards.
        foreach (ObjectId id in mts) {
          if (id == per.ObjectId) continue;
          var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
          if (pl == null || !pl.Closed) continue;
          Point3d c0 = GetPolygonCentroid(pl);
          Point2d cp = new Point2d(c0.X, c0.Y);
          if (pl.Layer.Equals("CYLAVEL_LOTE", StringComparison.OrdinalIgnoreCase)) {
            if (IsPointInside(cp, lv))
              lotesExist.Add((id, GetPolylineVertices(pl, 8)));
          } else if (pl.Layer.Equals("CYLAVEL_MANZANA", StringComparison.OrdinalIgnoreCase)) {
            manzanasExist.Add((id, cp));
          }
        }
        // This early exit also skips Commit, so the elevation reset on the picked outline is
        // discarded.
        if (lotesExist.Count == 0) {
          ShowError("El polígono no contiene ningún lote existente.");
          return;
        }
        foreach (var (_, lvL) in lotesExist) {
          // Block outlines are numbered in model-space iteration order, and one whose centroid
          // lies inside two lots appears in both lists.
          var inside = manzanasExist
            .Where(t => IsPointInside(t.pt, lvL))
            .Select(t => t.id)
            .ToList();
          created.Add(inside);
        }
        tr.Commit();
      }
      // The numbering runs after the commit because each call below opens its own transaction on
      // the ObjectId.
      foreach (var outs in created) {
        for (int i = 0; i < outs.Count; i++) {
          TextAndTableSetup.OrientPolylineCounterClockwise(outs[i]);
          NumberLot(outs[i], i + 1);
        }
      }
      ed.Regen();
    }
    /// <summary>
    /// Rewrites existing CYLAVEL_TEXTO texts with consecutive numbers, taking outlines in
    /// path-crossing order and using the first text found inside each outline.
    /// </summary>
    public static void NumberTextsInPolygons() {
      TextAndTableSetup.BuildDrawingStandards();
      if (!DrawingSettings.CanSave()) return;
      var doc = AcadApp.DocumentManager.MdiActiveDocument;
      if (doc == null) return;
      var ed = doc.Editor;
      var db = doc.Database;
      // Here the path is drawn before the start number is asked, the reverse of
      // NumberPickedPolygons.
      var lotes = PickPolylinesAlongPath(ed, db);
      if (lotes.Count == 0) return;
      var nOpts = new PromptStringOptions("Número inicial para el lote :") { AllowSpaces = false };
      var nRes = ed.GetString(nOpts);
      if (nRes.Status == PromptStatus.Cancel) return;
      int iN = ParseInt(nRes.StringResult, 1);
      using (var tr = db.TransactionManager.StartTransaction()) {
        var mts = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var textosCandidatos = new List<(DBText dbt, Point2d pt)>();
        foreach (ObjectId oid in mts) {
          var dbt = tr.GetObject(oid, OpenMode.ForRead) as DBText;
          if (dbt == null) continue;
          if (!dbt.Layer.Equals("CYLAVEL_TEXTO", StringComparison.OrdinalIgnoreCase)) continue;
          // A justified text (not left/baseline) is placed by its AlignmentPoint, while its
          // Position is derived from that point; the visible anchor is therefore the alignment
          // point in that case.
          Point3d pos = (dbt.HorizontalMode != TextHorizontalMode.TextLeft ||
                         dbt.VerticalMode   != TextVerticalMode.TextBase)
              ? dbt.AlignmentPoint
              : dbt.Position;
          textosCandidatos.Add((dbt, new Point2d(pos.X, pos.Y)));
        }
        int k = 0;
        foreach (var ida in lotes) {
          var pl = tr.GetObject(ida, OpenMode.ForRead) as Polyline;
          if (pl == null) continue;
          var lv = GetPolylineVertices(pl, 8);
          // A default tuple has a null dbt, which marks an outline with no text inside.
          var textoInterior = textosCandidatos.FirstOrDefault(t => IsPointInside(t.pt, lv));
          if (textoInterior.dbt != null) {
            textoInterior.dbt.UpgradeOpen();
            textoInterior.dbt.TextString = (iN + k).ToString(CultureInfo.InvariantCulture);
            // k grows only when a text was rewritten, so outlines without text use no number: with
            // start 1 and texts in the 1st and 3rd outlines, they get 1 and 2.
            k++;
          }
        }
        tr.Commit();
        ed.Regen();
      }
    }
    /// <summary>
    /// Recolours an outline, hatches it, labels each edge with its length and places a centre label
    /// with area and perimeter. The keyword reply picks the hatch pattern, the layer and the
    /// colours.
    /// </summary>
    public static void HatchAndAnnotateArea() {
      TextAndTableSetup.BuildDrawingStandards();
      if (!DrawingSettings.CanSave()) return;
      var doc = AcadApp.DocumentManager.MdiActiveDocument;
      if (doc == null) return;
      var ed = doc.Editor;
      var db = doc.Database;
      var peo = new PromptEntityOptions("Seleccione polilínea de minedu a modificar: ");
      peo.SetRejectMessage("\nSolo polilíneas.");
      peo.AddAllowedClass(typeof(Polyline), true);
      var ident = ed.GetEntity(peo);
      if (ident.Status != PromptStatus.OK) return;
      using (var tr = db.TransactionManager.StartTransaction()) {
        var ang = (Polyline)tr.GetObject(ident.ObjectId, OpenMode.ForWrite);
        if (Math.Abs(ang.Elevation) > 1e-9) ang.Elevation = 0;
        // Validation failure returns without Commit, which undoes the elevation reset.
        if (!IsValidLot(ang, "minedu")) return;
        tr.Commit();
      }
      TextAndTableSetup.OrientPolylineCounterClockwise(ident.ObjectId);
      var kw = new PromptKeywordOptions(
          "\nFondo [Sin(i)/Sombreado_Arquitectonico(j)/sOmbreado_Usos(o)/sombreado_Predio(g)] <g>: ", "i j o g") {
          Keywords = { Default = "g" }
      };
      var kr = ed.GetKeywords(kw);
      if (kr.Status != PromptStatus.OK) return;
      // GetKeywords returns the default "g" on Enter, and the upper-casing lets the branches below
      // compare with capitals.
      string modo = kr.StringResult.ToUpperInvariant();
      var scaleOpts = new PromptStringOptions("\na escala 1/<numero> <500>: ") { AllowSpaces = false };
      var scaleRes = ed.GetString(scaleOpts);
      if (scaleRes.Status == PromptStatus.Cancel) return;
      // The parsed number is used directly as text height: an empty or unparsable reply gives 1.0,
      // and "500" gives height 500 for the edge labels and 750 for the centre label.
      double dCoefEsc = ParseDouble(scaleRes.StringResult, 1.0);
      using (var tr = db.TransactionManager.StartTransaction()) {
        var par = (Polyline)tr.GetObject(ident.ObjectId, OpenMode.ForWrite);
        var mts = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        ObjectId textStyleId = GetTextStyleId(db, tr, "CYLAVEL_SERPAR");
        par.ConstantWidth = 0.2;
        // dPer holds the area and dArea the perimeter, so the label lists area first, then length.
        var dPer = par.Area.ToString("0.0", CultureInfo.InvariantCulture) + " m²";
        var dArea = par.Length.ToString("0.0", CultureInfo.InvariantCulture) + " m";
        string szEP; double dScaleF; string szNameL; short bFillC; int bFillTrans; short bStripC;
        string szPat; string szText;
        if (modo == "I") {
          szEP = "_EXTEND"; dScaleF = 1;
          szNameL = "CYLAVEL_MINEDU"; bFillC = 31; bFillTrans = 80; bStripC = 152;
          szPat = "";
          szText = "AREA : " + szPat + "\\n" + dPer + "\\n" + dArea;
        }
        else if (modo == "O") {
          szEP = "zzzz"; dScaleF = 0.03;
          szNameL = "CYLAVEL_OUSOS"; bFillC = 253; bFillTrans = 50; bStripC = 102;
          szPat = "USOM_0";
          szText = "ÁREA : " + szPat + "\\n" + dPer + "\\n" + dArea;
        }
        else if (modo == "J") {
          szEP = "_EXTEND"; dScaleF = 1;
          szNameL = "CYLAVEL_ZONIFICACION"; bFillC = 201; bFillTrans = 80; bStripC = 212;
          szPat = "BOLARQ";
          szText = "ZONIFICACIÓN A : " + szPat + "\\n" + dPer + "\\n" + dArea;
        }
        else {
          szEP = "_STAR"; dScaleF = 0.1;
          szNameL = "CYLAVEL_MINEDU"; bFillC = 112; bFillTrans = 50; bStripC = 253;
          szPat = "BOL300";
          szText = "ÁREA : " + szPat + "\\n" + dPer + "\\n" + dArea;
        }
        par.Layer = szNameL; par.ColorIndex = bStripC;
        var hat = new Hatch();
        // The hatch is added to the database before its pattern and loop are set; an associative
        // loop built from ObjectIds needs a database-resident hatch.
        mts.AppendEntity(hat);
        tr.AddNewlyCreatedDBObject(hat, true);
        hat.SetDatabaseDefaults(db);
        hat.Layer = szNameL; hat.ColorIndex = bFillC;
        hat.Associative = true;
        // For _EXTEND the pattern scale is left at the database default set just above.
        if (!szEP.Equals("_EXTEND", StringComparison.OrdinalIgnoreCase)) hat.PatternScale = dScaleF;
        hat.SetHatchPattern(HatchPatternType.PreDefined, szEP);
        // The percentage is turned into an alpha value; 80 gives 51 and 50 gives 128, where 255 is
        // fully opaque.
        hat.Transparency = new Transparency(PercentToByte(bFillTrans));
        // The outline itself is the boundary, so with Associative set the hatch follows later
        // edits to the polyline.
        hat.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { par.ObjectId });
        hat.EvaluateHatch(true);
        // On a closed polyline the last index is the closing segment back to vertex 0, so every
        // edge gets a label.
        for (int i = 0; i < par.NumberOfVertices; i++) {
          var seg = par.GetSegmentType(i);
          if (seg == SegmentType.Arc) {
            var arc = par.GetArcSegment2dAt(i);
            // The included angle of an arc is 4·atan(|bulge|); bulge 1 gives π, so a radius-5
            // semicircle is labelled 15.7.
            double theta = 4.0 * Math.Atan(Math.Abs(par.GetBulgeAt(i)));
            double arcLength = arc.Radius * theta;
            if (arcLength < 1e-6) continue;
            // The label angle is taken from the chord from start to end, normalized into 0..2π for
            // ToCompassDegrees.
            double rawBearing = Math.Atan2(arc.EndPoint.Y - arc.StartPoint.Y,
                                           arc.EndPoint.X - arc.StartPoint.X);
            if (rawBearing < 0) rawBearing += 2 * Math.PI;
            double rawBearingDeg = ToCompassDegrees(rawBearing);
            // Compass bearings from 180 to 360 (heading south through west) are turned by π so the
            // text never reads upside down; a westward edge gets rotation 0 instead of π.
            bool rot = (rawBearingDeg >= 180.0 && rawBearingDeg <= 360.0);
            double useRot = rot ? rawBearing - Math.PI : rawBearing;
            // Compass bearing + 90° points to the right of the travel direction, which after
            // counter-clockwise orientation is the outside. Sin gives X and cos gives Y because
            // compass angles run clockwise from north.
            double out_ = (rawBearingDeg + 90.0) * Math.PI / 180.0;
            var pt = new Point3d(arc.Center.X + (arc.Radius - 0.4) * Math.Sin(out_),
                                 arc.Center.Y + (arc.Radius - 0.4) * Math.Cos(out_), 0);
            AddText(db, mts, tr, arcLength.ToString("0.0", CultureInfo.InvariantCulture),
              pt, dCoefEsc, useRot, 7, "CYLAVEL_NUMERIC", textStyleId,
              TextHorizontalMode.TextCenter, rot ? TextVerticalMode.TextTop : TextVerticalMode.TextBottom);
          } else if (seg == SegmentType.Line) {
            var seg2 = par.GetLineSegment2dAt(i);
            if (seg2.Length < 1e-6) continue;
            double angRad_ = Math.Atan2(seg2.EndPoint.Y - seg2.StartPoint.Y,
                                        seg2.EndPoint.X - seg2.StartPoint.X);
            if (angRad_ < 0) angRad_ += 2 * Math.PI;
            double angDeg_ = ToCompassDegrees(angRad_);
            bool rot_ = (angDeg_ >= 180.0 && angDeg_ <= 360.0);
            double useRot_ = rot_ ? angRad_ - Math.PI : angRad_;
            var pm = new Point2d(0.5 * (seg2.StartPoint.X + seg2.EndPoint.X),
                                 0.5 * (seg2.StartPoint.Y + seg2.EndPoint.Y));
            double out_ = (angDeg_ + 90.0) * Math.PI / 180.0;
            // East-heading edge (compass 90): out_ is 180°, so the anchor is 0.3 below the
            // midpoint, and TextTop hangs the text further down, away from the edge.
            var pt = new Point3d(pm.X + 0.3 * Math.Sin(out_), pm.Y + 0.3 * Math.Cos(out_), 0);
            AddText(db, mts, tr, seg2.Length.ToString("0.0", CultureInfo.InvariantCulture),
              pt, dCoefEsc, useRot_, 7, "CYLAVEL_NUMERIC", textStyleId,
              TextHorizontalMode.TextCenter, rot_ ? TextVerticalMode.TextBottom : TextVerticalMode.TextTop);
          }
        }
        // The centre label goes at the middle of the bounding box, which can fall outside a
        // strongly concave outline.
        var ext = par.GeometricExtents;
        var ctr = new Point3d(0.5 * (ext.MinPoint.X + ext.MaxPoint.X),
                              0.5 * (ext.MinPoint.Y + ext.MaxPoint.Y), 0);
        var mt = new MText {
          Contents = szText, Location = ctr, Width = 50, TextHeight = 1.5 * dCoefEsc,
          ColorIndex = 102, Layer = szNameL, Attachment = AttachmentPoint.MiddleCenter
        };
        // A null id means the style was not found, and the MText keeps the database default style.
        if (!textStyleId.IsNull) mt.TextStyleId = textStyleId;
        mts.AppendEntity(mt);
        tr.AddNewlyCreatedDBObject(mt, true);
        tr.Commit();
        ed.Regen();
      }
    }
    /// <summary>
    /// Tags up to 21 picked outlines with letters or typed text; the first pick offers A and the
    /// 21st offers U. Each tag is a DBText of height 4 at the outline's centroid.
    /// </summary>
    public static void TagPolylines() {
      TextAndTableSetup.BuildDrawingStandards();
      var doc = AcadApp.DocumentManager.MdiActiveDocument;
      if (doc == null) return;
      var ed = doc.Editor;
      var db = doc.Database;
      for (int n = 0; n <= 20; n++) {
        var peo = new PromptEntityOptions("Seleccione polilínea de frente:");
        peo.SetRejectMessage("\nSolo polilíneas.");
        peo.AddAllowedClass(typeof(Polyline), true);
        var per = ed.GetEntity(peo);
        if (per.Status != PromptStatus.OK) return;
        char letra = (char)('A' + (n % 26));
        var nOpts = new PromptStringOptions("\nNúmero de frente para " + letra + " <A>: ") { AllowSpaces = true };
        var nRes = ed.GetString(nOpts);
        if (nRes.Status == PromptStatus.Cancel) return;
        // Empty or whitespace input keeps the offered letter; other input is trimmed and used as
        // typed.
        string szNum = string.IsNullOrWhiteSpace(nRes.StringResult) ? letra.ToString() : nRes.StringResult.Trim();
        using (var tr = db.TransactionManager.StartTransaction()) {
          var par = (Polyline)tr.GetObject(per.ObjectId, OpenMode.ForWrite);
          if (Math.Abs(par.Elevation) > 1e-9) par.Elevation = 0;
          // Return without Commit, so the elevation reset is rolled back and later picks are not
          // offered.
          if (!IsValidLot(par, "frente")) return;
          var ctr = GetPolygonCentroid(par);
          par.ColorIndex = 152;
          par.ConstantWidth = 0.2;
          par.Layer = "CYLAVEL_LOTE";
          var mts = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
          ObjectId textStyleId = GetTextStyleId(db, tr, "CYLAVEL_SERPAR");
          // The centroid comes from the densified vertices, so curved frontages are weighted
          // correctly.
          AddText(db, mts, tr, szNum, ctr, 4.0, 0, 152, "CYLAVEL_LOTE", textStyleId,
            TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);
          tr.Commit();
        }
      }
    }
    /// <summary>
    /// The null-conditional makes these print nothing when no document is active.
    /// </summary>
    internal static void ShowError(string msg) =>
        AcadApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n⚠ {msg}");
    internal static void ShowInfo(string msg) =>
        AcadApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nℹ {msg}");
    /// <summary>
    /// A comma is accepted as decimal separator: "2,5" parses as 2.5, while "1.234,5" becomes
    /// "1.234.5", fails, and returns the default.
    /// </summary>
    internal static double ParseDouble(object o, double d) {
      string s = Convert.ToString(o, CultureInfo.InvariantCulture);
      if (string.IsNullOrWhiteSpace(s)) return d;
      if (!double.TryParse(s.Trim().Replace(',', '.'),
                           NumberStyles.Any, CultureInfo.InvariantCulture, out double v)) return d;
      return v;
    }
    /// <summary>
    /// Parses as double first so decimal replies are accepted, then rounds: "3.6" gives 4.
    /// Math.Round rounds halves to even, so "2.5" gives 2.
    /// </summary>
    internal static int ParseInt(object o, int d) {
      string s = Convert.ToString(o, CultureInfo.InvariantCulture);
      if (string.IsNullOrWhiteSpace(s)) return d;
      if (!double.TryParse(s.Trim().Replace(',', '.'),
                           NumberStyles.Any, CultureInfo.InvariantCulture, out double v)) return d;
      return (int)Math.Round(v);
    }
    /// <summary>
    /// Requires a closed polyline and no two vertices within 1e-6 in both X and Y. The label l
    /// appears only in the duplicate-vertex message.
    /// </summary>
    internal static bool IsValidLot(Polyline p, string l = "lote") {
      if (!p.Closed) { ShowError("Lote debe ser cerrado."); return false; }
      var uniq = new List<Point2d>();
      // The pairwise comparison is quadratic in the vertex count, and only stored vertices are
      // compared, not arc midpoints.
      for (int i = 0; i < p.NumberOfVertices; i++) {
        var pt = p.GetPoint2dAt(i);
        for (int j = 0; j < uniq.Count; j++)
          if (Math.Abs(pt.X - uniq[j].X) < 1e-6 &&
              Math.Abs(pt.Y - uniq[j].Y) < 1e-6) {
            ShowError("Vértices duplicados en el " + l + ".");
            return false;
          }
        uniq.Add(pt);
      }
      // Fewer than 3 distinct vertices fails without any message.
      return uniq.Count >= 3;
    }
    /// <summary>
    /// Area-weighted centroid (shoelace form) over the arc-densified vertices, with the
    /// bounding-box centre as fallback.
    /// </summary>
    internal static Point3d GetPolygonCentroid(Polyline p) {
      var v = GetPolylineVertices(p, 8);
      int nn = v.Count;
      if (nn < 3) {
        var ext0 = p.GeometricExtents;
        return new Point3d(0.5 * (ext0.MinPoint.X + ext0.MaxPoint.X),
                           0.5 * (ext0.MinPoint.Y + ext0.MaxPoint.Y), 0);
      }
      // Coordinates are taken relative to the first vertex so that large survey coordinates do not
      // lose precision in the cross products.
      double x0 = v[0].X, y0 = v[0].Y;
      double a = 0, cx = 0, cy = 0;
      for (int i = 0; i < nn; i++) {
        double xi = v[i].X - x0, yi = v[i].Y - y0;
        double xj = v[(i + 1) % nn].X - x0, yj = v[(i + 1) % nn].Y - y0;
        double cross = xi * yj - xj * yi;
        // a accumulates twice the signed area. For the square (0,0),(2,0),(2,2),(0,2) it reaches 8
        // with cx = cy = 24, so the centroid is 24/24 = (1,1).
        a += cross;
        cx += (xi + xj) * cross;
        cy += (yi + yj) * cross;
      }
      // A degenerate, zero-area outline would divide by zero below, so it uses the box centre
      // instead.
      if (Math.Abs(a) < 1e-9) {
        var ext1 = p.GeometricExtents;
        return new Point3d(0.5 * (ext1.MinPoint.X + ext1.MaxPoint.X),
                           0.5 * (ext1.MinPoint.Y + ext1.MaxPoint.Y), 0);
      }
      return new Point3d(x0 + cx / (3.0 * a), y0 + cy / (3.0 * a), 0);
    }
    /// <summary>
    /// Returns a label anchor, width, height and rotation for a lot. The angle follows the longest
    /// edge; width and height are measured along the rotated axes through the anchor.
    /// </summary>
    internal static (Point3d ctr, double w, double h, double ang) ComputeLotFrame(List<Point2d> verts, Extents3d ext) {
      // Item1 is the starting anchor, and Item2/Item3 are the fallback width and height used when
      // verts has fewer than 3 points.
      var b = ParcelImporter.ComputeLabelAnchor(verts, ext);
      var mc = b.Item1;
      var ctr = new Point3d(mc.X, mc.Y, 0);
      double ang = 0;
      if (verts != null && verts.Count >= 3) {
        double maxLen = 0;
        double uX = 1, uY = 0;
        for (int i = 0; i < verts.Count; i++) {
          var a = verts[i]; var bb = verts[(i + 1) % verts.Count];
          double dx = bb.X - a.X, dy = bb.Y - a.Y;
          double l = Math.Sqrt(dx * dx + dy * dy);
          // Zero-length edges never pass l > maxLen (maxLen starts at 0), so the division by l
          // cannot be by zero.
          if (l > maxLen) { maxLen = l; uX = dx / l; uY = dy / l; }
        }
        ang = Math.Atan2(uY, uX);
        // The angle is folded into (-90°, 90°] so text along the edge reads left to right; an edge
        // pointing at 135° gives -45°.
        if (ang > Math.PI / 2) ang -= Math.PI;
        if (ang <= -Math.PI / 2) ang += Math.PI;
        // Edges within 6° (π/30) of horizontal are snapped to 0.
        if (Math.Abs(ang) < Math.PI / 30) ang = 0;
      }
      double origW = b.Item2, origH = b.Item3;
      if (verts != null && verts.Count >= 3) {
        double cos_ = Math.Cos(ang), sin_ = Math.Sin(ang);
        var rot = new List<Point2d>(verts.Count);
        foreach (var p in verts) {
          // Each vertex is rotated by -ang about the anchor, into a frame whose X axis runs along
          // the chosen edge.
          double dx = p.X - ctr.X, dy = p.Y - ctr.Y;
          double lx = dx * cos_ + dy * sin_;
          double ly = -dx * sin_ + dy * cos_;
          rot.Add(new Point2d(lx, ly));
        }
        var (lowX, highX) = GetExtentsAlongAxis(rot, true);
        var (lowY, highY) = GetExtentsAlongAxis(rot, false);
        // The spans along the local axes through the anchor become width and height, never less
        // than 0.4.
        origW = Math.Max(0.4, highX - lowX);
        origH = Math.Max(0.4, highY - lowY);
        double mx = (lowX + highX) * 0.5, my = (lowY + highY) * 0.5;
        // The span midpoint is rotated back by +ang into drawing coordinates; it replaces the
        // anchor only if it lies inside the lot.
        var cand = new Point2d(ctr.X + mx * cos_ - my * sin_, ctr.Y + mx * sin_ + my * cos_);
        if (IsPointInside(cand, verts)) ctr = new Point3d(cand.X, cand.Y, 0);
      }
      return (ctr, origW, origH, ang);
    }
    /// <summary>
    /// Copies the vertices, and for each arc segment with |bulge| &gt; 1e-6 also adds sub-1 points
    /// at parameters i + s/sub. With sub 8 each arc becomes 8 chords, and a closed polyline's
    /// closing arc is included.
    /// </summary>
    internal static List<Point2d> GetPolylineVertices(Polyline p, int sub = 8) {
      var pts = new List<Point2d>();
      int n = p.NumberOfVertices;
      for (int i = 0; i < n; i++) {
        pts.Add(p.GetPoint2dAt(i));
        if (!(Math.Abs(p.GetBulgeAt(i)) > 1e-6) || p.GetSegmentType(i) != SegmentType.Arc) continue;
        for (int s = 1; s < sub; s++) {
          double prm = i + s / (double)sub;
          Point3d pt = p.GetPointAtParameter(prm);
          pts.Add(new Point2d(pt.X, pt.Y));
        }
      }
      return pts;
    }
    /// <summary>
    /// Even-odd ray cast toward +X: each edge straddling pt.Y with its crossing to the right of pt
    /// toggles the result, so an odd number of crossings means inside. An empty list gives false.
    /// </summary>
    internal static bool IsPointInside(Point2d pt, List<Point2d> poly) {
      bool inside = false;
      int nn = poly.Count;
      // j trails i by one, starting at the last vertex, which closes the polygon without repeating
      // its first point.
      for (int i = 0, j = nn - 1; i < nn; j = i++) {
        var A = poly[i]; var B = poly[j];
        bool cross = ((A.Y > pt.Y) != (B.Y > pt.Y)) &&
                     (pt.X < (B.X - A.X) * (pt.Y - A.Y) / (B.Y - A.Y + 1e-12) + A.X);
        if (cross) inside = !inside;
      }
      return inside;
    }
    /// <summary>
    /// Converts a transparency percentage to alpha, after clamping to 0..100: 0% gives 255 (opaque)
    /// and 100% gives 0.
    /// </summary>
    internal static byte PercentToByte(int p) {
      int pct = Utilities.Clamp(p, 0, 100);
      return (byte)Math.Round(255.0 * (100 - pct) / 100.0);
    }
    /// <summary>
    /// Lets the user draw a temporary polyline and returns the closed polylines it crosses, ordered
    /// by how far along the path each is first crossed. The temporary polyline is erased on every
    /// exit path.
    /// </summary>
    private static List<ObjectId> PickPolylinesAlongPath(Editor ed, Database db) {
      var ids = new List<ObjectId>();
      var pick0 = ed.GetPoint("Seleccione punto inicial de la polilínea temporal (línea/arco):");
      if (pick0.Status != PromptStatus.OK) return ids;
      var pts = new List<Point3d> { new Point3d(pick0.Value.X, pick0.Value.Y, 0) };
      ObjectId tempId = ObjectId.Null;
      try {
        while (true) {
          // The base point draws a rubber band from the last point; AllowNone lets Enter end the
          // path with status None.
          var ppo = new PromptPointOptions("\nSeleccione siguiente punto para la polilínea: ") {
            UseBasePoint = true,
            BasePoint = pts[pts.Count - 1],
            AllowNone = true
          };
          var pres = ed.GetPoint(ppo);
          if (pres.Status != PromptStatus.OK) break;
          var p = new Point3d(pres.Value.X, pres.Value.Y, 0);
          // Z is forced to 0 so the path lies in the same plane as the flattened outlines.
          pts.Add(p);
          using (var tr = db.TransactionManager.StartTransaction()) {
            var mts = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // The temporary polyline exists only after the second point; each point is committed
            // at once and the screen updated so the path is visible while it is drawn.
            if (tempId.IsNull) {
              var tmp = new Polyline(2);
              tmp.ColorIndex = 102;
              tmp.ConstantWidth = 0.2;
              tmp.AddVertexAt(0, new Point2d(pts[0].X, pts[0].Y), 0, 0, 0);
              tmp.AddVertexAt(1, new Point2d(p.X, p.Y), 0, 0, 0);
              mts.AppendEntity(tmp);
              tr.AddNewlyCreatedDBObject(tmp, true);
              tempId = tmp.ObjectId;
            } else {
              var tmpEnt = (Polyline)tr.GetObject(tempId, OpenMode.ForWrite);
              tmpEnt.AddVertexAt(tmpEnt.NumberOfVertices, new Point2d(p.X, p.Y), 0, 0, 0);
            }
            tr.Commit();
            ed.UpdateScreen();
          }
        }
        // A single picked point leaves tempId null; the return still runs the finally block.
        if (pts.Count < 2 || tempId.IsNull) {
          ShowError("No se creó polilínea temporal.");
          return ids;
        }
        using (var tr = db.TransactionManager.StartTransaction()) {
          var temp = (Polyline)tr.GetObject(tempId, OpenMode.ForRead);
          var mts = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
          var distances = new List<(ObjectId id, double dist)>();
          foreach (ObjectId id in mts) {
            if (id == tempId) continue;
            var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
            if (pl == null || !pl.Closed) continue;
            var pts3 = new Point3dCollection();
            // OnBothOperands keeps only real crossings, not crossings of extended lines.
            temp.IntersectWith(pl, Intersect.OnBothOperands, pts3,
                               IntPtr.Zero, IntPtr.Zero);
            if (pts3.Count == 0) continue;
            double min = Double.MaxValue;
            foreach (Point3d inter in pts3) {
              var closest = temp.GetClosestPointTo(inter, false);
              // The distance along the path from its start turns each crossing into a sort key;
              // the nearest crossing represents the outline.
              double d = temp.GetDistAtPoint(closest);
              if (d < min) min = d;
            }
            distances.Add((id, min));
          }
          // OrderBy is stable, so outlines crossed at equal distances keep model-space order.
          ids = distances.OrderBy(x => x.dist).Select(x => x.id).ToList();
          tr.Commit();
        }
      }
      finally {
        // Erasing in finally removes the path even when a prompt or intersection throws.
        if (!tempId.IsNull && !tempId.IsErased) {
          using (var tr = db.TransactionManager.StartTransaction()) {
            var tmp = tr.GetObject(tempId, OpenMode.ForWrite) as Entity;
            if (tmp != null) tmp.Erase();
            tr.Commit();
          }
        }
      }
      return ids;
    }
    /// <summary>
    /// Converts a math angle in radians (counter-clockwise from east) to a compass bearing in
    /// degrees (clockwise from north): east 0 gives 90, north π/2 gives 0, west π gives 270, south
    /// 3π/2 gives 180.
    /// </summary>
    internal static double ToCompassDegrees(double u) {
      double deg = u * 180.0 / Math.PI;
      double rot = (deg >= 0 && deg <= 90) ? 90.0 - deg : 450.0 - deg;
      return rot >= 360.0 ? rot - 360.0 : rot;
    }
    /// <summary>
    /// Creates a single-line text in the given block. Justification is set before the entity is
    /// added, and alignment is resolved afterwards.
    /// </summary>
    internal static void AddText(Database db, BlockTableRecord bt, Transaction tr,
                           string sz, Point3d pt, double h, double rotRad,
                           short c, string layer, ObjectId style,
                             TextHorizontalMode hm, TextVerticalMode vm) {
      var t = new DBText { TextString = sz, Height = h, Rotation = rotRad, ColorIndex = c, Layer = layer };
      t.Position = pt; t.HorizontalMode = hm; t.VerticalMode = vm;
      if (!style.IsNull) t.TextStyleId = style;
      // Only left/baseline text is placed by Position; any other justification is placed by
      // AlignmentPoint, so both points are set to pt.
      if (hm != TextHorizontalMode.TextLeft || vm != TextVerticalMode.TextBase)
        t.AlignmentPoint = pt;
      bt.AppendEntity(t);
      tr.AddNewlyCreatedDBObject(t, true);
      // AdjustAlignment recomputes the text geometry from the alignment point, which needs the
      // text to be in the database.
      t.AdjustAlignment(db);
    }
    /// <summary>
    /// Returns ObjectId.Null for a missing style; callers test IsNull and keep the default style.
    /// </summary>
    internal static ObjectId GetTextStyleId(Database db, Transaction tr, string st) {
      var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
      if (!tst.Has(st)) return ObjectId.Null;
      return tst[st];
    }
    /// <summary>
    /// In a frame centred on the anchor, collects where edges cross the local X axis (isX) or the Y
    /// axis, and returns the span that contains the origin.
    /// </summary>
    internal static (double low, double high) GetExtentsAlongAxis(List<Point2d> poly, bool isX) {
      var spans = new List<double>();
      var it = poly.Count;
      for (int i = 0; i < it; i++) {
        var ip = poly[i];
        var jp = poly[(i + 1) % it];
        if (isX) {
          // Linear interpolation of the crossing at y = 0; the strict/non-strict pair counts a
          // vertex lying on the axis once.
          if ((ip.Y <= 0 && jp.Y > 0) || (jp.Y <= 0 && ip.Y > 0))
            spans.Add(ip.X + (0 - ip.Y) * (jp.X - ip.X) / (jp.Y - ip.Y));
        } else {
          if ((ip.X <= 0 && jp.X > 0) || (jp.X <= 0 && ip.X > 0))
            spans.Add(ip.Y + (0 - ip.X) * (jp.Y - ip.Y) / (jp.X - ip.X));
        }
      }
      spans.Sort();
      // Sorted crossings pair up as entry/exit; the pair bracketing 0 within 1e-4 is the span
      // through the anchor. A square of side 4 centred on the origin gives (-2, 2).
      for (int k = 0; k + 1 < spans.Count; k += 2)
        if (spans[k] <= 0.0001 && spans[k + 1] >= -0.0001)
          return (spans[k], spans[k + 1]);
      // With no bracketing pair the span defaults to width 1 around the anchor.
      return (-0.5, 0.5);
    }
  }
}
