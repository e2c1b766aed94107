/*
 * Builds sheet content on the current layout inside AutoCAD transactions. Two methods draw
 * fixed-shape two-column Table entities whose column widths are fractions of a given width. Two
 * others load a grid config, scale its text heights by a sheet-size factor and pass them to grid
 * code for two stored viewport ids. The last defines a block the first time it is needed and
 * inserts a reference to it. The table methods open and commit their own transactions.
 * InsertNorthArrowBlock2 works inside the caller's transaction and space, so the caller must
 * commit.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadTools;
using TORRINOR;
using Resources;

namespace App
{
    public static partial class TitleBlockDrawer
    {
        /// <summary>
        /// Returns the generated table height so the caller can lay out what follows. It returns
        /// 17.0 when the layout reports a height that is not positive, and 0.0 when anything
        /// throws; in that case nothing is committed.
        /// </summary>
        private static double DrawSummaryTable(Database db, double x, double y, double width, PageSettings settings, double area)
        {
            try
            {
                // When Enabled() is true the format gets area/10000 and area, so 25000 yields 2.5
                // and 25000; otherwise it gets only the raw area.
                string areaText = settings.Enabled ? string.Format(ResourceStrings.vL(), (area / 10000.0), area) : string.Format(ResourceStrings.vk(), area);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = GetCurrentLayoutBlock(db, tr);
                    ObjectId textStyleId = LotTools.GetTextStyleId(db, tr, ResourceStrings.GN());
                    // A null style id leaves the table on the database default style set just
                    // below.
                    ObjectId tableStyleId = GetOrCreateTableStyle(db, tr, settings.Location, settings.Enabled);
                    Table table = new Table();
                    table.SetDatabaseDefaults(db);
                    if (!tableStyleId.IsNull)
                    {
                        table.TableStyle = tableStyleId;
                    }
                    table.Position = new Point3d(x, y, 0);
                    table.Layer = ResourceStrings.GQ();
                    table.ColorIndex = 250;
                    space.AppendEntity(table);
                    tr.AddNewlyCreatedDBObject(table, true);
                    // 4 rows by 2 columns. Row 0 only gets text in column 0. The widths split
                    // 44/56, so a width of 100 gives columns of 44 and 56.
                    table.SetSize(4, 2);
                    table.Columns[0].Width = width * 0.44;
                    table.Columns[1].Width = width * 0.56;
                    table.Cells[0, 0].TextString = ResourceStrings.aBJ();
                    table.Cells[1, 0].TextString = ResourceStrings.vm();
                    // A blank or whitespace-only description is replaced by a resource fallback
                    // text.
                    table.Cells[1, 1].TextString = string.IsNullOrWhiteSpace(settings.Description) ? ResourceStrings.vN() : settings.Description;
                    table.Cells[2, 0].TextString = ResourceStrings.aBj();
                    table.Cells[2, 1].TextString = settings.Footer;
                    table.Cells[3, 0].TextString = ResourceStrings.aBK();
                    table.Cells[3, 1].TextString = areaText;
                    // Every cell gets the same row height, text height and centring. The text
                    // style is applied only when it was found.
                    for (int row = 0; row < 4; row++)
                    {
                        table.Rows[row].Height = 4.0;
                        for (int col = 0; col < 2; col++)
                        {
                            if (!textStyleId.IsNull)
                            {
                                table.Cells[row, col].TextStyleId = textStyleId;
                            }
                            table.Cells[row, col].TextHeight = 1.6;
                            table.Cells[row, col].Alignment = CellAlignment.MiddleCenter;
                        }
                    }
                    // The layout is generated before Height is read so the value reflects the row
                    // heights and text just set; nominally 4 rows × 4.0 = 16.
                    table.GenerateLayout();
                    double height = table.Height;
                    tr.Commit();
                    return height > 0 ? height : 17.0;
                }
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Draws a 5-row, 2-column details table. Unlike DrawSummaryTable, its row and text heights
        /// are derived from the height it is given.
        /// </summary>
        private static void DrawDetailTable(Database db, PageSettings settings, double x, double y, double width, double height)
        {
            // Any exception is reported; the transaction is then disposed without
            // Commit, so no table is added.
            try
            {
                // Both values pass through Utilities.Clamp with fixed bounds. For a height of 18
                // the raw row height is 18/5.2 ≈ 3.46 and the raw text height 3.46 × 0.44 ≈ 1.52,
                // both inside their bounds.
                double rowHeight = Utilities.Clamp(height / 5.2, 2.8, 4.0);
                double textHeight = Utilities.Clamp(rowHeight * 0.44, 1.1, 1.6);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = GetCurrentLayoutBlock(db, tr);
                    ObjectId textStyleId = LotTools.GetTextStyleId(db, tr, ResourceStrings.GN());
                    ObjectId tableStyleId = GetOrCreateTableStyle(db, tr, settings.Location, settings.Enabled);
                    Table table = new Table();
                    table.SetDatabaseDefaults(db);
                    if (!tableStyleId.IsNull)
                    {
                        table.TableStyle = tableStyleId;
                    }
                    table.Position = new Point3d(x, y, 0);
                    table.Layer = ResourceStrings.GQ();
                    table.ColorIndex = 250;
                    space.AppendEntity(table);
                    tr.AddNewlyCreatedDBObject(table, true);
                    table.SetSize(5, 2);
                    table.Columns[0].Width = width * 0.28;
                    table.Columns[1].Width = width * 0.72;
                    // A case-insensitive match of the theme against one resource string selects
                    // the alternate header and the alternate set of four row labels.
                    bool useAltLabels = string.Equals(settings.Theme, ResourceStrings.xm(), StringComparison.OrdinalIgnoreCase);
                    table.Cells[0, 0].TextString = useAltLabels ? ResourceStrings.aBL() : ResourceStrings.aBk();
                    string[] labels = useAltLabels
                        ? new[] { ResourceStrings.bG(), ResourceStrings.ub(), ResourceStrings.jb(), ResourceStrings.uC() }
                        : new[] { ResourceStrings.aBl(), ResourceStrings.aBM(), ResourceStrings.aBm(), ResourceStrings.aBN() };
                    // The order here must match the label order above, because index i pairs
                    // labels[i] with values[i] in row i+1.
                    string[] values = new[] { settings.Revision, settings.Stamp, settings.Creator, settings.Notes };
                    for (int i = 0; i < 4; i++)
                    {
                        table.Cells[i + 1, 0].TextString = labels[i];
                        // A blank value is shown as a resource placeholder text rather than left
                        // empty.
                        table.Cells[i + 1, 1].TextString = string.IsNullOrWhiteSpace(values[i]) ? ResourceStrings.cA() : values[i];
                    }
                    for (int row = 0; row < 5; row++)
                    {
                        table.Rows[row].Height = rowHeight;
                        for (int col = 0; col < 2; col++)
                        {
                            if (!textStyleId.IsNull)
                            {
                                table.Cells[row, col].TextStyleId = textStyleId;
                            }
                            table.Cells[row, col].TextHeight = textHeight;
                            // Only the value column of rows 1–4 is left-aligned; the header row
                            // and the label column stay centred.
                            table.Cells[row, col].Alignment = row >= 1 && col == 1 ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
                        }
                    }
                    table.GenerateLayout();
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                LotTools.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Two independent try blocks. A grid failure is reported but does not prevent the parcel
        /// step. When Visible() is true the method returns after the grids.
        /// </summary>
        private static void DrawTitleBlock(PageSettings settings)
        {
            try
            {
                // The config source depends on Visible(); both branches must provide the grid
                // fields read below.
                ConfigSflp config = settings.Visible ? LotSplitHelper.LoadConfig().ToSflpConfig() : StandardsManager.LoadConfig(settings.Enabled);
                // A null Path falls back to a resource key. The key is trimmed and upper-cased so
                // the comparisons below ignore case and surrounding spaces.
                string scaleKey = (settings.Path ?? ResourceStrings.be()).Trim().ToUpperInvariant();
                // Three recognised keys scale text heights by 0.82, 1.18 or 1.35; any other key
                // keeps 1.0.
                double factor = scaleKey == ResourceStrings.bF() ? 0.82 : scaleKey == ResourceStrings.bE() ? 1.18 : scaleKey == ResourceStrings.bd() ? 1.35 : 1.0;
                // For example, a configured 2.5 with factor 1.18 gives 2.95, rounded to two
                // decimals.
                double periTextHeight = Math.Round(config.TamanoTextoGrillaPeriMm * factor, 2);
                double ubiTextHeight = Math.Round(config.TamanoTextoGrillaUbiMm * factor, 2);

                // Each id is checked for null and erased before use, so a missing or deleted
                // viewport is skipped. The third id uses the Peri spacing and text height; the
                // fourth uses the Ubi ones.
                if (!DrawingSettings.ThirdLayerId().IsNull && !DrawingSettings.ThirdLayerId().IsErased)
                {
                    GridDrawing.RenderViewportGrid(DrawingSettings.ThirdLayerId(), config.FactorEspaciadoGrillaPeri, periTextHeight, config.ColorTextoGrilla, config.GrillaTextosExternos, config.ColorLineaGrilla, config.TipoLineaGrilla, config.EscalaLineaGrilla);
                }
                if (!DrawingSettings.FourthLayerId().IsNull && !DrawingSettings.FourthLayerId().IsErased)
                {
                    GridDrawing.RenderViewportGrid(DrawingSettings.FourthLayerId(), config.FactorEspaciadoGrillaUbi, ubiTextHeight, config.ColorTextoGrilla, config.GrillaTextosExternos, config.ColorLineaGrilla, config.TipoLineaGrilla, config.EscalaLineaGrilla);
                }
            }
            catch (Exception ex)
            {
                LotTools.ShowError(ResourceStrings.aBn() + ex.Message);
            }

            if (settings.Visible)
            {
                return;
            }

            try
            {
                // The out message is not read; only exceptions are reported.
                ParcelCommands.AnnotateParcel(settings.Anchor, DrawingSettings.DefaultWidth(), settings.Identifier, settings.Reference, settings.Width, out string message, settings.Template, settings.Enabled);
            }
            catch (Exception ex)
            {
                LotTools.ShowError(ResourceStrings.aBO() + ex.Message);
            }
        }

        /// <summary>
        /// Repeats DrawTitleBlock's config choice and factor computation, so both must change
        /// together to keep text heights consistent. Exceptions are swallowed without any message.
        /// </summary>
        private static void LinkNorthArrows(Database db, PageSettings settings, ObjectId northArrowId)
        {
            try
            {
                ConfigSflp config = settings.Visible ? LotSplitHelper.LoadConfig().ToSflpConfig() : StandardsManager.LoadConfig(settings.Enabled);
                string scaleKey = (settings.Path ?? ResourceStrings.be()).Trim().ToUpperInvariant();
                double factor = scaleKey == ResourceStrings.bF() ? 0.82 : scaleKey == ResourceStrings.bE() ? 1.18 : scaleKey == ResourceStrings.bd() ? 1.35 : 1.0;
                double periTextHeight = Math.Round(config.TamanoTextoGrillaPeriMm * factor, 2);
                double ubiTextHeight = Math.Round(config.TamanoTextoGrillaUbiMm * factor, 2);

                if (!DrawingSettings.ThirdLayerId().IsNull && !DrawingSettings.ThirdLayerId().IsErased)
                {
                    // Only the third id is linked to the given north arrow.
                    VinculoNorteGrilla.VincularNorteYViewport(db, DrawingSettings.ThirdLayerId(), northArrowId, config.FactorEspaciadoGrillaPeri, periTextHeight, config.ColorTextoGrilla, config.GrillaTextosExternos, false, config.ColorLineaGrilla, config.TipoLineaGrilla, config.EscalaLineaGrilla);
                }
                if (!DrawingSettings.FourthLayerId().IsNull && !DrawingSettings.FourthLayerId().IsErased)
                {
                    // The fourth id is linked with ObjectId.Null instead of the north arrow.
                    VinculoNorteGrilla.VincularNorteYViewport(db, DrawingSettings.FourthLayerId(), ObjectId.Null, config.FactorEspaciadoGrillaUbi, ubiTextHeight, config.ColorTextoGrilla, config.GrillaTextosExternos, false, config.ColorLineaGrilla, config.TipoLineaGrilla, config.EscalaLineaGrilla);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Relies on the caller's open transaction and on space being open for write. The block
        /// definition is built only when its name is absent, so an existing definition is reused
        /// unchanged. Returns the new reference's id.
        /// </summary>
        private static ObjectId InsertNorthArrowBlock2(Database db, BlockTableRecord space, Transaction tr, ObjectId textStyleId, double x, double y)
        {
            BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (!blockTable.Has(ResourceStrings.aBo()))
            {
                // The table was opened ForRead and must be upgraded before a record can be added.
                blockTable.UpgradeOpen();
                BlockTableRecord block = new BlockTableRecord
                {
                    Name = ResourceStrings.aBo(),
                    Origin = Point3d.Origin
                };
                blockTable.Add(block);
                tr.AddNewlyCreatedDBObject(block, true);

                // Three concentric rings of radius 9.2, 8.3 and 3.8, drawn in block units around
                // the origin.
                Circle outerCircle = new Circle(Point3d.Origin, Vector3d.ZAxis, 9.2)
                {
                    Layer = ResourceStrings.Gl(),
                    ColorIndex = 250
                };
                Circle middleCircle = new Circle(Point3d.Origin, Vector3d.ZAxis, 8.3)
                {
                    Layer = ResourceStrings.Gl(),
                    ColorIndex = 8
                };
                Circle innerCircle = new Circle(Point3d.Origin, Vector3d.ZAxis, 3.8)
                {
                    Layer = ResourceStrings.Gl(),
                    ColorIndex = 8
                };
                block.AppendEntity(outerCircle);
                tr.AddNewlyCreatedDBObject(outerCircle, true);
                block.AppendEntity(middleCircle);
                tr.AddNewlyCreatedDBObject(middleCircle, true);
                block.AppendEntity(innerCircle);
                tr.AddNewlyCreatedDBObject(innerCircle, true);

                // Eight ticks at 45° steps. Even i (0°, 90°, 180°, 270°) gives long ticks from 7.3
                // to 9.2. Odd i gives short ticks from 7.8 to 8.7; for i = 1 that runs from about
                // (5.52, 5.52) to (6.15, 6.15).
                for (int i = 0; i < 8; i++)
                {
                    double angle = i * (Math.PI / 4.0);
                    bool major = i % 2 == 0;
                    double innerRadius = major ? 7.3 : 7.8;
                    double outerRadius = major ? 9.2 : 8.7;
                    Line tick = new Line(
                        new Point3d(innerRadius * Math.Cos(angle), innerRadius * Math.Sin(angle), 0),
                        new Point3d(outerRadius * Math.Cos(angle), outerRadius * Math.Sin(angle), 0))
                    {
                        Layer = ResourceStrings.Gl(),
                        ColorIndex = major ? 250 : 8
                    };
                    block.AppendEntity(tick);
                    tr.AddNewlyCreatedDBObject(tick, true);
                }

                // Repeating the last point makes the Solid a triangle. It fills only the left half
                // of the north point, from the origin to the tip at (0, 10.6).
                Solid northFill = new Solid(
                    new Point3d(0, 0, 0),
                    new Point3d(-2.2, 0, 0),
                    new Point3d(0, 10.6, 0),
                    new Point3d(0, 10.6, 0))
                {
                    Layer = ResourceStrings.Gl(),
                    ColorIndex = 5
                };
                block.AppendEntity(northFill);
                tr.AddNewlyCreatedDBObject(northFill, true);

                // Closed outline around the north point: tip (0, 10.6), sides at x = ±2.2, and a
                // short tail down to y = −1.2.
                Polyline northOutline = new Polyline(4) { Closed = true };
                northOutline.Layer = ResourceStrings.Gl();
                northOutline.ColorIndex = 250;
                northOutline.ConstantWidth = 0.18;
                northOutline.AddVertexAt(0, new Point2d(0, 10.6), 0, 0, 0);
                northOutline.AddVertexAt(1, new Point2d(-2.2, 0), 0, 0, 0);
                northOutline.AddVertexAt(2, new Point2d(0, -1.2), 0, 0, 0);
                northOutline.AddVertexAt(3, new Point2d(2.2, 0), 0, 0, 0);
                block.AppendEntity(northOutline);
                tr.AddNewlyCreatedDBObject(northOutline, true);

                Line northAxis = new Line(new Point3d(0, -1.2, 0), new Point3d(0, 10.6, 0))
                {
                    Layer = ResourceStrings.Gl(),
                    ColorIndex = 250
                };
                block.AppendEntity(northAxis);
                tr.AddNewlyCreatedDBObject(northAxis, true);

                // The south fill covers the right half, opposite the north fill, down to y = −8.2.
                Solid southFill = new Solid(
                    new Point3d(0, 0, 0),
                    new Point3d(1.6, 0, 0),
                    new Point3d(0, -8.2, 0),
                    new Point3d(0, -8.2, 0))
                {
                    Layer = ResourceStrings.Gl(),
                    ColorIndex = 8
                };
                block.AppendEntity(southFill);
                tr.AddNewlyCreatedDBObject(southFill, true);

                Polyline southOutline = new Polyline(3) { Closed = true };
                southOutline.Layer = ResourceStrings.Gl();
                southOutline.ColorIndex = 250;
                southOutline.AddVertexAt(0, new Point2d(-1.6, 0), 0, 0, 0);
                southOutline.AddVertexAt(1, new Point2d(0, -8.2), 0, 0, 0);
                southOutline.AddVertexAt(2, new Point2d(1.6, 0), 0, 0, 0);
                block.AppendEntity(southOutline);
                tr.AddNewlyCreatedDBObject(southOutline, true);

                // The east fill sits above the axis and the west fill below it, mirroring each
                // other through the origin.
                Solid eastFill = new Solid(
                    new Point3d(0, 0, 0),
                    new Point3d(0, 1.4, 0),
                    new Point3d(7.4, 0, 0),
                    new Point3d(7.4, 0, 0))
                {
                    Layer = ResourceStrings.Gl(),
                    ColorIndex = 8
                };
                Solid westFill = new Solid(
                    new Point3d(0, 0, 0),
                    new Point3d(0, -1.4, 0),
                    new Point3d(-7.4, 0, 0),
                    new Point3d(-7.4, 0, 0))
                {
                    Layer = ResourceStrings.Gl(),
                    ColorIndex = 8
                };
                block.AppendEntity(eastFill);
                tr.AddNewlyCreatedDBObject(eastFill, true);
                block.AppendEntity(westFill);
                tr.AddNewlyCreatedDBObject(westFill, true);

                // Closed outline around both side points, with half-width 1.4 and tips at ±7.4.
                Polyline eastWestOutline = new Polyline(4) { Closed = true };
                eastWestOutline.Layer = ResourceStrings.Gl();
                eastWestOutline.ColorIndex = 250;
                eastWestOutline.AddVertexAt(0, new Point2d(-7.4, 0), 0, 0, 0);
                eastWestOutline.AddVertexAt(1, new Point2d(0, 1.4), 0, 0, 0);
                eastWestOutline.AddVertexAt(2, new Point2d(7.4, 0), 0, 0, 0);
                eastWestOutline.AddVertexAt(3, new Point2d(0, -1.4), 0, 0, 0);
                block.AppendEntity(eastWestOutline);
                tr.AddNewlyCreatedDBObject(eastWestOutline, true);

                Circle centerDot = new Circle(Point3d.Origin, Vector3d.ZAxis, 0.75)
                {
                    Layer = ResourceStrings.Gl(),
                    ColorIndex = 5
                };
                block.AppendEntity(centerDot);
                tr.AddNewlyCreatedDBObject(centerDot, true);

                // The first label sits above the north tip at height 3.2 and colour 5. The other
                // three sit below and to the sides at height 1.5 and colour 8.
                AddText(db, block, tr, ResourceStrings.ci(), new Point3d(0, 11.4, 0), 3.2, 5, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
                AddText(db, block, tr, ResourceStrings.cI(), new Point3d(0, -11.2, 0), 1.5, 8, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
                AddText(db, block, tr, ResourceStrings.cj(), new Point3d(10.6, -0.7, 0), 1.5, 8, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
                AddText(db, block, tr, ResourceStrings.cJ(), new Point3d(-10.6, -0.7, 0), 1.5, 8, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
            }
            // The name lookup works whether the definition was just built or already existed. The
            // reference is placed at (x, y) with default scale and rotation.
            BlockReference reference = new BlockReference(new Point3d(x, y, 0), blockTable[ResourceStrings.aBo()])
            {
                Layer = ResourceStrings.Gl(),
                ColorIndex = 250
            };
            space.AppendEntity(reference);
            tr.AddNewlyCreatedDBObject(reference, true);
            return reference.ObjectId;
        }
    }
}
