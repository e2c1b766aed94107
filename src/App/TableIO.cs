/*
 * Table import and export for the table window (MainForm4). Point tables come from delimited text
 * files, from the sheets of an Excel workbook or from a table picked in the drawing; exports write
 * the drawing's tables, an entity list, closed-polyline areas or text labels to a workbook (ClosedXML)
 * or, for a .csv path, to comma-separated text. Each export returns the number of rows written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using CadTools;
using ClosedXML.Excel;

namespace App
{
    public static class TableIO
    {
        /// <summary>
        /// Every number is read and written with the invariant culture, so output does not depend
        /// on the machine's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Null reads as empty and fails; a comma is treated as the decimal mark, so "12,5" gives
        /// 12.5.
        /// </summary>
        private static bool IsNumber(string text, out double value) => double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, Inv, out value);

        /// <summary>Reads every sheet of a workbook, or the one table of a delimited text file.</summary>
        public static List<RowBuffer> ReadTables(string path, string delimiter)
        {
            var tables = new List<RowBuffer>();
            // Only .xlsx is read as a workbook; any other extension is read as delimited text.
            if (Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                using (var book = new XLWorkbook(path))
                {
                    foreach (IXLWorksheet sheet in book.Worksheets)
                    {
                        // Each sheet gives the cells of its used range as they are displayed; a
                        // sheet with nothing in it has no used range, gives no rows and is left
                        // out.
                        var rows = sheet.RangeUsed()?.Rows().Select(r => r.Cells().Select(c => c.GetFormattedString()).ToArray()).ToList() ?? new List<string[]>();
                        var table = new RowBuffer(); table.SetText(sheet.Name); table.SetRows(rows);
                        if (rows.Count > 0) tables.Add(table);
                    }
                }
                return tables;
            }
            // With no delimiter given, comma, semicolon and tab all split cells at once; quotes
            // are only trimmed from the ends of a cell, so a separator inside quotes still splits
            // it.
            string[] separators = string.IsNullOrEmpty(delimiter) ? new[] { ",", ";", "\t" } : new[] { delimiter };
            // Blank lines are dropped, and the rows can end up with different numbers of cells.
            var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(l => l.Split(separators, StringSplitOptions.None).Select(c => c.Trim().Trim('"')).ToArray()).ToList();
            var buffer = new RowBuffer(); buffer.SetText(Path.GetFileNameWithoutExtension(path)); buffer.SetRows(lines);
            if (lines.Count > 0) tables.Add(buffer);
            return tables;
        }

        /// <summary>Copies the cell texts of a table picked in the drawing.</summary>
        public static bool PickTable(out RowBuffer data, out string detail)
        {
            data = null;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            var options = new PromptEntityOptions("\nSeleccione una tabla: ");
            options.SetRejectMessage("\nSolo tablas.");
            // Only Table entities can be picked.
            options.AddAllowedClass(typeof(Table), true);
            PromptEntityResult pick = doc.Editor.GetEntity(options);
            if (pick.Status != PromptStatus.OK) { detail = "Seleccion cancelada."; return false; }
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var table = (Table)tr.GetObject(pick.ObjectId, OpenMode.ForRead);
                data = new RowBuffer();
                data.SetText("Tabla " + table.Handle);
                // Every cell is read as its text, row by row, so the copy has the table's full
                // grid, title and header rows included.
                data.SetRows(Enumerable.Range(0, table.Rows.Count).Select(r => Enumerable.Range(0, table.Columns.Count).Select(c => table.Cells[r, c].TextString).ToArray()).ToList());
                tr.Commit();
            }
            detail = data.GetRows().Count + " filas leidas de la tabla.";
            return true;
        }

        /// <summary>
        /// Finds the label column (the first non-numeric one), the X and Y columns (the first two
        /// numeric ones: numbers in most rows), an extra numeric column after them and whether the first row is a header.
        /// </summary>
        public static (int labelIndex, int xIndex, int yIndex, int extraIndex, int headerRows) DetectColumnMap(RowBuffer table)
        {
            List<string[]> rows = table.GetRows();
            // The first row is a header only when there are at least two rows and none of its
            // cells reads as a number.
            int headerRows = rows.Count > 1 && rows[0].All(c => !IsNumber(c, out _)) ? 1 : 0;
            var body = rows.Skip(headerRows).ToList();
            // The table needs at least one row, since Max of an empty list throws.
            int columns = rows.Max(r => r.Length);
            // A column is numeric when more than half of the body rows hold a number in it: with 3
            // body rows a column needs at least 2, as 2 * 2 > 3.
            var numeric = Enumerable.Range(0, columns).Where(c => body.Count(r => c < r.Length && IsNumber(r[c], out _)) * 2 > body.Count).ToList();
            int label = Enumerable.Range(0, columns).Where(c => !numeric.Contains(c)).DefaultIfEmpty(-1).First();
            // With fewer than two numeric columns X falls back to column 0 and Y to column 1 (or 0
            // for a one-column table); the label and the extra column are -1 when there is none.
            return (label, numeric.Count > 0 ? numeric[0] : 0, numeric.Count > 1 ? numeric[1] : Math.Min(1, columns - 1), numeric.Count > 2 ? numeric[2] : -1, headerRows);
        }

        /// <summary>Turns rows into points; rows whose X or Y is not a number are skipped.</summary>
        public static List<Frame> ReadPointRows(RowBuffer table, int labelIndex, int xIndex, int yIndex, int extraIndex, int headerRows)
        {
            var points = new List<Frame>();
            foreach (string[] row in table.GetRows().Skip(headerRows))
            {
                // Rows that are too short or whose X or Y does not parse are skipped without
                // notice.
                if (xIndex < 0 || yIndex < 0 || xIndex >= row.Length || yIndex >= row.Length || !IsNumber(row[xIndex], out double x) || !IsNumber(row[yIndex], out double y)) continue;
                double z = extraIndex >= 0 && extraIndex < row.Length && IsNumber(row[extraIndex], out double e) ? e : 0.0;
                // A row without a label is named by the count of points kept so far plus one, so
                // skipped rows leave no gaps in the numbers.
                string label = labelIndex >= 0 && labelIndex < row.Length ? row[labelIndex] : (points.Count + 1).ToString(Inv);
                // X, Y and the extra value are stored as Width, Height and Depth; a missing or
                // non-numeric extra value gives 0.
                points.Add(new Frame { Label = label, Width = x, Height = y, Depth = z });
            }
            return points;
        }

        private static List<Entity> Entities(Transaction tr, Document doc, bool all, Func<Entity, bool> keep)
        {
            IEnumerable<ObjectId> ids;
            // "All" means model space, whatever space is current.
            if (all) ids = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead)).Cast<ObjectId>();
            else
            {
                PromptSelectionResult selection = doc.Editor.GetSelection();
                // A cancelled or empty selection gives no entities rather than an error.
                ids = selection.Status == PromptStatus.OK ? selection.Value.GetObjectIds() : new ObjectId[0];
            }
            // Each id is opened for read in the caller's transaction, so the entities are only
            // valid inside it.
            return ids.Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Entity>().Where(keep).ToList();
        }

        /// <summary>Writes the sheets to a workbook, or all their rows to one CSV file for a .csv path.</summary>
        private static void Write(string path, List<(string Name, List<string[]> Rows)> sheets)
        {
            // For .csv every sheet's rows go into one file one after another, with no sheet names
            // between them.
            if (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase))
            {
                var text = new StringBuilder();
                foreach (var sheet in sheets)
                    foreach (string[] row in sheet.Rows) text.AppendLine(string.Join(",", row.Select(c => c.Contains(",") ? "\"" + c + "\"" : c)));
                File.WriteAllText(path, text.ToString(), Encoding.UTF8);
                return;
            }
            using (var book = new XLWorkbook())
            {
                foreach (var sheet in sheets)
                {
                    // Excel takes sheet names of at most 31 characters, so longer ones are cut.
                    IXLWorksheet ws = book.Worksheets.Add(sheet.Name.Length > 31 ? sheet.Name.Substring(0, 31) : sheet.Name);
                    for (int r = 0; r < sheet.Rows.Count; r++)
                        for (int c = 0; c < sheet.Rows[r].Length; c++)
                        {
                            // The first row stays text as the header; later cells that read as
                            // numbers are stored as numbers so the workbook can calculate with
                            // them.
                            if (r > 0 && IsNumber(sheet.Rows[r][c], out double v)) ws.Cell(r + 1, c + 1).Value = v;
                            else ws.Cell(r + 1, c + 1).Value = sheet.Rows[r][c];
                        }
                }
                book.SaveAs(path);
            }
        }

        private static bool Export(string path, string name, string[] header, Func<Transaction, Document, List<string[]>> rows, out int count, out string detail)
        {
            count = 0;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            List<string[]> body;
            // The rows are built and read inside one transaction, which is committed before the
            // file is written.
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction()) { body = rows(tr, doc); tr.Commit(); }
            // When there is nothing to export no file is written.
            if (body.Count == 0) { detail = "No hay objetos para exportar."; return false; }
            // The header is put in front of the rows; the count reported leaves it out.
            Write(path, new List<(string, List<string[]>)> { (name, new[] { header }.Concat(body).ToList()) });
            count = body.Count;
            detail = count + " filas exportadas a " + Path.GetFileName(path) + ".";
            return true;
        }

        public static bool ExportSelectedTables(string path, bool allTables, out int count, out string detail)
        {
            count = 0;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            var sheets = new List<(string, List<string[]>)>();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Each table becomes its own sheet, named Tabla 1, Tabla 2 and so on in the order
                // found; with allTables the whole model space is searched, otherwise the user's
                // selection.
                foreach (Table table in Entities(tr, doc, allTables, e => e is Table).Cast<Table>())
                    sheets.Add(("Tabla " + (sheets.Count + 1), Enumerable.Range(0, table.Rows.Count).Select(r => Enumerable.Range(0, table.Columns.Count).Select(c => table.Cells[r, c].TextString).ToArray()).ToList()));
                tr.Commit();
            }
            if (sheets.Count == 0) { detail = "No hay tablas para exportar."; return false; }
            Write(path, sheets);
            // The count here is of tables, not of rows.
            count = sheets.Count;
            detail = count + " tablas exportadas a " + Path.GetFileName(path) + ".";
            return true;
        }

        /// <summary>One row per entity: type, layer, handle, and (with the option) its extents; lengths and areas with the given decimals.</summary>
        public static bool ExportEntityList(string path, bool allEntities, bool withExtents, int decimals, out int count, out string detail)
        {
            string f = "F" + decimals.ToString(Inv);
            return Export(path, "Entidades", new[] { "TIPO", "CAPA", "HANDLE", "LONGITUD", "AREA", "XMIN", "YMIN", "XMAX", "YMAX" }, (tr, doc) =>
                Entities(tr, doc, allEntities, e => true).Select(e =>
                {
                    var curve = e as Curve;
                    // The length is the distance along the curve at its end parameter, that is its
                    // full length; entities that are not curves leave length and area blank.
                    string length = curve == null ? "" : curve.GetDistanceAtParameter(curve.EndParam).ToString(f, Inv);
                    // Area is only filled for closed curves.
                    string area = curve != null && curve.Closed ? curve.Area.ToString(f, Inv) : "";
                    var cells = new List<string> { e.GetType().Name, e.Layer, e.Handle.ToString(), length, area };
                    // The header always names the four extent columns, but rows only fill them
                    // when withExtents is set.
                    if (withExtents) { Extents3d x = e.GeometricExtents; cells.AddRange(new[] { x.MinPoint.X, x.MinPoint.Y, x.MaxPoint.X, x.MaxPoint.Y }.Select(v => v.ToString(f, Inv))); }
                    return cells.ToArray();
                }).ToList(), out count, out detail);
        }

        /// <summary>Closed polylines picked by the user: layer, area (m2 and ha) and perimeter.</summary>
        public static bool ExportPolylineAreas(string path, int decimals, int hectareDecimals, out int count, out string detail)
        {
            string f = "F" + decimals.ToString(Inv), fh = "F" + hectareDecimals.ToString(Inv);
            return Export(path, "Areas", new[] { "N", "CAPA", "AREA_M2", "AREA_HA", "PERIMETRO" }, (tr, doc) =>
                Entities(tr, doc, false, e => e is Polyline p && p.Closed).Cast<Polyline>().Select((p, i) => new[]
                {
                    (i + 1).ToString(Inv), p.Layer, p.Area.ToString(f, Inv), (p.Area / 10000.0).ToString(fh, Inv), p.Length.ToString(f, Inv)
                }).ToList(), out count, out detail);
        }

        /// <summary>Texts picked by the user with their insertion point and layer.</summary>
        public static bool ExportTextLabels(string path, out int count, out string detail)
        {
            return Export(path, "Textos", new[] { "TEXTO", "X", "Y", "CAPA" }, (tr, doc) =>
                Entities(tr, doc, false, e => e is DBText || e is MText).Select(e => e is DBText t
                    ? new[] { t.TextString, t.Position.X.ToString("F3", Inv), t.Position.Y.ToString("F3", Inv), t.Layer }
                    : new[] { ((MText)e).Contents, ((MText)e).Location.X.ToString("F3", Inv), ((MText)e).Location.Y.ToString("F3", Inv), e.Layer }).ToList(), out count, out detail);
        }
    }
}
