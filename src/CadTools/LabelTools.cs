/*
 * Offers two editor interactions for lot labelling. GetSelectedText switches to the layout named
 * by a resource string, lets the user select entities that pass a type filter, and returns the
 * distinct non-blank text values joined by a separator, or null. PlaceLabelOnPolyline checks its
 * inputs and asks for confirmation. It then takes a picked point, finds the nearest edge of a
 * lightweight polyline and writes one centred text entity outside the outline at that edge, with
 * its angle and size scaled. Both methods focus the main window and lock the document before they
 * prompt.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
    public static class LabelTools
    {
        /// <summary>
        /// Focus is moved so that the prompts that follow take keyboard input; any failure is
        /// ignored because focus is only a convenience.
        /// </summary>
        public static void FocusAutoCad()
        {
            try
            {
                AcApp.MainWindow.Focus();
                AcApp.DocumentManager.MdiActiveDocument?.Window?.Focus();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null when no document is open, when the selection is cancelled or empty, or when
        /// every selected entity gives blank text.
        /// </summary>
        public static string GetSelectedText(string prompt)
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return null;
            }

            Editor ed = doc.Editor;
            Database db = doc.Database;
            FocusAutoCad();

            using (doc.LockDocument())
            {
                LayoutManager layouts = LayoutManager.Current;
                // The layout name is compared case-insensitively, and the layout is only
                // reassigned when it differs, so selection always happens in that one layout.
                if (!layouts.CurrentLayout.Equals(Resources.ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
                {
                    layouts.CurrentLayout = Resources.ResourceStrings.ak();
                }

                var options = new PromptSelectionOptions
                {
                    MessageForAdding = Resources.ResourceStrings.GR() + prompt + Resources.ResourceStrings.Gr(),
                    RejectObjectsOnLockedLayers = false
                };
                // The filter matches on entity type through DxfCode.Start; entities that are
                // neither DBText nor MText keep the default text and are then dropped as blank.
                var filter = new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Start, Resources.ResourceStrings.GS())
                });

                PromptSelectionResult result = ed.GetSelection(options, filter);
                if (result.Status != PromptStatus.OK || result.Value == null || result.Value.Count == 0)
                {
                    return null;
                }

                var texts = new List<string>();
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in result.Value.GetObjectIds())
                    {
                        DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                        string text = Resources.ResourceStrings.C();

                        if (obj is DBText dbText)
                        {
                            text = dbText.TextString ?? Resources.ResourceStrings.C();
                        }
                        else if (obj is MText mText)
                        {
                            // MText.Text returns the text without formatting codes; the two
                            // replacements then swap two further substrings for the same
                            // replacement string before trimming.
                            text = (mText.Text ?? Resources.ResourceStrings.C())
                                .Replace(Resources.ResourceStrings.bX(), Resources.ResourceStrings.BF())
                                .Replace(Resources.ResourceStrings.aX(), Resources.ResourceStrings.BF());
                        }

                        text = text.Trim();
                        // Duplicates are checked case-insensitively and the first spelling wins:
                        // picking "Lot 1" and then "LOT 1" keeps only "Lot 1".
                        if (!string.IsNullOrWhiteSpace(text) && !texts.Exists(t => t.Equals(text, StringComparison.OrdinalIgnoreCase)))
                        {
                            texts.Add(text);
                        }
                    }

                    // The transaction only reads, so committing changes nothing in the drawing.
                    tr.Commit();
                    return texts.Count > 0 ? string.Join(Resources.ResourceStrings.aS(), texts) : null;
                }
            }
        }

        /// <summary>
        /// Returns true only when the text entity is committed. Each early false sets message
        /// except a declined confirmation, which leaves the default value. The checks run in a
        /// fixed order: label, polyline id, document, confirmation, picked point, polyline
        /// geometry.
        /// </summary>
        public static bool PlaceLabelOnPolyline(ObjectId polylineId, string labelText, string description, bool useLargeScale, double scale, out string message)
        {
            message = Resources.ResourceStrings.C();

            if (string.IsNullOrWhiteSpace(labelText))
            {
                message = string.Concat(Resources.ResourceStrings.Gs(), description, Resources.ResourceStrings.GT());
                return false;
            }

            if (polylineId.IsNull || polylineId.IsErased)
            {
                message = Resources.ResourceStrings.Gt();
                return false;
            }

            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                message = Resources.ResourceStrings.GU();
                return false;
            }

            if (!App.InfoDialog.Confirm(
                    Resources.ResourceStrings.Gu(),
                    string.Concat(Resources.ResourceStrings.GV(), description),
                    string.Concat(Resources.ResourceStrings.Gv(), labelText.Trim(), Resources.ResourceStrings.GW(), description, Resources.ResourceStrings.Gw()),
                    Resources.ResourceStrings.GX(),
                    Resources.ResourceStrings.Gx(),
                    App.ExportFormat.Csv))
            {
                return false;
            }

            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                FocusAutoCad();
                using (doc.LockDocument())
                {
                    LayoutManager layouts = LayoutManager.Current;
                    if (!layouts.CurrentLayout.Equals(Resources.ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
                    {
                        layouts.CurrentLayout = Resources.ResourceStrings.ak();
                    }

                    // Standards and parcel XData are set up before the point prompt, so they are
                    // written even if the user then cancels.
                    TextAndTableSetup.BuildDrawingStandards();
                    App.ParcelCommands.EnsureParcelXData(polylineId);

                    var pointOptions = new PromptPointOptions(string.Concat(
                        Resources.ResourceStrings.GY(), description, Resources.ResourceStrings.Gy(), labelText.Trim(), Resources.ResourceStrings.GZ()));
                    PromptPointResult pointResult = ed.GetPoint(pointOptions);
                    if (pointResult.Status != PromptStatus.OK)
                    {
                        message = Resources.ResourceStrings.Gz();
                        return false;
                    }

                    var picked = new Point2d(pointResult.Value.X, pointResult.Value.Y);

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var polyline = tr.GetObject(polylineId, OpenMode.ForRead) as Polyline;
                        // Fewer than three vertices cannot form an outline with an inside, which
                        // the outward test below needs. Returning inside the using block disposes
                        // the transaction without a commit, so it is aborted.
                        if (polyline == null || polyline.NumberOfVertices < 3)
                        {
                            message = Resources.ResourceStrings.gA();
                            return false;
                        }

                        // Lado más cercano al punto indicado
                        int count = polyline.NumberOfVertices;
                        int nearestIndex = 0;
                        double nearestDistance = double.MaxValue;
                        Point2d start = Point2d.Origin;
                        Point2d end = Point2d.Origin;
                        for (int i = 0; i < count; i++)
                        {
                            Point2d p1 = polyline.GetPoint2dAt(i);
                            Point2d p2 = polyline.GetPoint2dAt((i + 1) % count);
                            double distance = DistanceToSegment(picked, p1, p2);
                            if (distance < nearestDistance)
                            {
                                nearestDistance = distance;
                                nearestIndex = i;
                                start = p1;
                                end = p2;
                            }
                        }

                        Vector2d edge = end - start;
                        double edgeLength = edge.Length;
                        // A zero-length edge has no direction to normalise or rotate the text by.
                        if (edgeLength < 1e-06)
                        {
                            message = Resources.ResourceStrings.ga();
                            return false;
                        }

                        // Ángulo legible (entre -90° y 90°)
                        double angle = Math.Atan2(edge.Y, edge.X);
                        // Atan2 gives a value in (-π, π]; folding it into [-π/2, π/2] stops text
                        // from reading upside down. An edge pointing along -X gives π, which
                        // becomes 0.
                        if (angle > Math.PI / 2)
                        {
                            angle -= Math.PI;
                        }
                        else if (angle < -Math.PI / 2)
                        {
                            angle += Math.PI;
                        }

                        Vector2d direction = edge.GetNormal();
                        // Rotating the unit direction by +90° gives the left-hand normal, which
                        // may point into the polygon.
                        Vector2d normal = new Vector2d(-direction.Y, direction.X);
                        Point2d midPoint = new Point2d((start.X + end.X) / 2d, (start.Y + end.Y) / 2d);

                        // La etiqueta va hacia fuera del polígono
                        List<Point2d> vertices = App.LotTools.GetPolylineVertices(polyline, 8);
                        // The probe distance is 5% of the edge length held between 0.05 and 1: an
                        // edge of 10 gives 0.5, an edge of 40 gives 1, and an edge of 0.5 gives
                        // 0.05. If the probed point lies inside, the normal is flipped to point
                        // outward.
                        double probe = Math.Max(0.05, Math.Min(edgeLength * 0.05, 1d));
                        if (App.LotTools.IsPointInside(midPoint + normal * probe, vertices))
                        {
                            normal = -normal;
                        }

                        var config = StandardsManager.LoadConfig(null);
                        // Precedence is the scale argument when positive, then the configured
                        // reference scale when positive, then 1000 or 200 from useLargeScale.
                        double scaleValue = scale > 0d
                            ? scale
                            : config.EscalaReferencia > 0d
                                ? config.EscalaReferencia
                                : useLargeScale ? 1000d : 200d;
                        double factor = scaleValue / 1000d;
                        double distanceTextHeight = config.AlturaDistMm * factor;
                        double distanceOffset = config.OffsetDistMm * factor;
                        // Millimetre sizes become drawing units through scale/1000, and the label
                        // height never drops below 2.5 mm at that scale. At scale 500 with
                        // AlturaVertMm = 2 that is max(1, 1.25) = 1.25.
                        double textHeight = Math.Max(config.AlturaVertMm * factor, 2.5 * factor);
                        // The offset adds three terms. At scale 500 with OffsetDistMm = 1,
                        // AlturaDistMm = 2 and a text height of 1.25, it is 0.5 + 2 × 0.5 × 1.45 +
                        // 1.25 × 1.35 = 3.6375 units from the edge midpoint.
                        double offset = distanceOffset + distanceTextHeight * 1.45 + textHeight * 1.35;

                        Point2d labelPoint2d = midPoint + normal * offset;
                        var labelPoint = new Point3d(labelPoint2d.X, labelPoint2d.Y, 0d);

                        // The text always goes into model space, whichever block the editor shows.
                        var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                        ObjectId textStyleId = StandardsManager.EnsureTextStyle(db, tr, config.EstiloVertices, config.FuenteVertices, true, false);
                        short colorIndex = 250;

                        // Centre and middle alignment make labelPoint the visual centre of the
                        // text, so the offset is measured to the middle of the label.
                        App.LotTools.AddText(db, modelSpace, tr, labelText.Trim(), labelPoint, textHeight, angle, colorIndex,
                            Resources.ResourceStrings.gB(), textStyleId, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);

                        // The commit comes before UpdateScreen so that the redraw shows the new
                        // entity.
                        tr.Commit();
                        ed.UpdateScreen();

                        // The edge number is 1-based, so the edge starting at vertex 0 is reported
                        // as edge 1.
                        message = string.Format(Resources.ResourceStrings.gb(), labelText.Trim(), nearestIndex + 1, edgeLength, scaleValue);
                        App.LotTools.ShowInfo(message);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception raised after the confirmation, including inside the lock or
                // transaction, ends up here as a prefixed message that is also shown to the user.
                message = string.Concat(Resources.ResourceStrings.gC(), ex.Message);
                App.LotTools.ShowError(message);
                return false;
            }
        }

        /// <summary>
        /// Projects the point onto the segment and clamps the parameter to [0, 1], so points beyond
        /// an end measure to that endpoint. For a segment from (0,0) to (10,0), the point (15,3)
        /// gives t = 1.5, clamped to 1, and a distance of √34 ≈ 5.83.
        /// </summary>
        private static double DistanceToSegment(Point2d point, Point2d start, Point2d end)
        {
            Vector2d segment = end - start;
            double lengthSquared = segment.X * segment.X + segment.Y * segment.Y;
            // A segment of almost zero length would divide by near zero, so the distance to its
            // start is used instead.
            if (lengthSquared < 1e-12)
            {
                return point.GetDistanceTo(start);
            }

            double t = App.Utilities.Clamp(((point.X - start.X) * segment.X + (point.Y - start.Y) * segment.Y) / lengthSquared, 0d, 1d);
            var projection = new Point2d(start.X + segment.X * t, start.Y + segment.Y * t);
            return point.GetDistanceTo(projection);
        }
    }
}
