using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ResourceStrings = Resources.ResourceStrings;

namespace App
{
    /// <summary>
    /// Holds no cache: each Find call re-checks the folders on disk, and each List or Import call
    /// rereads the template file, so changes to the files are picked up on the next call.
    /// </summary>
    public static class DrawingTemplates
    {
        /// <summary>
        /// File names tried, in list order, inside each candidate folder when looking for the table
        /// style template; the values come from ResourceStrings and are only joined to a folder
        /// path.
        /// </summary>
        private static readonly string[] rutasCandidatas =
        {
            ResourceStrings.Tq(),
            ResourceStrings.TR(),
            ResourceStrings.Tr(),
            ResourceStrings.TS(),
            ResourceStrings.Ts()
        };

        /// <summary>
        /// File names searched by FindSecondaryTemplate, with the same folder-first order as the
        /// table style list.
        /// </summary>
        private static readonly string[] rutasCandidatasBloques =
        {
            ResourceStrings.TT(),
            ResourceStrings.Tt(),
            ResourceStrings.TU(),
            ResourceStrings.Tu(),
            ResourceStrings.TV(),
            ResourceStrings.Tv(),
            ResourceStrings.TW()
        };

        /// <summary>
        /// File names searched by FindTertiaryTemplate.
        /// </summary>
        private static readonly string[] rutasCandidatasPuntoTransferencia =
        {
            ResourceStrings.Tw(),
            ResourceStrings.TX(),
            ResourceStrings.Tx(),
            ResourceStrings.TY(),
            ResourceStrings.Ty(),
            ResourceStrings.TZ(),
            ResourceStrings.Tz()
        };

        /// <summary>
        /// File names searched by FindQuaternaryTemplate; the file found here is the block library
        /// that insertion, saving, opening, backup and restore all work on.
        /// </summary>
        private static readonly string[] rutasCandidatasPanelControl =
        {
            ResourceStrings.tA(),
            ResourceStrings.ta(),
            ResourceStrings.tB(),
            ResourceStrings.tb(),
            ResourceStrings.tC(),
            ResourceStrings.tc()
        };

        /// <summary>
        /// File names searched by FindQuinaryTemplate.
        /// </summary>
        private static readonly string[] rutasCandidatasAdicionales =
        {
            ResourceStrings.tD(),
            ResourceStrings.td(),
            ResourceStrings.tE(),
            ResourceStrings.te(),
            ResourceStrings.tF(),
            ResourceStrings.tf()
        };

        /// <summary>
        /// Yields folders lazily in priority order: the entries from
        /// TemplateCatalog.AltTemplateFileNames first, then the folder from EnsureSflpFolder, then
        /// that folder's parent. The caller removes duplicates, so a folder listed twice is scanned
        /// once, at its first position.
        /// </summary>
        private static IEnumerable<string> ObtenerRutasCandidatas()
        {
            foreach (string carpeta in TemplateCatalog.AltTemplateFileNames())
                yield return carpeta;

            yield return TemplateCatalog.EnsureSflpFolder();

            // GetDirectoryName returns null for a root path, so the ?? keeps the whitespace test
            // from seeing null, and a root folder yields no parent.
            string carpetaPadre = Path.GetDirectoryName(TemplateCatalog.EnsureSflpFolder()) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(carpetaPadre))
                yield return carpetaPadre;
        }

        /// <summary>
        /// Returns the full path of the table style template, or null when no listed file exists in
        /// any candidate folder.
        /// </summary>
        public static string? FindPrimaryTemplate()
            => BuscarRutaEnCandidatas(rutasCandidatas);

        /// <summary>
        /// Busca en cada carpeta candidata existente el primer archivo de la lista que exista.
        /// </summary>
        private static string? BuscarRutaEnCandidatas(string[] candidatas)
        {
            // Folders are the outer loop, so folder priority beats file-name order. If folder 1
            // holds only the second name and folder 2 holds the first, the path in folder 1 is
            // returned. Folders that differ only in case are tried once.
            foreach (string carpeta in ObtenerRutasCandidatas().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Missing folders are skipped rather than treated as an error, so an unconfigured
                // location does not stop the search.
                if (!Directory.Exists(carpeta))
                    continue;

                foreach (string archivo in candidatas)
                {
                    string ruta = Path.Combine(carpeta, archivo);
                    if (File.Exists(ruta))
                        return ruta;
                }
            }

            // Null means no candidate existed; the callers in this class test for null or
            // whitespace before using the result.
            return null;
        }

        public static string? FindSecondaryTemplate()
            => BuscarRutaEnCandidatas(rutasCandidatasBloques);

        public static string? FindTertiaryTemplate()
            => BuscarRutaEnCandidatas(rutasCandidatasPuntoTransferencia);

        public static string? FindQuaternaryTemplate()
            => BuscarRutaEnCandidatas(rutasCandidatasPanelControl);

        public static string? FindQuinaryTemplate()
            => BuscarRutaEnCandidatas(rutasCandidatasAdicionales);

        /// <summary>
        /// Returns true for null, empty or whitespace names as well. This lets the Is*StyleName
        /// checks below dereference the name without a further null test, because they return false
        /// first.
        /// </summary>
        public static bool IsSystemBlockName(string? nombreBloque)
        {
            if (string.IsNullOrWhiteSpace(nombreBloque)) return true;
            string normalizado = nombreBloque.Trim();
            // Excluir bloques de sistema de AutoCAD (dimensiones, hatches, xrefs, etc.)
            if (normalizado.StartsWith("*", StringComparison.Ordinal) ||
                normalizado.StartsWith("A$", StringComparison.Ordinal) ||
                normalizado.StartsWith("AcDb", StringComparison.Ordinal) ||
                normalizado.StartsWith("AcAec", StringComparison.OrdinalIgnoreCase) ||
                normalizado.StartsWith("AcMp", StringComparison.OrdinalIgnoreCase) ||
                normalizado.StartsWith("AcPl", StringComparison.OrdinalIgnoreCase) ||
                normalizado.StartsWith("AcPr", StringComparison.OrdinalIgnoreCase) ||
                normalizado.StartsWith("AcDbEntity", StringComparison.OrdinalIgnoreCase) ||
                normalizado.StartsWith("AcDbRas", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Filter for the secondary template: false for any system name, otherwise true when the
        /// trimmed, upper-cased name contains any of six resource substrings, compared ordinally.
        /// </summary>
        public static bool IsMetricStyleName(string? nombreBloque)
        {
            if (IsSystemBlockName(nombreBloque)) return false;

            // The null-forgiving operator relies on IsSystemBlockName having already returned true
            // for null or blank input.
            string normalizado = nombreBloque!.Trim().ToUpperInvariant();
            return normalizado.Contains(ResourceStrings.bG()) ||
                   normalizado.Contains(ResourceStrings.bg()) ||
                   normalizado.Contains(ResourceStrings.sW()) ||
                   normalizado.Contains(ResourceStrings.sw()) ||
                   normalizado.Contains(ResourceStrings.bH()) ||
                   normalizado.Contains(ResourceStrings.sX());
        }

        /// <summary>
        /// Filter for the tertiary template, with three ways to match: the name contains either of
        /// two substrings, or starts with one prefix, or starts with another prefix and has a digit
        /// as its third character.
        /// </summary>
        public static bool IsImperialStyleName(string? nombreBloque)
        {
            if (IsSystemBlockName(nombreBloque)) return false;

            string normalizado = nombreBloque!.Trim().ToUpperInvariant();
            if (normalizado.Contains(ResourceStrings.BC()) ||
                normalizado.Contains(ResourceStrings.sx()) ||
                normalizado.StartsWith(ResourceStrings.sY(), StringComparison.Ordinal))
            {
                return true;
            }

            // The length test guards the index, so a name shorter than three characters returns
            // false here instead of throwing IndexOutOfRangeException.
            return normalizado.StartsWith(ResourceStrings.sy(), StringComparison.Ordinal) &&
                   normalizado.Length >= 3 &&
                   char.IsDigit(normalizado[2]);
        }

        /// <summary>
        /// Filter for the quaternary (library) template; SaveSelectionAsBlock also uses it to
        /// decide whether a new block name needs the CONSIGNAS_ prefix.
        /// </summary>
        public static bool IsAlternateStyleName(string? nombreBloque)
        {
            if (IsSystemBlockName(nombreBloque)) return false;

            string normalizado = nombreBloque!.Trim().ToUpperInvariant();
            return normalizado.Contains(ResourceStrings.sZ()) ||
                   normalizado.Contains(ResourceStrings.sz()) ||
                   normalizado.Contains(ResourceStrings.Qt()) ||
                   normalizado.Contains(ResourceStrings.TA()) ||
                   normalizado.Contains(ResourceStrings.Ta()) ||
                   normalizado.Contains(ResourceStrings.TB());
        }

        /// <summary>
        /// Filter for the quinary template: one substring anywhere in the name, or one prefix at
        /// its start.
        /// </summary>
        public static bool IsDimensionStyleName(string? nombreBloque)
        {
            if (IsSystemBlockName(nombreBloque)) return false;

            string normalizado = nombreBloque!.Trim().ToUpperInvariant();
            return normalizado.Contains(ResourceStrings.Tb()) ||
                   normalizado.StartsWith(ResourceStrings.TC(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Opens the table style template as a side database, without loading it in the editor, and
        /// returns its table style names sorted and de-duplicated ignoring case, with Standard left
        /// out. Returns an empty list when the template is missing.
        /// </summary>
        public static List<string> ListTableStyleNames()
        {
            List<string> estilos = new List<string>();

            string? ruta = FindPrimaryTemplate();
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta))
                return estilos;

            try
            {
                using Database dbOrigen = new Database(false, true);
                // Opens the file for reading with sharing allowed, converting code pages if
                // needed; the password argument is empty.
                dbOrigen.ReadDwgFile(
                    ruta,
                    FileOpenMode.OpenForReadAndAllShare,
                    true,
                    string.Empty);

                using Transaction tr = dbOrigen.TransactionManager.StartTransaction();
                DBDictionary tableStyles = (DBDictionary)tr.GetObject(dbOrigen.TableStyleDictionaryId, OpenMode.ForRead);

                foreach (DBDictionaryEntry entry in tableStyles)
                {
                    if (string.IsNullOrWhiteSpace(entry.Key)) continue;
                    // Standard is skipped, so it never appears among the choices or in
                    // ImportFirstTableStyle.
                    if (entry.Key.Equals("Standard", StringComparison.OrdinalIgnoreCase)) continue;
                    estilos.Add(entry.Key);
                }

                tr.Commit();
            }
            catch
            {
                // Ignorar tolerante si el DWG de estilos no se puede leer.
            }

            // If reading fails partway, the names collected before the exception are still sorted
            // and returned.
            return estilos
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns the id of the named table style in destino, importing it from the table style
        /// template when it is missing. A case-insensitive match already in destino wins and
        /// nothing is read from disk. Otherwise the template is opened, the source entry found and
        /// cloned into destino's table style dictionary, and its new id returned. A blank or
        /// unknown name, or any failure, yields ObjectId.Null.
        /// </summary>
        public static ObjectId ImportTableStyle(Database destino, Transaction tr, string? nombreEstilo)
        {
            if (string.IsNullOrWhiteSpace(nombreEstilo))
                return ObjectId.Null;

            DBDictionary tableStyles = (DBDictionary)tr.GetObject(destino.TableStyleDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in tableStyles)
            {
                if (entry.Key.Equals(nombreEstilo, StringComparison.OrdinalIgnoreCase))
                    return entry.Value;
            }

            string? ruta = FindPrimaryTemplate();
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta))
                return ObjectId.Null;

            try
            {
                using Database dbOrigen = new Database(false, true);
                dbOrigen.ReadDwgFile(
                    ruta,
                    FileOpenMode.OpenForReadAndAllShare,
                    true,
                    string.Empty);

                ObjectId origenId = ObjectId.Null;
                // nombreFinal takes the template's own spelling of the key, so asking for 'grid'
                // when the template holds 'Grid' registers and looks up 'Grid'.
                string nombreFinal = nombreEstilo;
                using (Transaction trOrigen = dbOrigen.TransactionManager.StartTransaction())
                {
                    DBDictionary tableStylesOrigen = (DBDictionary)trOrigen.GetObject(dbOrigen.TableStyleDictionaryId, OpenMode.ForRead);
                    foreach (DBDictionaryEntry entry in tableStylesOrigen)
                    {
                        if (entry.Key.Equals(nombreEstilo, StringComparison.OrdinalIgnoreCase))
                        {
                            origenId = entry.Value;
                            nombreFinal = entry.Key;
                            break;
                        }
                    }
                    trOrigen.Commit();
                }

                if (origenId.IsNull)
                    return ObjectId.Null;

                // Only the chosen style is handed to WblockCloneObjects.
                ObjectIdCollection objetosClonar = new ObjectIdCollection();
                objetosClonar.Add(origenId);

                using (objetosClonar)
                using (IdMapping mapeo = new IdMapping())
                {
                    // DuplicateRecordCloning.Ignore leaves an existing record with the same key
                    // untouched instead of replacing it.
                    dbOrigen.WblockCloneObjects(
                        objetosClonar,
                        destino.TableStyleDictionaryId,
                        mapeo,
                        DuplicateRecordCloning.Ignore,
                        false);

                    // The mapping tells whether the source style was actually cloned and gives its
                    // new id in destino.
                    if (mapeo.Contains(origenId))
                    {
                        IdPair pareja = mapeo[origenId];
                        if (pareja.IsCloned && !pareja.Value.IsNull)
                        {
                            // Verificar si el clon realmente se agrego al diccionario del DWG destino
                            DBDictionary dictCheck = (DBDictionary)tr.GetObject(destino.TableStyleDictionaryId, OpenMode.ForRead);
                            // If the clone is in the database but not under nombreFinal in the
                            // dictionary, and it has no owner, it is added under that key so later
                            // lookups by name find it.
                            if (!dictCheck.Contains(nombreFinal))
                            {
                                // Clonado no registrado: el estilo sigue sin existir.
                                // Intentar registrarlo manualmente si es posible
                                DBObject clonedObj = tr.GetObject(pareja.Value, OpenMode.ForRead);
                                if (clonedObj != null && clonedObj.OwnerId.IsNull)
                                {
                                    // El clon no tiene owner; lo agregamos manualmente
                                    dictCheck.UpgradeOpen();
                                    dictCheck.SetAt(nombreFinal, clonedObj);
                                }
                            }
                            return pareja.Value;
                        }
                    }

                    // When the mapping gives no usable clone, a last case-insensitive search of
                    // destino by name returns a style that is present anyway.
                    DBDictionary tableStylesDestino = (DBDictionary)tr.GetObject(destino.TableStyleDictionaryId, OpenMode.ForRead);
                    foreach (DBDictionaryEntry entry in tableStylesDestino)
                    {
                        if (entry.Key.Equals(nombreFinal, StringComparison.OrdinalIgnoreCase))
                            return entry.Value;
                    }
                }
            }
            catch
            {
                // Any AutoCAD or file error while reading or cloning is reported only as
                // ObjectId.Null.
                return ObjectId.Null;
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Imports whichever template style sorts first ignoring case, excluding Standard. For
        /// example, styles 'b', 'A' and 'Standard' give 'A'. Returns null when the template has
        /// none.
        /// </summary>
        public static ObjectId ImportFirstTableStyle(Database destino, Transaction tr)
        {
            List<string> disponibles = ListTableStyleNames();
            if (disponibles.Count == 0)
                return ObjectId.Null;

            return ImportTableStyle(destino, tr, disponibles[0]);
        }

        /// <summary>
        /// Lists the block definitions of the given drawing that are named, not layouts, not
        /// anonymous and not system names, sorted and de-duplicated ignoring case. The filter
        /// narrows the list only when it keeps at least one name: with blocks 'X' and 'Y' and no
        /// match, both are returned.
        /// </summary>
        private static List<string> ListarBloquesDisponibles(
            string? ruta,
            Func<string, bool>? filtroCategoria)
        {
            List<string> bloques = new List<string>();
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta))
                return bloques;

            try
            {
                using Database dbOrigen = new Database(false, true);
                dbOrigen.ReadDwgFile(
                    ruta,
                    FileOpenMode.OpenForReadAndAllShare,
                    true,
                    string.Empty);

                using (Transaction tr = dbOrigen.TransactionManager.StartTransaction())
                {
                    BlockTable tablaBloquesOrigen = (BlockTable)tr.GetObject(dbOrigen.BlockTableId, OpenMode.ForRead);

                    foreach (ObjectId idBloque in tablaBloquesOrigen)
                    {
                        BlockTableRecord? registroBloque = tr.GetObject(idBloque, OpenMode.ForRead) as BlockTableRecord;
                        if (registroBloque == null) continue;
                        // Layout blocks (model and paper space) and anonymous blocks are never
                        // offered; IsSystemBlockName then removes names with the reserved
                        // prefixes.
                        if (registroBloque.IsLayout) continue;
                        if (registroBloque.IsAnonymous) continue;
                        if (IsSystemBlockName(registroBloque.Name)) continue;

                        bloques.Add(registroBloque.Name);
                    }

                    tr.Commit();
                }
            }
            catch
            {
                // Ignorar tolerante si el DWG de bloques no se puede leer.
            }

            List<string> orden = bloques
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (filtroCategoria == null)
                return orden;

            List<string> filtrado = orden.Where(filtroCategoria).ToList();
            return filtrado.Count > 0 ? filtrado : orden;
        }

        /// <summary>
        /// Picks one block from the source drawing and returns its id in destino, cloning it over
        /// if needed. The choice falls to the preferred name if present (ignoring case), else the
        /// first passing name alphabetically, else the first name overall. If no block can be
        /// chosen or cloned, the whole source drawing is inserted as a block named
        /// fallbackBlockName. blockNameFinal reports the name used and stays empty when the
        /// template file is missing.
        /// </summary>
        private static ObjectId ObtenerBloquePorCategoria(
            Database destino,
            Transaction tr,
            string? ruta,
            string? nombreBloquePreferido,
            Func<string, bool>? filtroCategoria,
            string fallbackBlockName,
            out string blockNameFinal)
        {
            blockNameFinal = string.Empty;

            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta))
                return ObjectId.Null;

            try
            {
                using Database dbOrigen = new Database(false, true);
                dbOrigen.ReadDwgFile(
                    ruta,
                    FileOpenMode.OpenForReadAndAllShare,
                    true,
                    string.Empty);

                ObjectId origenId = ObjectId.Null;
                string nombreFinal = string.Empty;

                using (Transaction trOrigen = dbOrigen.TransactionManager.StartTransaction())
                {
                    BlockTable tablaBloquesOrigen = (BlockTable)trOrigen.GetObject(dbOrigen.BlockTableId, OpenMode.ForRead);
                    // Names and ids are kept together, so the chosen entry carries its source id
                    // into the clone step.
                    List<(string Name, ObjectId Id)> disponibles = new List<(string Name, ObjectId Id)>();

                    foreach (ObjectId idBloque in tablaBloquesOrigen)
                    {
                        BlockTableRecord? registroBloque = trOrigen.GetObject(idBloque, OpenMode.ForRead) as BlockTableRecord;
                        if (registroBloque == null) continue;
                        if (registroBloque.IsLayout) continue;
                        if (registroBloque.IsAnonymous) continue;
                        if (IsSystemBlockName(registroBloque.Name)) continue;
                        disponibles.Add((registroBloque.Name, idBloque));
                    }

                    if (!string.IsNullOrWhiteSpace(nombreBloquePreferido))
                    {
                        var preferido = disponibles.FirstOrDefault(x
                            => x.Name.Equals(nombreBloquePreferido, StringComparison.OrdinalIgnoreCase));
                        // FirstOrDefault on a tuple list returns a default tuple whose Id is
                        // ObjectId.Null when nothing matches, so IsNull is the not-found test.
                        if (!preferido.Id.IsNull)
                        {
                            origenId = preferido.Id;
                            nombreFinal = preferido.Name;
                        }
                    }

                    if (origenId.IsNull && filtroCategoria != null)
                    {
                        var categoria = disponibles
                            .Where(x => filtroCategoria(x.Name))
                            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                            .FirstOrDefault();
                        if (!categoria.Id.IsNull)
                        {
                            origenId = categoria.Id;
                            nombreFinal = categoria.Name;
                        }
                    }

                    // Reached when no preferred name matched and the filter matched nothing or was
                    // absent; an empty list leaves origenId null and leads to the fallback below.
                    if (origenId.IsNull && disponibles.Count > 0)
                    {
                        var fallback = disponibles.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).First();
                        origenId = fallback.Id;
                        nombreFinal = fallback.Name;
                    }

                    trOrigen.Commit();
                }

                if (!origenId.IsNull && !string.IsNullOrWhiteSpace(nombreFinal))
                {
                    blockNameFinal = nombreFinal;

                    // Si ya existe en destino, no clonar y retornarlo aprovechando.
                    BlockTable tablaDestinoActual = (BlockTable)tr.GetObject(destino.BlockTableId, OpenMode.ForRead);
                    // An existing definition of the same name in destino is reused as it is, so
                    // the template's version never overwrites a block the drawing already has.
                    if (tablaDestinoActual.Has(nombreFinal))
                        return tablaDestinoActual[nombreFinal];

                    ObjectIdCollection objetosClonar = new ObjectIdCollection();
                    objetosClonar.Add(origenId);

                    using (objetosClonar)
                    using (IdMapping mapeo = new IdMapping())
                    {
                        // Copies the block definition, with the objects it depends on, into
                        // destino's block table; Ignore leaves existing same-named records
                        // untouched.
                        dbOrigen.WblockCloneObjects(
                            objetosClonar,
                            destino.BlockTableId,
                            mapeo,
                            DuplicateRecordCloning.Ignore,
                            false);

                        BlockTable tablaBloquesDestino = (BlockTable)tr.GetObject(destino.BlockTableId, OpenMode.ForRead);
                        // Success is judged by the name now being in destino rather than by the
                        // mapping; if it is still absent, control falls through to the fallback
                        // block.
                        if (tablaBloquesDestino.Has(nombreFinal))
                            return tablaBloquesDestino[nombreFinal];
                    }
                }

                // blockNameFinal is overwritten here, so callers see the fallback name whenever
                // this path is taken.
                blockNameFinal = fallbackBlockName;
                BlockTable tablaBloques = (BlockTable)tr.GetObject(destino.BlockTableId, OpenMode.ForRead);
                if (tablaBloques.Has(fallbackBlockName))
                    return tablaBloques[fallbackBlockName];

                // Database.Insert builds a block named fallbackBlockName from the entire source
                // drawing; true preserves the source database, which is still in use in this
                // scope.
                return destino.Insert(fallbackBlockName, dbOrigen, true);
            }
            catch
            {
                // Errors, including a failed fallback insert, surface only as ObjectId.Null.
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Inserta una referencia de bloque en el espacio de bloques usando el patron correcto:
        /// AppendEntity ANTES de AddNewlyCreatedDBObject para que se proyecte en el DWG.
        /// </summary>
        public static BlockReference InsertBlockReference(
            BlockTableRecord space, Transaction tr,
            ObjectId idBloque, Point3d punto, string layerName)
        {
            // The caller must have space open for write and must commit tr. The constructor sets
            // only position and definition, so scale and rotation keep their defaults.
            BlockReference brInsertado = new BlockReference(punto, idBloque);
            brInsertado.Layer = layerName;
            space.AppendEntity(brInsertado);
            tr.AddNewlyCreatedDBObject(brInsertado, true);

            // Attribute references are created only for non-constant definitions, since constant
            // attributes are shown from the block definition itself.
            BlockTableRecord? defBloque = tr.GetObject(idBloque, OpenMode.ForRead) as BlockTableRecord;
            if (defBloque != null && defBloque.HasAttributeDefinitions)
            {
                foreach (ObjectId idAttDef in defBloque)
                {
                    AttributeDefinition? attDef = tr.GetObject(idAttDef, OpenMode.ForRead) as AttributeDefinition;
                    if (attDef == null) continue;
                    if (attDef.Constant) continue;

                    AttributeReference attRef = new AttributeReference();
                    // Positioning through BlockTransform makes each attribute follow the
                    // reference's insertion point, and it starts with the definition's default
                    // text.
                    attRef.SetAttributeFromBlock(attDef, brInsertado.BlockTransform);
                    attRef.TextString = attDef.TextString;
                    // The attribute is appended to the reference before it is registered with the
                    // transaction, the same order used for the reference.
                    brInsertado.AttributeCollection.AppendAttribute(attRef);
                    tr.AddNewlyCreatedDBObject(attRef, true);
                }
            }

            return brInsertado;
        }

        /// <summary>
        /// Block names offered from the secondary template, narrowed to names passing
        /// IsMetricStyleName when any do.
        /// </summary>
        public static List<string> ListSecondaryBlockNames()
            => ListarBloquesDisponibles(
                FindSecondaryTemplate(),
                IsMetricStyleName);

        /// <summary>
        /// Imports the preferred or best-matching block from the secondary template; unlike the
        /// other Import*Block methods it discards the resolved name.
        /// </summary>
        public static ObjectId ImportSecondaryBlock(
            Database destino,
            Transaction tr,
            string? nombreBloquePreferido)
        {
            return ObtenerBloquePorCategoria(
                destino,
                tr,
                FindSecondaryTemplate(),
                nombreBloquePreferido,
                IsMetricStyleName,
                ResourceStrings.Tc(),
                out _);
        }

        /// <summary>
        /// Block names from the tertiary template, narrowed by IsImperialStyleName when any match.
        /// </summary>
        public static List<string> ListTertiaryBlockNames()
            => ListarBloquesDisponibles(
                FindTertiaryTemplate(),
                IsImperialStyleName);

        public static ObjectId ImportTertiaryBlock(
            Database destino,
            Transaction tr,
            string? nombreBloquePreferido,
            out string blockNameFinal)
        {
            return ObtenerBloquePorCategoria(
                destino,
                tr,
                FindTertiaryTemplate(),
                nombreBloquePreferido,
                IsImperialStyleName,
                ResourceStrings.TD(),
                out blockNameFinal);
        }

        /// <summary>
        /// Block names from the library template, narrowed by IsAlternateStyleName when any match.
        /// </summary>
        public static List<string> ListQuaternaryBlockNames()
            => ListarBloquesDisponibles(
                FindQuaternaryTemplate(),
                IsAlternateStyleName);

        public static ObjectId ImportQuaternaryBlock(
            Database destino,
            Transaction tr,
            string? nombreBloquePreferido,
            out string blockNameFinal)
        {
            return ObtenerBloquePorCategoria(
                destino,
                tr,
                FindQuaternaryTemplate(),
                nombreBloquePreferido,
                IsAlternateStyleName,
                ResourceStrings.Td(),
                out blockNameFinal);
        }

        /// <summary>
        /// Block names from the quinary template, narrowed by IsDimensionStyleName when any match.
        /// </summary>
        public static List<string> ListQuinaryBlockNames()
            => ListarBloquesDisponibles(
                FindQuinaryTemplate(),
                IsDimensionStyleName);

        public static ObjectId ImportQuinaryBlock(
            Database destino,
            Transaction tr,
            string? nombreBloquePreferido,
            out string blockNameFinal)
        {
            return ObtenerBloquePorCategoria(
                destino,
                tr,
                FindQuinaryTemplate(),
                nombreBloquePreferido,
                IsDimensionStyleName,
                ResourceStrings.TE(),
                out blockNameFinal);
        }

        /// <summary>
        /// The backup is a fixed file name, 'BORRADOR GENERADO.dwg', in the library's folder; the
        /// method returns null when the library file is not found.
        /// </summary>
        public static string? GetBackupPath()
        {
            string? rutaOrigen = FindQuaternaryTemplate();
            if (string.IsNullOrWhiteSpace(rutaOrigen))
                return null;

            string? carpeta = Path.GetDirectoryName(rutaOrigen);
            return Path.Combine(carpeta ?? string.Empty, "BORRADOR GENERADO.dwg");
        }

        /// <summary>
        /// Copia el archivo de bloques como borrador si el destino no existe aún.
        /// </summary>
        public static void BackupTemplate()
        {
            // The backup is made only once: an existing backup is never overwritten, so it keeps
            // the library as it was when a calling operation first ran with no backup present.
            // Copy errors are swallowed, so a failed backup does not stop the caller.
            string? rutaOrigen = FindQuaternaryTemplate();
            string? rutaDestino = GetBackupPath();
            if (string.IsNullOrWhiteSpace(rutaOrigen) || !File.Exists(rutaOrigen)) return;
            if (string.IsNullOrWhiteSpace(rutaDestino)) return;
            if (File.Exists(rutaDestino)) return;
            try { File.Copy(rutaOrigen, rutaDestino, false); } catch { }
        }

        /// <summary>
        /// Asks for a point, imports the requested block from the library into the active drawing
        /// and inserts one reference there, on a layer named by ResourceStrings. A null or unknown
        /// name falls back to the choice order in ObtenerBloquePorCategoria. Returns false with a
        /// message when there is no document, on cancel, on a failed import or on an exception.
        /// </summary>
        public static bool InsertBlockAtPoint(string? nombreBloque, out string mensaje)
        {
            mensaje = string.Empty;

            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                mensaje = "No hay un documento AutoCAD activo.";
                return false;
            }

            try
            {
                // The backup runs before the prompt, so even a cancelled insert leaves a backup if
                // none existed.
                BackupTemplate();
                PromptPointOptions opt = new PromptPointOptions("\nSeleccione el punto de insercion para CONSIGNAS:");
                PromptPointResult ppr = doc.Editor.GetPoint(opt);
                if (ppr.Status != PromptStatus.OK)
                {
                    mensaje = "Operacion cancelada por el usuario.";
                    return false;
                }

                string nombreBloqueResuelto;
                // The point is picked before locking; the lock then covers the transaction that
                // clones the block and writes the new reference.
                using (doc.LockDocument())
                {
                    Database destino = doc.Database;
                    using (Transaction trDestino = destino.TransactionManager.StartTransaction())
                    {
                        // Import and insertion share one transaction; on a null id the method
                        // returns before Commit, and disposing the uncommitted transaction aborts
                        // it.
                        ObjectId idBloquePredeterminado = ImportQuaternaryBlock(
                            destino,
                            trDestino,
                            nombreBloque,
                            out nombreBloqueResuelto);

                        if (idBloquePredeterminado.IsNull)
                        {
                            mensaje = ResourceStrings.Tf();
                            return false;
                        }

                        BlockTableRecord spaceDestino = (BlockTableRecord)trDestino.GetObject(destino.CurrentSpaceId, OpenMode.ForWrite);
                        InsertBlockReference(spaceDestino, trDestino, idBloquePredeterminado, ppr.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem), ResourceStrings.aL());
                        trDestino.Commit();
                    }
                }

                // Regen redraws the drawing after the commit so the new reference and its
                // attributes show.
                doc.Editor.Regen();
                mensaje = $"Se inserto el bloque '{nombreBloqueResuelto}' con la campana y el valor principal.";
                return true;
            }
            catch (Exception ex)
            {
                mensaje = $"Error al insertar bloque: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Saves the user's selection into the block library under nombreBloqueDestino, replacing
        /// any same-named block there, then writes the library file back to disk. A single selected
        /// block reference is saved from its definition; any other selection is copied into a new
        /// definition at a picked base point. Temporary definitions created in the active drawing
        /// are erased at the end.
        /// </summary>
        public static bool SaveSelectionAsBlock(
            string? nombreBloqueDestino,
            out string mensaje)
        {
            mensaje = string.Empty;

            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                mensaje = "No hay un documento AutoCAD activo.";
                return false;
            }

            string? rutaBloques = FindQuaternaryTemplate();
            // The library file must already exist; this method only updates it.
            if (string.IsNullOrWhiteSpace(rutaBloques) || !File.Exists(rutaBloques))
            {
                mensaje = ResourceStrings.Tf();
                return false;
            }

            try
            {
                BackupTemplate();
                PromptSelectionOptions selOpts = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSeleccione la campana (y texto opcional) del bloque a guardar:"
                };
                PromptSelectionResult selRes = doc.Editor.GetSelection(selOpts);
                if (selRes.Status != PromptStatus.OK || selRes.Value.Count == 0)
                {
                    mensaje = "Seleccion cancelada.";
                    return false;
                }

                string nombreDestino = (nombreBloqueDestino ?? string.Empty).Trim();
                ObjectId idBloqueOriginal = ObjectId.Null;
                bool recienClonado = false;
                Point3d anclaSeleccion = Point3d.Origin;

                using (doc.LockDocument())
                {
                    Database destino = doc.Database;
                    ObjectId[] ids = selRes.Value.GetObjectIds();

                    // Only a selection of exactly one object can reuse an existing definition, and
                    // only when that object is a block reference.
                    if (ids.Length == 1)
                    {
                        using (Transaction trDestino = destino.TransactionManager.StartTransaction())
                        {
                            BlockReference? br = trDestino.GetObject(ids[0], OpenMode.ForRead) as BlockReference;
                            if (br != null)
                            {
                                // For a dynamic block, the base dynamic definition is saved
                                // instead of the anonymous variant the reference points to.
                                idBloqueOriginal = br.DynamicBlockTableRecord.IsNull
                                    ? br.BlockTableRecord
                                    : br.DynamicBlockTableRecord;

                                BlockTableRecord def = (BlockTableRecord)trDestino.GetObject(idBloqueOriginal, OpenMode.ForRead);
                                if (string.IsNullOrWhiteSpace(nombreDestino))
                                    nombreDestino = def.Name;
                            }
                            trDestino.Commit();
                        }
                    }

                    // The name is the given one, else the reused definition's name, else a
                    // timestamp. For example, no name and loose entities at 14:30:05 give
                    // 'CONSIGNA_143005', which becomes 'CONSIGNAS_CONSIGNA_143005' if it fails
                    // IsAlternateStyleName.
                    if (string.IsNullOrWhiteSpace(nombreDestino))
                        nombreDestino = $"CONSIGNA_{DateTime.Now:HHmmss}";
                    if (!IsAlternateStyleName(nombreDestino))
                        nombreDestino = "CONSIGNAS_" + nombreDestino;

                    // With no reusable definition, one is built from the selection, with the
                    // picked point as the block's base.
                    if (idBloqueOriginal.IsNull)
                    {
                        PromptPointOptions ptOpts = new PromptPointOptions("\nSeleccione el punto de referencia (base del bloque):");
                        PromptPointResult ptRes = doc.Editor.GetPoint(ptOpts);
                        if (ptRes.Status != PromptStatus.OK)
                        {
                            mensaje = "Seleccion cancelada.";
                            return false;
                        }

                        anclaSeleccion = ptRes.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);

                        using (Transaction trDestino = destino.TransactionManager.StartTransaction())
                        {
                            BlockTable tabla = (BlockTable)trDestino.GetObject(destino.BlockTableId, OpenMode.ForWrite);
                            // A unique temporary name avoids clashes with existing blocks; it is
                            // renamed in the library and erased from this drawing later.
                            string nombreTemporal = $"__AUTOCRM_{Guid.NewGuid():N}";
                            BlockTableRecord btrNuevo = new BlockTableRecord
                            {
                                Name = nombreTemporal,
                                Origin = anclaSeleccion
                            };

                            idBloqueOriginal = tabla.Add(btrNuevo);
                            trDestino.AddNewlyCreatedDBObject(btrNuevo, true);

                            using (ObjectIdCollection idsClon = new ObjectIdCollection(ids))
                            using (IdMapping mapping = new IdMapping())
                            {
                                // DeepCloneObjects copies the selected entities into the new
                                // definition and leaves the originals in the drawing.
                                destino.DeepCloneObjects(idsClon, idBloqueOriginal, mapping, false);
                                recienClonado = true;
                                trDestino.Commit();
                            }
                        }
                    }
                    else
                    {
                        // A reused definition is copied under a temporary name only when its name
                        // differs from the target. When the name already matches, the original
                        // definition itself is sent to the library and is not erased afterwards.
                        using (Transaction trDestino = destino.TransactionManager.StartTransaction())
                        {
                            BlockTableRecord original = (BlockTableRecord)trDestino.GetObject(idBloqueOriginal, OpenMode.ForRead);
                            if (!original.Name.Equals(nombreDestino, StringComparison.OrdinalIgnoreCase))
                            {
                                BlockTable tablaDestino = (BlockTable)trDestino.GetObject(destino.BlockTableId, OpenMode.ForWrite);
                                string nombreTemporal = $"__AUTOCRM_{Guid.NewGuid():N}";
                                BlockTableRecord btrCopia = new BlockTableRecord
                                {
                                    Name = nombreTemporal,
                                    Origin = original.Origin
                                };
                                ObjectId idCopia = tablaDestino.Add(btrCopia);
                                trDestino.AddNewlyCreatedDBObject(btrCopia, true);

                                ObjectIdCollection idsOriginal = new ObjectIdCollection();
                                {
                                    // Iterating a BlockTableRecord yields the ids of its entities,
                                    // which are then deep-cloned into the copy.
                                    foreach (ObjectId idEnt in original)
                                        idsOriginal.Add(idEnt);
                                }

                                if (idsOriginal.Count > 0)
                                {
                                    using (IdMapping mapping = new IdMapping())
                                    {
                                        destino.DeepCloneObjects(idsOriginal, idCopia, mapping, false);
                                    }
                                }

                                idBloqueOriginal = idCopia;
                                recienClonado = true;
                            }

                            trDestino.Commit();
                        }
                    }

                    // Guardar en archivo de bloques - siempre copiamos primero y borramos nombre duplicado
                    using (Database dbBloques = new Database(false, true))
                    {
                        dbBloques.ReadDwgFile(
                            rutaBloques,
                            FileOpenMode.OpenForReadAndAllShare,
                            true,
                            string.Empty);
                        // CloseInput(true) reads the whole file into memory and releases it, which
                        // lets SaveAs below write back to the same path.
                        dbBloques.CloseInput(true);

                        string nombreEnDestino;
                        using (Transaction trDestino = destino.TransactionManager.StartTransaction())
                        {
                            // This is the name of the definition being sent, which is the
                            // temporary name when a copy was made.
                            nombreEnDestino = ((BlockTableRecord)trDestino.GetObject(idBloqueOriginal, OpenMode.ForRead)).Name;
                            trDestino.Commit();
                        }

                        using (Transaction trDest = dbBloques.TransactionManager.StartTransaction())
                        {
                            BlockTable tablaDest = (BlockTable)trDest.GetObject(dbBloques.BlockTableId, OpenMode.ForRead);
                            // Any library block already called nombreDestino is erased first, so
                            // the incoming definition can take that name.
                            if (tablaDest.Has(nombreDestino))
                            {
                                BlockTableRecord existente = (BlockTableRecord)trDest.GetObject(tablaDest[nombreDestino], OpenMode.ForWrite);
                                existente.Erase();
                            }
                            trDest.Commit();
                        }

                        ObjectIdCollection objetosClonar = new ObjectIdCollection();
                        objetosClonar.Add(idBloqueOriginal);

                        using (objetosClonar)
                        using (IdMapping mapeo = new IdMapping())
                        {
                            // Replace makes the incoming definition and its dependencies overwrite
                            // same-named records in the library.
                            destino.WblockCloneObjects(
                                objetosClonar,
                                dbBloques.BlockTableId,
                                mapeo,
                                DuplicateRecordCloning.Replace,
                                false);
                        }

                        // A temporary copy arrives under its GUID name and is renamed to the
                        // target name here; a reused definition whose name already matched skips
                        // this step.
                        if (!nombreEnDestino.Equals(nombreDestino, StringComparison.OrdinalIgnoreCase))
                        {
                            using (Transaction trDest = dbBloques.TransactionManager.StartTransaction())
                            {
                                BlockTable tablaDest = (BlockTable)trDest.GetObject(dbBloques.BlockTableId, OpenMode.ForRead);
                                if (tablaDest.Has(nombreEnDestino))
                                {
                                    BlockTableRecord btrOriginal = (BlockTableRecord)trDest.GetObject(tablaDest[nombreEnDestino], OpenMode.ForWrite);
                                    btrOriginal.Name = nombreDestino;
                                }
                                trDest.Commit();
                            }
                        }

                        // Overwrites the library in the newest DWG format. BackupTemplate ran
                        // earlier in this method but never replaces a backup that already exists.
                        dbBloques.SaveAs(rutaBloques, DwgVersion.Newest);
                    }

                    // Only definitions created by this method are erased from the active drawing;
                    // a reused original stays.
                    if (recienClonado && !idBloqueOriginal.IsNull)
                    {
                        using (Transaction trDestino = destino.TransactionManager.StartTransaction())
                        {
                            BlockTableRecord? clon = trDestino.GetObject(idBloqueOriginal, OpenMode.ForWrite) as BlockTableRecord;
                            if (clon != null && !clon.IsErased)
                                clon.Erase();
                            trDestino.Commit();
                        }
                    }
                }

                mensaje = ResourceStrings.Tk() + nombreDestino + ResourceStrings.TL() + rutaBloques + ResourceStrings.Tl();
                return true;
            }
            catch (Exception ex)
            {
                mensaje = $"Error al guardar bloque: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Activates the library drawing if it is already open, otherwise opens it. A match means
        /// each document's Name equals the library path text, ignoring case.
        /// </summary>
        public static bool OpenTemplateDocument(out string mensaje)
        {
            mensaje = string.Empty;
            string? rutaBloques = FindQuaternaryTemplate();
            if (string.IsNullOrWhiteSpace(rutaBloques) || !File.Exists(rutaBloques))
            {
                mensaje = "No se encontro el archivo de bloques de CONSIGNAS.";
                return false;
            }

            try
            {
                BackupTemplate();
                foreach (Document documento in Application.DocumentManager)
                {
                    // Comparacion case-insensitive directa para evitar Path.GetFullPath error on invalid paths
                    if (string.Equals(documento.Name, rutaBloques, StringComparison.OrdinalIgnoreCase))
                    {
                        Application.DocumentManager.MdiActiveDocument = documento;
                        mensaje = $"Archivo existente activado: {rutaBloques}";
                        return true;
                    }
                }

                // The false argument opens the file for editing rather than read-only.
                Application.DocumentManager.Open(rutaBloques, false);
                mensaje = ResourceStrings.Tn() + rutaBloques + ResourceStrings.TO();
                return true;
            }
            catch (Exception ex)
            {
                mensaje = $"Error al abrir archivo de bloques: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Overwrites the library with the backup file. It does not call BackupTemplate and leaves
        /// the backup in place, so the backup can be restored again.
        /// </summary>
        public static bool RestoreTemplate(out string mensaje)
        {
            mensaje = string.Empty;

            string? rutaBloques = FindQuaternaryTemplate();
            string? rutaBorrador = GetBackupPath();
            if (string.IsNullOrWhiteSpace(rutaBloques) || string.IsNullOrWhiteSpace(rutaBorrador) || !File.Exists(rutaBorrador))
            {
                mensaje = "No se encontro el borrador guardado de consignas.";
                return false;
            }

            try
            {
                // The overwrite flag replaces the current library, so changes saved to it since
                // the backup was taken are lost.
                File.Copy(rutaBorrador, rutaBloques, true);
                mensaje = $"Archivo de bloques restaurado desde borrador: {rutaBloques}";
                return true;
            }
            catch (Exception ex)
            {
                mensaje = $"Error al restaurar borrador: {ex.Message}";
                return false;
            }
        }
    }
}
