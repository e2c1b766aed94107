/*
 * Keeps a north-arrow block reference and a paper-space viewport rotated together, and redraws the
 * viewport's grid through GridDrawing when the pair changes. The link is stored as mirrored XDATA
 * under one registered application name: each record holds its role, the partner's handle and the
 * grid's style values. ObjectModified events only queue linked entities, and the queue is drained
 * on CommandEnded or on Idle. On Idle, a throttled poll also compares the active viewport's live
 * view with a stored snapshot. A shared suppression flag and a nesting counter keep the class's
 * own writes from being queued again, and angles are cached per layout for later reads.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using App;
using CadTools;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TORRINOR
{
    /// <summary>
    /// Sincroniza la representación gráfica del norte (entidad ET_NORTE) con la rotación de un
    /// viewport de papel y regenera la grilla del viewport cuando cambia su encuadre.
    /// </summary>
    public static class VinculoNorteGrilla
    {
        /// <summary>
        /// Registered application name under which both the north block and the viewport store
        /// their link XDATA; every reader here filters XDATA by it.
        /// </summary>
        public const string NorthLinkTag = "CYLAVEL_VINCULO_NORTE";
        /// <summary>
        /// Role value written at XDATA index 1 of a linked viewport. A linked north block carries
        /// ET_NORTE.Modo3DestinoGrilla there instead. Index 2 holds the partner's handle as text,
        /// which may be empty for a viewport with no block.
        /// </summary>
        public const string GridViewportTag = "CYLAVEL_GRILLA_VP";

        /// <summary>
        /// Set while this class writes to the drawing, so OnObjectModified, OnApplicationIdle and
        /// ProcesarPendientes ignore the events those writes raise.
        /// </summary>
        private static bool _supresionPorComando = false;
        /// <summary>
        /// Number of open SuspensionScope instances; while it is above zero, modifications are
        /// neither queued nor processed.
        /// </summary>
        private static int _debounceCounter = 0;
        /// <summary>
        /// Ids of linked entities modified since the last drain; being a set, many modifications of
        /// one entity during a command are handled once.
        /// </summary>
        private static readonly HashSet<ObjectId> _pendingObjectIds = new HashSet<ObjectId>();
        /// <summary>
        /// Last viewport state treated as synchronized, keyed by viewport id. A view matching it
        /// within tolerance is not regenerated or propagated again. Writers refresh it right after
        /// rotating a viewport so their own change does not look new.
        /// </summary>
        private static readonly Dictionary<ObjectId, ViewportState> _normeOriginalSnapshots =
            new Dictionary<ObjectId, ViewportState>();
        /// <summary>
        /// North angle in radians per layout name, compared ignoring case; keys are trimmed, so
        /// "Layout1 " and "layout1" share one entry.
        /// </summary>
        private static readonly Dictionary<string, double> _anguloNortePorLayout =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Most recent angle registered for any layout, returned when a layout has no entry of its
        /// own.
        /// </summary>
        private static double _ultimoAnguloConocido = 0.0;
        /// <summary>
        /// Time of the last active-viewport poll in UTC; MinValue lets the first Idle poll run at
        /// once.
        /// </summary>
        private static DateTime _ultimoSondeoIdle = DateTime.MinValue;

        /// <summary>
        /// Returns a scope meant for a using block. While it lives, modifications are neither
        /// queued nor processed, and disposing the last open scope discards anything still queued.
        /// </summary>
        public static IDisposable SuspenderTemporalmente()
            => new SuspensionScope();

        /// <summary>
        /// Devuelve el último ángulo de norte original guardado para el layout indicado.
        /// </summary>
        public static double ObtenerAnguloGuardado(string nombreLayout)
        {
            // Blank names skip the lookup; the name is trimmed to match how RegistrarAnguloNorte
            // stores keys.
            if (!string.IsNullOrWhiteSpace(nombreLayout)
                && _anguloNortePorLayout.TryGetValue(nombreLayout.Trim(), out double angulo))
            {
                return angulo;
            }

            // Falls back to the last angle registered for any layout, or 0.0 if none was ever
            // registered.
            return _ultimoAnguloConocido;
        }

        /// <summary>
        /// Registra el ángulo de norte vigente (el del norte/grilla original, no el del encuadre).
        /// </summary>
        public static void RegistrarAnguloNorte(string nombreLayout, double anguloRad)
        {
            // The fallback is updated even without a layout name, as the Model-space branch of
            // RestablecerNorteOriginalLayout does by passing null.
            _ultimoAnguloConocido = anguloRad;
            if (!string.IsNullOrWhiteSpace(nombreLayout))
            {
                _anguloNortePorLayout[nombreLayout.Trim()] = anguloRad;
            }
        }

        /// <summary>
        /// Aplica un giro nuevo al viewport sin mover el punto del predio que se ve en su centro.
        /// </summary>
        public static void AplicarGiroManteniendoEncuadre(Viewport vp, double nuevoAnguloRad,
            Point3d? centroWcsForzado = null)
        {
            // WCS point shown at the viewport centre before the twist changes; the new view centre
            // is solved so this point stays centred.
            Point3d predioWcsPrevio;
            if (centroWcsForzado.HasValue)
            {
                // A caller-supplied point, such as a site centroid, replaces the point derived
                // from the current view.
                predioWcsPrevio = centroWcsForzado.Value;
            }
            else
            {
                // En papel, el punto del terreno que permanece visible pertenece al plano de vista.
                Matrix3d dir = Matrix3d.Rotation(vp.TwistAngle, Vector3d.ZAxis, Point3d.Origin)
                    * Matrix3d.WorldToPlane(vp.ViewDirection)
                    * Matrix3d.Displacement(Point3d.Origin - vp.ViewTarget);
                // The matrix maps WCS to display coordinates in three steps: move the view target
                // to the origin, project onto the plane normal to the view direction, then rotate
                // by the current twist. Its inverse, applied to the 2D ViewCenter with z set to 0,
                // gives the WCS point on the view plane through the target.
                predioWcsPrevio = new Point3d(vp.ViewCenter.X, vp.ViewCenter.Y, 0)
                    .TransformBy(dir.Inverse());
            }

            // The twist is written first; the centre below is then derived from the stored WCS
            // point using the new angle.
            vp.TwistAngle = nuevoAnguloRad;

            // Same transform built with the new twist. Example with a top view, target at the
            // origin, old twist 0 and old centre (10,0): the WCS point is (10,0,0), and a new
            // twist of π/2 rotates it to (0,10). That becomes the new ViewCenter, so the same
            // point stays in the middle.
            Matrix3d dirNueva = Matrix3d.Rotation(nuevoAnguloRad, Vector3d.ZAxis, Point3d.Origin)
                * Matrix3d.WorldToPlane(vp.ViewDirection)
                * Matrix3d.Displacement(Point3d.Origin - vp.ViewTarget);
            Point3d centroRecalc = predioWcsPrevio.TransformBy(dirNueva);
            // Only X and Y of the display point are kept, because ViewCenter is two-dimensional.
            vp.ViewCenter = new Point2d(centroRecalc.X, centroRecalc.Y);
            // Display refresh failures are ignored; the twist and centre are already written
            // either way.
            try { vp.UpdateDisplay(); } catch { }
        }

        /// <summary>
        /// Lee el ángulo de norte guardado en la entidad ET_NORTE enlazada a una grilla de papel.
        /// Si no la hay, toma el giro del viewport de mayor área del layout.
        /// </summary>
        public static double LeerAnguloNorteDeLayout(Database db, string nombreLayout)
        {
            // A blank name returns 0 without caching anything.
            if (string.IsNullOrWhiteSpace(nombreLayout)) return 0;
            try
            {
                LayoutManager lm = LayoutManager.Current;
                // A name with no matching layout returns the cached angle instead of reading the
                // drawing.
                if (!lm.LayoutExists(nombreLayout)) return ObtenerAnguloGuardado(nombreLayout);

                // Stays 0 when the layout has neither a linked north block nor a candidate
                // viewport.
                double anguloNorte = 0;
                double maxViewportArea = 0;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Layout layout = (Layout)tr.GetObject(lm.GetLayoutId(nombreLayout), OpenMode.ForRead);
                    // First id from GetViewports, the layout's own paper-space viewport. It is
                    // excluded from the largest-viewport search along with viewport number 1.
                    ObjectId vpGrillaId = ObjectId.Null;
                    try
                    {
                        ObjectIdCollection vpIds = layout.GetViewports();
                        if (vpIds != null && vpIds.Count > 0) vpGrillaId = vpIds[0];
                    }
                    catch { }

                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    foreach (ObjectId id in space)
                    {
                        Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null || ent.IsErased) continue;

                        // A block whose link XDATA carries the north role ends the search at once,
                        // so it wins over any viewport met before or after it in the space.
                        if (ent is BlockReference br)
                        {
                            using (ResultBuffer rb = br.GetXDataForApplication(NorthLinkTag))
                            {
                                if (rb != null)
                                {
                                    TypedValue[] arr = rb.AsArray();
                                    if (arr.Length >= 2 && arr[1].Value?.ToString() == ET_NORTE.Modo3DestinoGrilla)
                                    {
                                        anguloNorte = br.Rotation;
                                        // Committed before returning; the using block then
                                        // disposes the transaction, and the angle is cached just
                                        // as on the normal path.
                                        tr.Commit();

                                        RegistrarAnguloNorte(nombreLayout, anguloNorte);
                                        return anguloNorte;
                                    }
                                }
                            }
                        }

                        // Otherwise the twist of the viewport with the largest width times height
                        // is kept. A strictly greater area is required, so ties keep the first
                        // viewport found.
                        if (ent is Viewport vp && id != vpGrillaId && vp.Number != 1)
                        {
                            double area = vp.Width * vp.Height;
                            if (area > maxViewportArea)
                            {
                                maxViewportArea = area;
                                anguloNorte = vp.TwistAngle;
                            }
                        }
                    }
                    // Read-only transaction; committing only ends it.
                    tr.Commit();
                }

                // The result is cached per layout even when it came from a viewport or is 0.
                RegistrarAnguloNorte(nombreLayout, anguloNorte);

                return anguloNorte;
            }
            catch { return ObtenerAnguloGuardado(nombreLayout); }
        }

        /// <summary>
        /// Restablece el layout actual: deja el bloque de norte y el viewport principal sin giro,
        /// conservando el punto del predio que se ve en el centro, y regenera su grilla.
        /// </summary>
        public static bool RestablecerNorteOriginalLayout(Point3d? centroidePredio, out string mensaje)
        {
            // Default message; every exit path below replaces it.
            mensaje = "No se pudo restablecer el layout";
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                mensaje = "No hay documento activo";
                return false;
            }

            Database db = doc.Database;
            Editor ed = doc.Editor;
            string nombreLayout = LayoutManager.Current.CurrentLayout;
            // In Model space nothing is reset. Only the layout-independent fallback angle is set
            // to 0, and the call still reports success.
            if (db.TileMode
                || nombreLayout.Equals("Model", StringComparison.OrdinalIgnoreCase))
            {
                RegistrarAnguloNorte(null, 0.0);
                mensaje = "Este comando aplica solo en un Layout; en Model no se rotó el encuadre";
                return true;
            }

            // Grid values use these defaults when the chosen viewport has fewer than six XDATA
            // entries. They are passed to RenderViewportGrid in the same argument order in which
            // VincularNorteYViewport writes XDATA indexes 3 to 9.
            ObjectId vpOriginalId = ObjectId.Null;
            double textoGrilla = 0.05;
            double escalaLineaGrilla = 1.65;
            short colorLineaGrilla = 250;
            short colorTextoGrilla = 0;
            bool textosExternosGrilla = false;
            string tipoLineaGrilla = null;
            double escalaTextoGrilla = 0.0;
            // Becomes true once a north block or the template viewport is reset; it only selects
            // the final message.
            bool regenerarGrilla = false;
            // The previous flag value is restored in finally, so a call made inside another
            // suppressed operation leaves suppression on.
            bool anteriorSupresion = _supresionPorComando;
            _supresionPorComando = true;
            try
            {
                // The document stays locked for the whole write, including grid rendering and
                // regen after the commit.
                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        Layout layout = (Layout)tr.GetObject(
                            LayoutManager.Current.GetLayoutId(nombreLayout), OpenMode.ForRead);

                        // Excluded from the candidates, like viewport number 1.
                        ObjectId viewportActualId = ObjectId.Null;
                        try
                        {
                            ObjectIdCollection vpIds = layout.GetViewports();
                            if (vpIds != null && vpIds.Count > 0) viewportActualId = vpIds[0];
                        }
                        catch { }

                        // Size limit for candidate viewports: 94% of the larger paper dimension.
                        // Example: a 297 x 210 paper gives 279.18. A reported size below 150 falls
                        // back to 280. Viewports as wide or as tall as the limit are skipped
                        // below.
                        double anchoPapel = Math.Max(layout.PlotPaperSize.X,
                            layout.PlotPaperSize.Y) * 0.94;
                        if (anchoPapel < 150.0)
                            anchoPapel = 280.0;

                        double mejorAreaViewport = 0.0;
                        BlockTableRecord space = (BlockTableRecord)tr.GetObject(
                            layout.BlockTableRecordId, OpenMode.ForRead);
                        foreach (ObjectId id in space)
                        {
                            Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (ent == null || ent.IsErased) continue;

                            // Every block that qualifies as a north arrow gets rotation 0, not
                            // only the first one; blocks are never viewport candidates.
                            if (ent is BlockReference br)
                            {
                                bool esNorte = false;
                                using (ResultBuffer xdata =
                                       br.GetXDataForApplication(NorthLinkTag))
                                {
                                    if (xdata != null)
                                    {
                                        TypedValue[] arr = xdata.AsArray();
                                        if (arr.Length >= 2
                                            && arr[1].Value?.ToString()
                                                == ET_NORTE.Modo3DestinoGrilla)
                                            esNorte = true;
                                    }
                                }

                                // A block without link XDATA still counts when its name passes
                                // DrawingTemplates.IsMetricStyleName.
                                if (!esNorte && DrawingTemplates.IsMetricStyleName(br.Name))
                                    esNorte = true;

                                /*
                                 * Conserva el bloque de norte de la plantilla original y corrige
                                 * únicamente su rotación.
                                 */
                                if (esNorte)
                                {
                                    // Blocks are opened for read during the scan and upgraded only
                                    // when they are actually changed.
                                    br.UpgradeOpen();
                                    br.Rotation = 0.0;
                                    regenerarGrilla = true;
                                }
                                continue;
                            }

                            // Candidates exclude the layout's first viewport and number 1, and
                            // must fit within the size limit. The largest remaining area wins,
                            // strictly greater, so ties keep the first.
                            if (ent is not Viewport vp
                                || id == viewportActualId
                                || vp.Number == 1)
                                continue;

                            if (vp.Width >= anchoPapel || vp.Height >= anchoPapel)
                                continue;

                            double areaVp = vp.Width * vp.Height;
                            if (areaVp > mejorAreaViewport)
                            {
                                mejorAreaViewport = areaVp;
                                vpOriginalId = id;
                            }
                        }

                        if (!vpOriginalId.IsNull)
                        {
                            Viewport vpPlantilla = tr.GetObject(vpOriginalId, OpenMode.ForWrite) as Viewport;
                            if (vpPlantilla != null)
                            {
                                // La grilla gestionada reconoce los parámetros por XDATA.
                                using (ResultBuffer rbG =
                                    vpPlantilla.GetXDataForApplication(NorthLinkTag))
                                {
                                    // The role at index 1 is not checked here: any link record
                                    // with at least six entries supplies the grid values. A value
                                    // that cannot convert throws into the catch below, which
                                    // returns false.
                                    if (rbG != null)
                                    {
                                        TypedValue[] gv = rbG.AsArray();
                                        if (gv.Length >= 6)
                                        {
                                            textoGrilla =
                                                Convert.ToDouble(gv[3].Value);
                                            escalaLineaGrilla =
                                                Convert.ToDouble(gv[4].Value);
                                            colorLineaGrilla =
                                                Convert.ToInt16(gv[5].Value);
                                            // A missing index 6 means no external texts on this
                                            // path, while the reactor paths default to true.
                                            textosExternosGrilla = gv.Length >= 7
                                                && Convert.ToInt16(gv[6].Value) != 0;
                                            if (gv.Length >= 8)
                                                colorTextoGrilla =
                                                    Convert.ToInt16(gv[7].Value);
                                            if (gv.Length >= 9)
                                                tipoLineaGrilla =
                                                    gv[8].Value?.ToString();
                                            if (gv.Length >= 10)
                                                escalaTextoGrilla =
                                                    Convert.ToDouble(gv[9].Value);
                                        }
                                    }
                                }

                                // The viewport is unlocked for the twist change and then set back
                                // to its previous lock state; it is also switched on.
                                bool vpWasLocked = vpPlantilla.Locked;
                                vpPlantilla.Locked = false;
                                vpPlantilla.On = true;
                                /*
                                 * Al limpiar el giro, el mismo centro del predio queda arriba.
                                 */
                                AplicarGiroManteniendoEncuadre(vpPlantilla, 0.0, centroidePredio);
                                vpPlantilla.Locked = vpWasLocked;

                                // The snapshot is taken from the viewport's stored properties
                                // after the reset. The Idle poll and the reactor then see this
                                // state as already synchronized and do not push the twist to the
                                // block again.
                                _normeOriginalSnapshots[vpOriginalId] = CapturarEstadoVp(
                                    vpPlantilla, ed, false);
                                regenerarGrilla = true;
                            }
                        }

                        tr.Commit();
                    }

                    // Cached after the commit; the layout's angle becomes 0.
                    RegistrarAnguloNorte(nombreLayout, 0.0);
                    // Rendering needs the template viewport, so resetting only north blocks skips
                    // it.
                    if (!vpOriginalId.IsNull)
                    {
                        GridDrawing.RenderViewportGrid(vpOriginalId, textoGrilla,
                            escalaLineaGrilla, colorLineaGrilla, textosExternosGrilla,
                            colorTextoGrilla, tipoLineaGrilla, escalaTextoGrilla);
                    }
                    // Full regen so the rotated blocks and viewport redraw.
                    ed.Regen();
                }

                // Success is reported even when nothing was found; only the message tells the two
                // cases apart.
                mensaje = regenerarGrilla
                    ? "Encuadre restablecido en " + nombreLayout
                    : "No se encontró el norte original";
                return true;
            }
            catch (System.Exception ex)
            {
                // Any exception, including a failed XDATA conversion, returns false with its
                // message. A failure before the commit leaves the drawing unchanged, because the
                // transaction is disposed uncommitted.
                mensaje = "Error al restablecer: " + ex.Message;
                return false;
            }
            finally
            {
                _supresionPorComando = anteriorSupresion;
            }
        }

        // ========================================================================
        // INICIALIZACIÓN Y REACTORES
        // ========================================================================

        public static void IniciarMonitor()
        {
            // Each handler is removed before it is added, so calling this more than once leaves a
            // single subscription.
            AcApp.DocumentManager.DocumentCreated -= OnDocumentCreated;
            AcApp.DocumentManager.DocumentCreated += OnDocumentCreated;
            AcApp.DocumentManager.DocumentActivated -= OnDocumentActivated;
            AcApp.DocumentManager.DocumentActivated += OnDocumentActivated;
            AcApp.Idle -= OnApplicationIdle;
            AcApp.Idle += OnApplicationIdle;
            // Documents already open when the monitor starts receive their handlers too.
            foreach (Document doc in AcApp.DocumentManager)
            {
                SuscribirDocumento(doc);
            }
        }

        private static void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            SuscribirDocumento(e.Document);
        }

        private static void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            // Activation subscribes again; the remove-then-add in SuscribirDocumento keeps
            // handlers from doubling.
            SuscribirDocumento(e.Document);
        }

        private static void SuscribirDocumento(Document doc)
        {
            if (doc == null) return;
            // Handlers are attached per database and per document, and removing first makes
            // repeated calls harmless.
            doc.Database.ObjectModified -= OnObjectModified;
            doc.Database.ObjectModified += OnObjectModified;
            doc.CommandEnded -= OnCommandEnded;
            doc.CommandEnded += OnCommandEnded;
            // The layer filter is reapplied on every subscription call, including each document
            // activation.
            LayerFilterTools.ApplyCwLayerFilterToDocument(doc);
        }

        // ========================================================================
        // VINCULACIÓN PUBLICA (Reactor + RegAppTable)
        // ========================================================================

        /// <summary>
        /// Vincula un viewport de papel con el norte gráfico. A partir de aquí, rotar cualquiera
        /// de los dos arrastra al otro. Guarda estilo/tamaño en XDATA para que la grilla se
        /// regenere sola; con regenerarAhora=false solo se cablea el vínculo sin regenerar.
        /// </summary>
        public static void VincularNorteYViewport(Database db, ObjectId vpId, ObjectId norteId,
            double factor, double tama, short color, bool textosExternos,
            bool regenerarAhora = true, short colorLinea = 0, string tipoLinea = null,
            double escalaLinea = 0.0)
        {
            // Nothing is done for a null or erased viewport id, or when there is no active
            // document.
            if (vpId.IsNull || vpId.IsErased) return;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            // La escritura XDATA reentra al ObjectModified; sin este guard el efecto se repite.
            SuscribirDocumento(doc);
            // The previous flag is kept, so nesting inside another suppressed operation keeps
            // suppression on after this returns.
            bool anteriorSupresion = _supresionPorComando;
            _supresionPorComando = true;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // AutoCAD rejects XDATA under an application name missing from the RegApp
                    // table, so the name is registered first in the same transaction.
                    AsegurarRegApp(db, tr, NorthLinkTag);

                    Viewport vp = tr.GetObject(vpId, OpenMode.ForWrite) as Viewport;
                    // Returning here disposes the transaction uncommitted, so nothing written so
                    // far is kept, including a newly added RegApp entry.
                    if (vp == null || vp.IsErased) return;
                    // Handles are stored as hex text; TryObtenerIdPorHandle parses them back.
                    string vpHandle = vp.Handle.ToString();

                    // Stays empty when no usable block is given; the handle already recorded on
                    // the viewport is then reused.
                    string norteHandle = "";
                    if (!norteId.IsNull && !norteId.IsErased)
                    {
                        BlockReference br = tr.GetObject(norteId, OpenMode.ForWrite) as BlockReference;
                        if (br != null && !br.IsErased)
                        {
                            norteHandle = br.Handle.ToString();

                            // Al vincular, la rotación del norte prevalece sobre el giro del viewport.
                            bool vpWasLockedForAlign = vp.Locked;
                            vp.Locked = false;
                            vp.On = true;
                            // The viewport is re-twisted only when it differs from the block's
                            // rotation by more than 1e-6 radians, keeping the same site point
                            // centred.
                            if (Math.Abs(vp.TwistAngle - br.Rotation) > 0.000001)
                            {
                                AplicarGiroManteniendoEncuadre(vp, br.Rotation);
                            }
                            // The block's angle is cached under the current layout's name.
                            RegistrarAnguloNorte(LayoutManager.Current.CurrentLayout, br.Rotation);
                            vp.Locked = vpWasLockedForAlign;

                            // North-block record layout: [0] app name, [1] north role, [2]
                            // viewport handle, [3] factor, [4] size, [5] color, [6] external texts
                            // as 0/1, [7] line color, [8] line type or empty, [9] line scale. All
                            // readers index these positions directly.
                            br.XData = new ResultBuffer(
                                new TypedValue((int)DxfCode.ExtendedDataRegAppName, NorthLinkTag),
                                new TypedValue((int)DxfCode.ExtendedDataAsciiString, ET_NORTE.Modo3DestinoGrilla),
                                new TypedValue((int)DxfCode.ExtendedDataAsciiString, vpHandle),
                                new TypedValue((int)DxfCode.ExtendedDataReal, factor),
                                new TypedValue((int)DxfCode.ExtendedDataReal, tama),
                                new TypedValue((int)DxfCode.ExtendedDataInteger16, color),
                                new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)(textosExternos ? 1 : 0)),
                                new TypedValue((int)DxfCode.ExtendedDataInteger16, colorLinea),
                                new TypedValue((int)DxfCode.ExtendedDataAsciiString, tipoLinea ?? ""),
                                new TypedValue((int)DxfCode.ExtendedDataReal, escalaLinea));
                        }
                    }

                    /*
                     * Sin bloque de norte recibido se conserva el handle ya guardado en el viewport.
                     */
                    if (string.IsNullOrEmpty(norteHandle))
                    {
                        using (ResultBuffer rbVp =
                            vp.GetXDataForApplication(NorthLinkTag))
                        {
                            if (rbVp != null)
                            {
                                TypedValue[] arrVp = rbVp.AsArray();
                                // A handle is reused only from a record already tagged with the
                                // grid-viewport role.
                                if (arrVp.Length >= 3
                                    && arrVp[1].Value?.ToString()
                                        == GridViewportTag)
                                    norteHandle =
                                        arrVp[2].Value?.ToString()
                                        ?? "";
                            }
                        }
                    }

                    // The viewport record mirrors the block's, with the grid role at [1] and the
                    // north handle, possibly empty, at [2]. Assigning it replaces the viewport's
                    // previous values for this application.
                    vp.XData = new ResultBuffer(
                        new TypedValue((int)DxfCode.ExtendedDataRegAppName, NorthLinkTag),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, GridViewportTag),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, norteHandle),
                        new TypedValue((int)DxfCode.ExtendedDataReal, factor),
                        new TypedValue((int)DxfCode.ExtendedDataReal, tama),
                        new TypedValue((int)DxfCode.ExtendedDataInteger16, color),
                        new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)(textosExternos ? 1 : 0)),
                        new TypedValue((int)DxfCode.ExtendedDataInteger16, colorLinea),
                        new TypedValue((int)DxfCode.ExtendedDataAsciiString, tipoLinea ?? ""),
                        new TypedValue((int)DxfCode.ExtendedDataReal, escalaLinea));
                    // When only the viewport was given, the previously linked block is found by
                    // handle and rewritten. It then points back at this viewport with the new grid
                    // values.
                    if (norteId.IsNull && !string.IsNullOrEmpty(norteHandle)
                        && TryObtenerIdPorHandle(db, norteHandle, out ObjectId norteExistenteId)
                        && tr.GetObject(norteExistenteId, OpenMode.ForWrite) is BlockReference norte
                        && !norte.IsErased)
                    {
                        norte.XData = new ResultBuffer(
                            new TypedValue((int)DxfCode.ExtendedDataRegAppName,
                                NorthLinkTag),
                            new TypedValue((int)DxfCode.ExtendedDataAsciiString,
                                ET_NORTE.Modo3DestinoGrilla),
                            new TypedValue((int)DxfCode.ExtendedDataAsciiString, vpHandle),
                            new TypedValue((int)DxfCode.ExtendedDataReal, factor),
                            new TypedValue((int)DxfCode.ExtendedDataReal, tama),
                            new TypedValue((int)DxfCode.ExtendedDataInteger16, color),
                            new TypedValue((int)DxfCode.ExtendedDataInteger16,
                                (short)(textosExternos ? 1 : 0)),
                            new TypedValue((int)DxfCode.ExtendedDataInteger16, colorLinea),
                            new TypedValue((int)DxfCode.ExtendedDataAsciiString,
                                tipoLinea ?? ""),
                            new TypedValue((int)DxfCode.ExtendedDataReal, escalaLinea));
                    }

                    // Instantaneo de sincronizacion: viewport y norte ya estan emparejados.
                    _normeOriginalSnapshots[vpId] = CapturarEstadoVp(vp, ed, false);

                    tr.Commit();
                }

                // Grid rendering runs after the commit; with regenerarAhora false, only the link
                // is written.
                if (regenerarAhora)
                    GridDrawing.RenderViewportGrid(vpId, factor, tama, color,
                        textosExternos, colorLinea, tipoLinea, escalaLinea);
            }
            finally
            {
                _supresionPorComando = anteriorSupresion;
            }
        }

        [CommandMethod("CYLAVEL_VINCULAR_NORTE")]
        public static void ComandoVincularNorte()
        {
            // Stops without a message of its own when the license check fails.
            if (!LicenseManager.EnsureLicensed("CYLAVEL_NORTVP", true)) return;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Editor ed = doc.Editor;
            Database db = doc.Database;

            // Drawing standards are built before the user is prompted.
            TextAndTableSetup.BuildDrawingStandards();

            // Pedir el viewport de papel
            PromptEntityOptions vpOpts = new PromptEntityOptions(
                "\nSelecciona el viewport de papel para VINCULAR AL NORTE: ");
            vpOpts.SetRejectMessage("\nEl objeto elegido no es un viewport de papel.");
            // Exact class match, so only Viewport entities are accepted.
            vpOpts.AddAllowedClass(typeof(Viewport), true);
            PromptEntityResult vpRes = ed.GetEntity(vpOpts);
            if (vpRes.Status != PromptStatus.OK) return;

            // Pedir el bloque ET_NORTE
            PromptEntityOptions norOpts = new PromptEntityOptions(
                "\nSelecciona el bloque de norte (ET_NORTE) para pegar y seguir: ");
            norOpts.SetRejectMessage("\nEl objeto elegido no es un bloque.");
            norOpts.AddAllowedClass(typeof(BlockReference), true);
            PromptEntityResult norRes = ed.GetEntity(norOpts);
            if (norRes.Status != PromptStatus.OK) return;

            // Grid values come from DrawingSettings: factor is 0.1 when ColorIndex is 1 and 0.05
            // otherwise; size is Scale when positive, else 2.0; color is LineWeightIndex when
            // positive, else 250.
            double factor = (DrawingSettings.ColorIndex() == 1) ? 0.1 : 0.05;
            double tamano = (DrawingSettings.Scale() > 0)
                ? DrawingSettings.Scale() : 2.0;
            short color = (DrawingSettings.LineWeightIndex() > 0)
                ? DrawingSettings.LineWeightIndex() : (short)250;

            // External texts off, immediate regeneration, line color 0, no line type and line
            // scale 0.
            VincularNorteYViewport(db, vpRes.ObjectId, norRes.ObjectId, factor, tamano, color, false, true, 0, null, 0.0);
            ed.WriteMessage("\nVínculo exitoso. Ahora el viewport y el bloque ET_NORTE son una sola unidad.");
        }

        private static void OnObjectModified(object sender, ObjectEventArgs e)
        {
            // Events raised by this class's own writes, or during a suspension, are ignored.
            if (_supresionPorComando || _debounceCounter > 0)
                return;
            if (e.DBObject == null || e.DBObject.IsErased)
                return;

            /*
             * Solo se encola la entidad que participa en el vínculo; se procesa al terminar
             * el comando o en el siguiente Idle.
             */
            if (e.DBObject is BlockReference || e.DBObject is Viewport)
            {
                // The presence of link XDATA alone decides queuing; the set drops repeats, so a
                // command that modifies one entity many times queues it once.
                using (ResultBuffer rb = e.DBObject.GetXDataForApplication(NorthLinkTag))
                {
                    if (rb != null)
                        _pendingObjectIds.Add(e.DBObject.ObjectId);
                }
            }
        }

        private static void OnCommandEnded(object sender, CommandEventArgs e)
        {
            // The sender of a document's CommandEnded is that document; the active document is the
            // fallback.
            Document doc = sender as Document ?? AcApp.DocumentManager.MdiActiveDocument;
            ProcesarPendientes(doc);
        }

        private static void OnApplicationIdle(object sender, EventArgs e)
        {
            // Idle fires continuously, so each check below is a cheap early exit.
            if (_supresionPorComando || _debounceCounter > 0)
                return;

            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // No tocar el viewport en Idle mientras un comando está corriendo.
            if (Convert.ToInt32(AcApp.GetSystemVariable("CMDACTIVE")) != 0)
                return;

            // Primero atender cambios marcados por ObjectModified.
            if (_pendingObjectIds.Count > 0)
            {
                // Draining the queue uses the whole Idle tick; the view poll waits for a later
                // one.
                ProcesarPendientes(doc);
                return;
            }

            // The poll needs a layout: with TileMode on, Model space is showing.
            if (doc.Database.TileMode)
                return;

            // CVPORT 1 is the paper-space view itself, so only values above 1 mean the user is
            // working inside a viewport.
            if (Convert.ToInt32(AcApp.GetSystemVariable("CVPORT")) <= 1)
                return;

            // Polls at most once every 120 ms.
            DateTime ahora = DateTime.UtcNow;
            if ((ahora - _ultimoSondeoIdle).TotalMilliseconds < 120.0)
                return;
            _ultimoSondeoIdle = ahora;

            VerificarEncuadreViewportActivo(doc);
        }

        private static void ProcesarPendientes(Document doc)
        {
            // Nothing runs while suppressed, during a suspension, without a document, or with an
            // empty queue.
            if (_supresionPorComando || _debounceCounter > 0 || doc == null || _pendingObjectIds.Count == 0)
                return;

            // The queue is copied and cleared before processing. Suppression is set so the
            // rotations written below are not queued again.
            List<ObjectId> ids = new List<ObjectId>(_pendingObjectIds);
            _pendingObjectIds.Clear();
            _supresionPorComando = true;
            try
            {
                // The writes happen from event handlers, so the document is locked around them.
                using (doc.LockDocument())
                {
                    foreach (ObjectId id in ids)
                    {
                        // An exception from one id is swallowed here, and the batch goes on with
                        // the remaining ids.
                        try
                        {
                            if (!id.IsNull && !id.IsErased)
                                ProcesarCambioVinculado(doc, id);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            finally
            {
                _supresionPorComando = false;
            }
        }

        /// <summary>
        /// Compares the live view of the viewport the user is inside with its stored snapshot. A
        /// difference redraws the grid, and a twist change also rotates the linked north block.
        /// </summary>
        private static void VerificarEncuadreViewportActivo(Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // The viewport the editor is currently working in; OnApplicationIdle has already ruled
            // out the paper view.
            ObjectId vpId = ed.CurrentViewportObjectId;
            if (vpId.IsNull || vpId.IsErased) return;

            bool regenerar = false;
            // Defaults for optional XDATA entries; since at least six entries are required, [3] to
            // [5] are always overwritten.
            double factor = 0.1;
            double tama = 2.0;
            short color = 250;
            short colorLinea = 0;
            bool textosExternos = true;
            string tipoLinea = null;
            double escalaLinea = 0.0;
            _supresionPorComando = true;
            try
            {
                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        Viewport vp = tr.GetObject(vpId, OpenMode.ForRead) as Viewport;
                        if (vp == null || vp.IsErased) return;

                        // Only viewports with a grid-role record of at least six entries are
                        // polled; the others return without writing.
                        using (ResultBuffer rb = vp.GetXDataForApplication(NorthLinkTag))
                        {
                            if (rb == null) return;
                            TypedValue[] arr = rb.AsArray();
                            if (arr.Length < 6 || arr[1].Value?.ToString() != GridViewportTag) return;

                            string norteHandle = arr[2].Value?.ToString() ?? "";
                            factor = Convert.ToDouble(arr[3].Value);
                            tama = Convert.ToDouble(arr[4].Value);
                            color = Convert.ToInt16(arr[5].Value);
                            // A missing index 6 means external texts on.
                            textosExternos = arr.Length < 7 || Convert.ToInt16(arr[6].Value) != 0;
                            if (arr.Length >= 8)
                                colorLinea = Convert.ToInt16(arr[7].Value);
                            if (arr.Length >= 9)
                                tipoLinea = arr[8].Value?.ToString();
                            if (arr.Length >= 10)
                                escalaLinea = Convert.ToDouble(arr[9].Value);

                            // Captured from the editor's current view, because the user is inside
                            // this viewport.
                            ViewportState actual = CapturarEstadoVp(vp, ed, true);
                            // The first poll of a viewport only stores a baseline and redraws
                            // nothing.
                            if (!_normeOriginalSnapshots.TryGetValue(vpId, out ViewportState previo))
                            {
                                _normeOriginalSnapshots[vpId] = actual;
                            }
                            else if (!actual.MatchesState(previo))
                            {
                                _normeOriginalSnapshots[vpId] = actual;
                                regenerar = true;
                                // The north block follows only when the twist moved by more than
                                // 1e-5 radians; a pan or zoom alone just redraws the grid. This
                                // path does not update the cached layout angle.
                                if (Math.Abs(actual.ViewTwist - previo.ViewTwist) > 1e-5
                                    && TryObtenerIdPorHandle(db, norteHandle, out ObjectId norteId))
                                {
                                    BlockReference br = tr.GetObject(norteId, OpenMode.ForWrite) as BlockReference;
                                    if (br != null && !br.IsErased)
                                        br.Rotation = actual.ViewTwist;
                                }
                            }

                            tr.Commit();
                        }
                    }

                    // Rendered after the commit, still under the document lock.
                    if (regenerar)
                        GridDrawing.RenderViewportGrid(vpId, factor, tama, color,
                            textosExternos, colorLinea, tipoLinea, escalaLinea);
                }
            }
            catch { }
            finally
            {
                _supresionPorComando = false;
            }
        }

        /// <summary>
        /// Applies one queued change in the direction set by the XDATA role: a north block pushes
        /// its rotation to its viewport, and a viewport pushes its twist to its block.
        /// </summary>
        private static void ProcesarCambioVinculado(Document doc, ObjectId modId)
        {
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // Set only when something changed; it decides whether the grid is rendered and the
            // editor regenerated after the commit.
            ObjectId vpARegenerar = ObjectId.Null;
            double factor = 0.1;
            double tama = 2.0;
            short color = 250;
            short colorLinea = 0;
            bool textosExternos = true;
            string tipoLinea = null;
            double escalaLinea = 0.0;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity ent = tr.GetObject(modId, OpenMode.ForRead) as Entity;
                if (ent == null || ent.IsErased) return;

                using (ResultBuffer rb = ent.GetXDataForApplication(NorthLinkTag))
                {
                    if (rb == null) return;
                    TypedValue[] arr = rb.AsArray();
                    // Records shorter than six entries are skipped; later optional entries fall
                    // back to the defaults above.
                    if (arr.Length < 6) return;

                    string modo = arr[1].Value?.ToString() ?? "";
                    string handleVinculado = arr[2].Value?.ToString() ?? "";
                    factor = Convert.ToDouble(arr[3].Value);
                    tama = Convert.ToDouble(arr[4].Value);
                    color = Convert.ToInt16(arr[5].Value);
                    textosExternos = arr.Length < 7 || Convert.ToInt16(arr[6].Value) != 0;
                    if (arr.Length >= 8)
                        colorLinea = Convert.ToInt16(arr[7].Value);
                    if (arr.Length >= 9)
                        tipoLinea = arr[8].Value?.ToString();
                    if (arr.Length >= 10)
                        escalaLinea = Convert.ToDouble(arr[9].Value);

                    BlockReference br = ent as BlockReference;
                    if (modo == ET_NORTE.Modo3DestinoGrilla && br != null)
                    {
                        // El norte cambió: el viewport vinculado toma su rotación.
                        if (!TryObtenerIdPorHandle(db, handleVinculado, out ObjectId vpVinculadoId))
                            return;

                        Viewport vp = tr.GetObject(vpVinculadoId, OpenMode.ForWrite) as Viewport;
                        if (vp != null && !vp.IsErased
                            && Math.Abs(vp.TwistAngle - br.Rotation) > 1e-6)
                        {
                            // The viewport is unlocked, switched on and re-twisted around its
                            // centred site point, then its lock state is restored. This is skipped
                            // when the difference is within 1e-6 radians.
                            bool vpWasLocked = vp.Locked;
                            vp.Locked = false;
                            vp.On = true;
                            AplicarGiroManteniendoEncuadre(vp, br.Rotation);
                            vp.Locked = vpWasLocked;
                            RegistrarAnguloNorte(LayoutManager.Current.CurrentLayout, br.Rotation);
                            // The snapshot is refreshed from the viewport's properties, so the
                            // next poll or queued viewport event sees no change and does not
                            // rotate the block back.
                            _normeOriginalSnapshots[vpVinculadoId] = CapturarEstadoVp(vp, ed, false);
                            vpARegenerar = vpVinculadoId;
                        }
                    }
                    else if (modo == GridViewportTag && ent is Viewport vpModificado)
                    {
                        // El viewport cambió: el norte vinculado toma su giro.
                        bool dentroDeEsteVp = !db.TileMode
                            && Convert.ToInt32(AcApp.GetSystemVariable("CVPORT")) > 1
                            && ed.CurrentViewportObjectId == modId;
                        // Inside this viewport in a layout, the live view is captured; otherwise
                        // the viewport's stored properties are used.
                        ViewportState actual = CapturarEstadoVp(vpModificado, ed, dentroDeEsteVp);
                        // A missing snapshot counts as a change, so the first event on a viewport
                        // always renders its grid.
                        if (!_normeOriginalSnapshots.TryGetValue(modId, out ViewportState previo)
                            || !actual.MatchesState(previo))
                        {
                            _normeOriginalSnapshots[modId] = actual;
                            vpARegenerar = modId;
                            if (TryObtenerIdPorHandle(db, handleVinculado, out ObjectId norteId))
                            {
                                BlockReference norte = tr.GetObject(norteId, OpenMode.ForWrite) as BlockReference;
                                // The block is rotated and the angle cached only when they differ
                                // by more than 1e-6 radians; the grid is rendered either way.
                                if (norte != null && !norte.IsErased
                                    && Math.Abs(norte.Rotation - actual.ViewTwist) > 1e-6)
                                {
                                    norte.Rotation = actual.ViewTwist;
                                    RegistrarAnguloNorte(LayoutManager.Current.CurrentLayout, actual.ViewTwist);
                                }
                            }
                        }
                    }

                    tr.Commit();
                }
            }

            // Rendering and regen happen after the transaction ends, and a regen failure is
            // ignored.
            if (!vpARegenerar.IsNull)
            {
                GridDrawing.RenderViewportGrid(vpARegenerar, factor, tama, color,
                    textosExternos, colorLinea, tipoLinea, escalaLinea);
                try { ed.Regen(); } catch { }
            }
        }

        /// <summary>
        /// dentroDeEsteVp chooses the view source: the editor's current view while the user works
        /// inside this viewport, otherwise the viewport's own view properties. Paper centre and
        /// size come from the entity in both cases.
        /// </summary>
        private static ViewportState CapturarEstadoVp(Viewport vp, Editor ed, bool dentroDeEsteVp)
        {
            if (dentroDeEsteVp)
            {
                using (ViewTableRecord vista = ed.GetCurrentView())
                {
                    return new ViewportState(vista.CenterPoint, vista.Height, vista.Target,
                        vista.ViewTwist, vp.CenterPoint, vp.Width, vp.Height);
                }
            }

            return new ViewportState(vp.ViewCenter, vp.ViewHeight, vp.ViewTarget,
                vp.TwistAngle, vp.CenterPoint, vp.Width, vp.Height);
        }

        public static void AsegurarRegApp(Database db, Transaction tr, string appName)
        {
            // The table is opened for read and upgraded only when the name is missing, so an
            // existing entry costs no write.
            RegAppTable tabla = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (tabla.Has(appName)) return;

            tabla.UpgradeOpen();
            RegAppTableRecord registro = new RegAppTableRecord { Name = appName };
            tabla.Add(registro);
            // The new record joins the caller's transaction and is kept only if that transaction
            // commits.
            tr.AddNewlyCreatedDBObject(registro, true);
        }

        private static bool TryObtenerIdPorHandle(Database db, string handleHex, out ObjectId id)
        {
            id = ObjectId.Null;
            if (string.IsNullOrWhiteSpace(handleHex)) return false;
            try
            {
                // Handles are hex text as written by Handle.ToString(); for example, "2A3" parses
                // to 675. Non-hex text throws and yields false.
                long valor = Convert.ToInt64(handleHex, 16);
                // Also false for an unknown handle or an erased object.
                return db.TryGetObjectId(new Handle(valor), out id) && !id.IsErased;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Value snapshot of a viewport's view and paper placement. MatchesState compares it with
        /// tolerances rather than the record's exact equality.
        /// </summary>
        private readonly record struct ViewportState(Point2d ViewCenter, double ViewHeight,
            Point3d ViewTarget, double ViewTwist, Point3d CenterPoint, double Width, double Height)
        {
            public bool MatchesState(ViewportState other)
            {
                // The position tolerance 1e-4 also applies to view height, the scale tolerance to
                // paper width and height, and 1e-5 radians to twist. Example: twists 0.785398 and
                // 0.785401 differ by 3e-6 and still match.
                const double TOLERANCIA_POSICION = 1e-4;
                const double TOLERANCIA_ESCALA = 1e-4;
                const double TOLERANCIA_ANGULO = 1e-5;
                return ViewCenter.GetDistanceTo(other.ViewCenter) < TOLERANCIA_POSICION
                    && Math.Abs(ViewHeight - other.ViewHeight) < TOLERANCIA_POSICION
                    && ViewTarget.DistanceTo(other.ViewTarget) < TOLERANCIA_POSICION
                    && Math.Abs(ViewTwist - other.ViewTwist) < TOLERANCIA_ANGULO
                    && CenterPoint.DistanceTo(other.CenterPoint) < TOLERANCIA_POSICION
                    && Math.Abs(Width - other.Width) < TOLERANCIA_ESCALA
                    && Math.Abs(Height - other.Height) < TOLERANCIA_ESCALA;
            }
        }

        /// <summary>
        /// Nesting guard returned by SuspenderTemporalmente.
        /// </summary>
        private sealed class SuspensionScope : IDisposable
        {
            private bool _disposed;

            public SuspensionScope()
            {
                // Each scope adds one level and sets the suppression flag, so the Idle poll and
                // the queue drain stop too.
                _debounceCounter++;
                _supresionPorComando = true;
            }

            public void Dispose()
            {
                // A second Dispose does nothing, so one scope cannot release a level twice.
                if (_disposed) return;
                _disposed = true;
                // The counter never goes below zero.
                _debounceCounter = Math.Max(0, _debounceCounter - 1);
                if (_debounceCounter == 0)
                {
                    // Only the last scope to close clears the queue, including ids queued before
                    // the first scope opened, and turns suppression off.
                    _pendingObjectIds.Clear();
                    _supresionPorComando = false;
                }
            }
        }
    }
}
