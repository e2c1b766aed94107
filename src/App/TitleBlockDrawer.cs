/*
 * Finds drawing files in the configured folders, reads each one's sheet layouts into a desktop
 * text report, and recommends a paper format, orientation and scale for a selected closed
 * polyline. FindDrawingFiles feeds WriteLayoutReport, which OpenLayoutReport wraps with a shell
 * open and a dialog. BuildPlotRecommendation and SuggestPaperFormat both read the polyline's
 * extents in a short read-only transaction and size the sheet with GetPaperDimensions.
 * BuildPlotRecommendation scores every format and orientation pair through ComputeViewScale.
 * SuggestPaperFormat keeps the user's scale and takes the first sheet the drawing fits loosely
 * enough.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CadTools;
using Resources;

namespace App
{
    public static partial class TitleBlockDrawer
    {
        /// <summary>
        /// Returns file name and full path pairs for the two search patterns. Names are
        /// de-duplicated case-insensitively, so a name seen earlier hides same-named files in later
        /// folders.
        /// </summary>
        public static List<(string nombre, string ruta)> FindDrawingFiles()
        {
            var (a, b) = (new List<(string, string)>(), new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            // Folders are tried in DrawingFolders order. Within a folder, results are sorted by
            // file name.
            foreach (var c in DrawingFolders.Where(cor => Directory.Exists(cor)))
            {
                if (!Directory.Exists(c)) continue;
                foreach (var d in Directory.GetFiles(c, ResourceStrings.Zt()).Concat(Directory.GetFiles(c, ResourceStrings.ZU())).OrderBy(cos => Path.GetFileName(cos), StringComparer.OrdinalIgnoreCase))
                {
                    var e = Path.GetFileName(d);
                    if (b.Add(e)) a.Add((e, d));
                }
                // Stops at the first folder that yields any file, so later folders are not
                // searched once one has matches.
                if (a.Count > 0) return a;
            }
            // Scans every existing folder and keeps all results. Here the sort key is the full
            // path rather than the file name.
            foreach (var f in DrawingFolders)
            {
                if (!Directory.Exists(f)) continue;
                foreach (var g in Directory.GetFiles(f, ResourceStrings.Zt()).Concat(Directory.GetFiles(f, ResourceStrings.ZU())).OrderBy(cot => cot, StringComparer.OrdinalIgnoreCase))                {
                    var h = Path.GetFileName(g);
                    if (b.Add(h)) a.Add((h, g));
                }
            }
            return a;
        }

        /// <summary>
        /// Returns false with a message in m when no drawing files are found; otherwise writes the
        /// report to r and returns true. r is set before the search, so callers get the target path
        /// in both cases.
        /// </summary>
        public static bool WriteLayoutReport(out string r, out string m)
        {
            r = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ResourceStrings.Zu());
            m = ResourceStrings.C();
            var f = FindDrawingFiles();
            if (f.Count == 0) { m = ResourceStrings.ZV(); return false; }
            
            var sb = new StringBuilder();
            sb.AppendLine(ResourceStrings.Zv()); sb.AppendLine(ResourceStrings.ZW()); sb.AppendLine(string.Format(ResourceStrings.Zw(), DateTime.Now, f.Count)); sb.AppendLine(ResourceStrings.Zv());
            foreach (var d in f)
            {
                var (n, p) = (d.nombre, d.ruta);
                sb.AppendLine(); sb.AppendLine(ResourceStrings.ZX() + n); sb.AppendLine(ResourceStrings.Zx() + p);
                try
                {
                    // Each drawing is read into a side database that is not opened as an editor
                    // document. An exception from any file is written into that file's section,
                    // and the loop goes on to the next file.
                    using (var ad = new Database(false, true))
                    {
                        ad.ReadDwgFile(p, Autodesk.AutoCAD.DatabaseServices.FileOpenMode.OpenForReadAndAllShare, true, ResourceStrings.C());
                        using (var t = ad.TransactionManager.StartTransaction())
                        {
                            foreach (DBDictionaryEntry e in (DBDictionary)t.GetObject(ad.LayoutDictionaryId, OpenMode.ForRead))
                            {
                                // Layouts whose key matches this resource string are left out of
                                // the report.
                                if (e.Key.Equals(ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase)) continue;
                                var l = (Layout)t.GetObject(e.Value, OpenMode.ForRead);
                                var b = (BlockTableRecord)t.GetObject(l.BlockTableRecordId, OpenMode.ForRead);
                                sb.AppendLine(ResourceStrings.ZY() + l.LayoutName + ResourceStrings.Zy() + l.CanonicalMediaName + ResourceStrings.ZZ() + l.PlotConfigurationName);
                                
                                // The extents start inverted, so the first entity with extents
                                // sets all four bounds.
                                var (xMin, yMin, xMax, yMax) = (double.MaxValue, double.MaxValue, double.MinValue, double.MinValue);
                                var (vpL, attL, txtL) = (new List<string>(), new List<string>(), new List<string>());

                                foreach (ObjectId id in b)
                                {
                                    var ent = t.GetObject(id, OpenMode.ForRead) as Entity;
                                    if (ent == null || ent.IsErased) continue;
                                    // Entities that throw when asked for GeometricExtents are
                                    // still listed below; they just don't widen the bounds.
                                    try { var ext = ent.GeometricExtents; if (ext.MinPoint.X < xMin) xMin = ext.MinPoint.X; if (ext.MinPoint.Y < yMin) yMin = ext.MinPoint.Y; if (ext.MaxPoint.X > xMax) xMax = ext.MaxPoint.X; if (ext.MaxPoint.Y > yMax) yMax = ext.MaxPoint.Y; } catch { }

                                    // Viewport number 1 and viewports 1200 units wide or wider are
                                    // not listed. Text lines are capped at 30, counted across
                                    // single-line and multiline text together.
                                    if (ent is Viewport vp && vp.Number != 1 && vp.Width < 1200) vpL.Add(string.Format(ResourceStrings.Zz(), vp.Number, vp.CenterPoint.X, vp.CenterPoint.Y, vp.Width, vp.Height, vp.Layer));
                                    else if (ent is BlockReference br) { var bn = br.Name; try { bn = ((BlockTableRecord)t.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead)).Name; } catch { }
                                        var a = new List<string>(); foreach (ObjectId ai in br.AttributeCollection) if (t.GetObject(ai, OpenMode.ForRead) is AttributeReference ar) a.Add(ar.Tag + ResourceStrings.zA() + ar.TextString + ResourceStrings.ki());
                                        var ats = a.Count > 0 ? string.Format(ResourceStrings.zB(), a.Count, string.Join(ResourceStrings.aS(), a)) : ResourceStrings.za();
                                        attL.Add(string.Format(ResourceStrings.zb(), bn, br.Position.X, br.Position.Y, ats));
                                    }
                                    else if (ent is DBText txt && txtL.Count < 30) txtL.Add(string.Format(ResourceStrings.zC(), txt.Position.X, txt.Position.Y, txt.TextString));
                                    else if (ent is MText mtx && txtL.Count < 30) { var tx = (mtx.Text ?? ResourceStrings.C()).Replace(ResourceStrings.bX(), ResourceStrings.zc()).Replace(ResourceStrings.aX(), ResourceStrings.zc()); txtL.Add(string.Format(ResourceStrings.zD(), mtx.Location.X, mtx.Location.Y, tx)); }
                                }
                                // The extents line is written only when at least one entity gave a
                                // box with positive width and height.
                                if (xMax > xMin && yMax > yMin) sb.AppendLine(string.Format(ResourceStrings.zd(), xMin, yMin, xMax, yMax, xMax - xMin, yMax - yMin));
                                sb.AppendLine(string.Format(ResourceStrings.zE(), vpL.Count)); foreach (var v in vpL) sb.AppendLine(v);
                                sb.AppendLine(string.Format(ResourceStrings.ze(), attL.Count)); foreach (var a in attL) sb.AppendLine(a);
                                if (txtL.Count > 0) { sb.AppendLine(string.Format(ResourceStrings.zF(), txtL.Count)); foreach (var tl in txtL) sb.AppendLine(tl); }
                            }
                            t.Commit();
                        }
                    }
                }
                catch (System.Exception ex) { sb.AppendLine(ResourceStrings.zf() + ex.Message); }
            }
            // Overwrites any earlier report at the same path.
            File.WriteAllText(r, sb.ToString(), Encoding.UTF8);
            m = string.Format(ResourceStrings.zG(), f.Count, r);
            LotTools.ShowInfo(m);
            return true;
        }

        public static void OpenLayoutReport()
        {
            if (WriteLayoutReport(out var r, out var m))
            {
                // A failure to launch the associated viewer is ignored; the dialog still shows the
                // message.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(r) { UseShellExecute = true }); } catch { }
                
                InfoDialog.Show(ResourceStrings.zg(), ResourceStrings.zH(), m + ResourceStrings.zh(), null, ExportFormat.Text);
            }
            else InfoDialog.Show(ResourceStrings.zg(), ResourceStrings.zI(), m, null, ExportFormat.Json);
        }

        /// <summary>
        /// Scales a fixed sheet size by a per-format multiplier, and unknown or null formats use
        /// multiplier 1.0. For example, the second format in landscape gives 169 × 1.4143 ≈ 239.0
        /// by 136 × 1.4143 ≈ 192.3 mm.
        /// </summary>
        private static (double anchoMm, double altoMm) GetPaperDimensions(string formato, bool esLandscape)
        {
            var baseD = (formato ?? ResourceStrings.bF()).Trim().ToUpperInvariant() switch

            {
                var s when s == ResourceStrings.bF() => 1.0,
                var s when s == ResourceStrings.be() => 1.414285714285714,
                var s when s == ResourceStrings.bE() => 2.0,
                var s when s == ResourceStrings.bd() => 2.82842712474619,
                var s when s == ResourceStrings.bD() => 4.0,
                _ => 1.0
            };

            return esLandscape ? (169.0 * baseD, 136.0 * baseD) : (179.0 * baseD, 107.0 * baseD);
        }

        /// <summary>
        /// currentIso must be non-empty. The chosen scale is the first entry, in list order, that
        /// is not below escalaMin, or the last entry if none qualifies.
        /// </summary>
        private static (double scale, double wMM, double hMM, double fillPercent, double margenTotal) ComputeViewScale(
        string formato, bool esLandscape, double docW, double docH, double marginM, double[] currentIso)
        {
            var (pW, pH) = GetPaperDimensions(formato, esLandscape);
            // escalaMin is the smallest scale at which the drawing spans at most 66% of the sheet
            // in both directions. For docW 100, docH 50 on a 169 × 136 sheet: 100 / 0.11154 ≈
            // 896.5 and 50 / 0.08976 ≈ 557.0, so 896.5.
            var escalaMin = Math.Max(docW / (pW / 1000.0 * 0.66), docH / (pH / 1000.0 * 0.66));

            double finalScale = currentIso[currentIso.Length - 1];
            foreach (var valorIso in currentIso)
            {
                if (valorIso >= escalaMin) { finalScale = valorIso; break; }
            }

            // Sheet size of the drawing in mm at the chosen scale. At scale 1000 the example above
            // gives 100 by 50 mm, and fill = max(100/169, 50/136) ≈ 59.2%.
            double vW = (docW / finalScale) * 1000.0;
            double vH = (docH / finalScale) * 1000.0;
            double fillPercent = (Math.Max(vW / pW, vH / pH)) * 100.0;
            double margenTotal = (marginM / finalScale) * 1000.0;

            return (finalScale, vW, vH, fillPercent, margenTotal);
        }

        /// <summary>
        /// When there is no active document, pId is null or erased, or pId is not a Polyline, the
        /// scores run on a 20 × 20 placeholder with area 400 and 4 vertices.
        /// </summary>
        public static AppSettings BuildPlotRecommendation(ObjectId pId, bool esExtenso, string formatoForzado = null, bool? esLandscapeForzado = null)
        {
            double docW = 20, docH = 20, area = 400, marginM = 20, maxSeg = 20;
            int verts = 4;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null && !pId.IsNull && !pId.IsErased)
            {
                using (var t = doc.Database.TransactionManager.StartTransaction())
                {
                    if (t.GetObject(pId, OpenMode.ForRead) is Polyline pl)
                    {
                        var ext = pl.GeometricExtents;
                        docW = Math.Max(1.0, ext.MaxPoint.X - ext.MinPoint.X);
                        docH = Math.Max(1.0, ext.MaxPoint.Y - ext.MinPoint.Y);
                        area = pl.Area;
                        verts = Math.Max(3, pl.NumberOfVertices);
                        // marginM is the mean segment length (perimeter divided by vertex count).
                        marginM = Math.Max(1.0, pl.Length / verts);

                        var segs = new List<double>();
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                        {
                            var p1 = pl.GetPoint2dAt(i); var p2 = pl.GetPoint2dAt((i + 1) % pl.NumberOfVertices);
                            var d = p1.GetDistanceTo(p2); if (d > 0.05) segs.Add(d);
                        }
                        // Segments of 0.05 or shorter are dropped. The index count / 4 of the
                        // sorted lengths picks a short, lower-quartile segment: with 8 segments it
                        // is index 2, the third shortest.
                        if (segs.Count > 0) { segs.Sort(); maxSeg = segs[Math.Min(segs.Count - 1, segs.Count / 4)]; } else maxSeg = marginM;
                    }
                    t.Commit();
                }
            }

            var currentIso = esExtenso ? MetricScalesCoarse : MetricScalesFine;
            var currentRefList = esExtenso ? ImperialScalesCoarse : ImperialScalesFine;

            var formatosAEvaluar = !string.IsNullOrWhiteSpace(formatoForzado)
                ? new[] { formatoForzado.Trim().ToUpperInvariant() }
                : new[] { ResourceStrings.bF(), ResourceStrings.be(), ResourceStrings.bE() };
                
            string bestFormat = formatosAEvaluar[0];
            // Unless forced, landscape is preferred when the width is at least 90% of the height.
            bool esLandscape = esLandscapeForzado ?? (docW >= docH * 0.9);
            double scale = currentIso[0], fillPercent = 0, wMM = 0, hMM = 0, mejorPuntuacion = double.MinValue;

            var orientacionesAEvaluar = esLandscapeForzado.HasValue ? new[] { esLandscapeForzado.Value } : new[] { true, false };

            foreach (var fmt in formatosAEvaluar)
            {
                foreach (var isLand in orientacionesAEvaluar)
                {
                    var (currentScale, currentW, currentH, currentFillPercent, currentMargen) = ComputeViewScale(fmt, isLand, docW, docH, marginM, currentIso);
                    
                    var (pW, pH) = GetPaperDimensions(fmt, isLand);
                    // Fill scores peak at 48 for 58%. Inside 42–68% each point off costs 0.35,
                    // below 42% 2.6 per point, and above 68% 4.8 per point. Examples: 59.2% gives
                    // 47.58, 30% gives 16.8, 80% gives −9.6.
                    double vFill = currentFillPercent >= 42 && currentFillPercent <= 68 ? (48.0 - 0.35 * Math.Abs(currentFillPercent - 58.0)) : (currentFillPercent < 42 ? (48.0 - 2.6 * (42.0 - currentFillPercent)) : (48.0 - 4.8 * (currentFillPercent - 68.0)));
                    double ratioDoc = docW / Math.Max(0.1, docH); double ratioSheet = pW / Math.Max(0.1, pH);
                    // Penalises aspect mismatch symmetrically in log space. A doc ratio of 2.0 on
                    // a 169/136 ≈ 1.243 sheet gives −10 × ln(1.6095) ≈ −4.76.
                    double penalResAspecto = -10.0 * Math.Abs(Math.Log(Math.Max(0.1, ratioDoc / ratioSheet)));
                    var definitionDINLevel = StandardsManager.CreateScaleProfile(fmt, currentScale);
                    double margenOptimo = Math.Max(11.5, definitionDINLevel.OffsetMm * 5.8 + definitionDINLevel.PrimaryHeightMm * 1.4);
                    double margenRelativo = maxSeg / currentScale * 1000.0;
                    double vMargin = currentMargen >= margenOptimo ? 22.0 : (22.0 - 2.2 * (margenOptimo - currentMargen));
                    // Drawings with more than 6 vertices lose extra margin score when their short
                    // segments come out under 7.5 mm on paper.
                    if (verts > 6 && margenRelativo < 7.5) vMargin -= (7.5 - margenRelativo) * 1.6;
                    
                    double complexityPenalty = 0;
                    // With 20 or more vertices the first format takes both penalties, −21 in
                    // total. The rescue bonus then favours the first and second formats otherwise.
                    if (verts >= 10 && fmt == ResourceStrings.bF()) complexityPenalty -= 9.0;
                    if (verts >= 20) { if (fmt == ResourceStrings.bF() || fmt == ResourceStrings.be()) complexityPenalty -= 12.0; }
                    double rescueBonus = fmt == ResourceStrings.bF() ? 9.0 : (fmt == ResourceStrings.be() ? 4.0 : 0.0);
                    
                    double currentScoreTotal = vFill + penalResAspecto + vMargin + rescueBonus + complexityPenalty;
                    // The comparison is strict, so on ties the earlier candidate wins: earlier
                    // format first, then landscape before portrait.
                    if (currentScoreTotal > mejorPuntuacion)
                    {
                        mejorPuntuacion = currentScoreTotal; bestFormat = fmt; esLandscape = isLand; scale = currentScale;
                        fillPercent = currentFillPercent; wMM = currentW; hMM = currentH;
                    }
                }
            }

            // Reference scale target. For example, a fine scale of 1000 gives max(5000, 10000) =
            // 10000, and the first list entry at or above that is used, or the last entry if none
            // is.
            double baseVp = esExtenso ? Math.Max(10000.0, scale * 5.0) : Math.Max(5000.0, scale * 10.0);
            double bestVp = currentRefList[currentRefList.Length - 1];
            foreach (var vpRef in currentRefList) { if (vpRef >= baseVp) { bestVp = vpRef; break; } }

            string oriStr = esLandscape ? ResourceStrings.zJ() : ResourceStrings.zi();
            string fillStatus = esExtenso ? ResourceStrings.zK() : ResourceStrings.zj();
            var htmlTechResult = string.Format(ResourceStrings.zk(), docW, docH, verts, bestFormat, oriStr) +
                string.Format(ResourceStrings.zL(), fillStatus, scale, bestVp, wMM, hMM);
            var qualityLevel = StandardsManager.CreateScaleProfile(bestFormat, scale);
            var resDxf = ResourceStrings.zl() + string.Format(ResourceStrings.zM(), docW, docH) + string.Format(ResourceStrings.zm(), esExtenso ? string.Format(ResourceStrings.vL(), area / 10000.0, area) : string.Format(ResourceStrings.vk(), area), verts, marginM) + ResourceStrings.zN() + bestFormat + ResourceStrings.Ks() + oriStr + ResourceStrings.zn() + string.Format(ResourceStrings.zO(), scale, wMM, hMM, fillPercent) + string.Format(ResourceStrings.zo(), bestVp) + ResourceStrings.zP() + bestFormat + ResourceStrings.zp() + qualityLevel.Notes.Replace(ResourceStrings.aX(), ResourceStrings.zQ());

            // Passes the chosen values and the two text results to the result object's setters in
            // this order.
            var result = new AppSettings();
            result.Title = bestFormat;
            result.Enabled = esLandscape;
            result.LowerBound = scale;
            result.UpperBound = bestVp;
            result.Ratio = docW;
            result.Offset = docH;
            result.Gain = area;
            result.Bias = marginM;
            result.Limit = fillPercent;
            result.Prefix = htmlTechResult;
            result.Suffix = resDxf;
            return result;
        }

        /// <summary>
        /// Keeps the user's scale fixed and searches for a sheet instead of a scale.
        /// </summary>
        public static (string format, bool isLandscape, double viewportWidth, double viewportHeight, double fillPercent, string htmlResult)
        SuggestPaperFormat(ObjectId pId, double userScale, bool isLandscapeForced)
        {
            // Non-positive scales fall back to 500, and the result is clamped to 10–250000.
            double safeScale = Utilities.Clamp(userScale > 0 ? userScale : 500.0, 10.0, 250000.0);
            double docW = 20, docH = 20;
            int verts = 4;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null && !pId.IsNull && !pId.IsErased)
            {
                using (var t = doc.Database.TransactionManager.StartTransaction())
                {
                    if (t.GetObject(pId, OpenMode.ForRead) is Polyline pl)
                    {
                        var ext = pl.GeometricExtents;
                        docW = Math.Max(1.0, ext.MaxPoint.X - ext.MinPoint.X);
                        docH = Math.Max(1.0, ext.MaxPoint.Y - ext.MinPoint.Y);
                        verts = Math.Max(3, pl.NumberOfVertices);
                    }
                    t.Commit();
                }
            }

            double vpWidthVal = (docW / safeScale) * 1000.0;
            double vpHeightVal = (docH / safeScale) * 1000.0;

            string[] formatosAEvaluar = { ResourceStrings.bF(), ResourceStrings.be(), ResourceStrings.bE(), ResourceStrings.bd(), ResourceStrings.bD() };
            string bestFormat = ResourceStrings.bD();
            bool esLandscape = isLandscapeForced;
            double fillPercent = 100.0;

            foreach (var fmt in formatosAEvaluar)
            {
                // The requested orientation is tried first, then the other one.
                var orientaciones = new[] { isLandscapeForced, !isLandscapeForced };
                bool formatoEncontrado = false;
                foreach (var isLand in orientaciones)
                {
                    var (pW, pH) = GetPaperDimensions(fmt, isLand);
                    double currentFillPercent = Math.Max(vpWidthVal / pW, vpHeightVal / pH) * 100.0;
                    // Takes the first sheet with fill at most 72%. For 100 × 50 at scale 500 (200
                    // × 100 mm), landscape fills 118%, 111.7%, 83.7% and 79.0% on the first two
                    // formats, then 59.2% on the third, which is chosen.
                    if (currentFillPercent <= 72.0)
                    {
                        bestFormat = fmt;
                        esLandscape = isLand;
                        fillPercent = currentFillPercent;
                        formatoEncontrado = true;
                        break;
                    }
                    // When no candidate fits, the last one tried is kept: the final format in the
                    // opposite orientation.
                    bestFormat = fmt;
                    esLandscape = isLand;
                    fillPercent = currentFillPercent;
                }
                if (formatoEncontrado) break;
            }

            string oriStr = esLandscape ? ResourceStrings.zJ() : ResourceStrings.zi();
            // Fill above 80% and fill below 30% each get their own status text.
            string fillStatus = fillPercent > 80.0 ? ResourceStrings.zR() : (fillPercent < 30.0 ? ResourceStrings.zq() : ResourceStrings.C());
            var resultadoForzadoHTML = string.Format(ResourceStrings.zr(), docW, docH, verts, safeScale, bestFormat, oriStr) +
                string.Format(ResourceStrings.zS(), vpWidthVal, vpHeightVal, fillPercent, fillStatus);
            return (bestFormat, esLandscape, vpWidthVal, vpHeightVal, fillPercent, resultadoForzadoHTML);
        }

        /// <summary>
        /// Passes snap on to PlaceNorthArrow and returns its result and its first out value; the
        /// second out value is discarded.
        /// </summary>
        public static bool WriteReportFor(PageSettings snap, out string diffReport)
        {
            return PlaceNorthArrow(snap, out diffReport, out _);
        }
    }
}
