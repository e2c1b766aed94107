/*
 * Applies drawing-sheet fixes inside caller-supplied transactions. It sets layer visibility and
 * colour, puts the main viewport at a 1:escala view, and thaws the layers that viewports have
 * frozen for themselves. RecolectarSegmentosSeparadores turns lines and polyline edges into
 * near-vertical and near-horizontal segment lists, which ComputeLabelBounds and
 * AjustarTextoAlCasillero then search to find the cell around a point or a text.
 * DetectTitleBlockFlags reads the block references of a layout and reports which title-block style
 * checks match. Most methods swallow every exception, so a failure leaves earlier edits in place
 * and raises no error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using CadTools;

namespace App
{
    public static partial class TitleBlockDrawer
    {
        /// <summary>
        /// Only turns layers on, thaws them or recolours them; it never hides a layer. Any
        /// exception inside the try is swallowed, so edits made before the failure stay in the
        /// transaction.
        /// </summary>
        private static void ApplyLayerStandards(Database db, Transaction tr, ObjectId vpId)
        {
            // This call sits outside the try, so an exception thrown here reaches the caller.
            LayerFilterTools.ApplyCwLayerFilter(db);
            try
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

                // Stays null when vpId is null or erased, or is not an Entity; then only the fixed
                // name list decides which layers are handled.
                string vpLayer = null;
                if (!vpId.IsNull && !vpId.IsErased)
                {
                    Entity vpEnt = tr.GetObject(vpId, OpenMode.ForRead) as Entity;
                    if (vpEnt != null) vpLayer = vpEnt.Layer;
                }

                // Creates the abl() layer when it is missing, grey (ACI 8) and non-plotting, so
                // that the layer CreateOrUpdateViewport prefers exists.
                if (!lt.Has(Resources.ResourceStrings.abl()))
                {
                    // The table was opened for read, so it must be upgraded before a record can be
                    // added.
                    lt.UpgradeOpen();
                    LayerTableRecord nuevaCapa = new LayerTableRecord
                    {
                        Name = Resources.ResourceStrings.abl(),
                        Color = Color.FromColorIndex(ColorMethod.ByAci, 8),
                        IsPlottable = false,
                        IsOff = false,
                        IsFrozen = false
                    };
                    lt.Add(nuevaCapa);
                    tr.AddNewlyCreatedDBObject(nuevaCapa, true);
                }

                // Names are compared case-insensitively, and a layer is handled if it is in this
                // list or is the viewport's own layer.
                string[] capasVisibles =
                {
                    Resources.ResourceStrings.aL(), Resources.ResourceStrings.BB(), Resources.ResourceStrings.abl(), Resources.ResourceStrings.zx(),
                    Resources.ResourceStrings.zY(), Resources.ResourceStrings.Gm(), Resources.ResourceStrings.PR(), Resources.ResourceStrings.PS(),
                    Resources.ResourceStrings.abM(), Resources.ResourceStrings.Pu(), Resources.ResourceStrings.abm(), Resources.ResourceStrings.abN(),
                    Resources.ResourceStrings.abn(), Resources.ResourceStrings.Pr(), Resources.ResourceStrings.Gl(), Resources.ResourceStrings.GQ()
                };

                foreach (ObjectId layerId in lt)
                {
                    LayerTableRecord capa = tr.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                    if (capa == null) continue;

                    bool esVisible = capasVisibles.Contains(capa.Name, StringComparer.OrdinalIgnoreCase)
                        || (!string.IsNullOrWhiteSpace(vpLayer) && capa.Name.Equals(vpLayer, StringComparison.OrdinalIgnoreCase));
                    if (!esVisible) continue;

                    // IsOff is always cleared. The freeze is left as it is on the aL() layer and
                    // on the current layer, and an error when thawing is ignored.
                    if (capa.IsOff || capa.IsFrozen)
                    {
                        capa.UpgradeOpen();
                        capa.IsOff = false;
                        if (!capa.Name.Equals(Resources.ResourceStrings.aL(), StringComparison.OrdinalIgnoreCase) && db.Clayer != layerId)
                        {
                            try { capa.IsFrozen = false; } catch { }
                        }
                    }

                    // These three layers are set to ACI 7 and made plottable whether or not they
                    // were off or frozen; an error here is ignored for that layer only.
                    if (capa.Name.Equals(Resources.ResourceStrings.zx(), StringComparison.OrdinalIgnoreCase)
                        || capa.Name.Equals(Resources.ResourceStrings.zY(), StringComparison.OrdinalIgnoreCase)
                        || capa.Name.Equals(Resources.ResourceStrings.PR(), StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            if (!capa.IsWriteEnabled) capa.UpgradeOpen();
                            capa.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                            capa.IsPlottable = true;
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// escala is a scale denominator, and a value of zero or below falls back to 500. For
        /// example, escala 500 with a 200-high viewport gives ViewHeight 200/1000*500 = 100 and
        /// CustomScale 1000/500 = 2. Callers must use the returned viewport, because the passed one
        /// may have been erased.
        /// </summary>
        private static Viewport CreateOrUpdateViewport(Database db, BlockTableRecord btr, Transaction tr, Viewport vp, Point3d centroVista, double escala)
        {
            double denominador = escala > 0 ? escala : 500.0;

            // A viewport with no non-rectangular clip is replaced by a new one with the same
            // centre and size, each side at least 10. A clipped viewport is changed in place, so
            // its clip boundary is kept.
            if (!vp.NonRectClipOn)
            {
                Point3d centro = vp.CenterPoint;
                double ancho = Math.Max(10.0, vp.Width);
                double alto = Math.Max(10.0, vp.Height);

                Viewport nuevo = new Viewport();
                nuevo.SetDatabaseDefaults(db);
                nuevo.CenterPoint = centro;
                nuevo.Width = ancho;
                nuevo.Height = alto;

                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Layer choice is abl(), then BB(), then aL(); the last one is assigned without
                // checking that it exists.
                if (lt.Has(Resources.ResourceStrings.abl()))
                    nuevo.Layer = Resources.ResourceStrings.abl();
                else if (lt.Has(Resources.ResourceStrings.BB()))
                    nuevo.Layer = Resources.ResourceStrings.BB();
                else
                    nuevo.Layer = Resources.ResourceStrings.aL();

                // The viewport is added to the layout and the transaction before its view
                // properties are set.
                btr.AppendEntity(nuevo);
                tr.AddNewlyCreatedDBObject(nuevo, true);

                nuevo.PerspectiveOn = false;
                nuevo.FrontClipOn = false;
                nuevo.BackClipOn = false;
                nuevo.ViewDirection = Vector3d.ZAxis;
                nuevo.ViewTarget = Point3d.Origin;
                nuevo.TwistAngle = 0.0;
                nuevo.ViewCenter = new Point2d(centroVista.X, centroVista.Y);
                nuevo.ViewHeight = alto / 1000.0 * denominador;
                try { nuevo.CustomScale = 1000.0 / denominador; } catch { }
                nuevo.GridOn = false;
                nuevo.Locked = false;
                try { nuevo.On = true; } catch { }

                // The old viewport is erased only after its replacement exists. If the erase
                // fails, both remain and the new one is still returned.
                try
                {
                    vp.UpgradeOpen();
                    vp.Erase();
                }
                catch { }
                return nuevo;
            }

            vp.UpgradeOpen();
            vp.Locked = false;
            vp.PerspectiveOn = false;
            vp.FrontClipOn = false;
            vp.BackClipOn = false;
            vp.ViewDirection = Vector3d.ZAxis;
            vp.ViewTarget = Point3d.Origin;
            vp.TwistAngle = 0.0;
            vp.ViewCenter = new Point2d(centroVista.X, centroVista.Y);
            // Uses the viewport's own height, which is not raised to the minimum of 10 used for
            // new viewports.
            vp.ViewHeight = vp.Height / 1000.0 * denominador;
            try { vp.CustomScale = 1000.0 / denominador; } catch { }
            vp.GridOn = false;
            try { vp.On = true; } catch { }
            return vp;
        }

        /// <summary>
        /// Makes nombreLayout the current layout, and that change stays after the method returns.
        /// Any exception is swallowed; if it comes before Commit, the transaction is disposed
        /// without its viewport changes.
        /// </summary>
        private static void ThawViewportLayers(Database db, Editor ed, string nombreLayout, ObjectId vpId, ObjectId vpP)
        {
            try
            {
                LayoutManager.Current.CurrentLayout = nombreLayout;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Both ids are handled the same way, and a null or erased id, or an object
                    // that is not a Viewport, is skipped.
                    foreach (var id in new[] { vpId, vpP })
                    {
                        if (id.IsNull || id.IsErased) continue;
                        Viewport vp = tr.GetObject(id, OpenMode.ForWrite) as Viewport;
                        if (vp == null) continue;
                        // Thaws only layers frozen in this viewport; layers frozen for the whole
                        // drawing stay as they are.
                        try { var frozen = vp.GetFrozenLayers(); if (frozen != null && frozen.Count > 0) vp.ThawLayersInViewport(frozen.GetEnumerator()); } catch { }
                        vp.On = true;
                        vp.UpdateDisplay();
                    }
                    tr.Commit();
                    ed.Regen();
                }
            }
            catch { }
        }

        /// <summary>
        /// A piece counts as vertical when |dx| is 0.4 or less and |dy| is 5 or more, and as
        /// horizontal in the opposite case; a slanted piece is dropped. Example: a line from (10,0)
        /// to (10.3,20) adds the vertical (10.15, 0, 20). Entities that are neither Line nor
        /// Polyline are ignored.
        /// </summary>
        private static void RecolectarSegmentosSeparadores(Entity ent, List<(double x, double y0, double y1)> verts, List<(double y, double x0, double x1)> horizs)
        {
            Line li = ent as Line;
            if (li != null)
            {
                double dx = Math.Abs(li.EndPoint.X - li.StartPoint.X);
                double dy = Math.Abs(li.EndPoint.Y - li.StartPoint.Y);
                if (dx <= 0.4 && dy >= 5.0)
                    verts.Add(((li.StartPoint.X + li.EndPoint.X) * 0.5, Math.Min(li.StartPoint.Y, li.EndPoint.Y), Math.Max(li.StartPoint.Y, li.EndPoint.Y)));
                else if (dy <= 0.4 && dx >= 5.0)
                    horizs.Add(((li.StartPoint.Y + li.EndPoint.Y) * 0.5, Math.Min(li.StartPoint.X, li.EndPoint.X), Math.Max(li.StartPoint.X, li.EndPoint.X)));
                return;
            }
            Polyline pl = ent as Polyline;
            if (pl != null && pl.NumberOfVertices >= 2)
            {
                // A closed polyline has one more segment, from the last vertex back to the first
                // through the modulo below. Arc segments are measured by their end points only.
                int n = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
                for (int i = 0; i < n; i++)
                {
                    Point2d p0 = pl.GetPoint2dAt(i), p1 = pl.GetPoint2dAt((i + 1) % pl.NumberOfVertices);
                    double dx = Math.Abs(p1.X - p0.X), dy = Math.Abs(p1.Y - p0.Y);
                    if (dx <= 0.4 && dy >= 5.0)
                        verts.Add(((p0.X + p1.X) * 0.5, Math.Min(p0.Y, p1.Y), Math.Max(p0.Y, p1.Y)));
                    else if (dy <= 0.4 && dx >= 5.0)
                        horizs.Add(((p0.Y + p1.Y) * 0.5, Math.Min(p0.X, p1.X), Math.Max(p0.X, p1.X)));
                }
            }
        }
        private static (double divX0, double divX1, double divYbot, double divYtop) ComputeLabelBounds(
            Point3d txt, List<(double x, double y0, double y1)> segsVert, List<(double y, double x0, double x1)> segsHoriz,
            List<(double x0, double x1, double y0, double y1)> textosEstaticos,
            double bordeIzq, double bordeInf, double bordeDer, double bordeSup,
            Viewport vpPrincipal)
        {
            // The left limit starts 4 inside the left border and moves to the main viewport's
            // right edge when that edge lies more than 2 left of the point.
            double limiteIzq = bordeIzq + 4;
            if (vpPrincipal != null)
            {
                double vpRightX = vpPrincipal.CenterPoint.X + vpPrincipal.Width / 2.0;
                if (vpRightX < txt.X - 2.0) limiteIzq = Math.Max(limiteIzq, vpRightX);
            }

            double divX0 = limiteIzq;
            double distIzq = double.MaxValue;
            // Picks the nearest vertical on each side that is within 160 of the point and whose Y
            // range, widened by 5, covers txt.Y.
            foreach (var v in segsVert)
            {
                if (v.x < txt.X - 1.0 && txt.Y >= v.y0 - 5 && txt.Y <= v.y1 + 5)
                {
                    double d = txt.X - v.x;
                    if (d < distIzq && d <= 160.0) { distIzq = d; divX0 = v.x; }
                }
            }

            double divX1 = bordeDer - 4;
            double distDer = double.MaxValue;
            foreach (var v in segsVert)
            {
                if (v.x > txt.X + 1.0 && txt.Y >= v.y0 - 5 && txt.Y <= v.y1 + 5)
                {
                    double d = v.x - txt.X;
                    if (d < distDer && d <= 160.0) { distDer = d; divX1 = v.x; }
                }
            }
            // If the cell is narrower than 35, an 80-wide window is used instead. Example: txt.X
            // 100 with left limit 20 gives 60 to 140, with the right side capped at bordeDer-4.
            if (divX1 - divX0 < 35.0)
            {
                divX0 = Math.Max(limiteIzq, txt.X - 40.0);
                divX1 = Math.Min(bordeDer - 4, divX0 + 80.0);
            }

            // The top is the nearest horizontal within 35 above the point that reaches at least 4
            // inside both side bounds; if none is found, it is txt.Y+6, capped 4 under the top
            // border.
            double divYtop = Math.Min(bordeSup - 4, txt.Y + 6);
            double distSup = double.MaxValue;
            foreach (var h in segsHoriz)
            {
                if (h.y > txt.Y + 0.5 && h.x0 <= divX1 - 4.0 && h.x1 >= divX0 + 4.0)
                {
                    double d = h.y - txt.Y;
                    if (d < distSup && d <= 35.0) { distSup = d; divYtop = h.y; }
                }
            }

            // Defaults to a quarter of the sheet height above the bottom border. Any overlapping
            // horizontal at least 8 below the point can become the bottom, with no distance cap.
            double divYbot = bordeInf + (bordeSup - bordeInf) * 0.25;
            double distInf = double.MaxValue;
            foreach (var h in segsHoriz)
            {
                if (h.y < txt.Y - 8.0 && h.x0 <= divX1 - 4.0 && h.x1 >= divX0 + 4.0)
                {
                    double d = txt.Y - h.y;
                    if (d < distInf) { distInf = d; divYbot = h.y; }
                }
            }
            // A static text that overlaps the column and ends more than 12 below the point lifts
            // the bottom to 2 above that text's top edge, if that is higher than the current
            // bottom.
            foreach (var te in textosEstaticos)
            {
                if (te.x1 >= divX0 + 2.0 && te.x0 <= divX1 - 2.0)
                {
                    if (te.y1 < txt.Y - 6.0 && te.y1 + 2.0 > divYbot)
                        if (te.y1 < txt.Y - 12.0) divYbot = te.y1 + 2.0;
                }
            }
            return (divX0, divX1, divYbot, divYtop);
        }

        /// <summary>Encoge el texto cuando su geometria supera el ancho de la cartela.</summary>
        private static void AjustarTextoAlCasillero(DBText txt, string value, List<(double x, double y0, double y1)> segsVert,
            List<(double x0, double x1, double y0, double y1)> textosEstaticos, double bordeDer)
        {
            try
            {
                // Blank values and texts of zero height are left unchanged, as are texts whose ink
                // is 0.5 wide or less.
                if (string.IsNullOrWhiteSpace(value) || txt.Height <= 0) return;
                Extents3d ext = txt.GeometricExtents;
                double cxInk = (ext.MinPoint.X + ext.MaxPoint.X) * 0.5;
                double cyInk = (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5;
                double inkWidth = ext.MaxPoint.X - ext.MinPoint.X;
                if (inkWidth <= 0.5) return;

                // Left-aligned text is measured from its left ink edge and grows to the right; any
                // other alignment is measured from its ink centre.
                double anchorX = txt.HorizontalMode == TextHorizontalMode.TextLeft ? ext.MinPoint.X : cxInk;
                double divLeft = double.MinValue;
                // The nearest verticals left and right of the anchor bound the cell, counting only
                // verticals whose Y range, widened by 0.5, covers the ink centre; the right side
                // is capped 3 inside bordeDer.
                double divRight = bordeDer - 3.0;
                foreach (var v in segsVert)
                {
                    if (cyInk < v.y0 - 0.5 || cyInk > v.y1 + 0.5) continue;
                    if (v.x < anchorX - 0.5 && v.x > divLeft) divLeft = v.x;
                    if (v.x > anchorX + 0.5 && v.x < divRight) divRight = v.x;
                }
                foreach (var te in textosEstaticos)
                {
                    // A static text within 0.6 text heights of the ink centre's Y, and starting
                    // right of the anchor, moves the right limit to 1.5 before that text.
                    if (cyInk < te.y0 - txt.Height * 0.6 || cyInk > te.y1 + txt.Height * 0.6) continue;
                    if (te.x0 > anchorX + 1.0 && te.x0 - 1.5 < divRight) divRight = te.x0 - 1.5;
                }

                double usable;
                if (txt.HorizontalMode == TextHorizontalMode.TextLeft)
                    usable = divRight - ext.MinPoint.X - 1.2;
                else
                {
                    double halfRight = divRight - cxInk;
                    // Centred text gets twice the smaller half-width minus 2. With no left
                    // divider, only the right half counts.
                    usable = Math.Min(divLeft > double.MinValue ? cxInk - divLeft : halfRight, halfRight) * 2.0 - 2.0;
                }
                // Nothing changes when the usable width is 6 or less or the ink already fits.
                if (usable <= 6.0 || inkWidth <= usable) return;

                // Example: usable 30 and ink 50 give ratio 0.6, which scales the width factor into
                // the range 0.48 to 1 and leaves the height alone. A ratio of 0.4 also multiplies
                // the height by 0.4/0.52, about 0.77, with a floor of 1.2.
                double ratio = usable / inkWidth;
                txt.WidthFactor = Utilities.Clamp(txt.WidthFactor * ratio, 0.48, 1.0);
                if (ratio < 0.52) txt.Height = Math.Max(1.2, txt.Height * Utilities.Clamp(ratio / 0.52, 0.62, 1.0));
            }
            catch { }
        }

        /// <summary>
        /// Reads the active document's current layout. If that layout is ak(), it uses
        /// nombreLayoutPreferido when that layout exists and otherwise returns all false. Each flag
        /// is set on its own when any block reference in the layout matches its style check. Flags
        /// already found are returned if an exception stops the scan.
        /// </summary>
        public static (bool isPorf, bool isPrem, bool isAcum, bool isImperial) DetectTitleBlockFlags(string nombreLayoutPreferido = null)
        {
            bool isPorf = false, isPrem = false, isAcum = false, isImperial = false;
            Document adoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (adoc == null) return (false, false, false, false);
            try
            {
                Database adb = adoc.Database;
                LayoutManager alm = LayoutManager.Current;
                string aln = alm.CurrentLayout;

                if (aln.Equals(Resources.ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(nombreLayoutPreferido) && alm.LayoutExists(nombreLayoutPreferido))
                        aln = nombreLayoutPreferido;
                    else
                        return (false, false, false, false);
                }

                using (Transaction atx = adb.TransactionManager.StartTransaction())
                {
                    ObjectId aLayoutId = alm.GetLayoutId(aln);
                    if (aLayoutId.IsNull) { atx.Commit(); return (false, false, false, false); }
                    Layout alyt = (Layout)atx.GetObject(aLayoutId, OpenMode.ForRead);
                    BlockTableRecord abtr = (BlockTableRecord)atx.GetObject(alyt.BlockTableRecordId, OpenMode.ForRead);

                    foreach (ObjectId abtrId in abtr)
                    {
                        BlockReference abrRef = atx.GetObject(abtrId, OpenMode.ForRead) as BlockReference;
                        if (abrRef == null || abrRef.IsErased) continue;
                        string tipo = GetBlockName(abrRef, atx);
                        if (DrawingTemplates.IsAlternateStyleName(tipo))  { isPorf = true; }
                        if (DrawingTemplates.IsDimensionStyleName(tipo)) { isPrem = true; }
                        if (DrawingTemplates.IsMetricStyleName(tipo))       { isAcum = true; }
                        if (DrawingTemplates.IsImperialStyleName(tipo))     { isImperial = true; }
                    }
                    atx.Commit();
                }
            }
            catch { }
            return (isPorf, isPrem, isAcum, isImperial);
        }

        /// <summary>
        /// b is upper-cased with the invariant culture before an exact comparison, so a match needs
        /// the resource value to be in upper case. An unknown key returns false.
        /// </summary>
        private static bool MatchesFlagName(string b, string t)
        {
            string bu = b.ToUpperInvariant();
            if (bu == Resources.ResourceStrings.sZ()) return DrawingTemplates.IsAlternateStyleName(t);
            if (bu == Resources.ResourceStrings.Tb()) return DrawingTemplates.IsDimensionStyleName(t);
            if (bu == Resources.ResourceStrings.bG())       return DrawingTemplates.IsMetricStyleName(t);
            if (bu == Resources.ResourceStrings.BC()) return DrawingTemplates.IsImperialStyleName(t);
            return false;
        }
    }
}
