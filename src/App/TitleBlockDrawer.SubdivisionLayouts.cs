/*
 * Edits the active drawing and assembles settings for subdivision layouts. PlaceBlock finds the
 * first matching block reference in the current space, erases it and inserts a newly imported
 * block at the same position or at a picked point. It then fills the block's attributes and, for
 * one kind, links the block to a stored viewport. ApplyTableStyle assigns an imported table style
 * to one picked table or to every table in the current space, and puts back the text heights the
 * tables had before. The layout builders resolve a generator id and a template through
 * ResolveFile, copy the caller's PageSettings into a new object and pass it to PlaceNorthArrow;
 * BuildAllLayouts runs the matrix builder and then the lot builder. Results come back as a bool
 * plus an out message, and static DrawingSettings values supply the size defaults and the viewport
 * id.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using CadTools;
using Exception  = System.Exception;
using ResourceStrings = global::Resources.ResourceStrings;

namespace App;

public static partial class TitleBlockDrawer
{
    /// <summary>
    /// Replaces the existing block of the requested kind, or places a new one if none exists, and
    /// returns true with a status text in mensaje. tipo must not be null, because it is upper-cased
    /// before the try block. Failures inside the try return false with mensaje set.
    /// </summary>
    public static bool PlaceBlock(string tipo, string nombreBloque,
                     double alto, double ancho, out string mensaje)
    {
        mensaje = string.Empty;

        Autodesk.AutoCAD.ApplicationServices.Document doc =
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // With no active document there is nothing to edit, so the method fails before any prompt
        // or transaction.
        if (doc == null) { mensaje = ResourceStrings.GU(); return false; }

        Autodesk.AutoCAD.EditorInput.Editor editor = doc.Editor;
        Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;

        // Etiqueta segun tipo
        string clave = tipo.ToUpperInvariant();
        string etiqueta;
        // The key picks the label used in prompts and messages. An unrecognised key still gets the
        // fallback label here, but it fails later because none of the import branches matches it.
        if (clave == ResourceStrings.sZ())
            etiqueta = ResourceStrings.abO();
        else if (clave == ResourceStrings.Tb())
            etiqueta = ResourceStrings.abo();
        else if (clave == ResourceStrings.bG())
            etiqueta = ResourceStrings.abP();
        else if (clave == ResourceStrings.BC())
            etiqueta = ResourceStrings.abp();
        else
            etiqueta = ResourceStrings.kW();

        try
        {
            // Leer bloque existente 
            ObjectId idEliminar = Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
            // These defaults matter only when a matching block is found; otherwise punto takes the
            // picked point instead.
            Autodesk.AutoCAD.Geometry.Point3d posRef = Autodesk.AutoCAD.Geometry.Point3d.Origin;
            double rotacion = 0.0;

            // The first locked pass only reads. Its commit closes the transaction without changing
            // anything.
            using (doc.LockDocument())
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr =
                   db.TransactionManager.StartTransaction())
            {
                var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                    tr.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

                // The loop stops at the first match in enumeration order. If several references
                // match, only that one is replaced and the others stay.
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
                {
                    var br = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                 as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                    if (br == null || br.IsErased) continue;
                    string nombre = GetBlockName(br, tr);
                    // Matching compares the upper-cased key with the name that GetBlockName
                    // returns for the reference.
                    if (!MatchesFlagName(clave, nombre)) continue;

                    idEliminar = id;
                    posRef = br.Position;
                    rotacion = br.Rotation;
                    break;
                }

                tr.Commit();
            }

            // Si no existe, pedir punto 
            bool existente = !idEliminar.IsNull;
            var punto = posRef;

            // The prompt runs between the two locked sections. Any status other than OK, including
            // a cancel, ends the method before anything is imported or erased.
            if (!existente)
            {
                var ptOpt = editor.GetPoint(
                    ResourceStrings.abQ()
                        + etiqueta + ResourceStrings.Ks() + nombreBloque + ResourceStrings.abq());
                if (ptOpt.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) { mensaje = ResourceStrings.Gz(); return false; }
                punto = ptOpt.Value.TransformBy(editor.CurrentUserCoordinateSystem);
            }

            // Reemplazar bloque 
            Autodesk.AutoCAD.DatabaseServices.ObjectId nuevoBloqueId =
                Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
            // uuid starts as the block name, or the resource fallback when the name is null. Three
            // import branches overwrite it through their out parameter; the secondary-import
            // branch leaves it unchanged.
            string uuid = nombreBloque ?? ResourceStrings.C();

            using (doc.LockDocument())
            {
                // BuildDrawingStandards runs inside the document lock and before the transaction
                // that imports the block.
                TextAndTableSetup.BuildDrawingStandards();

                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr =
                       db.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.ObjectId id;
                    if (clave == ResourceStrings.sZ())
                        id = DrawingTemplates.ImportQuaternaryBlock(db, tr, nombreBloque, out uuid);
                    else if (clave == ResourceStrings.Tb())
                        id = DrawingTemplates.ImportQuinaryBlock(db, tr, nombreBloque, out uuid);
                    else if (clave == ResourceStrings.bG())
                        id = DrawingTemplates.ImportSecondaryBlock(db, tr, nombreBloque);
                    else if (clave == ResourceStrings.BC())
                        id = DrawingTemplates.ImportTertiaryBlock(db, tr, nombreBloque, out uuid);
                    else
                        id = ObjectId.Null;

                    // A null id comes from a failed import or an unrecognised key. The method
                    // returns before the old block is erased, and the transaction is disposed
                    // without a commit, so nothing from this pass is kept.
                    if (id.IsNull)
                    {
                        mensaje = ResourceStrings.abR()
                                      + nombreBloque
                                      + ResourceStrings.abr()
                                      + etiqueta + ResourceStrings.abS();
                        return false;
                    }

                    // Example: if the import returns a blank uuid and nombreBloque is "X", uuid
                    // becomes "X". If nombreBloque is also null, the label is used.
                    if (string.IsNullOrWhiteSpace(uuid))
                        uuid = nombreBloque ?? etiqueta;

                    // The old reference is erased only after the new definition exists, so a
                    // failed import keeps it. The IsErased check skips an id that was already
                    // erased after the first pass.
                    if (existente && !idEliminar.IsErased)
                    {
                        var oldEnt = tr.GetObject(idEliminar, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite)
                                              as Autodesk.AutoCAD.DatabaseServices.Entity;
                        oldEnt?.Erase();
                    }

                    var msW = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                                   tr.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);

                    // The new reference goes either at the old block's position or at the picked
                    // point.
                    var nuevaRef = DrawingTemplates.InsertBlockReference(msW, tr, id, punto, ResourceStrings.Gl());

                    // Restaurar rotacion solo si ya existia
                    if (existente && clave == ResourceStrings.bG() && Math.Abs(rotacion) > 1e-6)
                        nuevaRef.Rotation = rotacion;
                    nuevoBloqueId = ((DBObject)nuevaRef).ObjectId;

                    // Attributes are filled only when the inserted reference actually carries
                    // some.
                    if (nuevaRef.AttributeCollection.Count > 0)
                    {
                        // Fallback chain for the height: alto 0 with DefaultWidth 300 gives 300,
                        // and alto 0 with DefaultWidth 0 gives 500. The width follows the same
                        // pattern, with MaxLength and then 5000.
                        double altoAttr = alto > 0 ? alto : (DrawingSettings.DefaultWidth() > 0 ? DrawingSettings.DefaultWidth() : 500.0);
                        double anchoAttr = ancho > 0
                            ? ancho
                            : (DrawingSettings.MaxLength() > 0 ? DrawingSettings.MaxLength() : 5000.0);
                        // An empty case-insensitive dictionary is passed, so FillAttributes gets
                        // no extra attribute values from this call.
                        FillAttributes(nuevaRef, uuid, tr, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                                        altoAttr, anchoAttr);
                    }

                    tr.Commit();
                }
            }

            // The viewport link runs only after the commit, so the new reference id already
            // belongs to the database when it is passed on.
            if (clave == ResourceStrings.bG() && !nuevoBloqueId.IsNull)
            {
                var vpId = DrawingSettings.ThirdLayerId();
                if (!vpId.IsNull)
                {
                    vpId = DrawingSettings.ThirdLayerId();
                    if (!vpId.IsErased)
                    {
                        try
                        {
                            // The scale is 0.1 when ColorIndex is 1, and 0.05 for any other value.
                            double escala = (DrawingSettings.ColorIndex() == 1) ? 0.1 : 0.05;

                            // Any exception from the link is swallowed. The committed block stays
                            // in place and the method still reports success.
                            TORRINOR.VinculoNorteGrilla.VincularNorteYViewport(
                                db,
                                DrawingSettings.ThirdLayerId(),
                                nuevoBloqueId,
                                escala,
                                1.75,
                                250,
                                false,
                                false,
                                0,
                                null,
                                0.0);
                        }
                        catch
                        {
                            // best-effort: no abortar si el vinculo aislado falla.
                        }
                    }
                }
            }
            // The regeneration makes the erased and inserted references show on screen.
            editor.Regen();

            // The message text differs for a replacement and for a new placement, and both include
            // the final uuid.
            mensaje = existente
                ? etiqueta + ResourceStrings.abt() + uuid + ResourceStrings.abU()
                : etiqueta + ResourceStrings.abs() + uuid + ResourceStrings.abT();
            return true;
        }
        catch (Exception ex)
        {
            // An exception anywhere in the try block ends with false and the exception message
            // appended. A transaction still open at that point is disposed without a commit.
            mensaje = ResourceStrings.abu() + etiqueta + ResourceStrings.fj() + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Assigns the named style, imported if needed, either to one picked table or to all tables in
    /// the current space. Returns false when no table was restyled.
    /// </summary>
    public static bool ApplyTableStyle(string nombreEstilo, bool soloSeleccion, out string mensaje)
    {
        mensaje = string.Empty;

        Autodesk.AutoCAD.ApplicationServices.Document doc =
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { mensaje = ResourceStrings.GU(); return false; }

        // A blank style name is rejected before the user is prompted.
        if (string.IsNullOrWhiteSpace(nombreEstilo))
        { mensaje = ResourceStrings.abV(); return false; }

        Autodesk.AutoCAD.EditorInput.Editor editor = doc.Editor;
        Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;

        try
        {
            // Caso parcial
            Autodesk.AutoCAD.DatabaseServices.ObjectId idTablaDestino =
                Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
            if (soloSeleccion)
            {
                var pteOpts = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(
                    ResourceStrings.abv() + nombreEstilo + ResourceStrings.abW());
                pteOpts.SetRejectMessage(ResourceStrings.lC());
                // Passing false means the match need not be exact, so classes derived from Table
                // are also accepted.
                pteOpts.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Table), false);

                var pteRes = editor.GetEntity(pteOpts);
                if (pteRes.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                { mensaje = ResourceStrings.Cw(); return false; }

                idTablaDestino = pteRes.ObjectId;
            }

            // Counts the tables that were restyled; a count of zero is reported as a failure.
            int actualizadas = 0;

            using (doc.LockDocument())
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr =
                   db.TransactionManager.StartTransaction())
            {
                // Buscar estilo
                var idEstilo = DrawingTemplates.ImportTableStyle(db, tr, nombreEstilo);
                // A null style id returns false while the transaction is still uncommitted, so
                // nothing from this pass is kept.
                if (idEstilo.IsNull)
                {
                    mensaje = ResourceStrings.abw() + nombreEstilo + ResourceStrings.abX();
                    return false;
                }

                // A picked id restyles just that table; otherwise every table in the current space
                // is processed.
                if (!idTablaDestino.IsNull)
                {
                    var tabla = tr.GetObject(idTablaDestino, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite)
                                         as Autodesk.AutoCAD.DatabaseServices.Table;
                    if (tabla != null)
                    {
                        // The heights are read before the style is assigned so they can be put
                        // back afterwards. The header height comes from cell [0,0] and the data
                        // height from cell [1,0]; a missing row or a null height gives 0.
                        double alturaEncPrevia = tabla.Rows.Count > 0
                            ? tabla.Cells[0, 0].TextHeight ?? 0.0 : 0.0;
                        double alturaDataPrevia = tabla.Rows.Count > 1
                            ? tabla.Cells[1, 0].TextHeight ?? 0.0 : 0.0;
                        tabla.TableStyle = idEstilo;
                        // Heights of 0.05 or less are not restored, so a table with only one row
                        // keeps the style's data height. Example: header 2.5 and data 1.8 set cell
                        // [0,0] to 2.5 and every cell from row 1 down to 1.8. Header cells other
                        // than [0,0] keep the style's height.
                        if (alturaEncPrevia > 0.05)
                            tabla.Cells[0, 0].TextHeight = alturaEncPrevia;
                        if (alturaDataPrevia > 0.05)
                            for (int fi = 1; fi < tabla.Rows.Count; fi++)
                                for (int ci = 0; ci < tabla.Columns.Count; ci++)
                                    tabla.Cells[fi, ci].TextHeight = alturaDataPrevia;
                        // FitTableRows receives the captured heights even when they are zero and
                        // were not restored.
                        LotDivider.FitTableRows(tabla, 0.0, alturaEncPrevia, alturaDataPrevia);
                        actualizadas++;
                    }
                }
                else
                {
                    // The current space is opened read-only. Each table is upgraded only after its
                    // heights have been read.
                    var msTodos = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                        tr.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId objId in msTodos)
                    {
                        var tabla = tr.GetObject(objId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                          as Autodesk.AutoCAD.DatabaseServices.Table;
                        if (tabla == null) continue;

                        double alturaEncPrevia = tabla.Rows.Count > 0
                            ? tabla.Cells[0, 0].TextHeight ?? 0.0 : 0.0;
                        double alturaDataPrevia = tabla.Rows.Count > 1
                            ? tabla.Cells[1, 0].TextHeight ?? 0.0 : 0.0;

                        // UpgradeOpen is needed because the table was opened ForRead during
                        // enumeration.
                        tabla.UpgradeOpen();
                        tabla.TableStyle = idEstilo;

                        if (alturaEncPrevia > 0.05)
                            tabla.Cells[0, 0].TextHeight = alturaEncPrevia;
                        if (alturaDataPrevia > 0.05)
                            for (int fi = 1; fi < tabla.Rows.Count; fi++)
                                for (int ci = 0; ci < tabla.Columns.Count; ci++)
                                    tabla.Cells[fi, ci].TextHeight = alturaDataPrevia;

                        LotDivider.FitTableRows(tabla, 0.0, alturaEncPrevia, alturaDataPrevia);
                        actualizadas++;
                    }
                }

                // The commit runs even when no table was found; the zero count is handled after
                // the regeneration.
                tr.Commit();
            }

            editor.Regen();

            // This branch is reached when no table exists in the current space, or when the picked
            // object did not open as a Table.
            if (actualizadas == 0)
            {
                mensaje = ResourceStrings.abx();
                return false;
            }

            // The success text is formatted with the style name and the number of tables updated.
            mensaje = string.Format(ResourceStrings.abY(), nombreEstilo, actualizadas);

            return true;
        }
        catch (Exception ex)
        {
            mensaje = ResourceStrings.aby() + ex.Message;
            return false;
        }
    }

    // Resuelve la ruta de plantilla: primero la indicada, luego la busqueda automatica.
    public static string ResolveFile(string rutaOverride, bool rutaExacta, string tipoFallback, bool autoescala)
    {
        // A blank override skips straight to the catalog search. Example: with rutaExacta false,
        // "X.dwt" is first looked up by file name, then checked as a literal path, and only then
        // is the type-based search used.
        if (!string.IsNullOrWhiteSpace(rutaOverride))
        {
            // 1) Buscar la plantilla por el nombre de archivo indicado.
            if (!rutaExacta)
            {
                // The file-name lookup runs only when rutaExacta is false, and its result is used
                // only if that file exists on disk.
                string rutaEsperada = TemplateCatalog.FindDwtByFileName(rutaOverride);
                if (!string.IsNullOrWhiteSpace(rutaEsperada) && File.Exists(rutaEsperada))
                    return rutaEsperada;
            }

            // 2) La ruta indicada tal cual, si existe.
            if (File.Exists(rutaOverride))
                return rutaOverride;
        }

        // 3) Auto-search con fallback de prioridad.
        return TemplateCatalog.FindTemplateFile(tipoFallback, autoescala, rutaExacta);
    }

    // API PUBLICA CAP-05
    public static bool BuildMatrixLayout(
        Boundary                     lote,
        PageSettings                 config,
        string                       rutaPlantillaMatriz,
        bool                         rutaExacta,
        bool                         nuevo,
        string                       layoutPrevio,
                       out string                   nombreLayout,
                       out string                   mensaje)
    {
        // Both outputs start empty, so an early failure returns an empty layout name.
        nombreLayout        = string.Empty;
        mensaje   = string.Empty;

        // Resolver generador.
        Autodesk.AutoCAD.DatabaseServices.ObjectId idGen =
            (lote.ParentId.IsNull || lote.ParentId.IsErased) ? lote.EntityId : lote.ParentId;
        // The parent id is preferred unless it is null or erased, in which case the entity id is
        // used. If that one is also unusable, the method fails before resolving a template.
        if (idGen.IsNull || idGen.IsErased)
        {
            mensaje = ResourceStrings.abZ();
            return false;
        }

        // A blank or missing override falls back to the catalog search keyed by Qq, following the
        // caller's autoscale flag.
        string rutaMatriz = ResolveFile(rutaPlantillaMatriz, rutaExacta, ResourceStrings.Qq(), config.Autoscale);
        // The layout name suffix is the sanitised config Template, or a resource default when
        // Template is blank.
        string layFin   = SanitizeFileName(string.IsNullOrWhiteSpace(config.Template) ? ResourceStrings.abz() : config.Template);

        // Most fields are copied from config; Enabled, Highlighted and Visible are fixed, and the
        // caption, prefix, format, label and kind are matrix values. Scope records whether a
        // template path was found, and Note holds that path. Heading is the resource value when
        // nuevo is set, otherwise layoutPrevio if it is not blank, otherwise a prefix plus layFin.
        PageSettings nuevaConfig = new PageSettings
        {
            Enabled         = false,
            Caption         = ResourceStrings.aCA(),
            Prefix          = ResourceStrings.aCa(),
            Suffix          = config.Suffix,
            Format          = ResourceStrings.aCB(),
            Template        = config.Template,
            Label           = ResourceStrings.aCb(),
            Description     = config.Description,
            Tag             = config.Tag,
            Owner           = config.Owner,
            Category        = config.Category,
            Key             = config.Key,
            Alias           = config.Alias,
            Source          = config.Source,
            Mode            = config.Mode,
            Title           = config.Title,
            Scope           = !string.IsNullOrWhiteSpace(rutaMatriz) ? ResourceStrings.zt() : ResourceStrings.ZT(),
            Kind            = ResourceStrings.aad(),
            Note            = rutaMatriz ?? ResourceStrings.C(),
            Path            = config.Path,
            Autoscale       = config.Autoscale,
            MinimumLength   = config.MinimumLength,
            MaximumLength   = config.MaximumLength,
            Highlighted     = false,
            Identifier      = config.Identifier,
            Reference       = config.Reference,
            Width           = config.Width,
            Height          = config.Height,
            Location        = config.Location,
            Anchor          = idGen,
            Heading         = nuevo ? ResourceStrings.C() : (!string.IsNullOrWhiteSpace(layoutPrevio) ? layoutPrevio : ResourceStrings.aCC() + layFin),
            Visible         = true,
        };

        // PlaceNorthArrow receives the assembled settings. Its second output becomes nombreLayout,
        // and on failure its first output is returned as mensaje.
        bool ok = PlaceNorthArrow(nuevaConfig, out string detalle, out nombreLayout);
        // The success text includes the new or updated mode, the layout name, the path, the
        // autoscale wording and MinimumLength.
        mensaje = ok
            ? string.Format(
                ResourceStrings.aCc(),
                nuevo ? ResourceStrings.aCd() : ResourceStrings.aCD(),
                nombreLayout,
                config.Path,
                (config.Autoscale ? ResourceStrings.zJ() : ResourceStrings.zi()),
                config.MinimumLength)
            : detalle;
        return ok;
    }

    // API PUBLICA V ND
    public static bool BuildLotLayout(
        Boundary                     lote,
        List<Annotation>             sublotes,
        PageSettings                 config,
        string                       rutaPlantillaLotizacion,
        bool                         rutaExacta,
        bool                         nuevo,
        string                       layoutPrevio,
                       out string                   nombreLayout,
                       out string                   mensaje)
    {
        // Works like BuildMatrixLayout but also passes the sub-lots. sublotes must not be null,
        // because its Count is read while the settings are built.
        nombreLayout = string.Empty;
        mensaje = string.Empty;

        // Resolver generador.
        Autodesk.AutoCAD.DatabaseServices.ObjectId idGen =
            (lote.ParentId.IsNull || lote.ParentId.IsErased) ? lote.EntityId : lote.ParentId;
        // Same generator rule as the matrix builder: the parent if it is usable, otherwise the
        // entity itself.
        if (idGen.IsNull || idGen.IsErased)
        {
            mensaje = ResourceStrings.abZ();
            return false;
        }

        // The catalog fallback here uses the aCE key instead of the matrix key.
        string rutaLote = ResolveFile(rutaPlantillaLotizacion, rutaExacta, ResourceStrings.aCE(), config.Autoscale);
        string layFin   = SanitizeFileName(string.IsNullOrWhiteSpace(config.Template) ? ResourceStrings.abz() : config.Template);
        // The Format value depends on whether the resolved path contains a resource substring,
        // ignoring case. A null path is replaced by the fallback string before the check.
        var qnSigueVpsBackground = StringExtensions.ContainsWithComparison(rutaLote ?? ResourceStrings.C(), ResourceStrings.aCe(), StringComparison.OrdinalIgnoreCase);

        // Records holds the caller's sub-lot list itself, and Label is formatted with its count.
        // Heading follows the same nuevo / layoutPrevio / default rule as the matrix builder, with
        // a different default prefix.
        PageSettings nuevaConfig = new PageSettings
        {
            Enabled         = false,
            Caption         = ResourceStrings.aCF(),
            Prefix          = ResourceStrings.aCf(),
            Suffix          = config.Suffix,
            Format          = qnSigueVpsBackground ? ResourceStrings.aCg() : ResourceStrings.aCG(),
            Template        = config.Template,
            Label           = string.Format(ResourceStrings.aCH(), sublotes.Count),
            Description     = config.Description,
            Tag             = config.Tag,
            Owner           = config.Owner,
            Category        = config.Category,
            Key             = config.Key,
            Alias           = config.Alias,
            Source          = config.Source,
            Mode            = config.Mode,
            Title           = config.Title,
            Scope           = !string.IsNullOrWhiteSpace(rutaLote) ? ResourceStrings.zt() : ResourceStrings.ZT(),
            Kind            = ResourceStrings.VT(),
            Note            = rutaLote ?? ResourceStrings.C(),
            Path            = config.Path,
            Autoscale       = config.Autoscale,
            MinimumLength   = config.MinimumLength,
            MaximumLength   = config.MaximumLength,
            Highlighted     = false,
            Identifier      = config.Identifier,
            Reference       = config.Reference,
            Width           = config.Width,
            Height          = config.Height,
            Location        = config.Location,
            Anchor          = idGen,
            Records         = sublotes,
            Heading         = nuevo ? ResourceStrings.C() : (!string.IsNullOrWhiteSpace(layoutPrevio) ? layoutPrevio : ResourceStrings.aCh() + layFin),
            Visible         = true,
        };

        bool ok = PlaceNorthArrow(nuevaConfig, out string detalle, out nombreLayout);
        // The success text reports the mode, the layout name and the number of sub-lots.
        mensaje = ok
            ? string.Format(
                ResourceStrings.aCI(),
                (nuevo ? ResourceStrings.aCd() : ResourceStrings.aCD()),
                nombreLayout,
                sublotes.Count)
            : detalle;
        return ok;
    }

    // CAP-09: ejecucion lotizacion-only de lotes individuales
    public static bool BuildIndividualLayouts(
        Boundary                  lote,
        List<Annotation>          sublotes,
        PageSettings              config,
        string                    rutaPlantillaIndividual,
        bool                      rutaExacta,
        bool                      nuevo,
        out List<string>          layouts,
        out string                mensaje)
    {
        // The list is created first, so callers always receive a non-null list, even on failure.
        layouts = new List<string>();
        mensaje    = string.Empty;

        // candidatos: filtrar lotes válidos antes de procesar
        var candidatos = (sublotes ?? new List<Annotation>())
            .Where(l => !l.TextStyleId.IsNull && !l.TextStyleId.IsErased)
            .ToList();
        // With no usable entries, the method fails before any template is resolved.
        if (candidatos.Count == 0)
        {
            mensaje = ResourceStrings.aCi();
            return false;
        }

        string template = ResolveFile(rutaPlantillaIndividual, rutaExacta, ResourceStrings.Qq(), config.Autoscale);
        // When ResolveFile finds nothing, a product template search provides a second fallback.
        if (string.IsNullOrWhiteSpace(template))
            template = TemplateCatalog.FindProductTemplatePath(false, ResourceStrings.aCJ(), config.Autoscale);

        int generados = 0;
        // idx advances for every candidate, whether or not it succeeds, so default names follow
        // position. Example: a third candidate with blank text gets the aCj pattern formatted with
        // 3.
        int idx       = 1;

        foreach (var l in candidatos)
        {
            // The config sizes are the defaults: width from MinimumLength and height from
            // MaximumLength.
            double ancho = config.MinimumLength;
            double alto   = config.MaximumLength;
            // si el lote ya tiene marco con Width/Height buenos, los respetamos
            try
            {
                // The recommended bounds replace the defaults only when they are positive. Any
                // exception is ignored and the config values are kept.
                var dims = BuildPlotRecommendation(l.TextStyleId, false, config.Path, config.Autoscale);
                if (dims.LowerBound > 0) ancho = dims.LowerBound;
                if (dims.UpperBound   > 0) alto   = dims.UpperBound;
            }
            catch { }

            string nombreOut = SanitizeFileName(string.IsNullOrWhiteSpace(l.Text)
                ? string.Format(ResourceStrings.aCj(), idx)
                : l.Text);
            // Names are cut to 26 characters; a 30-character lot text keeps only its first 26.
            if (nombreOut.Length > 26) nombreOut = nombreOut.Substring(0, 26);

            // The prefix, format, label and template are built from each lot's text, and the
            // template is trimmed of spaces and dashes at both ends. Heading is the resource value
            // when nuevo is set, otherwise the truncated name.
            PageSettings nuevaConfig = new PageSettings
            {
                Enabled         = false,
                Caption         = ResourceStrings.aCK(),
                Prefix          = ResourceStrings.aCk() + l.Text,
                Suffix          = config.Suffix,
                Format          = ResourceStrings.aCL() + l.Text.ToUpperInvariant(),
                Template        = (config.Template + ResourceStrings.WC() + l.Text).Trim(' ', '—'),
                Label           = l.Text.ToUpperInvariant(),
                Description     = config.Description,
                Tag             = config.Tag,
                Owner           = config.Owner,
                Category        = config.Category,
                Key             = config.Key,
                Alias           = config.Alias,
                Source          = config.Source,
                Mode            = config.Mode,
                Title           = config.Title,
                Scope           = !string.IsNullOrWhiteSpace(template) ? ResourceStrings.zt() : ResourceStrings.ZT(),
                Kind            = ResourceStrings.aad(),
                Note            = template ?? ResourceStrings.C(),
                Path            = config.Path,
                Autoscale       = config.Autoscale,
                MinimumLength   = ancho,
                MaximumLength   = alto,
                Highlighted     = false,
                Identifier      = config.Identifier,
                Reference       = config.Reference,
                Width           = config.Width,
                Height          = config.Height,
                Location        = config.Location,
                Anchor          = l.TextStyleId,
                Heading         = nuevo ? ResourceStrings.C() : nombreOut,
                Visible         = true,
            };

            // Only the second output is collected into layouts, and the detail text is discarded.
            // A failed lot is simply not counted.
            bool ok = PlaceNorthArrow(nuevaConfig, out _, out var msg);
            if (ok) { layouts.Add(msg); generados++; }
            idx++;
        }

        // If no lot produced a layout, the whole call fails.
        if (generados == 0) { mensaje = ResourceStrings.aCl(); return false; }

        // The success text gives the count, the path and the autoscale wording, followed by the
        // layout names joined with a resource separator.
        mensaje = string.Format(
            ResourceStrings.aCM(),
            generados, config.Path, (config.Autoscale ? ResourceStrings.zJ() : ResourceStrings.zi()))
            + ResourceStrings.aCm() + string.Join(ResourceStrings.aS(), layouts);
        return true;
    }

    // CAP-06 (generar matriz + lotizacion en un solo comando)
    public static bool BuildAllLayouts(
        Boundary                  lote,
        List<Annotation>          sublotes,
        PageSettings              config,
        string                    rutaPlantillaMatriz,
        string                    rutaPlantillaLotizacion,
        out string                layoutMatriz,
        out string                layoutLotes,
        out string                mensaje,
        bool                      rutaExacta        = false,
        bool                      nuevo        = false,
        string                    layoutMatrizPrevio = null,
        string                    layoutLotesPrevio  = null)
    {
        // The matrix builder runs first and the lot builder second. They are independent, so the
        // lot layout is still attempted when the matrix fails.
        bool qnA = BuildMatrixLayout(lote, config, rutaPlantillaMatriz, rutaExacta, nuevo, layoutMatrizPrevio, out layoutMatriz, out string msgA);
        bool qnB = BuildLotLayout(lote, sublotes, config, rutaPlantillaLotizacion, rutaExacta, nuevo, layoutLotesPrevio, out layoutLotes, out string msgB);

        // The combined success text is built only when both builders succeed.
        if (qnA && qnB)
        {
            mensaje = string.Format(
                    ResourceStrings.aCN(),
                    config.Path,
                    (config.Autoscale ? ResourceStrings.zJ() : ResourceStrings.zi()),
                    config.MinimumLength)
                 + ResourceStrings.aCn() + layoutMatriz
                 + ResourceStrings.aX()
                 + string.Format(ResourceStrings.aCO(), sublotes.Count, layoutLotes);
            return true;
        }
        // Otherwise both messages are concatenated, and the call returns true if either builder
        // succeeded. Example: a working matrix and a failed lot layout return true with both
        // texts. A builder that fails before reaching PlaceNorthArrow leaves its layout name
        // empty.
        mensaje = ResourceStrings.aCo() + msgA
                        + ResourceStrings.aCP() + msgB;
        return qnA || qnB;
    }

    // API INTERNA

    private static readonly string[] DrawingFolders = new[]
    {
        ResourceStrings.aCp(),
        ResourceStrings.aCQ(),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ResourceStrings.aCq(), ResourceStrings.aCR(), ResourceStrings.aCr()),
        ResourceStrings.aCS(),
        ResourceStrings.aCs(),
    };

    /// <summary>
    /// The fine scale lists hold 14 metric and 7 imperial values, each in ascending order.
    /// </summary>
    public static readonly double[] MetricScalesFine     = { 50, 75, 100, 125, 150, 200, 250, 500, 750, 1000, 1250, 2000, 2500, 5000 };
    public static readonly double[] ImperialScalesFine    = { 500.0, 1000.0, 2000.0, 2500.0, 5000.0, 10000.0, 25000.0 };
    /// <summary>
    /// The coarse scale lists hold 16 metric and 5 imperial values, also ascending, and reach
    /// larger denominators than the fine lists.
    /// </summary>
    public static readonly double[] MetricScalesCoarse     = { 100.0, 125.0, 150.0, 200.0, 250.0, 500.0, 750.0, 1000.0, 1250.0, 2000.0, 2500.0, 5000.0, 10000.0, 20000.0, 25000.0, 50000.0 };
    public static readonly double[] ImperialScalesCoarse   = { 5000.0, 10000.0, 25000.0, 50000.0, 100000.0 };

    /// <summary>
    /// Builds default settings for one kind of layout, taking the title and template files from
    /// rutas and most other text from resources.
    /// </summary>
    private static PageSettings CreateLayoutSettings(string ruta, string nombre, bool autoescala, TemplatePathSet rutas)
    {
        // When nombre equals Vs, Enabled is true and MinimumLength is 2500; for any other name,
        // Enabled is false and MinimumLength is 400. MaximumLength is 2000 either way, and Kind
        // stores nombre.
        PageSettings config = new PageSettings
        {
            Enabled         = nombre == ResourceStrings.Vs(),
            Caption         = rutas.GetTitleFile(),
            Prefix          = rutas.GetTemplateFile(),
            Suffix          = ResourceStrings.Ye(),
            Format          = ResourceStrings.aCT(),
            Template        = ResourceStrings.YB(),
            Label           = ResourceStrings.Yg(),
            Description     = ResourceStrings.YH(),
            Unit            = ResourceStrings.ZS(),
            Tag             = ResourceStrings.VZ(),
            Owner           = ResourceStrings.YQ(),
            Category        = ResourceStrings.vU(),
            Key             = ResourceStrings.vS(),
            Alias           = ResourceStrings.vT(),
            Source          = ResourceStrings.wN(),
            Mode            = ResourceStrings.Yb(),
            Title           = ResourceStrings.Yh(),
            Kind            = nombre,
            Path            = ruta,
            Autoscale       = autoescala,
            Hidden          = false,
            MinimumLength   = nombre == ResourceStrings.Vs() ? 2500.0 : 400.0,
            MaximumLength   = 2000.0,
        };
        return config;
    }
}
