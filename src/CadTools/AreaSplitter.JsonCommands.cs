/*
 * Turns one chat action, given as a name plus a JSON parameter object, into an AutoCAD operation
 * and reports the result through a success flag, a user message and an optional artefact path. The
 * name is normalised, then passed through two switches. The first switch handles actions that work
 * without an open drawing: building an area table from the plan text held in `cliente`, and
 * exporting a report package. Any name that gets past it requires the active document, and the
 * second switch runs drawing, layer and command actions there. Missing or wrongly typed parameters
 * fall back to defaults. Any exception ends as a false result with the error text.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Strings = global::Resources.ResourceStrings;

namespace CadTools
{
    // ================================================================
    //  Resolutor de acciones
    // ================================================================
    public static partial class AreaSplitter
    {
        /// <summary>
        /// Resuelve la acción requerida y devuelve true/false con mensaje.
        /// </summary>
        public static bool RunJsonCommand(ChatAction accion, BoundaryInfo estado, DocumentMemory cliente, out string mensaje, out string artefacto)
        {
            // Both out values are set first so that every exit, including the catch block, leaves
            // them defined. `artefacto` stays null unless an action that produces a file or SVG
            // succeeds.
            mensaje = "";
            artefacto = null;

            try
            {
                // `JsonDocument` is disposable, and `root` is only usable while it is alive, so
                // every parameter read happens inside this block. Malformed JSON makes `Parse`
                // throw, and the outer catch turns that into a false result.
                using (var json = JsonDocument.Parse(accion.GetJson()))
                {
                    var root = json.RootElement;
                    // The estado and root are wrapped in boxes so the polygon-based actions can
                    // pass them by reference to `ReadPolygonPoints`.
                    var stateBox = new ValueBox { Value = estado };
                    var rootBox = new ElementBox { Element = root };

                    // A null name becomes empty, and the name is trimmed and lower-cased with the
                    // invariant culture, so " Add_Area_Table " matches "add_area_table". The
                    // resource-defined names in the second switch are compared verbatim against
                    // this lower-cased value.
                    string action = (accion.GetName() ?? "").Trim().ToLowerInvariant();

                    // Only these two actions are handled before the document check. Any other name
                    // simply falls out of this switch, because it has no default, and continues to
                    // the active-document lookup.
                    switch (action)
                    {
                        // =========================================================
                        //  add_area_table
                        // =========================================================
                        case "add_area_table":
                        {
                            // The area table is computed from the plan text in the document
                            // memory, so a missing memory or blank text stops here with false.
                            if (cliente == null || string.IsNullOrWhiteSpace(cliente.Text))
                            {
                                mensaje = "Primero genera un plano para poder calcular las áreas.";
                                return false;
                            }

                            // --- habitaciones seleccionadas por el usuario ---
                            var rooms = new List<(string Handle, string Label)>();

                            // `rooms` is optional. If it is missing or is not an array, an empty
                            // list is still passed to `InsertAreaTable`.
                            if (root.TryGetProperty("rooms", out var roomsEl)
                                && roomsEl.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var item in roomsEl.EnumerateArray())
                                {
                                    // `GetString` throws when the value is neither a string nor
                                    // null, for example a number; that exception reaches the outer
                                    // catch. A JSON null becomes an empty string.
                                    string handle = item.TryGetProperty("handle", out var h)
                                                        ? h.GetString() ?? ""
                                                        : "";
                                    string label  = item.TryGetProperty("label", out var l)
                                                        ? l.GetString() ?? ""
                                                        : "";
                                    // Entries without a handle are dropped, while an empty label
                                    // is kept. Duplicate handles are not filtered, so each one is
                                    // added again.
                                    if (!string.IsNullOrEmpty(handle))
                                        rooms.Add((handle, label));
                                }
                            }

                            // `InsertAreaTable` also sets the message. The SVG path it returns is
                            // exposed as the artefact only when it reports success.
                            bool ok = InsertAreaTable(cliente.Text, rooms,
                                                      out string svgTmp, out mensaje);
                            if (ok) artefacto = svgTmp;
                            return ok;
                        }

                        // =========================================================
                        //  export_layout
                        //  Genera el paquete de reporte en la carpeta Documentos.
                        // =========================================================
                        case "export_layout":
                        {
                            // The layout defaults to "2D" both when the property is absent and
                            // when it is JSON null.
                            string layout  = root.TryGetProperty("layout",  out var l2) ? (l2.GetString() ?? "2D")     : "2D";
                            string extra   = root.TryGetProperty(Strings.ExportExtraKey(), out var x2) ? (x2.GetString() ?? "") : "";
                            // The output goes to the user's Documents folder. The name is stamped
                            // with the local date and time to the second, so two exports within
                            // the same second target the same path.
                            string fileOut = Path.Combine(
                                                 Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                                 $"Plano_{DateTime.Now:yyyyMMdd_HHmmss}.svg");

                            // `CreateReportPackage` writes the message, and the output path
                            // becomes the artefact only on success.
                            bool ok = CreateReportPackage(layout, extra, fileOut, out mensaje);
                            if (ok) artefacto = fileOut;
                            return ok;
                        }
                    }

                    // Every action below needs an open drawing. `MdiActiveDocument` is null when
                    // none is open, and that stops the call before any parameter is read.
                    Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null)
                    {
                        mensaje = Strings.NoActiveDocumentMessage();
                        return false;
                    }

                    // Guarded cases compare against resource strings and are tested in source
                    // order together with the literal cases, so the first case that matches
                    // handles the action.
                    switch (action)
                    {
                        // =========================================================
                        //  División de área
                        // =========================================================
                        case string s when s == Strings.SplitAreaAction():
                        {
                            // `parts` defaults to 2 when it is missing or not an integer. No range
                            // check is applied here; the value is handed to `SplitPolygonArea` as
                            // is.
                            int parts = root.TryGetProperty(Strings.PartsKey(), out var pEl) && pEl.TryGetInt32(out int pn) ? pn : 2;
                            // When the property exists, its value (or the default if it is JSON
                            // null) is trimmed and upper-cased. When it is absent, the default is
                            // used unchanged.
                            string mode = root.TryGetProperty(Strings.ModeKey(), out var mEl) ? (mEl.GetString() ?? Strings.DefaultSplitMode()).Trim().ToUpperInvariant() : Strings.DefaultSplitMode();
                            // A missing, null or blank layer name falls back to the default split
                            // layer. Otherwise the name is trimmed.
                            string layer = root.TryGetProperty("layer", out var lEl) && !string.IsNullOrWhiteSpace(lEl.GetString()) ? lEl.GetString().Trim() : Strings.DefaultSplitLayer();
                            // `erase` is true unless the property is literally JSON false; the
                            // string "false" or the number 0 still count as true.
                            bool erase = !root.TryGetProperty("erase", out var eEl) || eEl.ValueKind != JsonValueKind.False;
                            // `value` is null when it is absent or not numeric, which lets
                            // `SplitPolygonArea` tell "not given" apart from zero.
                            double? value = root.TryGetProperty(Strings.SplitValueKey(), out var vEl) && vEl.TryGetDouble(out double vd) ? vd : (double?)null;

                            List<double> ratios = null;
                            // Only positive numbers are kept, and fewer than two valid ratios
                            // cancel the list. For example, [0.5, -1, "x"] keeps only 0.5 and so
                            // becomes null, while [1, 2, 1] yields three ratios.
                            if (root.TryGetProperty(Strings.RatiosKey(), out var rEl) && rEl.ValueKind == JsonValueKind.Array)
                            {
                                ratios = new List<double>();
                                foreach (var item in rEl.EnumerateArray())
                                {
                                    if (item.TryGetDouble(out double r) && r > 0)
                                        ratios.Add(r);
                                }
                                if (ratios.Count < 2)
                                    ratios = null;
                            }

                            // The vertices come from `ReadPolygonPoints` using the boxed estado
                            // and root. A polygon needs at least three vertices, so null, one or
                            // two points fail with the resource message.
                            var points = ReadPolygonPoints(ref stateBox, ref rootBox);
                            if (points == null || points.Count < 3)
                            {
                                mensaje = Strings.SplitNeedsPolygonMessage();
                                return false;
                            }

                            // `SplitPolygonArea` receives every parsed option and produces the
                            // final message itself.
                            return SplitPolygonArea(points, parts, ratios, mode, value, layer, erase, out mensaje);
                        }

                        // =========================================================
                        //  Etiquetas de lados
                        // =========================================================
                        case string s when s == Strings.SideLabelsAction():
                        {
                            // The layer falls back to the side-label default when it is missing or
                            // blank.
                            string layer = root.TryGetProperty("layer", out var lEl) && !string.IsNullOrWhiteSpace(lEl.GetString()) ? lEl.GetString().Trim() : Strings.DefaultSideLabelLayer();
                            // Both flags default to true and are turned off only by an explicit
                            // JSON false.
                            bool firstOption = !root.TryGetProperty(Strings.SideLabelFirstOptionKey(), out var fEl) || fEl.ValueKind != JsonValueKind.False;
                            bool secondOption = !root.TryGetProperty(Strings.SideLabelSecondOptionKey(), out var sEl) || sEl.ValueKind != JsonValueKind.False;

                            // This uses the same three-vertex minimum as the split action.
                            var points = ReadPolygonPoints(ref stateBox, ref rootBox);
                            if (points == null || points.Count < 3)
                            {
                                mensaje = Strings.SideLabelsNeedsPolygonMessage();
                                return false;
                            }

                            return AddSideLabels(points, layer, firstOption, secondOption, out mensaje);
                        }

                        // =========================================================
                        //  Tabla de vértices
                        // =========================================================
                        case string s when s == Strings.VertexTableAction():
                        {
                            // The layer and the table layout each fall back to their resource
                            // defaults when they are missing or blank.
                            string layer = root.TryGetProperty("layer", out var lEl) && !string.IsNullOrWhiteSpace(lEl.GetString()) ? lEl.GetString().Trim() : Strings.DefaultVertexTableLayer();
                            string layout = root.TryGetProperty("layout", out var tEl) && !string.IsNullOrWhiteSpace(tEl.GetString()) ? tEl.GetString().Trim() : Strings.DefaultVertexTableLayout();

                            var points = ReadPolygonPoints(ref stateBox, ref rootBox);
                            if (points == null || points.Count < 3)
                            {
                                mensaje = Strings.VertexTableNeedsPolygonMessage();
                                return false;
                            }

                            // The parsed vertices, layer and layout are passed straight to
                            // `InsertVertexTable`, which sets the message.
                            return InsertVertexTable(points, layer, layout, out mensaje);
                        }

                        // =========================================================
                        //  Texto de área en polilíneas
                        // =========================================================
                        case string s when s == Strings.AreaTextAction():
                        {
                            // The source stays an empty string when it is missing or null, and it
                            // is passed to `AddAreaTextToPolylines` as is. Only the target has a
                            // default.
                            string source = root.TryGetProperty(Strings.AreaTextSourceKey(), out var sEl) ? (sEl.GetString() ?? "").Trim() : "";
                            string target = root.TryGetProperty(Strings.AreaTextTargetKey(), out var tEl) && !string.IsNullOrWhiteSpace(tEl.GetString()) ? tEl.GetString().Trim() : Strings.DefaultAreaTextLayer();

                            return AddAreaTextToPolylines(source, target, out mensaje);
                        }

                        // =========================================================
                        //  room_profile
                        // =========================================================
                        case "room_profile":
                        {
                            // The rectangle defaults to 10 wide by 20 high when a dimension is
                            // missing or not numeric.
                            double width = root.TryGetProperty("width", out var wEl) && wEl.TryGetDouble(out double w) ? w : 10.0;
                            double height = root.TryGetProperty("height", out var hEl) && hEl.TryGetDouble(out double h) ? h : 20.0;
                            string layer = root.TryGetProperty("layer", out var lEl) && !string.IsNullOrWhiteSpace(lEl.GetString()) ? lEl.GetString().Trim() : Strings.DefaultTestLayer();
                            bool erase = !root.TryGetProperty("erase", out var eEl) || eEl.ValueKind != JsonValueKind.False;

                            // The check runs after the defaults, so it rejects only explicit zero
                            // or negative sizes.
                            if (width <= 0 || height <= 0)
                            {
                                mensaje = "Ancho y alto deben ser mayores que cero.";
                                return false;
                            }

                            double startX, startY;
                            // Both x and y must be present and numeric to skip the prompt. If
                            // either is missing, the user picks the base corner instead.
                            if (root.TryGetProperty("x", out var xEl) && xEl.TryGetDouble(out double px)
                                && root.TryGetProperty("y", out var yEl) && yEl.TryGetDouble(out double py))
                            {
                                startX = px; startY = py;
                            }
                            else
                            {
                                // AutoCAD is focused before the prompt. Any status other than OK,
                                // such as Esc, cancels the action with false.
                                LabelTools.FocusAutoCad();
                                var promptPoint = doc.Editor.GetPoint($"\nSelecciona el punto base (esquina) del perfil a crear (R{width} x A{height}):");
                                if (promptPoint.Status != PromptStatus.OK)
                                {
                                    mensaje = "Operación cancelada por el usuario.";
                                    return false;
                                }
                                startX = promptPoint.Value.X; startY = promptPoint.Value.Y;
                            }

                            // The vertices run counter-clockwise from the base corner. With base
                            // (0,0) and the defaults, they are (0,0), (10,0), (10,20), (0,20).
                            var loop = new List<Point2d>
                            {
                                new Point2d(startX, startY),
                                new Point2d(startX + width, startY),
                                new Point2d(startX + width, startY + height),
                                new Point2d(startX, startY + height)
                            };

                            // The outline is always drawn closed. The replace tag is passed only
                            // when `erase` is on; otherwise null is passed.
                            return DrawPolygonOnLayer(loop, layer, true, erase ? Strings.ProfileReplaceTag() : null, out mensaje);
                        }

                        // =========================================================
                        //  Círculo
                        // =========================================================
                        case string s when s == Strings.CircleAction():
                        {
                            // The radius defaults to 50 when it is missing or not numeric. Zero
                            // and negative values are rejected just below.
                            double radius = root.TryGetProperty(Strings.RadiusKey(), out var rEl) && rEl.TryGetDouble(out double rd) ? rd : 50.0;
                            string layer = root.TryGetProperty("layer", out var lEl) && !string.IsNullOrWhiteSpace(lEl.GetString()) ? lEl.GetString().Trim() : Strings.DefaultTestLayer();

                            if (radius <= 0)
                            {
                                mensaje = Strings.InvalidRadiusMessage();
                                return false;
                            }

                            Point3d center;
                            if (root.TryGetProperty("x", out var xEl) && xEl.TryGetDouble(out double px)
                                && root.TryGetProperty("y", out var yEl) && yEl.TryGetDouble(out double py))
                            {
                                center = new Point3d(px, py, 0);
                            }
                            else
                            {
                                // The centre is resolved in this order: explicit x and y, then the
                                // estado base point (null when estado is null), then a user pick.
                                Point3d? basePoint = estado?.GetBasePoint();
                                if (basePoint.HasValue)
                                {
                                    center = basePoint.Value;
                                }
                                else
                                {
                                    LabelTools.FocusAutoCad();
                                    var promptPoint = doc.Editor.GetPoint(string.Format(Strings.CirclePointPrompt(), radius));
                                    if (promptPoint.Status != PromptStatus.OK)
                                    {
                                        mensaje = "Operación cancelada por el usuario.";
                                        return false;
                                    }
                                    center = promptPoint.Value;
                                }
                            }

                            // The document lock and the transaction are held together. If an
                            // exception occurs before `Commit`, disposing the transaction aborts
                            // its changes.
                            using (var lck = doc.LockDocument())
                            {
                                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                                {
                                    LayerFilterTools.ApplyCwLayerFilter(doc.Database);
                                    LayerTable lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                                    // A missing layer is created with ACI colour 4. The table is
                                    // opened for read and upgraded only when a record must be
                                    // added. An existing layer keeps its colour.
                                    if (!lt.Has(layer))
                                    {
                                        lt.UpgradeOpen();
                                        var ltr = new LayerTableRecord { Name = layer, Color = Color.FromColorIndex(ColorMethod.ByAci, 4) };
                                        lt.Add(ltr);
                                        tr.AddNewlyCreatedDBObject(ltr, true);
                                    }

                                    // Model space is opened for write because the new circle is
                                    // appended to it.
                                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                                    var circle = new Circle(center, Vector3d.ZAxis, radius) { Layer = layer };

                                    // The entity is appended to its owner first and then
                                    // registered with the transaction, so that the commit persists
                                    // it.
                                    btr.AppendEntity(circle);
                                    tr.AddNewlyCreatedDBObject(circle, true);
                                    // The commit happens before `Regen`, so the redraw shows the
                                    // new circle.
                                    tr.Commit();
                                    doc.Editor.Regen();
                                }
                            }

                            // Invariant culture makes the radius use a decimal point whatever the
                            // user's locale.
                            mensaje = string.Format(CultureInfo.InvariantCulture, Strings.CircleCreatedMessage(), layer, radius);
                            return true;
                        }

                        // =========================================================
                        //  Polígono por coordenadas
                        // =========================================================
                        case string s when s == Strings.PolygonAction():
                        {
                            // A JSON null falls back to the default layer. An empty string,
                            // however, stays empty after trimming and is passed on as the layer
                            // name.
                            string layer = root.TryGetProperty("layer", out var lEl) ? (lEl.GetString() ?? Strings.DefaultTestLayer()).Trim() : Strings.DefaultTestLayer();
                            // The polygon is closed unless the property is explicitly JSON false.
                            bool closed = !root.TryGetProperty(Strings.ClosedKey(), out var cEl) || cEl.ValueKind != JsonValueKind.False;

                            var points = new List<Point2d>();
                            if (root.TryGetProperty(Strings.PointsKey(), out var ptsEl) && ptsEl.ValueKind == JsonValueKind.Array)
                            {
                                // Each point must be an array with at least two numbers; any extra
                                // element such as z is ignored, and malformed entries are skipped
                                // without error. For example, [[0,0],[5,0,1],["a",2]] yields two
                                // points.
                                foreach (var pt in ptsEl.EnumerateArray())
                                {
                                    if (pt.ValueKind == JsonValueKind.Array && pt.GetArrayLength() >= 2
                                        && pt[0].TryGetDouble(out double px) && pt[1].TryGetDouble(out double py))
                                    {
                                        points.Add(new Point2d(px, py));
                                    }
                                }
                            }

                            // No minimum count is checked here, so `DrawPolygonOnLayer` receives
                            // the list at whatever size it has, even zero.
                            return DrawPolygonOnLayer(points, layer, closed, null, out mensaje);
                        }

                        // =========================================================
                        //  create_layer
                        // =========================================================
                        case "create_layer":
                        {
                            // The default name applies only when the property is absent; a JSON
                            // null becomes an empty name. The colour is clamped to 1–255, so 300
                            // gives 255 and 0 gives 1, with a default of 4.
                            string layerName = root.TryGetProperty("layer", out var lEl) ? (lEl.GetString() ?? "").Trim() : "CW_TEST_LAYER";
                            int colorIndex = root.TryGetProperty("color", out var cEl) && cEl.TryGetInt32(out int c) ? global::App.Utilities.Clamp(c, 1, 255) : 4;

                            using (var lck = doc.LockDocument())
                            {
                                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                                {
                                    LayerFilterTools.ApplyCwLayerFilter(doc.Database);
                                    // The table is opened for write from the start because this
                                    // action either adds a layer or recolours an existing one.
                                    var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForWrite);
                                    if (!lt.Has(layerName))
                                    {
                                        var ltr = new LayerTableRecord
                                        {
                                            Name = layerName,
                                            Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex)
                                        };
                                        lt.Add(ltr);
                                        tr.AddNewlyCreatedDBObject(ltr, true);
                                    }
                                    else
                                    {
                                        // An existing layer is recoloured in place, which is why
                                        // the message says "created/updated".
                                        var ltr = (LayerTableRecord)tr.GetObject(lt[layerName], OpenMode.ForWrite);
                                        ltr.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);
                                    }
                                    tr.Commit();
                                    doc.Editor.Regen();
                                }
                            }
                            mensaje = $"Capa '{layerName}' creada/actualizada con color ACI {colorIndex}.";
                            return true;
                        }

                        // =========================================================
                        //  move_to_layer
                        // =========================================================
                        case "move_to_layer":
                        {
                            // An empty source layer selects every entity in model space. A
                            // non-empty one is matched case-insensitively.
                            string sourceLayer = root.TryGetProperty("source_layer", out var sEl) ? (sEl.GetString() ?? "").Trim() : "";
                            string targetLayer = root.TryGetProperty("target_layer", out var tEl) ? (tEl.GetString() ?? "CW_TEST_LAYER").Trim() : "CW_TEST_LAYER";
                            // This colour is used only if the target layer has to be created; an
                            // existing target layer keeps its colour.
                            int colorIndex = root.TryGetProperty(Strings.TargetColorKey(), out var cEl) && cEl.TryGetInt32(out int c) ? global::App.Utilities.Clamp(c, 1, 255) : 3;

                            using (var lck = doc.LockDocument())
                            {
                                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                                {
                                    LayerFilterTools.ApplyCwLayerFilter(doc.Database);
                                    var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                                    if (!lt.Has(targetLayer))
                                    {
                                        lt.UpgradeOpen();
                                        var ltr = new LayerTableRecord { Name = targetLayer, Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex) };
                                        lt.Add(ltr);
                                        tr.AddNewlyCreatedDBObject(ltr, true);
                                    }

                                    // Only model space is scanned. Entities in paper space layouts
                                    // or inside block definitions are not touched.
                                    var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                                    int count = 0;
                                    foreach (ObjectId id in btr)
                                    {
                                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                                        if (ent != null && (string.IsNullOrWhiteSpace(sourceLayer) || ent.Layer.Equals(sourceLayer, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            // Each entity is opened for read and upgraded only
                                            // when it matches, so non-matching entities are never
                                            // write-opened.
                                            ent.UpgradeOpen();
                                            ent.Layer = targetLayer;
                                            count++;
                                        }
                                    }
                                    tr.Commit();
                                    doc.Editor.Regen();
                                    // With an empty source layer, entities already on the target
                                    // layer are also counted, so `count` is the number of matched
                                    // entities rather than actual changes.
                                    mensaje = $"Se movieron {count} entidades a la capa '{targetLayer}'.";
                                    return true;
                                }
                            }
                        }

                        // =========================================================
                        //  delete_layer
                        // =========================================================
                        case "delete_layer":
                        {
                            string layerName = root.TryGetProperty("layer", out var lEl) ? (lEl.GetString() ?? "").Trim() : "";
                            // Only names starting with "CW_TEST", in any case, are accepted. A
                            // missing or null layer becomes empty and fails this check.
                            if (!layerName.StartsWith("CW_TEST", StringComparison.OrdinalIgnoreCase))
                            {
                                mensaje = "Solo se permite eliminar capas con prefijo 'CW_TEST'.";
                                return false;
                            }

                            using (var lck = doc.LockDocument())
                            {
                                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                                {
                                    // Every model-space entity on the named layer is erased,
                                    // matched case-insensitively. The layer table record itself is
                                    // left as it is.
                                    var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                                    int count = 0;
                                    foreach (ObjectId id in btr)
                                    {
                                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                                        if (ent != null && ent.Layer.Equals(layerName, StringComparison.OrdinalIgnoreCase))
                                        {
                                            ent.UpgradeOpen();
                                            ent.Erase();
                                            count++;
                                        }
                                    }
                                    tr.Commit();
                                    doc.Editor.Regen();
                                    mensaje = $"Se eliminaron {count} entidades de la capa de prueba '{layerName}'.";
                                    return true;
                                }
                            }
                        }

                        // =========================================================
                        //  draw_text_mtext
                        // =========================================================
                        case "draw_text_mtext":
                        {
                            // A missing or blank text is rejected before any prompt or lock.
                            string text = root.TryGetProperty("text", out var tEl) ? (tEl.GetString() ?? "").Trim() : "";
                            string layer = root.TryGetProperty("layer", out var lEl) ? (lEl.GetString() ?? "CW_TEST_LAYER").Trim() : "CW_TEST_LAYER";
                            // The height is clamped to 0.2–100, so 0.05 becomes 0.2 and 500
                            // becomes 100, with a default of 2.5.
                            double height = root.TryGetProperty("height", out var hEl) && hEl.TryGetDouble(out double h) ? global::App.Utilities.Clamp(h, 0.2, 100.0) : 2.5;

                            if (string.IsNullOrWhiteSpace(text))
                            {
                                mensaje = "No se especificó el texto a dibujar.";
                                return false;
                            }

                            // The estado base point is used when it exists. `Point3d.Origin` is
                            // only a placeholder that the user's pick replaces when there is no
                            // base point.
                            var basePos = estado?.GetBasePoint();
                            Point3d pos = basePos ?? Point3d.Origin;

                            if (!basePos.HasValue)
                            {
                                LabelTools.FocusAutoCad();
                                var ptRes = doc.Editor.GetPoint("\nSelecciona la ubicación para el texto (MText):");
                                if (ptRes.Status != PromptStatus.OK)
                                {
                                    mensaje = "Operación cancelada.";
                                    return false;
                                }
                                pos = ptRes.Value;
                            }

                            using (var lck = doc.LockDocument())
                            {
                                // While the lock is held and before the transaction starts, the
                                // current layout switches to "Layout1" if that layout exists and
                                // is not already current.
                                var layoutManager = LayoutManager.Current;
                                if (layoutManager.LayoutExists("Layout1") && !layoutManager.CurrentLayout.Equals("Layout1", StringComparison.OrdinalIgnoreCase))
                                    layoutManager.CurrentLayout = "Layout1";

                                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                                {
                                    LayerFilterTools.ApplyCwLayerFilter(doc.Database);
                                    LayerTable lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                                    if (!lt.Has(layer))
                                    {
                                        lt.UpgradeOpen();
                                        var ltr = new LayerTableRecord { Name = layer, Color = Color.FromColorIndex(ColorMethod.ByAci, 4) };
                                        lt.Add(ltr);
                                        tr.AddNewlyCreatedDBObject(ltr, true);
                                    }

                                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                                    // Escaped line breaks are first turned into real ones, then
                                    // every line break becomes the MText paragraph code \P.
                                    // Reversing the two replacements would leave escaped breaks
                                    // unconverted.
                                    var mText = new MText
                                    {
                                        Location = pos,
                                        TextHeight = height,
                                        Layer = layer,
                                        Contents = text.Replace(Strings.EscapedLineBreak(), Strings.LineBreak()).Replace(Strings.LineBreak(), "\\P")
                                    };

                                    btr.AppendEntity(mText);
                                    tr.AddNewlyCreatedDBObject(mText, true);
                                    tr.Commit();
                                    doc.Editor.Regen();
                                }
                            }

                            mensaje = $"Se ha insertado un Texto Multilínea (MText) en la capa '{layer}'.";
                            return true;
                        }

                        // =========================================================
                        //  generate_floor_plan
                        // =========================================================
                        case "generate_floor_plan":
                        {
                            // The type is upper-cased so "3d" matches. It defaults to "2D".
                            string floorType = root.TryGetProperty("type", out var tEl)
                                                   ? (tEl.GetString() ?? "2D").Trim().ToUpperInvariant()
                                                   : "2D";

                            // The 3D branch needs an estado holding at least three points; it then
                            // zooms to them with a 1.35 factor. A 3D request without enough points
                            // goes to the universal generator like any 2D request.
                            if (floorType == "3D" && estado != null && estado.GetPoints().Count >= 3)
                            {
                                ZoomToPolygon(doc, estado.GetPoints(), 1.35);
                                mensaje = "Se abrió el plano 3D generado desde el prompt.";
                                return true;
                            }
                            else
                            {
                                // `SendStringToExecute` only queues the command, and the trailing
                                // space acts as Enter. The command runs after this method returns,
                                // so success here means it was sent, not that it completed.
                                doc.SendStringToExecute("APP_GENERAR_PLANTA_UNIVERSAL ", true, false, false);
                                mensaje = "Se abrió el generador universal en AutoCAD.";
                            }
                            return true;
                        }

                        // rect_and_offset
                        case "rect_and_offset":
                        {
                            // An explicit spec in the JSON takes precedence, and a JSON null
                            // yields null. Without the property, the estado spec is used, or null
                            // when estado is null.
                            string spec = root.TryGetProperty("spec", out var sEl) ? sEl.GetString() : estado?.GetSpec();
                            // `closed`, `leaveOpen` and `erase` default to true and are turned off
                            // only by JSON false. `clearLayers` is the opposite: it is on only for
                            // an explicit JSON true.
                            bool closed = root.TryGetProperty("closed", out var cEl) ? cEl.ValueKind != JsonValueKind.False : true;
                            bool leaveOpen = root.TryGetProperty("leaveOpen", out var loEl) ? loEl.ValueKind != JsonValueKind.False : true;
                            bool erase = root.TryGetProperty("erase", out var eEl) ? eEl.ValueKind != JsonValueKind.False : true;
                            bool clearLayers = root.TryGetProperty("clearLayers", out var clEl) && clEl.ValueKind == JsonValueKind.True;

                            return ApplyLayoutSettings(spec, closed, leaveOpen, erase, clearLayers, out mensaje);
                        }

                        // =========================================================
                        //  Comandos rápidos por nombre
                        // =========================================================
                        case string s when s == Strings.QuickCommandAction():
                        {
                            // The name is trimmed and upper-cased before it is compared with the
                            // resource names.
                            string name = root.TryGetProperty(Strings.QuickCommandKey(), out var nEl) ? (nEl.GetString() ?? "").Trim().ToUpperInvariant() : "";

                            string script = null;
                            // Ten fixed name/script pairs are checked in order, and the first
                            // equal name picks the script.
                            if (name == Strings.QuickCommandName1()) script = Strings.QuickCommandScript1();
                            else if (name == Strings.QuickCommandName2()) script = Strings.QuickCommandScript2();
                            else if (name == Strings.QuickCommandName3()) script = Strings.QuickCommandScript3();
                            else if (name == Strings.QuickCommandName4()) script = Strings.QuickCommandScript4();
                            else if (name == Strings.QuickCommandName5()) script = Strings.QuickCommandScript5();
                            else if (name == Strings.QuickCommandName6()) script = Strings.QuickCommandScript6();
                            else if (name == Strings.QuickCommandName7()) script = Strings.QuickCommandScript7();
                            else if (name == Strings.QuickCommandName8()) script = Strings.QuickCommandScript8();
                            else if (name == Strings.QuickCommandName9()) script = Strings.QuickCommandScript9();
                            else if (name == Strings.QuickCommandName10()) script = Strings.QuickCommandScript10();

                            // An unknown or empty name produces a message that embeds the
                            // normalised name.
                            if (script == null)
                            {
                                mensaje = Strings.UnknownQuickCommandPrefix() + name + Strings.UnknownQuickCommandSuffix();
                                return false;
                            }

                            LabelTools.FocusAutoCad();
                            // The script is queued the same way as the generator above, after
                            // AutoCAD receives focus.
                            doc.SendStringToExecute(script, true, false, false);
                            mensaje = Strings.QuickCommandSentPrefix() + name + Strings.QuickCommandSentSuffix();
                            return true;
                        }

                        // =========================================================
                        //  run_command  (comando genérico — fallback)
                        // =========================================================
                        case "run_command":
                        {
                            // A missing or null command becomes empty and is rejected just below.
                            string command = root.TryGetProperty("command", out var cEl)
                                             ? (cEl.GetString() ?? "").Trim()
                                             : "";

                            if (string.IsNullOrWhiteSpace(command))
                            {
                                mensaje = "No se especificó ningún comando.";
                                return false;
                            }

                            LabelTools.FocusAutoCad();
                            // The command tail is appended only when it is not already present, so
                            // it is never doubled.
                            doc.SendStringToExecute(
                                command.EndsWith(Strings.CommandTail()) ? command : command + Strings.CommandTail(),
                                true, false, false);

                            // The message reports the command as sent without its tail. Execution
                            // happens later through the queue.
                            mensaje = $"Se ejecutó el comando: {command}.";
                            return true;
                        }

                        // =========================================================
                        //  Acción desconocida — no falla el chat, solo informa
                        // =========================================================
                        default:
                        {
                            // An unrecognised action returns false with a message instead of
                            // throwing, so the caller can keep running.
                            mensaje = $"La acción '{action}' aún no está implementada en C#.";
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from parsing, JSON access or AutoCAD calls all end here as a false
                // result. `artefacto` stays null because each action sets it only just before
                // returning.
                mensaje = $"Error ejecutando la orden: {ex.Message}";
                return false;
            }
        }
    }
}
