/*
 * The template-drawing path of the sheet builder and the small value types it and the export use:
 * the sheet is built as CreateSheetLayout builds it, then the paper-space drawing of the template
 * layout that matches the sheet size (title block, logos, fixed texts) is copied onto it.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace App
{
    public static partial class TitleBlockDrawer
    {
        /// <summary>Export input: the product code and the paper flag.</summary>
        private struct LayoutInput
        {
            public bool cos;
            public string Name;
        }

        /// <summary>Export product: the template paths of the product.</summary>
        private struct LayoutSpec
        {
            public TemplatePathSet Provider;
        }

        private static PageSettings CreateLayoutSettings(string sheetSize, ref LayoutInput input, ref LayoutSpec spec)
            => CreateLayoutSettings(sheetSize, input.Name, input.cos, spec.Provider);

        /// <summary>Matches a (key, layout) pair against a sheet size, its orientation suffix and marker.</summary>
        private sealed class LayoutNameMatcher
        {
            public string BaseName;
            public string Suffix;
            public string Marker;

            private static string Key((string, Layout) entry) => (entry.Item1 ?? "").Trim().ToUpperInvariant();
            public bool MatchesLayoutVariant((string, Layout) entry) => Key(entry) == BaseName + Suffix || (Key(entry).Contains(BaseName) && Key(entry).Contains(Marker));
            public bool NameEqualsBase((string, Layout) entry) => Key(entry) == BaseName;
            public bool LayoutNameEquals((string, Layout) entry) => (entry.Item2.LayoutName ?? "").Trim().ToUpperInvariant() == BaseName;
            public bool NameContainsBase((string, Layout) entry) => Key(entry).Contains(BaseName);
        }

        private static bool GenerarConDwgDirecto(Database db, Editor ed, LayoutManager lm, string nombreLayout, PageSettings opciones,
            List<Point2d> geometria, Point3d origen, double area, double longitud, out string mensaje, Point3d? centro)
        {
            if (!CreateSheetLayout(db, ed, lm, nombreLayout, opciones, geometria, origen, area, longitud, out mensaje, centro))
                return false;
            using (var template = new Database(false, true))
            {
                template.ReadDwgFile(opciones.Note, FileOpenMode.OpenForReadAndAllShare, true, "");
                var ids = new ObjectIdCollection();
                using (Transaction t = template.TransactionManager.StartTransaction())
                {
                    var layouts = new List<(string, Layout)>();
                    foreach (DBDictionaryEntry entry in (DBDictionary)t.GetObject(template.LayoutDictionaryId, OpenMode.ForRead))
                    {
                        var layout = (Layout)t.GetObject(entry.Value, OpenMode.ForRead);
                        if (!layout.ModelType) layouts.Add((entry.Key, layout));
                    }
                    Layout source = FindLayoutByPaperSize(layouts, opciones.Path, opciones.Autoscale);
                    if (source == null) { t.Commit(); return true; }
                    foreach (ObjectId id in (BlockTableRecord)t.GetObject(source.BlockTableRecordId, OpenMode.ForRead))
                    {
                        if (!(t.GetObject(id, OpenMode.ForRead) is Viewport)) ids.Add(id);
                    }
                    t.Commit();
                }
                if (ids.Count == 0) return true;
                ObjectId target;
                using (Transaction t = db.TransactionManager.StartTransaction())
                {
                    var layout = (Layout)t.GetObject(lm.GetLayoutId(nombreLayout), OpenMode.ForRead);
                    target = layout.BlockTableRecordId;
                    t.Commit();
                }
                template.WblockCloneObjects(ids, target, new IdMapping(), DuplicateRecordCloning.Ignore, false);
                mensaje += " Plantilla: " + System.IO.Path.GetFileName(opciones.Note) + ".";
            }
            return true;
        }
    }
}
