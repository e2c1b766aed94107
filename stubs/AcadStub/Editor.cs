// Stand-in for the CAD host's editor (Autodesk.AutoCAD.EditorInput): messages go to standard output,
// and each prompt takes the next line of the host's input:
//   point      "x,y" or "x,y,z"
//   entity     a handle in hex, "last" (the newest entity), or "x,y" (the nearest allowed entity)
//   selection  "all", "last", or handles separated by spaces (the filter, if any, still applies)
//   string/number/keyword  the text itself; an empty line takes the default, "cancel" or end of input cancels.
// Not the host; no picking on screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    /// <summary>Where the editor's answers come from; the stand-in host sets it.</summary>
    public static class HostInput
    {
        public static Func<string> ReadLine = Console.ReadLine;
        internal static string Next(string prompt)
        {
            Console.WriteLine(prompt);
            Application.RaiseIdle();
            var s = ReadLine();
            if (s != null) Console.WriteLine("> " + s);
            return s?.Trim();
        }
    }

    public class Keyword { public Keyword(string g, string l) { GlobalName = g; LocalName = l; DisplayName = l; } public string GlobalName, LocalName, DisplayName; public bool Visible = true, Enabled = true; }
    public class KeywordCollection : IEnumerable<Keyword>
    {
        readonly List<Keyword> list = new List<Keyword>();
        public string Default { get; set; }
        public int Count => list.Count;
        public Keyword this[int i] => list[i];
        public void Add(string name) => list.Add(new Keyword(name, name));
        public void Add(string global, string local) => list.Add(new Keyword(global, local));
        public void Add(string global, string local, string display) => list.Add(new Keyword(global, local) { DisplayName = display });
        public void Add(string global, string local, string display, bool visible, bool enabled) => list.Add(new Keyword(global, local) { DisplayName = display, Visible = visible, Enabled = enabled });
        public void Clear() => list.Clear();
        internal string Match(string s) => list.FirstOrDefault(k => string.Equals(k.GlobalName, s, StringComparison.OrdinalIgnoreCase) || string.Equals(k.LocalName, s, StringComparison.OrdinalIgnoreCase))?.GlobalName
            ?? list.FirstOrDefault(k => s.Length > 0 && k.LocalName.StartsWith(s, StringComparison.OrdinalIgnoreCase))?.GlobalName;
        public IEnumerator<Keyword> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
        public string GetDisplayString(bool showNoDefault) => string.Join("/", list.Select(k => k.DisplayName));
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public bool IsReadOnly => false;
        public void SetMessageAndKeywords(string message, string keywords)
        {
            Message = message;
            foreach (var k in keywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k);
        }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public PromptPointOptions(string message, string keywords) : base(message) { SetMessageAndKeywords(message, keywords); }
        public bool AllowNone { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseDashedLine { get; set; }
        public bool AllowArbitraryInput { get; set; }
        public bool LimitsChecked { get; set; }
    }
    public class PromptCornerOptions : PromptPointOptions { public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; UseBasePoint = true; } }

    public class PromptEntityOptions : PromptOptions
    {
        internal readonly List<Type> Allowed = new List<Type>();
        internal string Reject = "";
        public PromptEntityOptions(string message) : base(message) { }
        public PromptEntityOptions(string message, string keywords) : base(message) { SetMessageAndKeywords(message, keywords); }
        public bool AllowNone { get; set; }
        public bool AllowObjectOnLockedLayer { get; set; }
        public void SetRejectMessage(string message) => Reject = message;
        /// <summary>
        /// The exactMatch flag is ignored and no reject message is needed first, so GetEntity
        /// accepts any subclass of an allowed type. The host throws when SetRejectMessage was not
        /// called before AddAllowedClass, and with exactMatch true it turns subclasses away.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add(type);
        public void RemoveAllowedClass(Type type) => Allowed.Remove(type);
    }
    public class PromptNestedEntityOptions : PromptEntityOptions { public PromptNestedEntityOptions(string message) : base(message) { } }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }

    public class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool UseDefaultValue { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }
    public class PromptDoubleOptions : PromptNumericalOptions { public PromptDoubleOptions(string message) : base(message) { } public double DefaultValue { get; set; } }
    public class PromptDistanceOptions : PromptDoubleOptions { public PromptDistanceOptions(string message) : base(message) { } public Point3d BasePoint { get; set; } public bool UseBasePoint { get; set; } public bool UseDashedLine { get; set; } public bool Only2d { get; set; } }
    public class PromptAngleOptions : PromptDoubleOptions { public PromptAngleOptions(string message) : base(message) { } public Point3d BasePoint { get; set; } public bool UseBasePoint { get; set; } public bool UseDashedLine { get; set; } }
    public class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public PromptIntegerOptions(string message, string keywords) : base(message) { SetMessageAndKeywords(message, keywords); }
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }
    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string message, string keywords) : base(message) { SetMessageAndKeywords(message, keywords); }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }
    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "";
        public string MessageForRemoval { get; set; } = "";
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
        public bool AllowSubSelections { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus s, string text) { Status = s; StringResult = text ?? ""; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }
    public class PromptPointResult : PromptResult { internal PromptPointResult(PromptStatus s, Point3d p, string text = null) : base(s, text) { Value = p; } public Point3d Value { get; } }
    public class PromptEntityResult : PromptResult { internal PromptEntityResult(PromptStatus s, ObjectId id, Point3d p, string text = null) : base(s, text) { ObjectId = id; PickedPoint = p; } public ObjectId ObjectId { get; } public Point3d PickedPoint { get; } }
    /// <summary>
    /// Containers are always empty and Transform is always the identity here, since the pick comes
    /// from GetEntity over the current space. The host reports the block references holding a
    /// nested pick and their combined transform.
    /// </summary>
    public class PromptNestedEntityResult : PromptEntityResult { internal PromptNestedEntityResult(PromptStatus s, ObjectId id, Point3d p) : base(s, id, p) { } public ObjectId[] GetContainers() => new ObjectId[0]; public Matrix3d Transform => Matrix3d.Identity; }
    public class PromptDoubleResult : PromptResult { internal PromptDoubleResult(PromptStatus s, double v, string text = null) : base(s, text) { Value = v; } public double Value { get; } }
    public class PromptIntegerResult : PromptResult { internal PromptIntegerResult(PromptStatus s, int v, string text = null) : base(s, text) { Value = v; } public int Value { get; } }
    public class PromptSelectionResult { internal PromptSelectionResult(PromptStatus s, SelectionSet v) { Status = s; Value = v; } public PromptStatus Status { get; } public SelectionSet Value { get; } }

    public class SelectedObject { internal SelectedObject(ObjectId id) { ObjectId = id; } public ObjectId ObjectId { get; } }
    public class SelectionSet : IEnumerable<SelectedObject>
    {
        readonly List<ObjectId> ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { this.ids = ids.ToList(); }
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids);
        public int Count => ids.Count;
        public SelectedObject this[int i] => new SelectedObject(ids[i]);
        public ObjectId[] GetObjectIds() => ids.ToArray();
        public IEnumerator<SelectedObject> GetEnumerator() => ids.Select(i => new SelectedObject(i)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SelectionFilter
    {
        readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] values) { this.values = values; }
        public TypedValue[] GetFilter() => values;
        internal bool Accepts(Entity e)
        {
            // Plain AND of the type (0) and layer (8) tests, each a comma list with * wildcards; other codes pass.
            foreach (var v in values)
            {
                if (v.TypeCode == (int)DxfCode.Start && !Like(RXClass.GetClass(e.GetType()).DxfName, v.Value as string)) return false;
                if (v.TypeCode == (int)DxfCode.LayerName && !Like(e.Layer, v.Value as string)) return false;
            }
            return true;
        }
        static bool Like(string s, string pattern)
        {
            if (pattern == null) return true;
            return pattern.Split(',').Any(p => System.Text.RegularExpressions.Regex.IsMatch(s ?? "", "^" + System.Text.RegularExpressions.Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        }
    }

    public class PointMonitorEventArgs : EventArgs { public InputPointContext Context { get; } = new InputPointContext(); public void AppendToolTipText(string s) { } }
    public class InputPointContext { public Point3d ComputedPoint { get; set; } public Point3d RawPoint { get; set; } }
    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

    public class Editor
    {
        readonly Document doc;
        internal Editor(Document d) { doc = d; }
        public Document Document => doc;
        public event PointMonitorEventHandler PointMonitor;
        public event EventHandler SelectionAdded;
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        /// <summary>
        /// These are fixed values. The host gives the id of the active viewport, and IsQuiescent is
        /// false there while a command is running.
        /// </summary>
        public ObjectId CurrentViewportObjectId => ObjectId.Null;
        public bool IsQuiescent => true;
        public bool UseCommandLineInterface => true;
        ObjectId[] implied = new ObjectId[0];
        ViewTableRecord view = new ViewTableRecord();

        public void WriteMessage(string message) => Console.Write(message);
        public void WriteMessage(string format, params object[] args) => Console.Write(string.Format(format, args));
        /// <summary>
        /// Regen and UpdateScreen do nothing here, unlike the host, which regenerates and redraws
        /// the drawing.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }
        public void UpdateTiledViewportsFromDatabase() { }
        public void ZoomExtents() { }
        public ViewTableRecord GetCurrentView() => (ViewTableRecord)view.Clone();
        /// <summary>
        /// Only a copy is kept for GetCurrentView to hand back; the host also changes the displayed
        /// view.
        /// </summary>
        public void SetCurrentView(ViewTableRecord v) { view = (ViewTableRecord)v.Clone(); }
        public void SetImpliedSelection(ObjectId[] ids) => implied = ids ?? new ObjectId[0];
        public void SetImpliedSelection(SelectionSet s) => implied = s?.GetObjectIds() ?? new ObjectId[0];
        public PromptSelectionResult SelectImplied() => implied.Length > 0 ? new PromptSelectionResult(PromptStatus.OK, new SelectionSet(implied)) : new PromptSelectionResult(PromptStatus.Error, null);
        /// <summary>
        /// This only prints the arguments and returns null, while the host runs the given command
        /// in the drawing. So entities that a command would create or change never appear here.
        /// </summary>
        public object Command(params object[] args) { Console.WriteLine("[command] " + string.Join(" ", args)); return null; }

        static string Prompt(PromptOptions o) => o.Message + (o.AppendKeywordsToMessage && o.Keywords.Count > 0 ? " [" + o.Keywords.GetDisplayString(false) + "]" : "");

        static bool TryPoint(string s, out Point3d p)
        {
            p = default(Point3d);
            var parts = s.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]); return true;
        }

        PromptStatus Special(string s, PromptOptions o, bool allowNone, out string keyword)
        {
            keyword = null;
            if (s == null || s.Equals("cancel", StringComparison.OrdinalIgnoreCase)) return PromptStatus.Cancel;
            if (s.Length == 0) { if (o.Keywords.Default != null) { keyword = o.Keywords.Default; return PromptStatus.Keyword; } return allowNone ? PromptStatus.None : PromptStatus.Cancel; }
            keyword = o.Keywords.Match(s);
            return keyword != null ? PromptStatus.Keyword : PromptStatus.OK;
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions o)
        {
            var s = HostInput.Next(Prompt(o));
            var st = Special(s, o, o.AllowNone, out var kw);
            if (st != PromptStatus.OK) return new PromptPointResult(st, default(Point3d), kw);
            if (!TryPoint(s, out var p)) return o.AllowArbitraryInput ? new PromptPointResult(PromptStatus.Keyword, default(Point3d), s) : new PromptPointResult(PromptStatus.Error, default(Point3d));
            return new PromptPointResult(PromptStatus.OK, p);
        }
        public PromptPointResult GetCorner(PromptCornerOptions o) => GetPoint(o);
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetPoint(new PromptCornerOptions(message, basePoint));

        IEnumerable<Entity> SpaceEntities()
        {
            var db = doc.Database;
            var btr = (db.CurrentSpaceId.Obj ?? SymbolUtilityServices.GetBlockModelSpaceId(db).Obj) as BlockTableRecord;
            return btr.Items.Select(i => i.Obj).OfType<Entity>().Where(e => !e.IsErased);
        }

        IEnumerable<Entity> ByAnswer(string s)
        {
            var all = SpaceEntities().ToList();
            if (s.Equals("all", StringComparison.OrdinalIgnoreCase)) return all;
            if (s.Equals("last", StringComparison.OrdinalIgnoreCase)) return all.Count > 0 ? new[] { all[all.Count - 1] } : new Entity[0];
            var r = new List<Entity>();
            foreach (var h in s.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (long.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long v) && doc.Database.TryGetObjectId(new Handle(v), out var id) && id.Obj is Entity e && !e.IsErased) r.Add(e);
            return r;
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions o)
        {
            while (true)
            {
                var s = HostInput.Next(Prompt(o));
                var st = Special(s, o, o.AllowNone, out var kw);
                if (st != PromptStatus.OK) return new PromptEntityResult(st, ObjectId.Null, default(Point3d), kw);
                Func<Entity, bool> ok = e => o.Allowed.Count == 0 || o.Allowed.Any(t => t.IsInstanceOfType(e));
                Entity found;
                if (TryPoint(s, out var p))
                    found = SpaceEntities().Where(ok).OrderBy(e => e is Curve c ? c.GetClosestPointTo(p, false).DistanceTo(p) : (e.Bounds.HasValue ? Center(e.Bounds.Value).DistanceTo(p) : double.MaxValue)).FirstOrDefault();
                else found = ByAnswer(s).FirstOrDefault();
                if (found == null) { Console.WriteLine("Ningún objeto encontrado."); return new PromptEntityResult(PromptStatus.Error, ObjectId.Null, p); }
                if (!ok(found)) { Console.WriteLine(o.Reject); continue; }
                var pick = found is Curve cv ? cv.GetClosestPointTo(p, false) : p;
                if (!TryPoint(s, out _) && found is Curve c2) pick = c2.StartPoint;
                return new PromptEntityResult(PromptStatus.OK, found.ObjectId, pick);
            }
        }
        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions o) { var r = GetEntity(o); return new PromptNestedEntityResult(r.Status, r.ObjectId, r.PickedPoint); }
        static Point3d Center(Extents3d e) => new Point3d((e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2, 0);

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions o) => GetSelection(o, null);
        /// <summary>
        /// Only MessageForAdding is used. SingleOnly, keywords, duplicates and the locked-layer
        /// options are ignored, whereas the host honours them; for example, SingleOnly ends the
        /// host's prompt after one pick.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions o, SelectionFilter filter)
        {
            var s = HostInput.Next(string.IsNullOrEmpty(o.MessageForAdding) ? "Designe objetos:" : o.MessageForAdding);
            if (s == null || s.Length == 0 || s.Equals("cancel", StringComparison.OrdinalIgnoreCase)) return new PromptSelectionResult(PromptStatus.Cancel, null);
            var ids = ByAnswer(s).Where(e => filter == null || filter.Accepts(e)).Select(e => e.ObjectId).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }
        public PromptSelectionResult SelectAll() => SelectAll(null);
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var ids = SpaceEntities().Where(e => filter == null || filter.Accepts(e)).Select(e => e.ObjectId).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }
        /// <summary>
        /// The host selects by window only what is visible in the current view. This test looks at
        /// every unerased entity of the current space through its extent points, whatever the view
        /// shows.
        /// </summary>
        PromptSelectionResult Window(Point3d a, Point3d b, SelectionFilter filter, bool crossing)
        {
            double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X), y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
            Func<Point3d, bool> inside = p => p.X >= x0 && p.X <= x1 && p.Y >= y0 && p.Y <= y1;
            var ids = SpaceEntities().Where(e => filter == null || filter.Accepts(e)).Where(e =>
            {
                var pts = e.ExtentPoints().ToList();
                return pts.Count > 0 && (crossing ? pts.Any(inside) : pts.All(inside));
            }).Select(e => e.ObjectId).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }
        public PromptSelectionResult SelectWindow(Point3d a, Point3d b) => Window(a, b, null, false);
        public PromptSelectionResult SelectWindow(Point3d a, Point3d b, SelectionFilter f) => Window(a, b, f, false);
        public PromptSelectionResult SelectCrossingWindow(Point3d a, Point3d b) => Window(a, b, null, true);
        public PromptSelectionResult SelectCrossingWindow(Point3d a, Point3d b, SelectionFilter f) => Window(a, b, f, true);
        public PromptSelectionResult SelectWindowPolygon(Point3dCollection poly) => SelectWindowPolygon(poly, null);
        public PromptSelectionResult SelectWindowPolygon(Point3dCollection poly, SelectionFilter f)
        {
            var loop = poly.Cast<Point3d>().Select(p => new Point2d(p.X, p.Y)).ToList();
            var ids = SpaceEntities().Where(e => f == null || f.Accepts(e)).Where(e => { var pts = e.ExtentPoints().ToList(); return pts.Count > 0 && pts.All(p => PolygonClip.Inside(new Point2d(p.X, p.Y), loop)); }).Select(e => e.ObjectId).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }
        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection poly, SelectionFilter f)
        {
            var loop = poly.Cast<Point3d>().Select(p => new Point2d(p.X, p.Y)).ToList();
            var ids = SpaceEntities().Where(e => f == null || f.Accepts(e)).Where(e => e.ExtentPoints().Any(p => PolygonClip.Inside(new Point2d(p.X, p.Y), loop))).Select(e => e.ObjectId).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions o)
        {
            var s = HostInput.Next(Prompt(o));
            if (s == null || s.Equals("cancel", StringComparison.OrdinalIgnoreCase)) return new PromptResult(PromptStatus.Cancel, null);
            if (s.Length == 0 && o.UseDefaultValue) s = o.DefaultValue;
            if (!o.AllowSpaces && s.Contains(" ")) s = s.Substring(0, s.IndexOf(' '));
            return new PromptResult(PromptStatus.OK, s);
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
        public PromptDoubleResult GetDouble(PromptDoubleOptions o)
        {
            while (true)
            {
                var s = HostInput.Next(Prompt(o) + (o.UseDefaultValue ? " <" + o.DefaultValue.ToString(CultureInfo.InvariantCulture) + ">" : ""));
                if (s != null && s.Length == 0 && o.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, o.DefaultValue);
                var st = Special(s, o, o.AllowNone, out var kw);
                if (st != PromptStatus.OK) return new PromptDoubleResult(st, 0, kw);
                if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) { Console.WriteLine("Requiere un número."); continue; }
                if ((!o.AllowZero && v == 0) || (!o.AllowNegative && v < 0)) { Console.WriteLine("Valor fuera de rango."); continue; }
                return new PromptDoubleResult(PromptStatus.OK, v);
            }
        }
        /// <summary>
        /// A distance is only read as a typed number here. The host also lets the user pick two
        /// points and returns the distance between them.
        /// </summary>
        public PromptDoubleResult GetDistance(PromptDistanceOptions o) => GetDouble(o);
        public PromptDoubleResult GetDistance(string message) => GetDouble(new PromptDistanceOptions(message));
        /// <summary>
        /// The typed number is returned as it stands. The host reads the angle in the drawing's
        /// angle units and returns radians, so typing 90 gives 90 here but about 1.5708 there with
        /// degree units.
        /// </summary>
        public PromptDoubleResult GetAngle(PromptAngleOptions o) => GetDouble(o);

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));
        public PromptIntegerResult GetInteger(PromptIntegerOptions o)
        {
            while (true)
            {
                var s = HostInput.Next(Prompt(o) + (o.UseDefaultValue ? " <" + o.DefaultValue + ">" : ""));
                if (s != null && s.Length == 0 && o.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, o.DefaultValue);
                var st = Special(s, o, o.AllowNone, out var kw);
                if (st != PromptStatus.OK) return new PromptIntegerResult(st, 0, kw);
                if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) { Console.WriteLine("Requiere un número entero."); continue; }
                if ((!o.AllowZero && v == 0) || (!o.AllowNegative && v < 0) || v < o.LowerLimit || v > o.UpperLimit) { Console.WriteLine("Valor fuera de rango."); continue; }
                return new PromptIntegerResult(PromptStatus.OK, v);
            }
        }

        public PromptResult GetKeywords(string message, params string[] keywords) { var o = new PromptKeywordOptions(message); foreach (var k in keywords) o.Keywords.Add(k); return GetKeywords(o); }
        public PromptResult GetKeywords(PromptKeywordOptions o)
        {
            while (true)
            {
                var s = HostInput.Next(Prompt(o));
                var st = Special(s, o, o.AllowNone, out var kw);
                if (st == PromptStatus.Keyword) return new PromptResult(PromptStatus.OK, kw);
                if (st != PromptStatus.OK) return new PromptResult(st, null);
                if (o.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, s);
                Console.WriteLine("Opción no válida.");
            }
        }
    }
}
