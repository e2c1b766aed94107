/*
 * Finds, copies and opens the drawing and Word templates for the survey plan products, and
 * remembers which file the user chose as the default for each product code. Resolver methods turn
 * a product, process text and orientation into a file name. Lookup methods walk ordered folder
 * lists until a file exists. Import methods copy a source file into a working folder, either the
 * one EnsureSflpFolder picks or the one EnsureDocxFolder picks. Custom choices live in a JSON file
 * that every reader loads afresh and every writer rewrites whole. OpenDwtDocument and
 * SaveActiveDocumentAs bring that file into the CAD host's open documents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using TORRINOR;
using Resources;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace App
{
    /// <summary>
    /// Catalogo de plantillas DWT/DWG y DOCX: localiza, importa, personaliza y abre las plantillas de cada producto.
    /// </summary>
    public static class TemplateCatalog
    {
        public const string PtlTemplateCode = "PL-PTL-01";
        public const string MunicipalTemplateCode = "PL-MUN-01";
        public const string BcTemplateCode = "PL-BC-01";
        public const string AcrTemplateCode = "PL-ACR-01";

        /// <summary>
        /// One entry per product. FindProductByCode falls back to the fourth entry (index 3) when
        /// no entry matches, so the order here matters. The first argument of each entry is the
        /// same call that NormalizeProductCode returns as that product's canonical code.
        /// </summary>
        public static readonly TemplatePathSet[] Products =
        {
            new TemplatePathSet(ResourceStrings.VT(), ResourceStrings.aDy(), ResourceStrings.aAx(), ResourceStrings.adP(), ResourceStrings.be(), ResourceStrings.adp(), ResourceStrings.adQ()),
            new TemplatePathSet(ResourceStrings.aad(), ResourceStrings.ada(), ResourceStrings.aAY(), ResourceStrings.adq(), ResourceStrings.be(), ResourceStrings.adR(), ResourceStrings.adr()),
            new TemplatePathSet(ResourceStrings.VS(), ResourceStrings.adB(), ResourceStrings.aAy(), ResourceStrings.adS(), ResourceStrings.be(), ResourceStrings.ads(), ResourceStrings.adT()),
            new TemplatePathSet(ResourceStrings.Vs(), ResourceStrings.aaX(), ResourceStrings.Ya(), ResourceStrings.adt(), ResourceStrings.bF(), ResourceStrings.adU(), ResourceStrings.adu())
        };

        /// <summary>
        /// Sits under the roaming ApplicationData folder of the current Windows user, so each user
        /// has their own custom-template choices.
        /// </summary>
        private static readonly string ConfigFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ResourceStrings.FW());
        private static readonly string ConfigFilePath = Path.Combine(ConfigFolder, ResourceStrings.adV());
        /// <summary>
        /// Indented output keeps the settings file readable by hand. Case-insensitive property
        /// names let a hand-edited file with different casing still load.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Maps the name a caller asks for (the key) to the file name stored in the DWT source
        /// folders (the value). Lookups ignore case. FindDwtByFileName reads it forwards;
        /// OpenDwtDocument reads it backwards to give a copied source file its key name again.
        /// </summary>
        public static readonly Dictionary<string, string> DwtFileMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [ResourceStrings.adv()] = ResourceStrings.adW(),
            [ResourceStrings.adw()] = ResourceStrings.adX(),
            [ResourceStrings.adx()] = ResourceStrings.adY(),
            [ResourceStrings.ady()] = ResourceStrings.adZ(),
            [ResourceStrings.adz()] = ResourceStrings.aEA(),
            [ResourceStrings.aEa()] = ResourceStrings.aEB(),
            [ResourceStrings.aEb()] = ResourceStrings.aEC(),
            [ResourceStrings.aEc()] = ResourceStrings.aED(),
            [ResourceStrings.aEd()] = ResourceStrings.aEE(),
            [ResourceStrings.aEe()] = ResourceStrings.aEF(),
            [ResourceStrings.aEf()] = ResourceStrings.aEG(),
            [ResourceStrings.aEg()] = ResourceStrings.aEH(),
            [ResourceStrings.aEh()] = ResourceStrings.aEI(),
            [ResourceStrings.aEi()] = ResourceStrings.aEJ(),
            [ResourceStrings.aEj()] = ResourceStrings.aEK(),
            [ResourceStrings.aEk()] = ResourceStrings.aEL(),
            [ResourceStrings.aEl()] = ResourceStrings.aEM(),
            [ResourceStrings.aEm()] = ResourceStrings.aEN(),
            [ResourceStrings.aEn()] = ResourceStrings.aEO(),
            [ResourceStrings.aEo()] = ResourceStrings.aEP(),
            [ResourceStrings.aEp()] = ResourceStrings.aEQ(),
            [ResourceStrings.aEq()] = ResourceStrings.aER(),
            [ResourceStrings.aEr()] = ResourceStrings.aES(),
            [ResourceStrings.aEs()] = ResourceStrings.aET(),
            [ResourceStrings.aEt()] = ResourceStrings.aEU(),
            [ResourceStrings.aEu()] = ResourceStrings.aEV(),
            [ResourceStrings.aEv()] = ResourceStrings.aEW(),
            [ResourceStrings.aEw()] = ResourceStrings.aEX(),
            [ResourceStrings.aEx()] = ResourceStrings.aEY(),
            [ResourceStrings.aEy()] = ResourceStrings.aEZ(),
            [ResourceStrings.aEz()] = ResourceStrings.aeA(),
            [ResourceStrings.aea()] = ResourceStrings.aeB()
        };

        /// <summary>
        /// Same scheme as DwtFileMap, but for Word templates found in AltDocxFolders. Every name
        /// ResolveDocxTemplateName can return is one of these keys, so FindDocxFilePath can always
        /// map its result.
        /// </summary>
        public static readonly Dictionary<string, string> DocxFileMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [ResourceStrings.aDS()] = ResourceStrings.aeb(),
            [ResourceStrings.aDt()] = ResourceStrings.aeC(),
            [ResourceStrings.aec()] = ResourceStrings.aeD(),
            [ResourceStrings.aDT()] = ResourceStrings.aed(),
            [ResourceStrings.aDs()] = ResourceStrings.aeE(),
            [ResourceStrings.aDq()] = ResourceStrings.aee(),
            [ResourceStrings.aDQ()] = ResourceStrings.aeF(),
            [ResourceStrings.aDn()] = ResourceStrings.aef(),
            [ResourceStrings.aDO()] = ResourceStrings.aeG(),
            [ResourceStrings.aDm()] = ResourceStrings.aeg()
        };

        /// <summary>
        /// Working folders for product drawings, listed in search order. The first three are the
        /// same three candidates EnsureSflpFolder chooses from, with the third built under the
        /// user's Documents folder. Entries may not exist, so callers check before use.
        /// </summary>
        public static string[] SflpFolders()
        {
            // A new array is built on every call, so a caller that changes it cannot affect other
            // lookups.
            return new[]
            {
                ResourceStrings.aCp(),
                ResourceStrings.aCQ(),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ResourceStrings.aCq(), ResourceStrings.aCR(), ResourceStrings.aCr()),
                ResourceStrings.aCS(),
                ResourceStrings.aCs()
            };
        }

        /// <summary>
        /// Source folders for DWT templates, searched in order by FindDwtByFileName and
        /// FindTemplateFile. The last segment of the Documents entry is the one OpenDwtDocument
        /// tests for to spot a path inside a source folder.
        /// </summary>
        public static string[] DwtFolders()
        {
            return new[]
            {
                ResourceStrings.ach(),
                ResourceStrings.acI(),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ResourceStrings.aCq(), ResourceStrings.aCR(), ResourceStrings.aci())
            };
        }

        /// <summary>
        /// Working folders for Word templates, in search order. The first three match the
        /// candidates of EnsureDocxFolder. ListTemplateFiles gives first place to the entries whose
        /// path ends with the Documents entry's last segment.
        /// </summary>
        public static string[] DocxFolders()
        {
            return new[]
            {
                ResourceStrings.acJ(),
                ResourceStrings.acj(),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ResourceStrings.aCq(), ResourceStrings.acK(), ResourceStrings.ack()),
                ResourceStrings.acL(),
                ResourceStrings.acl()
            };
        }

        /// <summary>
        /// Source folders for Word templates, which FindDocxFilePath searches through DocxFileMap.
        /// OpenDocxFile recognises a source path by the Documents entry's last segment.
        /// </summary>
        public static string[] AltDocxFolders()
        {
            return new[]
            {
                ResourceStrings.acM(),
                ResourceStrings.acm(),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ResourceStrings.aCq(), ResourceStrings.acK(), ResourceStrings.acN())
            };
        }

        /// <summary>
        /// Returns a new array of four names on each call.
        /// </summary>
        public static string[] TemplateFileNames()
        {
            return new[] { ResourceStrings.acn(), ResourceStrings.acO(), ResourceStrings.aco(), ResourceStrings.acP() };
        }

        /// <summary>
        /// Returns a new array of four names on each call, parallel to TemplateFileNames.
        /// </summary>
        public static string[] AltTemplateFileNames()
        {
            return new[] { ResourceStrings.acp(), ResourceStrings.acQ(), ResourceStrings.acq(), ResourceStrings.acR() };
        }

        /// <summary>
        /// Picks the working drawing folder. If the folder tested first exists, the primary folder
        /// is created if needed and returned. Otherwise an existing secondary folder is returned as
        /// is. Failing both, the folder under Documents is created and returned. The result is
        /// usable as a destination, but only the first and third branches create the folder.
        /// </summary>
        public static string EnsureSflpFolder()
        {
            if (Directory.Exists(ResourceStrings.acr()))
            {
                string principal = ResourceStrings.aCp();
                Directory.CreateDirectory(principal);
                return principal;
            }

            string secundaria = ResourceStrings.aCQ();
            if (Directory.Exists(secundaria))
                return secundaria;

            string documentos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ResourceStrings.aCq(), ResourceStrings.aCR(), ResourceStrings.aCr());
            Directory.CreateDirectory(documentos);
            return documentos;
        }

        /// <summary>
        /// Maps a requested name through DwtFileMap and returns the first DwtFolders entry that
        /// holds the mapped file. It returns null when the name is unmapped, maps to a blank value,
        /// or exists in none of the folders.
        /// </summary>
        public static string FindDwtByFileName(string nombreArchivo)
        {
            // Any directory part of the input is dropped, so a full path and a bare name find the
            // same key.
            string nombre = Path.GetFileName(nombreArchivo ?? ResourceStrings.C());
            if (!DwtFileMap.TryGetValue(nombre, out string origen) || string.IsNullOrWhiteSpace(origen))
                return null;

            foreach (string carpeta in DwtFolders())
            {
                string ruta = Path.Combine(carpeta, origen);
                if (File.Exists(ruta))
                    return ruta;
            }

            return null;
        }

        /// <summary>
        /// Restores one template from its source copy, overwriting the target. On any outcome,
        /// mensaje carries text for the user.
        /// </summary>
        public static bool TryImportDwt(string ruta, out string mensaje)
        {
            mensaje = ResourceStrings.C();
            if (string.IsNullOrWhiteSpace(ruta))
            {
                mensaje = ResourceStrings.acS();
                return false;
            }

            string nombre = Path.GetFileName(ruta);
            // Only the file name of the target matters for finding the source. The folder part
            // decides only where the copy is written.
            string origen = FindDwtByFileName(nombre);
            if (string.IsNullOrWhiteSpace(origen) || !File.Exists(origen))
            {
                mensaje = ResourceStrings.acs() + nombre;
                return false;
            }

            try
            {
                // If the target exists it is overwritten in place. Otherwise the copy goes into
                // the working folder under the same name. Example: a missing "D:\x\A.dwt" is
                // written to EnsureSflpFolder()\A.dwt.
                string destino = File.Exists(ruta) ? ruta : Path.Combine(EnsureSflpFolder(), nombre);
                // Creating the parent folder covers a target in a folder that was deleted. The
                // fallback handles a path with no directory part.
                Directory.CreateDirectory(Path.GetDirectoryName(destino) ?? EnsureSflpFolder());
                File.Copy(origen, destino, true);
                mensaje = ResourceStrings.acT() + nombre;
                return true;
            }
            catch (Exception ex)
            {
                // Copy and folder errors come back as a message and false, never as an exception.
                mensaje = ResourceStrings.act() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds a product drawing name as prefix + orientation token + suffix. The prefix is
        /// chosen by the first rule whose keys occur anywhere in the trimmed, upper-cased process
        /// text. Because matching is by substring and the first hit wins, reordering the checks can
        /// change which file a process gets. Null process text falls through to the last default of
        /// the chosen mode.
        /// </summary>
        public static string ResolveProductFileName(bool modoAlternativo, string nombreProceso, bool horizontal)
        {
            string proceso = (nombreProceso ?? ResourceStrings.C()).Trim().ToUpperInvariant();
            string orientacion = horizontal ? ResourceStrings.zJ() : ResourceStrings.zi();

            // The alternate mode has its own rule table and default. Some keys are shared with the
            // normal table but lead to a different prefix.
            if (modoAlternativo)
            {
                if (proceso.Contains(ResourceStrings.acU()))
                    return ResourceStrings.acu() + orientacion + ResourceStrings.acV();
                if (proceso.Contains(ResourceStrings.acv()) || proceso.Contains(ResourceStrings.Yw()) || proceso.Contains(ResourceStrings.acW()))
                    return ResourceStrings.acw() + orientacion + ResourceStrings.acV();
                if (proceso.Contains(ResourceStrings.acX()))
                    return ResourceStrings.acx() + orientacion + ResourceStrings.acV();
                if (proceso.Contains(ResourceStrings.acY()) || proceso.Contains(ResourceStrings.acy()))
                    return ResourceStrings.acZ() + orientacion + ResourceStrings.acV();
                if (proceso.Contains(ResourceStrings.acz()))
                    return ResourceStrings.aDA() + orientacion + ResourceStrings.acV();
                if (proceso.Contains(ResourceStrings.aDa()) || proceso.Contains(ResourceStrings.aDB()) || proceso.Contains(ResourceStrings.aDb()) || proceso.Contains(ResourceStrings.aDC()))
                    return ResourceStrings.aDc() + orientacion + ResourceStrings.acV();
                return ResourceStrings.aDD() + orientacion + ResourceStrings.acV();
            }

            if (proceso.Contains(ResourceStrings.aDd()) || proceso.Contains(ResourceStrings.aDE()) || proceso.Contains(ResourceStrings.aDe()) || proceso.Contains(ResourceStrings.aDF()) || proceso.Contains(ResourceStrings.aDf()))
                return ResourceStrings.aDG() + orientacion + ResourceStrings.acV();
            if (proceso.Contains(ResourceStrings.aDg()) || proceso.Contains(ResourceStrings.aDH()))
                return ResourceStrings.aDh() + orientacion + ResourceStrings.acV();
            if (proceso.Contains(ResourceStrings.aDI()) || proceso.Contains(ResourceStrings.aDi()))
                return ResourceStrings.aDJ() + orientacion + ResourceStrings.acV();
            if (proceso.Contains(ResourceStrings.aDj()))
                return ResourceStrings.aDK() + orientacion + ResourceStrings.acV();
            // The second-to-last rule in normal mode also accepts a key that the alternate-mode
            // rule with the same group does not.
            if (proceso.Contains(ResourceStrings.aDa()) || proceso.Contains(ResourceStrings.aDB()) || proceso.Contains(ResourceStrings.KX()) || proceso.Contains(ResourceStrings.aDb()) || proceso.Contains(ResourceStrings.aDC()))
                return ResourceStrings.aDk() + orientacion + ResourceStrings.acV();
            return ResourceStrings.aDL() + orientacion + ResourceStrings.acV();
        }

        /// <summary>
        /// Prefers the template for the requested orientation. If that is not found, it falls back
        /// to the other orientation rather than failing, so callers may get a page turned the other
        /// way. It returns null only when neither orientation resolves to an existing file.
        /// </summary>
        public static string FindProductTemplatePath(bool modoAlternativo, string nombreProceso, bool horizontal)
        {
            string ruta = FindDwtByFileName(ResolveProductFileName(modoAlternativo, nombreProceso, horizontal));
            if (!string.IsNullOrWhiteSpace(ruta) && File.Exists(ruta))
                return ruta;

            string rutaAlternativa = FindDwtByFileName(ResolveProductFileName(modoAlternativo, nombreProceso, !horizontal));
            if (string.IsNullOrWhiteSpace(rutaAlternativa) || !File.Exists(rutaAlternativa))
                return null;

            return rutaAlternativa;
        }

        /// <summary>
        /// Returns a working copy of the product drawing. A copy already present in any SflpFolders
        /// entry wins, so user edits there are kept. Only when none exists is the source copied
        /// into the working folder under the resolved name.
        /// </summary>
        public static string ImportProductTemplate(bool modoAlternativo, string nombreProceso, bool horizontal)
        {
            string nombre = ResolveProductFileName(modoAlternativo, nombreProceso, horizontal);

            foreach (string carpeta in SflpFolders())
            {
                string ruta = Path.Combine(carpeta, nombre);
                if (File.Exists(ruta))
                    return ruta;
            }

            string origen = FindDwtByFileName(nombre);
            if (!string.IsNullOrWhiteSpace(origen) && File.Exists(origen))
            {
                try
                {
                    string destino = Path.Combine(EnsureSflpFolder(), nombre);
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    // Overwrite is off, so a file that appears between the check and the copy is
                    // not replaced. The resulting exception is swallowed, and the method returns
                    // null.
                    File.Copy(origen, destino, false);
                    return destino;
                }
                catch
                {
                }
            }

            // Reached when no working copy exists and the source is missing or the copy failed.
            // Callers must handle null.
            return null;
        }

        /// <summary>
        /// Picks the working Word folder with the same three-way rule as EnsureSflpFolder, using
        /// the DocxFolders candidates. The primary folder is gated by the same existence test.
        /// </summary>
        public static string EnsureDocxFolder()
        {
            if (Directory.Exists(ResourceStrings.acr()))
            {
                string principal = ResourceStrings.acJ();
                Directory.CreateDirectory(principal);
                return principal;
            }

            string secundaria = ResourceStrings.acj();
            if (Directory.Exists(secundaria))
                return secundaria;

            string documentos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ResourceStrings.aCq(), ResourceStrings.acK(), ResourceStrings.ack());
            Directory.CreateDirectory(documentos);
            return documentos;
        }

        /// <summary>
        /// Lists Word templates as (file name, full path) pairs, sorted by path within each folder.
        /// Files whose name starts with the excluded prefix are skipped; that test is ordinal, so
        /// it is case-sensitive. A name already seen is not added again, so the first folder
        /// holding a name supplies its path.
        /// </summary>
        public static List<(string, string)> ListTemplateFiles()
        {
            List<(string, string)> archivos = new List<(string, string)>();
            HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // First pass: only folders whose path ends with the Documents entry's last segment.
            // The method returns as soon as one of them yields at least one file.
            foreach (string carpeta in DocxFolders().Where(c => c.EndsWith(ResourceStrings.ack(), StringComparison.OrdinalIgnoreCase)))
            {
                if (!Directory.Exists(carpeta))
                    continue;

                foreach (string archivo in Directory.GetFiles(carpeta, ResourceStrings.aDl()).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    string nombre = Path.GetFileName(archivo);
                    if (!nombre.StartsWith(ResourceStrings.aDM(), StringComparison.Ordinal) && vistos.Add(nombre))
                        archivos.Add((nombre, archivo));
                }

                if (archivos.Count > 0)
                    return archivos;
            }

            // Second pass over every DocxFolders entry, in order. It runs only when the first pass
            // found nothing, so the seen-set starts empty here: names enter it only together with
            // a list entry.
            foreach (string carpeta in DocxFolders())
            {
                if (!Directory.Exists(carpeta))
                    continue;

                foreach (string archivo in Directory.GetFiles(carpeta, ResourceStrings.aDl()).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    string nombre = Path.GetFileName(archivo);
                    if (!nombre.StartsWith(ResourceStrings.aDM(), StringComparison.Ordinal) && vistos.Add(nombre))
                        archivos.Add((nombre, archivo));
                }
            }

            return archivos;
        }

        /// <summary>
        /// Chooses a Word template name from the mode and the upper-cased process text. As in
        /// ResolveProductFileName, the first matching substring rule wins. The result is always a
        /// key of DocxFileMap.
        /// </summary>
        public static string ResolveDocxTemplateName(bool modoAlternativo, string nombreProceso)
        {
            string proceso = (nombreProceso ?? ResourceStrings.C()).Trim().ToUpperInvariant();

            if (modoAlternativo)
            {
                if (proceso.Contains(ResourceStrings.acU()))
                    return ResourceStrings.aDm();
                if (proceso.Contains(ResourceStrings.acv()) || proceso.Contains(ResourceStrings.acW()) || proceso.Contains(ResourceStrings.aDN()))
                    return ResourceStrings.aDn();
                if (proceso.Contains(ResourceStrings.aDa()) || proceso.Contains(ResourceStrings.aDB()) || proceso.Contains(ResourceStrings.KX()))
                    return ResourceStrings.aDO();
                if (proceso.Contains(ResourceStrings.aDo()) || proceso.Contains(ResourceStrings.aDP()) || proceso.Contains(ResourceStrings.aDp()))
                    return ResourceStrings.aDQ();
                return ResourceStrings.aDq();
            }

            if (proceso.Contains(ResourceStrings.aCe()) || proceso.Contains(ResourceStrings.abz()) || proceso.Contains(ResourceStrings.wQ()) || proceso.Contains(ResourceStrings.aDR()) || proceso.Contains(ResourceStrings.aDr()))
                return ResourceStrings.aDS();
            if (proceso.Contains(ResourceStrings.aDN()) || proceso.Contains(ResourceStrings.acv()))
                return ResourceStrings.aDs();
            if (proceso.Contains(ResourceStrings.aDa()) || proceso.Contains(ResourceStrings.aDB()) || proceso.Contains(ResourceStrings.KX()))
                return ResourceStrings.aDT();
            return ResourceStrings.aDt();
        }

        /// <summary>
        /// Maps a requested name through DocxFileMap and returns the first AltDocxFolders entry
        /// that holds the mapped file. It returns null when the name is unmapped or the file is in
        /// none of the folders.
        /// </summary>
        public static string FindDocxFilePath(string nombreArchivo)
        {
            string nombre = Path.GetFileName(nombreArchivo ?? ResourceStrings.C());
            if (!DocxFileMap.TryGetValue(nombre, out string origen) || string.IsNullOrWhiteSpace(origen))
                return null;

            foreach (string carpeta in AltDocxFolders())
            {
                string ruta = Path.Combine(carpeta, origen);
                if (File.Exists(ruta))
                    return ruta;
            }

            return null;
        }

        /// <summary>
        /// Resolves the name and then looks it up only in the source folders. It does not look in
        /// the working folders; ImportDocxTemplate does.
        /// </summary>
        public static string FindDocxTemplatePath(bool modoAlternativo, string nombreProceso)
        {
            return FindDocxFilePath(ResolveDocxTemplateName(modoAlternativo, nombreProceso));
        }

        /// <summary>
        /// Returns the existing working copy from the first DocxFolders entry that has one.
        /// Otherwise it copies the source into EnsureDocxFolder under the resolved key name,
        /// without overwriting. Any copy error gives null.
        /// </summary>
        public static string ImportDocxTemplate(bool modoAlternativo, string nombreProceso)
        {
            string nombre = ResolveDocxTemplateName(modoAlternativo, nombreProceso);

            foreach (string carpeta in DocxFolders())
            {
                string ruta = Path.Combine(carpeta, nombre);
                if (File.Exists(ruta))
                    return ruta;
            }

            string origen = FindDocxFilePath(nombre);
            if (!string.IsNullOrWhiteSpace(origen) && File.Exists(origen))
            {
                try
                {
                    string destino = Path.Combine(EnsureDocxFolder(), nombre);
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    File.Copy(origen, destino, false);
                    return destino;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Opens a Word file in the application the shell associates with it. A file inside a
        /// source folder is redirected to a working copy first, so the source is never edited.
        /// </summary>
        public static bool OpenDocxFile(string rutaDocx, out string mensaje)
        {
            mensaje = ResourceStrings.C();
            if (string.IsNullOrWhiteSpace(rutaDocx) || !File.Exists(rutaDocx))
            {
                mensaje = ResourceStrings.aDU();
                return false;
            }

            try
            {
                string ruta = rutaDocx;
                // A path containing the AltDocxFolders Documents segment counts as a source path.
                if (StringExtensions.ContainsWithComparison(ruta, ResourceStrings.acN(), StringComparison.OrdinalIgnoreCase))
                {
                    string nombreOrigen = Path.GetFileName(ruta);
                    // Reverse lookup by value finds the key name for the working copy. With no
                    // match, FirstOrDefault yields a pair with a null key, and the source name is
                    // used instead.
                    KeyValuePair<string, string> entrada = DocxFileMap.FirstOrDefault(p => p.Value.Equals(nombreOrigen, StringComparison.OrdinalIgnoreCase));
                    string nombreDestino = !string.IsNullOrWhiteSpace(entrada.Key) ? entrada.Key : nombreOrigen;
                    ruta = Path.Combine(EnsureDocxFolder(), nombreDestino);
                    // An existing working copy is opened as is and never overwritten with the
                    // source.
                    if (!File.Exists(ruta))
                        File.Copy(rutaDocx, ruta, false);
                }

                // Shell execution is what lets a document path, not an executable, be started. It
                // throws if no application is associated, and that ends in the catch below.
                Process.Start(new ProcessStartInfo { FileName = ruta, UseShellExecute = true });
                mensaje = ResourceStrings.aDu() + ruta + ResourceStrings.aDV();
                return true;
            }
            catch (Exception ex)
            {
                mensaje = ResourceStrings.aDv() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Word counterpart of TryImportDwt. It overwrites the editable file with its source from
        /// AltDocxFolders, or writes it into the working Word folder when the target does not
        /// exist.
        /// </summary>
        public static bool CopyEditableTemplate(string rutaEditable, out string mensaje)
        {
            mensaje = ResourceStrings.C();
            if (string.IsNullOrWhiteSpace(rutaEditable))
            {
                mensaje = ResourceStrings.aDW();
                return false;
            }

            string nombre = Path.GetFileName(rutaEditable);
            string origen = FindDocxFilePath(nombre);
            if (string.IsNullOrWhiteSpace(origen) || !File.Exists(origen))
            {
                mensaje = ResourceStrings.aDw() + nombre;
                return false;
            }

            try
            {
                // An existing target is replaced in place. A missing one is recreated in the
                // working folder under its file name.
                string destino = File.Exists(rutaEditable) ? rutaEditable : Path.Combine(EnsureDocxFolder(), nombre);
                Directory.CreateDirectory(Path.GetDirectoryName(destino) ?? EnsureDocxFolder());
                File.Copy(origen, destino, true);
                mensaje = ResourceStrings.aDX() + nombre;
                return true;
            }
            catch (Exception ex)
            {
                mensaje = ResourceStrings.aDx() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the product whose folder value equals the normalized code. Because
        /// NormalizeProductCode turns unknown codes into the fourth product's code and the fallback
        /// is also the fourth entry, an unknown code ends up there either way.
        /// </summary>
        public static TemplatePathSet FindProductByCode(string codigo)
        {
            string codigoNormalizado = NormalizeProductCode(codigo);
            return Products.FirstOrDefault(p => p.GetViasFolder().Equals(codigoNormalizado, StringComparison.OrdinalIgnoreCase)) ?? Products[3];
        }

        /// <summary>
        /// The prefix test takes priority. Only when it fails does the product kind decide, through
        /// FindProductByCode, which value is returned.
        /// </summary>
        public static string ResolveTemplateCode(PageSettings ajustes)
        {
            if (StringExtensions.ContainsWithComparison(ajustes.Prefix ?? ResourceStrings.C(), ResourceStrings.VO(), StringComparison.OrdinalIgnoreCase))
                return ResourceStrings.Vo();

            return FindProductByCode(ajustes.Kind).GetMembretesFolder();
        }

        /// <summary>
        /// Maps each accepted alias to its product's canonical code after trimming and
        /// upper-casing. Anything unrecognised, including null, becomes the fourth product's code.
        /// Custom-template records are keyed by these canonical codes, so every reader and writer
        /// must normalize first.
        /// </summary>
        public static string NormalizeProductCode(string codigo)
        {
            string valor = (codigo ?? ResourceStrings.C()).Trim().ToUpperInvariant();

            if (valor == ResourceStrings.VT() || valor == ResourceStrings.aDY() || valor == ResourceStrings.aDy())
                return ResourceStrings.VT();
            if (valor == ResourceStrings.aad() || valor == ResourceStrings.ada() || valor == ResourceStrings.aDz())
                return ResourceStrings.aad();
            if (valor == ResourceStrings.VS() || valor == ResourceStrings.adB() || valor == ResourceStrings.adA())
                return ResourceStrings.VS();
            if (valor == ResourceStrings.Vs() || valor == ResourceStrings.adb() || valor == ResourceStrings.aDZ() || valor == ResourceStrings.aaX())
                return ResourceStrings.Vs();

            return ResourceStrings.Vs();
        }

        /// <summary>
        /// Reads the settings file from disk on every call; nothing is cached. A missing file,
        /// unreadable JSON or a null result gives a new default object. Writers call
        /// LoadTemplateConfigForUpdate directly, so read errors reach them.
        /// </summary>
        public static ConfigPlantillasSflp LoadTemplateConfig()
        {
            try
            {
                return LoadTemplateConfigForUpdate();
            }
            catch
            {
            }

            return new ConfigPlantillasSflp();
        }

        /// <summary>
        /// Reads the settings file for a change that is saved back. Unlike LoadTemplateConfig, a
        /// read or parse error reaches the caller, so the save never replaces a file it could not read.
        /// </summary>
        private static ConfigPlantillasSflp LoadTemplateConfigForUpdate()
        {
            if (!File.Exists(ConfigFilePath))
                return new ConfigPlantillasSflp();
            ConfigPlantillasSflp configuracion = JsonSerializer.Deserialize<ConfigPlantillasSflp>(File.ReadAllText(ConfigFilePath), JsonOptions) ?? new ConfigPlantillasSflp();
            // Dictionaries absent from the JSON are replaced with case-insensitive ones, so
            // callers can index them without null checks.
            if (configuracion.Personalizadas == null)
                configuracion.Personalizadas = new Dictionary<string, RegistroPlantillaPersonalizada>(StringComparer.OrdinalIgnoreCase);
            if (configuracion.MemoriasPersonalizadas == null)
                configuracion.MemoriasPersonalizadas = new Dictionary<string, RegistroPlantillaPersonalizada>(StringComparer.OrdinalIgnoreCase);
            return configuracion;
        }

        /// <summary>
        /// Writes the whole object, replacing the file. Errors are passed on to the caller.
        /// </summary>
        public static void SaveTemplateConfig(ConfigPlantillasSflp configuracion)
        {
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(ConfigFilePath, JsonSerializer.Serialize(configuracion, JsonOptions));
        }

        /// <summary>
        /// Finds the drawing to use for a product code, optionally for a paper format. An enabled
        /// record is tried first: a format-specific DWT, then DWG, beside the recorded file, then
        /// the recorded file itself. A record marked disabled stops the search with false. With no
        /// record, or an enabled record whose files are all missing, each SflpFolders entry is
        /// searched in turn.
        /// </summary>
        public static bool TryGetCustomTemplate(string codigo, out string ruta, string formatoPapel = null)
        {
            ruta = ResourceStrings.C();
            string codigoNormalizado = NormalizeProductCode(codigo);
            // The format is trimmed and upper-cased, so "a3 " and "A3" build the same name.
            // Example: code X and format a3 give X + separator + "A3" + extension.
            string formato = (formatoPapel ?? ResourceStrings.C()).Trim().ToUpperInvariant();

            // When no record exists, registro stays null and desactivada is false, so the folder
            // search below still runs.
            bool desactivada = LoadTemplateConfig().Personalizadas.TryGetValue(codigoNormalizado, out RegistroPlantillaPersonalizada registro) && !registro.UsarComoPredefinida;

            if (registro != null && registro.UsarComoPredefinida && !string.IsNullOrWhiteSpace(registro.RutaArchivo))
            {
                if (!string.IsNullOrEmpty(formato))
                {
                    string carpetaRegistro = Path.GetDirectoryName(registro.RutaArchivo) ?? ResourceStrings.C();
                    string rutaDwt = Path.Combine(carpetaRegistro, codigoNormalizado + ResourceStrings.Ot() + formato + ResourceStrings.aAW());
                    if (File.Exists(rutaDwt))
                    {
                        ruta = rutaDwt;
                        return true;
                    }

                    string rutaDwg = Path.Combine(carpetaRegistro, codigoNormalizado + ResourceStrings.Ot() + formato + ResourceStrings.ig());
                    if (File.Exists(rutaDwg))
                    {
                        ruta = rutaDwg;
                        return true;
                    }
                }

                if (File.Exists(registro.RutaArchivo))
                {
                    ruta = registro.RutaArchivo;
                    return true;
                }
            }

            // A reset record deliberately hides the default files in the working folders, not only
            // the registered path.
            if (desactivada)
                return false;

            // Within each folder the order is format DWT, format DWG, base DWT, base DWG. A base
            // file in an earlier folder therefore loses to a format file in the same folder but
            // beats any file in later folders.
            foreach (string carpeta in SflpFolders())
            {
                if (!Directory.Exists(carpeta))
                    continue;

                if (!string.IsNullOrEmpty(formato))
                {
                    string rutaFormatoDwt = Path.Combine(carpeta, codigoNormalizado + ResourceStrings.Ot() + formato + ResourceStrings.aAW());
                    if (File.Exists(rutaFormatoDwt))
                    {
                        ruta = rutaFormatoDwt;
                        return true;
                    }

                    string rutaFormatoDwg = Path.Combine(carpeta, codigoNormalizado + ResourceStrings.Ot() + formato + ResourceStrings.ig());
                    if (File.Exists(rutaFormatoDwg))
                    {
                        ruta = rutaFormatoDwg;
                        return true;
                    }
                }

                string rutaDwtBase = Path.Combine(carpeta, codigoNormalizado + ResourceStrings.aAW());
                if (File.Exists(rutaDwtBase))
                {
                    ruta = rutaDwtBase;
                    return true;
                }

                string rutaDwgBase = Path.Combine(carpeta, codigoNormalizado + ResourceStrings.ig());
                if (File.Exists(rutaDwgBase))
                {
                    ruta = rutaDwgBase;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Replaces the record for the normalized code, marks it enabled and stamps the current
        /// local time. Each call loads the settings, changes one entry and saves everything. Two
        /// overlapping calls can therefore lose one of the updates.
        /// </summary>
        public static void RegisterCustomTemplate(string codigo, string ruta, string formatoPapel, bool horizontal)
        {
            string codigoNormalizado = NormalizeProductCode(codigo);
            ConfigPlantillasSflp configuracion = LoadTemplateConfigForUpdate();
            configuracion.Personalizadas[codigoNormalizado] = new RegistroPlantillaPersonalizada
            {
                Codigo = codigoNormalizado,
                RutaArchivo = ruta,
                UsarComoPredefinida = true,
                FormatoPapel = formatoPapel,
                Horizontal = horizontal,
                UltimaEdicionIso = DateTime.Now.ToString(ResourceStrings.adC())
            };
            SaveTemplateConfig(configuracion);
        }

        /// <summary>
        /// Stores a disabled record with no path rather than deleting the entry. That makes
        /// TryGetCustomTemplate return false without falling back to files in the working folders.
        /// It reports failure when the settings cannot be read or saved.
        /// </summary>
        public static bool ResetCustomTemplate(string codigo, out string mensaje)
        {
            string codigoNormalizado = NormalizeProductCode(codigo);
            try
            {
                ConfigPlantillasSflp configuracion = LoadTemplateConfigForUpdate();
                configuracion.Personalizadas[codigoNormalizado] = new RegistroPlantillaPersonalizada
                {
                    Codigo = codigoNormalizado,
                    RutaArchivo = ResourceStrings.C(),
                    UsarComoPredefinida = false,
                    UltimaEdicionIso = DateTime.Now.ToString(ResourceStrings.adC())
                };
                SaveTemplateConfig(configuracion);
            }
            catch (Exception ex)
            {
                mensaje = ex.Message;
                return false;
            }
            mensaje = ResourceStrings.adc() + codigoNormalizado + ResourceStrings.adD();
            return true;
        }

        /// <summary>
        /// Opens a product drawing in the host, or switches to it if it is already open. The file
        /// comes from one of three places: an existing external path; the user's custom template;
        /// or a default file in the working folder, generated by TitleBlockDrawer.ExportDrawing
        /// when it is missing. ruta receives the path that was opened.
        /// </summary>
        public static bool OpenDwtDocument(string codigo, string formatoPapel, bool horizontal, string rutaDwtExterna, out string ruta, out string mensaje)
        {
            ruta = ResourceStrings.C();
            mensaje = ResourceStrings.C();

            try
            {
                string codigoNormalizado = NormalizeProductCode(codigo);
                // Called even when an external path is supplied, so the working folder is created
                // in every case.
                string carpeta = EnsureSflpFolder();
                string destino;

                if (!string.IsNullOrWhiteSpace(rutaDwtExterna) && File.Exists(rutaDwtExterna))
                {
                    // A path inside a DWT source folder is copied into the working folder under
                    // its DwtFileMap key name. An existing copy there is kept, so the source is
                    // never opened for editing and earlier edits survive.
                    if (StringExtensions.ContainsWithComparison(rutaDwtExterna, ResourceStrings.aci(), StringComparison.OrdinalIgnoreCase))
                    {
                        string nombreExterno = Path.GetFileName(rutaDwtExterna);
                        KeyValuePair<string, string> entrada = DwtFileMap.FirstOrDefault(p => p.Value.Equals(nombreExterno, StringComparison.OrdinalIgnoreCase));
                        string nombreDestino = !string.IsNullOrWhiteSpace(entrada.Key) ? entrada.Key : nombreExterno;
                        destino = Path.Combine(carpeta, nombreDestino);
                        if (!File.Exists(destino))
                            File.Copy(rutaDwtExterna, destino, false);
                    }
                    else
                    {
                        // Any other external file is opened where it is. It is not registered as
                        // the product's custom template.
                        destino = rutaDwtExterna;
                    }
                }
                else
                {
                    // Default working file for the code, which stays the target when no custom
                    // template exists.
                    destino = Path.Combine(carpeta, codigoNormalizado + ResourceStrings.aAW());
                    if (TryGetCustomTemplate(codigoNormalizado, out string personalizada, formatoPapel) && File.Exists(personalizada))
                    {
                        destino = personalizada;
                    }
                    else if (!File.Exists(destino) && !TitleBlockDrawer.ExportDrawing(codigoNormalizado, formatoPapel, horizontal, destino, out string error))
                    {
                        mensaje = error;
                        return false;
                    }

                    // Registering whatever was chosen makes the next call find it first through
                    // TryGetCustomTemplate. This also turns a disabled record back on.
                    RegisterCustomTemplate(codigoNormalizado, destino, formatoPapel, horizontal);
                }

                Document abierto = null;
                // Compares the full path with each open document's name, ignoring case, so the
                // same file is not opened twice.
                foreach (Document documento in Application.DocumentManager)
                {
                    if (string.Equals(documento.Name, destino, StringComparison.OrdinalIgnoreCase))
                    {
                        abierto = documento;
                        break;
                    }
                }

                if (abierto != null)
                    Application.DocumentManager.MdiActiveDocument = abierto;
                else
                    Application.DocumentManager.Open(destino, false);

                ruta = destino;
                mensaje = ResourceStrings.add() + destino + ResourceStrings.adE();
                return true;
            }
            catch (Exception ex)
            {
                mensaje = ResourceStrings.ade() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Saves the active drawing as the product's default working file and registers it, so it
        /// becomes the custom template for later opens. It fails with a message when no document is
        /// active.
        /// </summary>
        public static bool SaveActiveDocumentAs(string codigo, string formatoPapel, bool horizontal, out string ruta, out string mensaje)
        {
            ruta = ResourceStrings.C();
            mensaje = ResourceStrings.C();

            Document documento = Application.DocumentManager.MdiActiveDocument;
            if (documento == null)
            {
                mensaje = ResourceStrings.adF();
                return false;
            }

            try
            {
                string codigoNormalizado = NormalizeProductCode(codigo);
                string carpeta = EnsureSflpFolder();
                ruta = Path.Combine(carpeta, codigoNormalizado + ResourceStrings.aAW());

                // The document is locked while its database is written, as the host requires for
                // changes made outside a command's own document context.
                using (documento.LockDocument())
                {
                    // Overwrites any existing default file for that code in the working folder.
                    documento.Database.SaveAs(ruta, DwgVersion.AC1032);
                }

                RegisterCustomTemplate(codigoNormalizado, ruta, formatoPapel, horizontal);
                mensaje = ResourceStrings.adf() + codigoNormalizado + ResourceStrings.VQ() + ruta + ResourceStrings.adG();
                return true;
            }
            catch (Exception ex)
            {
                mensaje = ResourceStrings.adg() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Word counterpart of TryGetCustomTemplate for report templates. The code is only trimmed
        /// and upper-cased, not passed through NormalizeProductCode, so its records use their own
        /// key space. An enabled record counts only if its file exists. A disabled one stops the
        /// search. Otherwise the first DocxFolders entry holding code + extension wins.
        /// </summary>
        public static bool TryGetMemoryTemplate(string codigo, out string ruta)
        {
            ruta = ResourceStrings.C();
            string codigoMemoria = (codigo ?? ResourceStrings.Ya()).Trim().ToUpperInvariant();

            bool desactivada = LoadTemplateConfig().MemoriasPersonalizadas.TryGetValue(codigoMemoria, out RegistroPlantillaPersonalizada registro) && !registro.UsarComoPredefinida;

            if (registro != null && registro.UsarComoPredefinida && !string.IsNullOrWhiteSpace(registro.RutaArchivo) && File.Exists(registro.RutaArchivo))
            {
                ruta = registro.RutaArchivo;
                return true;
            }

            if (desactivada)
                return false;

            foreach (string carpeta in DocxFolders())
            {
                if (!Directory.Exists(carpeta))
                    continue;

                string candidata = Path.Combine(carpeta, codigoMemoria + ResourceStrings.bp());
                if (File.Exists(candidata))
                {
                    ruta = candidata;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds or makes the report template for a code, registers it as that code's enabled
        /// template and opens it through the shell. When no custom template exists and the default
        /// file is missing, ReportExporter.ExportSimpleReport generates it, and its error text is
        /// returned on failure.
        /// </summary>
        public static bool ImportMemoryTemplate(string codigo, out string ruta, out string mensaje)
        {
            ruta = ResourceStrings.C();
            mensaje = ResourceStrings.C();

            try
            {
                string codigoMemoria = (codigo ?? ResourceStrings.Ya()).Trim().ToUpperInvariant();
                string destino = Path.Combine(EnsureDocxFolder(), codigoMemoria + ResourceStrings.bp());

                if (TryGetMemoryTemplate(codigoMemoria, out string personalizada) && File.Exists(personalizada))
                {
                    destino = personalizada;
                }
                else if (!File.Exists(destino) && !ReportExporter.ExportSimpleReport(codigoMemoria, destino, out string error))
                {
                    mensaje = error;
                    return false;
                }

                // The record is saved before the file is opened. If opening throws, the
                // registration is still kept, but the method returns false.
                ConfigPlantillasSflp configuracion = LoadTemplateConfigForUpdate();
                configuracion.MemoriasPersonalizadas[codigoMemoria] = new RegistroPlantillaPersonalizada
                {
                    Codigo = codigoMemoria,
                    RutaArchivo = destino,
                    UsarComoPredefinida = true,
                    UltimaEdicionIso = DateTime.Now.ToString(ResourceStrings.adC())
                };
                SaveTemplateConfig(configuracion);

                Process.Start(new ProcessStartInfo { FileName = destino, UseShellExecute = true });
                ruta = destino;
                mensaje = ResourceStrings.adH() + codigoMemoria + ResourceStrings.adh() + destino + ResourceStrings.adI();
                return true;
            }
            catch (Exception ex)
            {
                mensaje = ResourceStrings.adi() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Like ResetCustomTemplate, it writes a disabled record instead of removing the entry, so
        /// TryGetMemoryTemplate will not fall back to folder files for this code.
        /// </summary>
        public static bool ResetMemoryTemplate(string codigo, out string mensaje)
        {
            string codigoMemoria = (codigo ?? ResourceStrings.Ya()).Trim().ToUpperInvariant();
            try
            {
                ConfigPlantillasSflp configuracion = LoadTemplateConfigForUpdate();
                configuracion.MemoriasPersonalizadas[codigoMemoria] = new RegistroPlantillaPersonalizada
                {
                    Codigo = codigoMemoria,
                    RutaArchivo = ResourceStrings.C(),
                    UsarComoPredefinida = false,
                    UltimaEdicionIso = DateTime.Now.ToString(ResourceStrings.adC())
                };
                SaveTemplateConfig(configuracion);
            }
            catch (Exception ex)
            {
                mensaje = ex.Message;
                return false;
            }
            mensaje = ResourceStrings.adJ() + codigoMemoria + ResourceStrings.adj();
            return true;
        }

        /// <summary>
        /// Builds three name variants for a template type and orientation. The DWT name is tried in
        /// DwtFolders, the exact product name in SflpFolders, and the base name with three
        /// extensions in both. The type is matched exactly after trimming and upper-casing; any
        /// other value, null included, takes the last branch.
        /// </summary>
        public static string FindTemplateFile(string tipo, bool horizontal, bool priorizarSflp = false)
        {
            string sufijoDwt = horizontal ? ResourceStrings.Pm() : ResourceStrings.gz();
            string sufijoProducto = horizontal ? ResourceStrings.zJ() : ResourceStrings.zi();
            string sufijoBase = horizontal ? ResourceStrings.Dk() : ResourceStrings.DK();
            string tipoNormalizado = (tipo ?? ResourceStrings.aCE()).Trim().ToUpperInvariant();

            string nombreDwt;
            string nombreExacto;
            string nombreBase;
            if (tipoNormalizado == ResourceStrings.Qq())
            {
                nombreDwt = ResourceStrings.adK() + sufijoDwt + ResourceStrings.aAW();
                nombreExacto = ResourceStrings.adk() + sufijoProducto + ResourceStrings.acV();
                nombreBase = ResourceStrings.adL() + sufijoBase + ResourceStrings.adl();
            }
            else if (tipoNormalizado == ResourceStrings.aCe())
            {
                nombreDwt = ResourceStrings.adM() + sufijoDwt + ResourceStrings.aAW();
                nombreExacto = ResourceStrings.adm() + sufijoProducto + ResourceStrings.acV();
                nombreBase = ResourceStrings.adN() + sufijoBase + ResourceStrings.adl();
            }
            else
            {
                nombreDwt = ResourceStrings.adn() + sufijoDwt + ResourceStrings.aAW();
                nombreExacto = ResourceStrings.adO() + sufijoProducto + ResourceStrings.acV();
                nombreBase = ResourceStrings.ado() + sufijoBase + ResourceStrings.adl();
            }

            // In each working folder, the exact name is tried before the three base-name variants,
            // and the first existing file ends the search.
            string BuscarEnSflp()
            {
                // Distinct removes folders listed twice, so the same folder is not probed again.
                foreach (string carpeta in SflpFolders().Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!Directory.Exists(carpeta))
                        continue;

                    string exacta = Path.Combine(carpeta, nombreExacto);
                    if (File.Exists(exacta))
                        return exacta;

                    foreach (string extension in new[] { ResourceStrings.aAW(), ResourceStrings.iH(), ResourceStrings.ig() })
                    {
                        string candidata = Path.Combine(carpeta, nombreBase + extension);
                        if (File.Exists(candidata))
                            return candidata;
                    }
                }

                return null;
            }

            // Same pattern over the DWT source folders, with the DWT name tried first.
            string BuscarEnDwt()
            {
                foreach (string carpeta in DwtFolders().Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!Directory.Exists(carpeta))
                        continue;

                    string exacta = Path.Combine(carpeta, nombreDwt);
                    if (File.Exists(exacta))
                        return exacta;

                    foreach (string extension in new[] { ResourceStrings.aAW(), ResourceStrings.iH(), ResourceStrings.ig() })
                    {
                        string candidata = Path.Combine(carpeta, nombreBase + extension);
                        if (File.Exists(candidata))
                            return candidata;
                    }
                }

                return null;
            }

            string ruta;
            // By default the source folders win and the working folders are the fallback. Setting
            // priorizarSflp reverses that order. Null means neither search found a file.
            if (!priorizarSflp)
            {
                ruta = BuscarEnDwt();
                if (ruta == null)
                    return BuscarEnSflp();
            }
            else
            {
                ruta = BuscarEnSflp() ?? BuscarEnDwt();
            }

            return ruta;
        }
    }
}
