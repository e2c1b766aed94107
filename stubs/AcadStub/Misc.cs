// Stand-in for small parts of the CAD host API: font descriptor (GraphicsInterface), layer filters
// (LayerManager) and the host's colour dialog (Windows), shown as a plain WinForms dialog. Not the host.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public struct FontDescriptor
    {
        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        /// <summary>
        /// The charset and pitch arguments are dropped and not stored, while the host's descriptor
        /// keeps them as CharacterSet and PitchAndFamily.
        /// </summary>
        public FontDescriptor(string typeFace, bool bold, bool italic, int charset, int pitch) { TypeFace = typeFace; Bold = bold; Italic = italic; }
    }
}

namespace Autodesk.AutoCAD.LayerManager
{
    public class LayerFilter
    {
        public string Name { get; set; } = "";
        public string FilterExpression { get; set; } = "";
        public LayerFilterCollection NestedFilters { get; } = new LayerFilterCollection();
    }

    public class LayerGroup : LayerFilter
    {
        public ObjectIdCollection LayerIds { get; } = new ObjectIdCollection();
    }

    public class LayerFilterCollection : IEnumerable
    {
        readonly List<LayerFilter> items = new List<LayerFilter>();
        public int Count => items.Count;
        public LayerFilter this[int i] => items[i];
        public void Add(LayerFilter f) => items.Add(f);
        public void Remove(LayerFilter f) => items.Remove(f);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class LayerFilterTree
    {
        public LayerFilter Root { get; } = new LayerFilter { Name = "All" };
        public LayerFilter Current { get; set; }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    using System.Windows.Forms;

    /// <summary>The host's colour picker, here a small dialog that takes a colour index 0-256.</summary>
    public class ColorDialog
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public bool IncludeByBlockByLayer { get; set; } = true;
        /// <summary>
        /// Only an index colour can be picked here, and the result is always built with ByAci,
        /// while the host's dialog also offers true colours and colour books.
        /// </summary>
        public DialogResult ShowDialog()
        {
            using (var f = new Form { Text = "Color", Width = 260, Height = 130, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen })
            {
                var n = new NumericUpDown { Minimum = IncludeByBlockByLayer ? 0 : 1, Maximum = IncludeByBlockByLayer ? 256 : 255, Left = 10, Top = 10, Width = 220 };
                n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, Color.ColorIndex));
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 10, Top = 45 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 120, Top = 45 };
                f.Controls.AddRange(new Control[] { n, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;
                var r = f.ShowDialog();
                if (r == DialogResult.OK) Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, (short)n.Value);
                return r;
            }
        }
    }
}
