// Part of the CAD host stand-in: lists what a drawing holds, one line an entity (space, type, layer,
// handle, key geometry, text, area), so that a run of the stand-in host can be read.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Renders a drawing as readable text. Lines walks each non-erased block table record and
    /// yields its name followed by Describe of each live entity. Describe formats the entity by its
    /// runtime type, falling back to just type, layer and handle.
    /// </summary>
    public static class DrawingDump
    {
        static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        public static IEnumerable<string> Lines(Database db)
        {
            var bt = (BlockTable)db.BlockTableId.Obj;
            foreach (var rid in bt.Records)
            {
                var btr = (BlockTableRecord)rid.Obj;
                if (btr.IsErased) continue;
                foreach (var id in btr.Items)
                    if (id.Obj is Entity e && !e.IsErased) yield return btr.Name + " " + Describe(e);
            }
        }

        public static string Describe(Entity e)
        {
            var s = e.GetType().Name + " layer=" + e.Layer + " handle=" + e.Handle;
            switch (e)
            {
                case Line l: return s + " " + l.StartPoint + "-" + l.EndPoint;
                case Circle c: return s + " center=" + c.Center + " r=" + F(c.Radius);
                case Curve cv:
                    var pts = cv.Verts.Select(p => "(" + F(p.X) + "," + F(p.Y) + ")");
                    return s + (cv.IsClosedPath ? " closed area=" + F(cv.Area) : "") + " pts=" + string.Join(" ", pts);
                case AttributeReference a: return s + " tag=" + a.Tag + " text=\"" + a.TextString + "\"";
                case DBText t: return s + " at=" + t.Position + " h=" + F(t.Height) + " text=\"" + t.TextString + "\"";
                case MText m: return s + " at=" + m.Location + " text=\"" + m.Contents + "\"";
                case BlockReference b:
                    var attrs = b.AttributeCollection.Select(id => id.Obj as AttributeReference).Where(a => a != null).Select(a => a.Tag + "=" + a.TextString);
                    return s + " block=" + b.Name + " at=" + b.Position + (attrs.Any() ? " attrs=" + string.Join(";", attrs) : "");
                case Table t: return s + " at=" + t.Position + " " + t.Rows.Count + "x" + t.Columns.Count + " cells=\"" + string.Join("|", t.Texts()) + "\"";
                case Region r: return s + " area=" + F(r.Area);
                case Hatch h: return s + " pattern=" + h.PatternName;
                case Viewport v: return s + " center=" + v.CenterPoint + " w=" + F(v.Width) + " h=" + F(v.Height);
                default: return s;
            }
        }
    }
}
