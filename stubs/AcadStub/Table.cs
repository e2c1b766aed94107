// Part of the CAD host stand-in: table entity and table style, a plain grid of text cells. Not the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Flags] public enum RowType { Unknown = 0, DataRow = 1, TitleRow = 2, HeaderRow = 4 }
    public enum CellAlignment { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }
    [Flags] public enum GridLineType { InvalidGridLine = 0, HorizontalTop = 1, HorizontalInside = 2, HorizontalBottom = 4, VerticalLeft = 8, VerticalInside = 16, VerticalRight = 32, AllGridLines = 63 }

    public class TableStyle : DBObject
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public double HorizontalCellMargin { get; set; } = 0.06;
        public double VerticalCellMargin { get; set; } = 0.06;
        public bool IsTitleSuppressed { get; set; }
        public bool IsHeaderSuppressed { get; set; }
        public FlowDirection FlowDirection { get; set; }
        internal readonly Dictionary<int, double> Heights = new Dictionary<int, double>();
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, ObjectId> Styles = new Dictionary<int, ObjectId>();
        static IEnumerable<int> Bits(int rows) => new[] { 1, 2, 4 }.Where(b => (rows & b) != 0);
        public void SetTextStyle(ObjectId id, int rows) { foreach (var b in Bits(rows)) Styles[b] = id; }
        public void SetTextHeight(double h, int rows) { foreach (var b in Bits(rows)) Heights[b] = h; }
        public void SetColor(Color c, int rows) { foreach (var b in Bits(rows)) Colors[b] = c; }
        /// <summary>
        /// This setter and the next four do nothing here, while the host's style stores these
        /// settings for each row type.
        /// </summary>
        public void SetBackgroundColor(Color c, int rows) { }
        public void SetBackgroundColorNone(bool none, int rows) { }
        public void SetAlignment(CellAlignment a, int rows) { }
        public void SetGridLineWeight(LineWeight w, int lines, int rows) { }
        public void SetGridColor(Color c, int lines, int rows) { }
        public double TextHeight(RowType row) => Heights.TryGetValue((int)row, out var h) ? h : 0.18;
        public ObjectId TextStyle(RowType row) => Styles.TryGetValue((int)row, out var s) ? s : ObjectId.Null;
        public ObjectId PostTableStyleToDatabase(Database db, string name)
        {
            Name = name;
            return ((DBDictionary)db.TableStyleDictionaryId.Obj).SetAt(name, this);
        }
    }

    public class CellRange
    {
        public int TopRow, LeftColumn, BottomRow, RightColumn;
        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
            => new CellRange { TopRow = topRow, LeftColumn = leftColumn, BottomRow = bottomRow, RightColumn = rightColumn };
    }

    public class Cell
    {
        internal readonly Table Owner; internal readonly int Row, Col;
        internal Cell(Table t, int r, int c) { Owner = t; Row = r; Col = c; }
        public string TextString { get; set; } = "";
        /// <summary>
        /// The value is kept as invariant-culture text, so reading Value back gives a string, while
        /// the host returns the value in its own type.
        /// </summary>
        public object Value { get => TextString; set => TextString = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture); }
        public double? TextHeight { get; set; }
        public ObjectId TextStyleId { get; set; }
        public CellAlignment? Alignment { get; set; }
        public Color ContentColor { get; set; }
        public Color BackgroundColor { get; set; }
        public CellBorders Borders { get; } = new CellBorders();
        public bool IsBackgroundColorNone { get; set; } = true;
        public bool? IsMerged => Owner.Merges.Any(m => Row >= m.TopRow && Row <= m.BottomRow && Col >= m.LeftColumn && Col <= m.RightColumn);
        public CellRange GetMergeRange() => Owner.Merges.FirstOrDefault(m => Row >= m.TopRow && Row <= m.BottomRow && Col >= m.LeftColumn && Col <= m.RightColumn);
    }

    public class CellBorder { public Color Color { get; set; } public bool IsVisible { get; set; } = true; }
    public class CellBorders
    {
        public CellBorder Top { get; } = new CellBorder();
        public CellBorder Bottom { get; } = new CellBorder();
        public CellBorder Left { get; } = new CellBorder();
        public CellBorder Right { get; } = new CellBorder();
    }

    public class CellsCollection
    {
        readonly Table t; internal CellsCollection(Table t) { this.t = t; }
        public Cell this[int row, int col] => t.GetCell(row, col);
    }

    public class Row { public double Height { get; set; } = 1; public double MinimumHeight { get; set; } }
    public class Column { public double Width { get; set; } = 2.5; }

    public class Table : Entity
    {
        internal readonly List<List<Cell>> Grid = new List<List<Cell>>();
        internal readonly List<CellRange> Merges = new List<CellRange>();
        public List<Row> Rows { get; } = new List<Row>();
        public List<Column> Columns { get; } = new List<Column>();
        public CellsCollection Cells { get; }
        public Table() { Cells = new CellsCollection(this); }
        public Point3d Position { get; set; }
        public ObjectId TableStyle { get; set; }
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public double Height => Rows.Sum(r => r.Height);
        public double Width => Columns.Sum(c => c.Width);
        public int NumRows => Rows.Count;
        public int NumColumns => Columns.Count;
        public void SetSize(int rows, int cols)
        {
            while (Rows.Count < rows) Rows.Add(new Row());
            while (Rows.Count > rows) Rows.RemoveAt(Rows.Count - 1);
            while (Columns.Count < cols) Columns.Add(new Column());
            while (Columns.Count > cols) Columns.RemoveAt(Columns.Count - 1);
        }
        internal Cell GetCell(int r, int c)
        {
            if (r < 0 || c < 0 || r >= Rows.Count || c >= Columns.Count) throw new ArgumentOutOfRangeException();
            while (Grid.Count <= r) Grid.Add(new List<Cell>());
            while (Grid[r].Count <= c) Grid[r].Add(new Cell(this, r, Grid[r].Count));
            return Grid[r][c];
        }
        public void MergeCells(CellRange range) => Merges.Add(range);
        public void UnmergeCells(CellRange range) => Merges.RemoveAll(m => m.TopRow == range.TopRow && m.LeftColumn == range.LeftColumn);
        /// <summary>
        /// Every stored cell is cleared, so all text and formatting are lost, while the host shifts
        /// the existing content down.
        /// </summary>
        public void InsertRows(int index, double height, int count) { for (int i = 0; i < count; i++) Rows.Insert(Math.Min(index, Rows.Count), new Row { Height = height }); Grid.Clear(); }
        /// <summary>
        /// Existing cells are not moved, so their content stays at its old column index, while the
        /// host shifts it right.
        /// </summary>
        public void InsertColumns(int index, double width, int count) { for (int i = 0; i < count; i++) Columns.Insert(Math.Min(index, Columns.Count), new Column { Width = width }); }
        public void DeleteRows(int index, int count) { Rows.RemoveRange(index, count); if (Grid.Count > index) Grid.RemoveRange(index, Math.Min(count, Grid.Count - index)); }
        public void SetRowHeight(double h) { foreach (var r in Rows) r.Height = h; }
        public void SetColumnWidth(double w) { foreach (var c in Columns) c.Width = w; }
        /// <summary>
        /// This does nothing, so row heights stay as they were set, while the host recomputes the
        /// layout to fit cell contents.
        /// </summary>
        public void GenerateLayout() { }
        public string TextString(int r, int c) => GetCell(r, c).TextString;
        internal IEnumerable<string> Texts() => Grid.SelectMany(r => r).Where(c => !string.IsNullOrEmpty(c.TextString)).Select(c => c.TextString);
        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; yield return new Point3d(Position.X + Width, Position.Y - Height, Position.Z); }
        /// <summary>
        /// Only Position moves, and Direction and sizes stay as they were, unlike the host, which
        /// applies the whole transform.
        /// </summary>
        public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); }
        protected override void CloneParts() { }
    }
}
