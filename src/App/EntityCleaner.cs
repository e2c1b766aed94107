/*
 * Erases or recolours entities in the block of whichever layout is current, and sets a viewport's
 * view height from a scale factor. Each public method starts its own transaction and gets the
 * layout's block through GetCurrentLayoutBlock. Entities are opened for read and upgraded to write
 * only when their type and layer match, and the method then commits. Layer names come from
 * ResourceStrings and are compared ignoring case. Every public method returns without change when
 * no document is active.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Resources;
using System;
using System.Collections.Generic;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace App
{
    public static class EntityCleaner
    {
        /// <summary>
        /// Returns the block table record of the active tab's layout, so callers act on model space
        /// or on a paper space layout depending on the tab. The layout object itself is only read.
        /// </summary>
        static BlockTableRecord GetCurrentLayoutBlock(Database db, Transaction tr, OpenMode mode)
        {
            LayoutManager layoutManager = LayoutManager.Current;
            ObjectId id = layoutManager.GetLayoutId(layoutManager.CurrentLayout);
            Layout layout = (Layout)tr.GetObject(id, OpenMode.ForRead);
            return (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, mode);
        }

        public static void EraseGrillageEntities()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Only this layout's block is scanned, so entities in other layouts or in block
                // definitions stay untouched.
                foreach (ObjectId id in GetCurrentLayoutBlock(doc.Database, tr, OpenMode.ForRead))
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    // Only Line and DBText entities on the ResourceStrings.Pr() layer match, so
                    // polylines, circles and other types on that layer survive.
                    if ((ent is Line || ent is DBText) && ent.Layer.Equals(ResourceStrings.Pr(), StringComparison.OrdinalIgnoreCase))
                    { ent.UpgradeOpen(); ent.Erase(); }
                }
                // Disposing the transaction without Commit would abort it and undo the erasures.
                tr.Commit();
            }
        }

        public static void EraseLotEntities()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // The four names go into a case-insensitive set, so a layer matches in any casing.
            // Every entity type on these layers is erased.
            HashSet<string> lotLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ResourceStrings.PS(), ResourceStrings.Gm(), ResourceStrings.GQ(), ResourceStrings.Gj() };
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in GetCurrentLayoutBlock(doc.Database, tr, OpenMode.ForRead))
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent != null && lotLayers.Contains(ent.Layer)) { ent.UpgradeOpen(); ent.Erase(); }
                }
                tr.Commit();
            }
        }

        public static void SetPolylineColor(short idx)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in GetCurrentLayoutBlock(doc.Database, tr, OpenMode.ForRead))
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    // Lightweight, 2D and 3D polylines all match. idx is an AutoCAD Color Index
                    // and replaces the entity's previous colour, including ByLayer.
                    if ((ent is Polyline || ent is Polyline2d || ent is Polyline3d) && ent.Layer.Equals(ResourceStrings.PR(), StringComparison.OrdinalIgnoreCase))
                    { ent.UpgradeOpen(); ent.ColorIndex = idx; }
                }
                tr.Commit();
            }
        }

        public static void SetViewportScale(ObjectId id, double s)
        {
            // Rejecting zero or negative scales keeps ViewHeight positive.
            if (id.IsNull || s <= 0) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Viewport vp = tr.GetObject(id, OpenMode.ForWrite) as Viewport;
                if (vp != null)
                {
                    // The viewport is unlocked so ViewHeight can be written, and it is also turned
                    // on. It ends up locked whatever its state was before.
                    vp.Locked = false; vp.On = true;
                    // For example, a viewport 200 paper units high with s = 500 gets 200 / 1000 *
                    // 500 = 100 model units of view height.
                    vp.ViewHeight = vp.Height / 1000.0 * s;
                    vp.Locked = true;
                }
                tr.Commit();
                // The regen redraws the drawing so the new view height shows at once.
                doc.Editor.Regen();
            }
        }
    }
}
