/*
 * Keeps two entries in a drawing's layer filter tree: a property filter named by BrandLabel that
 * matches layers by a wildcard name pattern, and a layer group named by ImportedFilterName that
 * collects given layers. GetOrCreateLayer returns a visible layer by name and creates it when
 * absent. Filter changes are stored by assigning the tree back to Database.LayerFilters. Only the
 * document-level entry point takes a document lock; the Database methods and GetOrCreateLayer
 * leave locking, and for the last one the transaction, to the caller.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.LayerManager;

namespace CadTools
{
    public static class LayerFilterTools
    {
        public const string BrandLabel         = "BELROREN Peru";
        public const string ImportedFilterName = "Importado";
        /// <summary>
        /// Wildcard name match; the check below compares expressions ignoring case.
        /// </summary>
        private const string CwFilterExpression = "NAME==\"BELROREN*\"";

        public static void ApplyCwLayerFilter(Database db)
        {
            if (db == null || db.IsDisposed)
                return;

            try
            {
                LayerFilterTree tree = db.LayerFilters;
                // A tree without a root is left untouched, and all errors in this method are
                // swallowed.
                if (tree.Root == null)
                    return;

                LayerFilterCollection filters = tree.Root.NestedFilters;
                LayerFilter existing = null;

                foreach (LayerFilter filter in filters)
                {
                    // Only top-level filters are searched, by name ignoring case, so a nested
                    // filter with this name is not found.
                    if (string.Equals(filter.Name, BrandLabel, StringComparison.OrdinalIgnoreCase))
                    {
                        existing = filter;
                        break;
                    }
                }

                if (existing != null)
                {
                    // A layer group with this name is left as is. A property filter with another
                    // expression is reset, and the tree is written back only when something
                    // changed.
                    if (!(existing is LayerGroup) &&
                        !string.Equals(existing.FilterExpression, CwFilterExpression, StringComparison.OrdinalIgnoreCase))
                    {
                        existing.FilterExpression = CwFilterExpression;
                        db.LayerFilters = tree;
                    }
                    return;
                }

                // The new filter goes under the root, and the assignment below stores the modified
                // tree in the drawing.
                var created = new LayerFilter
                {
                    Name             = BrandLabel,
                    FilterExpression = CwFilterExpression
                };
                filters.Add(created);
                db.LayerFilters = tree;
            }
            catch { }
        }

        public static void ApplyCwLayerFilterToDocument(Document doc)
        {
            if (doc == null || doc.IsDisposed)
                return;

            try
            {
                // The lock lets the database be changed from outside a command, such as from a
                // ribbon click; it is released even if the filter step throws.
                using (doc.LockDocument())
                {
                    ApplyCwLayerFilter(doc.Database);
                }
            }
            catch { }
        }

        public static void ApplyCwLayerFilterToActiveDocument()
        {
            ApplyCwLayerFilterToDocument(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
        }

        public static void AddLayersToCwGroup(Database db, IEnumerable<ObjectId> layerIds)
        {
            if (db == null || db.IsDisposed || layerIds == null)
                return;

            try
            {
                var validIds = new List<ObjectId>();
                var seen = new HashSet<ObjectId>();

                foreach (ObjectId id in layerIds)
                {
                    // Null and erased ids are dropped and duplicates are kept once, so input {A,
                    // A, erased B} yields just A. With nothing left, the filter tree is not
                    // touched.
                    if (!id.IsNull && !id.IsErased && seen.Add(id))
                        validIds.Add(id);
                }

                if (validIds.Count == 0)
                    return;

                LayerFilterTree tree = db.LayerFilters;
                if (tree.Root == null)
                    return;

                LayerFilterCollection filters = tree.Root.NestedFilters;
                LayerGroup group = null;

                // Only a LayerGroup with this name counts, and a new group is added if none
                // exists.
                foreach (object item in filters)
                {
                    var candidate = item as LayerGroup;
                    if (candidate != null &&
                        string.Equals(candidate.Name, ImportedFilterName, StringComparison.OrdinalIgnoreCase))
                    {
                        group = candidate;
                        break;
                    }
                }

                if (group == null)
                {
                    group = new LayerGroup { Name = ImportedFilterName };
                    filters.Add(group);
                }

                foreach (ObjectId id in validIds)
                {
                    try
                    {
                        // Ids already in the group are skipped, and a failure on one id does not
                        // stop the rest.
                        if (!group.LayerIds.Contains(id))
                            group.LayerIds.Add(id);
                    }
                    catch { }
                }

                db.LayerFilters = tree;
            }
            catch { }
        }

        public static ObjectId GetOrCreateLayer(Database db, Transaction tr, string layerName, short colorIndex, bool plottable = true)
        {
            // Needs an active transaction that the caller commits. The table is opened for read
            // and upgraded only when a layer must be created.
            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

            if (layerTable.Has(layerName))
            {
                ObjectId existingId = layerTable[layerName];
                var existing = tr.GetObject(existingId, OpenMode.ForRead) as LayerTableRecord;
                // An existing layer is turned on and thawed, while its colour and plot setting are
                // left unchanged. A failure to thaw is ignored, leaving the layer on but frozen.
                if (existing != null && (existing.IsOff || existing.IsFrozen))
                {
                    existing.UpgradeOpen();
                    existing.IsOff = false;
                    try
                    {
                        existing.IsFrozen = false;
                    }
                    catch { }
                }
                return existingId;
            }

            if (!layerTable.IsWriteEnabled) layerTable.UpgradeOpen();

            // The colour is an ACI index, e.g. 1 for red, and the layer is plottable unless the
            // caller passes false.
            var layer = new LayerTableRecord
            {
                Name        = layerName,
                Color       = Color.FromColorIndex(ColorMethod.ByAci, colorIndex),
                IsPlottable = plottable,
                IsOff       = false,
                IsFrozen    = false
            };

            ObjectId newId = layerTable.Add(layer);
            // Registers the new record with the caller's transaction, so it is kept only if that
            // transaction is committed.
            tr.AddNewlyCreatedDBObject(layer, true);
            return newId;
        }
    }
}
