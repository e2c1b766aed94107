/*
 * Builds the sheet's title block in the current layout. DrawFrame draws the framed header, a
 * two-column data panel and a side panel as lines and text, using a transaction the caller
 * supplies. DrawDataTable, DrawPointTable and DrawSummaryTable2 each open, fill and commit their
 * own transaction to add one AutoCAD Table, returning its laid-out height (0 on failure) so a
 * caller can stack them. The three table methods share the same setup: the current layout block, a
 * text style, a table style chosen from settings, layer GQ and color 250. DrawDataTable and
 * DrawSummaryTable2 parse the same three settings into two surfaces, their sum and a percentage
 * share of the passed total. ReplacePlaceholders substitutes dictionary values for key tokens
 * inside a string.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadTools;
using Resources;

namespace App
{
    /// <summary>
    /// Generación de tablas AutoCAD para el bloque cajetín
    /// </summary>
    public static partial class TitleBlockDrawer
    {
        /// <summary>
        /// Draws into space through the caller's transaction and never commits it, so the caller
        /// must commit for anything to persist. The main frame spans left to left + width, and the
        /// side panel is a separate rectangle at sideLeft with the same bottom and height. When
        /// isTemplate is true, fixed resource strings replace the area, the scale, the side prefix,
        /// the drawing-settings value and the date.
        /// </summary>
        private static void DrawFrame(Database database, BlockTableRecord space, Transaction transaction, ObjectId textStyleId,
            double left, double bottom, double width, double height, double sideLeft, double sideWidth,
            PageSettings settings, double area, double scale, bool isTemplate)
        {
            AddBorderRectangle(space, transaction, left, bottom, left + width, bottom + height, ResourceStrings.PR(), 250, .3);
            // The header band is the top 6 units of the frame; everything below headerY is the
            // data area split by the divider.
            double headerY = bottom + height - 6.0;
            var headerLine = new Line(new Point3d(left, headerY, 0), new Point3d(left + width, headerY, 0)) { Layer = ResourceStrings.PR(), ColorIndex = 250 };
            space.AppendEntity(headerLine);
            transaction.AddNewlyCreatedDBObject(headerLine, true);
            // The title is centered across the full width, 1.8 units above the header line.
            AddText(database, space, transaction, ResourceStrings.aaj(), new Point3d(left + width / 2.0, headerY + 1.8, 0), 2.1, 250, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
            // The divider sits at 62% of the width and runs only from the frame bottom up to the
            // header line.
            double dividerX = left + width * .62;
            var dividerLine = new Line(new Point3d(dividerX, bottom, 0), new Point3d(dividerX, headerY, 0)) { Layer = ResourceStrings.PR(), ColorIndex = 250 };
            space.AppendEntity(dividerLine);
            transaction.AddNewlyCreatedDBObject(dividerLine, true);
            // Six equal rows fill the area below the header. For example, height 40 gives headerY
            // = bottom + 34 and rowHeight ≈ 5.67.
            double rowHeight = (headerY - bottom) / 6.0;
            string[] leftLines = new[] {
                ResourceStrings.aaK() + settings.Tag, ResourceStrings.aak() + settings.Source, ResourceStrings.aaL() + settings.Alias,
                ResourceStrings.aal() + settings.Key, ResourceStrings.aaM() + settings.Category, ResourceStrings.aam() + settings.Template + ResourceStrings.aaN() + settings.Label + ResourceStrings.KT()
            };
            // rowY is the bottom edge of row i. Only the first five rows get a light separator
            // (color 8), because the sixth row's bottom edge is the frame bottom. Separators stop
            // at the divider, so the right column has none.
            for (int i = 0; i < 6; i++)
            {
                double rowY = headerY - (i + 1) * rowHeight;
                if (i < 5)
                {
                    var rowLine = new Line(new Point3d(left, rowY, 0), new Point3d(dividerX, rowY, 0)) { Layer = ResourceStrings.PR(), ColorIndex = 8 };
                    space.AppendEntity(rowLine);
                    transaction.AddNewlyCreatedDBObject(rowLine, true);
                }
                // Text sits 28% of a row above its bottom edge, about 1.59 units in the example.
                // Left texts are cut to 54 characters, and right texts below to 34, matching the
                // wider and narrower columns.
                AddText(database, space, transaction, TruncateText(leftLines[i], 54), new Point3d(left + 2, rowY + rowHeight * .28, 0), 1.55, 250, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
            }
            // Area is passed to the WN format divided by 10000; scale is passed to the aaO format
            // unchanged.
            string vs = isTemplate ? ResourceStrings.aan() : string.Format(ResourceStrings.WN(), area / 10000.0);
            string vc = isTemplate ? ResourceStrings.aao() : string.Format(ResourceStrings.aaO(), scale);
            string[] va = {
                ResourceStrings.aaP(), ResourceStrings.aap() + vs, ResourceStrings.aaQ() + vc,
                ResourceStrings.aaq(), ResourceStrings.aaR() + settings.Mode, ResourceStrings.aar()
            };
            // The right column reuses the left column's row positions. Its first entry is larger
            // (1.65) and color 5; the others are 1.5 and color 250.
            for (int i = 0; i < 6; i++)
            {
                double rowY = headerY - (i + 1) * rowHeight;
                AddText(database, space, transaction, TruncateText(va[i], 34), new Point3d(dividerX + 2, rowY + rowHeight * .28, 0), i == 0 ? 1.65 : 1.5, i == 0 ? (short)5 : (short)250, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
            }
            // The side panel has three full-width lines at fixed offsets of 10.5, 17.5 and 24
            // below its top, whatever its height.
            AddBorderRectangle(space, transaction, sideLeft, bottom, sideLeft + sideWidth, bottom + height, ResourceStrings.PR(), 250, .3);
            double firstRowY = bottom + height - 10.5;
            double secondRowY = bottom + height - 17.5;
            double thirdRowY = bottom + height - 24;
            // This 21-unit cell at the panel's right edge runs from the bottom up to the second
            // line. Its centered texts use sideDividerX + 10.5, the midpoint of the cell.
            double sideDividerX = sideLeft + sideWidth - 21;
            foreach (double y in new[] { firstRowY, secondRowY, thirdRowY })
            {
                var sideRowLine = new Line(new Point3d(sideLeft, y, 0), new Point3d(sideLeft + sideWidth, y, 0)) { Layer = ResourceStrings.PR(), ColorIndex = 250 };
                space.AppendEntity(sideRowLine);
                transaction.AddNewlyCreatedDBObject(sideRowLine, true);
            }
            var sideDividerLine = new Line(new Point3d(sideDividerX, bottom, 0), new Point3d(sideDividerX, secondRowY, 0)) { Layer = ResourceStrings.PR(), ColorIndex = 250 };
            space.AppendEntity(sideDividerLine);
            transaction.AddNewlyCreatedDBObject(sideDividerLine, true);
            AddText(database, space, transaction, ResourceStrings.aaS(), new Point3d(sideLeft + 1.8, bottom + height - 3.6, 0), 1.45, 5, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
            AddText(database, space, transaction, TruncateText(isTemplate ? ResourceStrings.Yd() : settings.Prefix, 42), new Point3d(sideLeft + 1.8, firstRowY + 2, 0), 1.5, 250, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
            AddText(database, space, transaction, TruncateText(ResourceStrings.aas() + settings.Format, 42), new Point3d(sideLeft + 1.8, secondRowY + 2.2, 0), 1.55, 1, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
            // Outside template mode, the third side row joins DefaultWidth, formatted by aaT, with
            // today's date, using the XI separator between them.
            string ds = isTemplate ? ResourceStrings.aat() : string.Format(ResourceStrings.aaT(), DrawingSettings.DefaultWidth());
            // The date uses the aaU format under the culture named by VV, then is upper-cased with
            // invariant rules.
            string df = isTemplate ? ResourceStrings.aau() : DateTime.Today.ToString(ResourceStrings.aaU(), new System.Globalization.CultureInfo(ResourceStrings.VV())).ToUpperInvariant();
            AddText(database, space, transaction, ResourceStrings.aaV() + ds + ResourceStrings.XI() + df, new Point3d(sideLeft + 1.8, thirdRowY + 2, 0), 1.45, 250, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
            AddText(database, space, transaction, ResourceStrings.aav(), new Point3d(sideLeft + 1.8, thirdRowY - 3.5, 0), 1.35, 8, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
            // A null or whitespace owner falls back to the aaW string. The result is cut to 32
            // characters.
            AddText(database, space, transaction, TruncateText(string.IsNullOrWhiteSpace(settings.Owner) ? ResourceStrings.aaW() : settings.Owner, 32), new Point3d(sideLeft + 1.8, bottom + 2.2, 0), 1.4, 250, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
            AddText(database, space, transaction, ResourceStrings.Bd(), new Point3d(sideDividerX + 10.5, secondRowY - 3.5, 0), 1.35, 250, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
            AddText(database, space, transaction, ResourceStrings.aaw(), new Point3d(sideDividerX + 10.5, bottom + 10.0, 0), 4.0, 1, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
            AddText(database, space, transaction, ResourceStrings.aaX(), new Point3d(sideDividerX + 10.5, bottom + 3.5, 0), 1.8, 5, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
        }

        /// <summary>
        /// Crea una tabla AutoCAD de cuadrícula 7x4 en la posición indicada.
        /// </summary>
        /// <returns>Altura total de la tabla en unidades AutoCAD (mm).</returns>
        private static double DrawDataTable(Database database, double x, double y, double width, PageSettings settings, double total)
        {
            // Any exception is swallowed and 0 returned. An exception inside the using block
            // disposes the transaction uncommitted, which aborts it, so no partial table is left
            // in the drawing.
            try
            {
                // ParseDouble receives 0.0 as the second argument for both surface values and 30.0
                // for the percentage. share is that percentage of total; for example, total 1200
                // and percent 30 give 360.
                double first = LotTools.ParseDouble(settings.Prompt, 0.0), second = LotTools.ParseDouble(settings.Message, 0.0), sum = first + second,
                    percent = LotTools.ParseDouble(settings.Hint, 30.0);
                double share = total * percent / 100.0;
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = GetCurrentLayoutBlock(database, transaction);
                    ObjectId textStyleId = LotTools.GetTextStyleId(database, transaction, ResourceStrings.GN());
                    // When the returned style id is null, the table keeps the database default
                    // style set by SetDatabaseDefaults.
                    ObjectId tableStyleId = GetOrCreateTableStyle(database, transaction, settings.Location, settings.Enabled);
                    var table = new Table();
                    table.SetDatabaseDefaults(database);
                    if (!tableStyleId.IsNull)
                        table.TableStyle = tableStyleId;
                    table.Position = new Point3d(x, y, 0.0);
                    table.Layer = ResourceStrings.GQ();
                    table.ColorIndex = 250;
                    space.AppendEntity(table);
                    transaction.AddNewlyCreatedDBObject(table, true);
                    // There are seven rows: the title (row 0), the column headers (row 1) and the
                    // five value rows. The column ratios 0.34 + 3 × 0.22 add up to the full width.
                    table.SetSize(7, 4);
                    table.Columns[0].Width = width * 0.34;
                    table.Columns[1].Width = width * 0.22;
                    table.Columns[2].Width = width * 0.22;
                    table.Columns[3].Width = width * 0.22;
                    table.Cells[0, 0].TextString = ResourceStrings.aax();
                    table.Cells[1, 0].TextString = ResourceStrings.aaY();
                    table.Cells[1, 1].TextString = ResourceStrings.aay();
                    table.Cells[1, 2].TextString = ResourceStrings.aaZ();
                    table.Cells[1, 3].TextString = ResourceStrings.aaz();
                    // Each tuple fills one row's four columns in order, starting at row 2. The
                    // total and share rows put the cA string in the middle columns. Numbers other
                    // than the percentage use the jF format with the invariant culture, so
                    // separators don't follow the machine's locale.
                    var tuples = new[] {
                        (ResourceStrings.aBA(), first.ToString(ResourceStrings.jF(), System.Globalization.CultureInfo.InvariantCulture), ResourceStrings.cA(), first.ToString(ResourceStrings.jF(), System.Globalization.CultureInfo.InvariantCulture)),
                        (ResourceStrings.aBa(), second.ToString(ResourceStrings.jF(), System.Globalization.CultureInfo.InvariantCulture), ResourceStrings.cA(), second.ToString(ResourceStrings.jF(), System.Globalization.CultureInfo.InvariantCulture)),
                        (ResourceStrings.aBB(), sum.ToString(ResourceStrings.jF(), System.Globalization.CultureInfo.InvariantCulture), ResourceStrings.cA(), sum.ToString(ResourceStrings.jF(), System.Globalization.CultureInfo.InvariantCulture)),
                        (ResourceStrings.aBb(), ResourceStrings.cA(), ResourceStrings.cA(), total.ToString(ResourceStrings.jF(), System.Globalization.CultureInfo.InvariantCulture)),
                        (ResourceStrings.aBC(), string.Format(ResourceStrings.aBc(), percent), ResourceStrings.cA(), share.ToString(ResourceStrings.jF(), System.Globalization.CultureInfo.InvariantCulture))
                    };
                    for (int i = 0; i < tuples.Length; i++)
                    {
                        table.Cells[i + 2, 0].TextString = tuples[i].Item1;
                        table.Cells[i + 2, 1].TextString = tuples[i].Item2;
                        table.Cells[i + 2, 2].TextString = tuples[i].Item3;
                        table.Cells[i + 2, 3].TextString = tuples[i].Item4;
                    }
                    // Every row gets height 3.8 and every cell text height 1.45. First-column
                    // cells of value rows are left-aligned; all other cells are centered.
                    for (int r = 0; r < 7; r++)
                    {
                        table.Rows[r].Height = 3.8;
                        for (int c = 0; c < 4; c++)
                        {
                            if (!textStyleId.IsNull)
                                table.Cells[r, c].TextStyleId = textStyleId;
                            table.Cells[r, c].TextHeight = 1.45;
                            table.Cells[r, c].Alignment = (r >= 2 && c == 0) ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
                        }
                    }
                    // Height is read after GenerateLayout. If it is not positive, 27 is returned,
                    // just above 7 × 3.8 = 26.6.
                    table.GenerateLayout();
                    double tableHeight = table.Height;
                    transaction.Commit();
                    return tableHeight > 0 ? tableHeight : 27;
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Reemplaza los marcadores del diccionario dentro de una cadena de texto.
        /// </summary>
        private static string ReplacePlaceholders(string text, Dictionary<string, string> values)
        {
            // Returns the input unchanged when it is null, empty or has no '[' character, skipping
            // the dictionary walk entirely.
            if (string.IsNullOrEmpty(text) || !StringExtensions.ContainsChar(text, '['))
                return text;
            string result = text;
            // Keys are applied in dictionary enumeration order on the running result. A
            // replacement value that contains a later key's token is therefore replaced as well.
            foreach (var pair in values)
            {
                // Each token is the key wrapped in the Sf and cP strings. Matching and replacing
                // ignore case.
                string token = ResourceStrings.Sf() + pair.Key + ResourceStrings.cP();
                if (StringExtensions.ContainsWithComparison(result, token, StringComparison.OrdinalIgnoreCase))
                    result = StringExtensions.ReplaceAll(result, token, pair.Value ?? ResourceStrings.C(), StringComparison.OrdinalIgnoreCase);
            }
            return result;
        }

        /// <summary>
        /// Crea la tabla AutoCAD de vértices de 6 columnas (vértice, lado, distancia, ángulo, X, Y) con fila de totales y notas.
        /// </summary>
        /// <returns>Altura total de la tabla en unidades AutoCAD (mm).</returns>
        private static double DrawPointTable(Database database, PageSettings settings, List<Point2d> vertices, double area, double perimeter, Point3d referencePoint,
            double x, double y, double width, double maxHeight)
        {
            // Errors are reported through ShowError with the exception message, and 0 is returned.
            // A failure inside the using block leaves the transaction uncommitted, so the table is
            // not kept.
            try
            {
                int count = vertices.Count;
                // A negative result from GetPolygonArea is taken as clockwise winding. This flag
                // is passed to GetVertexAngle for every vertex.
                bool clockwise = GetPolygonArea(vertices) < 0;
                // Distance and coordinate format strings are resolved from the Width and Height
                // settings respectively.
                string distanceFormat = DrawingSettings.ResolveLabel(settings.Width);
                string coordinateFormat = DrawingSettings.ResolveLabel(settings.Height);
                // showOffset and showReference each add one merged note row after the area row.
                bool showOffset = StringExtensions.ContainsWithComparison(settings.Prefix, ResourceStrings.VO(), StringComparison.OrdinalIgnoreCase);
                bool showReference = TemplateCatalog.NormalizeProductCode(settings.Kind) == ResourceStrings.VS();
                // The row layout is the title, the header, one row per vertex, totals, area, then
                // the optional notes. For example, 10 vertices with only showReference give
                // extraRows 3 and rowCount 15.
                int extraRows = 2 + (showReference ? 1 : 0) + (showOffset ? 1 : 0);
                int rowCount = count + 2 + extraRows;
                // Width is at least 42. Row height spreads maxHeight over all rows, bounded by 2.2
                // and 4.0; for example, maxHeight 45 over 15 rows gives 3.0.
                double tableWidth = Math.Max(42.0, width);
                double rowHeight = Utilities.Clamp(maxHeight / Math.Max(rowCount, 1), 2.2, 4.0);
                double widthLimit = tableWidth / 56.0;
                // Text height is the smaller of 42% of the row height and width / 56, bounded by
                // 0.9 and 1.65. With width 70 and row height 3.0, that is min(1.26, 1.25) = 1.25.
                double textHeight = Utilities.Clamp(Math.Min(rowHeight * 0.42, widthLimit), 0.9, 1.65);
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = GetCurrentLayoutBlock(database, transaction);
                    ObjectId textStyleId = LotTools.GetTextStyleId(database, transaction, ResourceStrings.GN());
                    ObjectId tableStyleId = GetOrCreateTableStyle(database, transaction, settings.Location, settings.Enabled);
                    var table = new Table();
                    table.SetDatabaseDefaults(database);
                    if (!tableStyleId.IsNull)
                        table.TableStyle = tableStyleId;
                    table.Position = new Point3d(x, y, 0.0);
                    table.Layer = ResourceStrings.GQ();
                    table.ColorIndex = 250;
                    space.AppendEntity(table);
                    transaction.AddNewlyCreatedDBObject(table, true);
                    table.SetSize(rowCount, 6);
                    // The ratios add up to 1.0, so the six columns fill tableWidth exactly.
                    double[] columnRatios = {0.10, 0.13, 0.14, 0.19, 0.22, 0.22};
                    for (int column = 0; column < 6; column++)
                        table.Columns[column].Width = tableWidth * columnRatios[column];
                    table.Cells[0, 0].TextString = ResourceStrings.un() + settings.Mode;
                    string[] headers = {ResourceStrings.aBD(), ResourceStrings.FE(), ResourceStrings.aBd(), ResourceStrings.Le(), ResourceStrings.Ff(), ResourceStrings.FG()};
                    for (int column = 0; column < 6; column++)
                        table.Cells[1, column].TextString = headers[column];
                    // Indices wrap, so vertex 0's previous point is the last vertex, and the last
                    // vertex's side runs back to vertex 0. Each row's distance is measured from
                    // the current vertex to the next one, and the X and Y columns show the current
                    // vertex.
                    for (int index = 0; index < count; index++)
                    {
                        Point2d previous = vertices[(index - 1 + count) % count], current = vertices[index], next = vertices[(index + 1) % count];
                        double distance = current.GetDistanceTo(next);
                        double angle = GetVertexAngle(previous, current, next, clockwise);
                        // Labels come from FormatSheetLabel for the index and the wrapped next
                        // index. The side column joins them with the cA string.
                        string label = FormatSheetLabel(settings.Identifier, settings.Reference, index), nextLabel = FormatSheetLabel(settings.Identifier, settings.Reference, (index + 1) % count);
                        int row = index + 2;
                        table.Cells[row, 0].TextString = label;
                        table.Cells[row, 1].TextString = label + ResourceStrings.cA() + nextLabel;
                        table.Cells[row, 2].TextString = distance.ToString(distanceFormat, System.Globalization.CultureInfo.InvariantCulture);
                        table.Cells[row, 3].TextString = FormatDegreesMinutesSeconds(angle);
                        table.Cells[row, 4].TextString = current.X.ToString(coordinateFormat, System.Globalization.CultureInfo.InvariantCulture);
                        table.Cells[row, 5].TextString = current.Y.ToString(coordinateFormat, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // The totals row merges columns 0–1 and 4–5. It shows the perimeter, the
                    // interior angle sum (count − 2) × 180 (5 vertices give 540) and the vertex
                    // count.
                    int totalRow = count + 2;
                    table.Cells[totalRow, 0].TextString = ResourceStrings.jG();
                    table.MergeCells(CellRange.Create(table, totalRow, 0, totalRow, 1));
                    table.Cells[totalRow, 2].TextString = perimeter.ToString(distanceFormat, System.Globalization.CultureInfo.InvariantCulture) + ResourceStrings.Gh();
                    table.Cells[totalRow, 3].TextString = string.Format(ResourceStrings.uO(), (count - 2) * 180);
                    table.MergeCells(CellRange.Create(table, totalRow, 4, totalRow, 5));
                    table.Cells[totalRow, 4].TextString = string.Format(ResourceStrings.uo(), count);
                    int areaRow = count + 3;
                    // The area row spans all six columns. When Enabled is set, it formats area /
                    // 10000, area and perimeter; otherwise it formats only area and perimeter.
                    table.MergeCells(CellRange.Create(table, areaRow, 0, areaRow, 5));
                    table.Cells[areaRow, 0].TextString = settings.Enabled
                        ? string.Format(ResourceStrings.aBE(), area / 10000.0, area, perimeter.ToString(distanceFormat, System.Globalization.CultureInfo.InvariantCulture))
                        : string.Format(ResourceStrings.uP(), area, perimeter.ToString(distanceFormat, System.Globalization.CultureInfo.InvariantCulture));
                    // noteRow advances only after the reference note, so the offset note lands on
                    // count + 4 or count + 5. This matches the rows reserved in extraRows.
                    int noteRow = count + 4;
                    if (showReference)
                    {
                        table.MergeCells(CellRange.Create(table, noteRow, 0, noteRow, 5));
                        table.Cells[noteRow, 0].TextString = string.Format(ResourceStrings.aBe(), referencePoint.X, referencePoint.Y);
                        noteRow++;
                    }
                    if (showOffset)
                    {
                        table.MergeCells(CellRange.Create(table, noteRow, 0, noteRow, 5));
                        table.Cells[noteRow, 0].TextString = string.Format(ResourceStrings.aBF(), settings.Offset, settings.Spacing);
                    }
                    // Row 0 gets 15% more height (at least 3.8) and 15% larger text (at most 2.0).
                    // Every cell is centered.
                    for (int r = 0; r < rowCount; r++)
                    {
                        table.Rows[r].Height = r == 0 ? Math.Max(rowHeight * 1.15, 3.8) : rowHeight;
                        for (int c = 0; c < 6; c++)
                        {
                            if (!textStyleId.IsNull)
                                table.Cells[r, c].TextStyleId = textStyleId;
                            table.Cells[r, c].TextHeight = r == 0 ? Math.Min(textHeight * 1.15, 2.0) : textHeight;
                            table.Cells[r, c].Alignment = CellAlignment.MiddleCenter;
                        }
                    }
                    table.GenerateLayout();
                    double tableHeight = table.Height;
                    transaction.Commit();
                    // Falls back to rowCount × rowHeight when the laid-out height is not positive.
                    return tableHeight > 0 ? tableHeight : rowCount * rowHeight;
                }
            }
            catch (Exception ex)
            {
                LotTools.ShowError(ResourceStrings.aBf() + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Crea una tabla AutoCAD de cuadrícula 7x3 en la posición indicada.
        /// </summary>
        /// <returns>Altura total de la tabla en unidades AutoCAD (mm).</returns>
        private static double DrawSummaryTable2(Database database, double x, double y, double width, PageSettings settings, double total)
        {
            // Parses the same three settings as DrawDataTable with the same second arguments. Any
            // exception is swallowed, returning 0 and discarding the uncommitted transaction.
            try
            {
                double first = LotTools.ParseDouble(settings.Prompt, 0.0),
                    second = LotTools.ParseDouble(settings.Message, 0.0),
                    sum = first + second,
                    percent = LotTools.ParseDouble(settings.Hint, 30.0);
                double share = total * percent / 100.0;
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = GetCurrentLayoutBlock(database, transaction);
                    ObjectId textStyleId = LotTools.GetTextStyleId(database, transaction, ResourceStrings.GN());
                    ObjectId tableStyleId = GetOrCreateTableStyle(database, transaction, settings.Location, settings.Enabled);
                    var table = new Table();
                    table.SetDatabaseDefaults(database);
                    if (!tableStyleId.IsNull)
                        table.TableStyle = tableStyleId;
                    table.Position = new Point3d(x, y, 0.0);
                    table.Layer = ResourceStrings.GQ();
                    table.ColorIndex = 250;
                    space.AppendEntity(table);
                    transaction.AddNewlyCreatedDBObject(table, true);
                    // The table has 7 rows by 3 columns at 46%, 40% and 14% of the width. Row 0
                    // holds the title, row 1 the headers, and rows 2–6 the five tuples.
                    table.SetSize(7, 3);
                    table.Columns[0].Width = width * 0.46;
                    table.Columns[1].Width = width * 0.40;
                    table.Columns[2].Width = width * 0.14;
                    table.Cells[0, 0].TextString = ResourceStrings.aBG();
                    table.Cells[1, 0].TextString = ResourceStrings.kp();
                    table.Cells[1, 1].TextString = ResourceStrings.aBg();
                    table.Cells[1, 2].TextString = ResourceStrings.aBH();
                    // A blank Title falls back to the wa string. The last row packs sum, share and
                    // percent into one string through the aBi format, in that argument order, with
                    // wG in the third column.
                    var tuples = new[] {
                        (ResourceStrings.wA(), string.IsNullOrWhiteSpace(settings.Title) ? ResourceStrings.wa() : settings.Title, ResourceStrings.cA()),
                        (ResourceStrings.wf(), total.ToString(ResourceStrings.jF(), System.Globalization.CultureInfo.InvariantCulture), ResourceStrings.wG()),
                        (ResourceStrings.wH(), first.ToString(ResourceStrings.jF(), System.Globalization.CultureInfo.InvariantCulture), ResourceStrings.wG()),
                        (ResourceStrings.aBh(), second.ToString(ResourceStrings.jF(), System.Globalization.CultureInfo.InvariantCulture), ResourceStrings.wG()),
                        (ResourceStrings.aBI(), string.Format(ResourceStrings.aBi(), sum, share, percent), ResourceStrings.wG())
                    };
                    for (int i = 0; i < tuples.Length; i++)
                    {
                        table.Cells[i + 2, 0].TextString = tuples[i].Item1;
                        table.Cells[i + 2, 1].TextString = tuples[i].Item2;
                        table.Cells[i + 2, 2].TextString = tuples[i].Item3;
                    }
                    // Uses a fixed row height of 3.8 and text height of 1.55. First-column cells
                    // of value rows are left-aligned; all other cells are centered.
                    for (int r = 0; r < 7; r++)
                    {
                        table.Rows[r].Height = 3.8;
                        for (int c = 0; c < 3; c++)
                        {
                            if (!textStyleId.IsNull)
                                table.Cells[r, c].TextStyleId = textStyleId;
                            table.Cells[r, c].TextHeight = 1.55;
                            table.Cells[r, c].Alignment = (r >= 2 && c == 0) ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
                        }
                    }
                    table.GenerateLayout();
                    double tableHeight = table.Height;
                    transaction.Commit();
                    // Uses the same 27-unit fallback as DrawDataTable, just above 7 × 3.8 = 26.6.
                    return tableHeight > 0 ? tableHeight : 27;
                }
            }
            catch { return 0; }
        }
    }
}
