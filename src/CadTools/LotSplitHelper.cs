/*
 * Computes text sizes for a sheet type and drawing scale, and keeps the lot-division settings in a
 * JSON file under the user's roaming application-data folder. LoadConfig reads the file and
 * normalizes what it reads. SaveConfig normalizes and writes, and CreateDefaultConfig writes a
 * fresh default object through SaveConfig. NormalizeConfig is the one place where settings get
 * defaults and ranges, so values read from disk and values about to be written both pass through
 * it. CreateTextStyles then ensures the text styles named in a config exist in the drawing
 * database, within the caller's transaction.
 */
using System;
using System.IO;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using App;
using TORRINOR;
using Resources;

namespace CadTools
{
    public static class LotSplitHelper
    {
        /// <summary>
        /// The folder is a subfolder of the roaming application-data folder, and the file sits
        /// inside it; both paths are computed once, when the class is first used.
        /// </summary>
        private static readonly string FolderConfig = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ResourceStrings.Hd());
        private static readonly string ArchivoConfig = Path.Combine(FolderConfig, ResourceStrings.HE());
        /// <summary>
        /// Shared by reading and writing: indented output keeps the file readable when edited by
        /// hand, and case-insensitive property matching lets it load when key casing differs from
        /// the property names.
        /// </summary>
        private static readonly JsonSerializerOptions Opciones = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Turns a sheet type and scale into text heights in paper millimetres, rounded to two
        /// decimals, plus a summary text that also gives some heights in model metres.
        /// </summary>
        public static LayoutSettings BuildScaleResult(string sheetTypeText, double scaleValue)
        {
            // Blank input falls back to the ResourceStrings.be() sheet type; other text is trimmed
            // and upper-cased before the comparisons below.
            string sheetType = string.IsNullOrWhiteSpace(sheetTypeText)
                ? ResourceStrings.be()
                : sheetTypeText.Trim().ToUpperInvariant();
            // A zero or negative scale becomes 500. At scale 500 one paper millimetre covers 0.5
            // m, which is the factor metersPerMm applies in the summary.
            double scale = scaleValue > 0 ? scaleValue : 500.0;
            double metersPerMm = scale / 1000.0;
            double scaleFactor;
            double factor;
            double titleHeight;
            double labelHeight;
            double distanceHeight;
            double gridCoordinateHeight;
            double gridLotHeight;
            double gridLineWidth;
            double tableHeight;
            double textHeight;
            string summary;

            // Five recognised sheet types get factors from 0.85 to 1.45. Any other text gets
            // factor 1.0 but is still reported as the sheet type.
            double sheetFactor = sheetType == ResourceStrings.bF() ? 0.85 :
                sheetType == ResourceStrings.be() ? 1.0 :
                sheetType == ResourceStrings.bE() ? 1.15 :
                sheetType == ResourceStrings.bd() ? 1.30 :
                sheetType == ResourceStrings.bD() ? 1.45 : 1.0;

            // Scale adjustment: 10000 or more enlarges text by 5%, 100 or less shrinks it by 6%,
            // and anything between leaves it unchanged.
            scaleFactor = scale >= 10000 ? 1.05 : scale <= 100 ? 0.94 : 1.0;
            factor = sheetFactor * scaleFactor;
            // Each height is its base size times the combined factor, rounded to two decimals.
            // Example: a ResourceStrings.bD() sheet at scale 500 gives factor 1.30 × 1.0, so
            // titleHeight = 2.1 × 1.30 = 2.73 mm, which the summary shows as 1.365 m.
            titleHeight = Math.Round(2.1 * factor, 2);
            labelHeight = Math.Round(1.7 * factor, 2);
            distanceHeight = Math.Round(1.35 * factor, 2);
            gridCoordinateHeight = Math.Round(2.0 * factor, 2);
            gridLotHeight = Math.Round(1.8 * factor, 2);
            gridLineWidth = Math.Round(0.55 * factor, 2);
            tableHeight = Math.Round(2.3 * factor, 2);
            textHeight = Math.Round(1.8 * factor, 2);

            // Two format strings are joined. The first takes the sheet type, the scale and the
            // title height in mm and m. The second takes the grid coordinate and label heights in
            // mm and m.
            summary = string.Format(
                ResourceStrings.Hc(),
                sheetType,
                scale,
                titleHeight,
                titleHeight * metersPerMm) +
                string.Format(
                    ResourceStrings.HD(),
                    gridCoordinateHeight,
                    gridCoordinateHeight * metersPerMm,
                    labelHeight,
                    labelHeight * metersPerMm);

            // Callers must read each height from the field it is assigned to here: title height in
            // MarginLeft, label height in MarginRight, and so on down to text height in OffsetY,
            // with the summary in FrameStyle.
            return new LayoutSettings
            {
                SheetType = sheetType,
                Scale = scale,
                MarginLeft = titleHeight,
                MarginRight = labelHeight,
                MarginTop = distanceHeight,
                MarginBottom = gridCoordinateHeight,
                FrameWidth = gridLotHeight,
                FrameHeight = gridLineWidth,
                OffsetX = tableHeight,
                OffsetY = textHeight,
                FrameStyle = summary
            };
        }

        /// <summary>
        /// Returns a normalized config from disk, or a fresh default object when the file is
        /// missing, holds JSON null, or reading or parsing throws. The empty catch lets no error
        /// reach the caller, and the default is not written back.
        /// </summary>
        public static ConfigLotizarDividir LoadConfig()
        {
            try
            {
                if (File.Exists(ArchivoConfig))
                {
                    ConfigLotizarDividir loaded = JsonSerializer.Deserialize<ConfigLotizarDividir>(
                        File.ReadAllText(ArchivoConfig),
                        Opciones);
                    if (loaded != null)
                    {
                        return NormalizeConfig(loaded);
                    }
                }
            }
            catch
            {
            }

            return new ConfigLotizarDividir();
        }

        /// <summary>
        /// Creates the folder first so the write has somewhere to go. NormalizeConfig changes the
        /// passed object in place, so the caller's config holds the corrected values after this
        /// call. Unlike LoadConfig, I/O and serialization exceptions propagate, and a null config
        /// throws inside NormalizeConfig.
        /// </summary>
        public static void SaveConfig(ConfigLotizarDividir config)
        {
            Directory.CreateDirectory(FolderConfig);
            string json = JsonSerializer.Serialize(NormalizeConfig(config), Opciones);
            File.WriteAllText(ArchivoConfig, json);
        }

        /// <summary>
        /// Overwrites any existing settings file with the defaults and returns that same object,
        /// already normalized by SaveConfig.
        /// </summary>
        public static ConfigLotizarDividir CreateDefaultConfig()
        {
            var config = new ConfigLotizarDividir();
            SaveConfig(config);
            return config;
        }

        /// <summary>
        /// Mutates and returns the same instance. Most numeric settings take their default when at
        /// or below zero and are then passed to Utilities.Clamp with the bounds shown. Text
        /// settings fall back when blank and are otherwise trimmed. Example: AlturaRotuloMm 0
        /// becomes 2.6, and 40 is limited to 25.
        /// </summary>
        public static ConfigLotizarDividir NormalizeConfig(ConfigLotizarDividir config)
        {
            config.TipoHojaReferencia = string.IsNullOrWhiteSpace(config.TipoHojaReferencia)
                ? ResourceStrings.be()
                : config.TipoHojaReferencia.Trim().ToUpperInvariant();
            // The scale falls back to 500, the same default BuildScaleResult uses, and is then
            // kept within 1 to 200000.
            config.EscalaReferencia = Utilities.Clamp(config.EscalaReferencia <= 0 ? 500.0 : config.EscalaReferencia, 1.0, 200000.0);

            config.EstiloTextoRotulo = string.IsNullOrWhiteSpace(config.EstiloTextoRotulo) ? ResourceStrings.gx() : config.EstiloTextoRotulo.Trim();
            config.FuenteRotulo = string.IsNullOrWhiteSpace(config.FuenteRotulo) ? ResourceStrings.gY() : config.FuenteRotulo.Trim();
            config.AlturaRotuloMm = Utilities.Clamp(config.AlturaRotuloMm <= 0 ? 2.6 : config.AlturaRotuloMm, 0.4, 25.0);
            config.ColorRotulo = NormalizeColor(config.ColorRotulo, 7);
            // Only null or empty is replaced, so a prefix made of spaces is kept, and no prefix is
            // trimmed.
            config.PrefijoDefecto = string.IsNullOrEmpty(config.PrefijoDefecto) ? ResourceStrings.gy() : config.PrefijoDefecto;

            config.EstiloTextoDistancias = string.IsNullOrWhiteSpace(config.EstiloTextoDistancias) ? ResourceStrings.gZ() : config.EstiloTextoDistancias.Trim();
            config.FuenteDistancias = string.IsNullOrWhiteSpace(config.FuenteDistancias) ? ResourceStrings.gY() : config.FuenteDistancias.Trim();
            config.AlturaDistanciaMm = Utilities.Clamp(config.AlturaDistanciaMm <= 0 ? 2.0 : config.AlturaDistanciaMm, 0.4, 25.0);
            config.OffsetDistanciaMm = Utilities.Clamp(config.OffsetDistanciaMm <= 0 ? 1.6 : config.OffsetDistanciaMm, 0.2, 25.0);
            config.ColorDistancias = NormalizeColor(config.ColorDistancias, 5);
            // Only null is replaced; an empty suffix stays as it is.
            config.SufijoDistancias = config.SufijoDistancias ?? ResourceStrings.Gh();

            // A blank prefix is replaced, but a non-blank one is not trimmed, so its spaces stay.
            config.PrefijoVertice = string.IsNullOrWhiteSpace(config.PrefijoVertice) ? ResourceStrings.gz() : config.PrefijoVertice;
            config.EstiloTextoVertices = string.IsNullOrWhiteSpace(config.EstiloTextoVertices) ? ResourceStrings.HA() : config.EstiloTextoVertices.Trim();
            config.FuenteVertices = string.IsNullOrWhiteSpace(config.FuenteVertices) ? ResourceStrings.gY() : config.FuenteVertices.Trim();
            config.AlturaVerticeMm = Utilities.Clamp(config.AlturaVerticeMm <= 0 ? 2.4 : config.AlturaVerticeMm, 0.4, 25.0);
            config.OffsetVerticeMm = Utilities.Clamp(config.OffsetVerticeMm <= 0 ? 2.2 : config.OffsetVerticeMm, 0.2, 25.0);
            config.ColorVertice = NormalizeColor(config.ColorVertice, 1);
            config.RadioMarcaVerticeMm = Utilities.Clamp(config.RadioMarcaVerticeMm <= 0 ? 0.65 : config.RadioMarcaVerticeMm, 0.1, 10.0);
            config.ColorMarcaVertice = NormalizeColor(config.ColorMarcaVertice, 1);

            config.ColorSubloteBorde = NormalizeColor(config.ColorSubloteBorde, 3);
            // Uses < 0 rather than <= 0, so a thickness of exactly zero is kept; only negative
            // values reset to 0.30.
            config.GrosorSubloteMm = Utilities.Clamp(config.GrosorSubloteMm < 0 ? 0.30 : config.GrosorSubloteMm, 0, 5.0);
            config.ColorPredioMatriz = NormalizeColor(config.ColorPredioMatriz, 1);
            config.PatronHatch = string.IsNullOrWhiteSpace(config.PatronHatch) ? ResourceStrings.Ha() : config.PatronHatch.Trim().ToUpperInvariant();
            config.EscalaHatch = Utilities.Clamp(config.EscalaHatch <= 0 ? 1.0 : config.EscalaHatch, 0.05, 500.0);
            config.ColorHatch = NormalizeColor(config.ColorHatch, 8);
            // There is no fallback here: transparency is only clamped to 0 to 90.
            config.TransparenciaHatchPorc = Utilities.Clamp(config.TransparenciaHatchPorc, 0, 90);

            config.EstiloTabla = string.IsNullOrWhiteSpace(config.EstiloTabla) ? ResourceStrings.HB() : config.EstiloTabla.Trim();
            config.EstiloTextoTabla = string.IsNullOrWhiteSpace(config.EstiloTextoTabla) ? ResourceStrings.Hb() : config.EstiloTextoTabla.Trim();
            config.FuenteTabla = string.IsNullOrWhiteSpace(config.FuenteTabla) ? ResourceStrings.gY() : config.FuenteTabla.Trim();
            config.AlturaTituloTablaMm = Utilities.Clamp(config.AlturaTituloTablaMm <= 0 ? 2.6 : config.AlturaTituloTablaMm, 0.6, 25.0);
            config.AlturaTextoTablaMm = Utilities.Clamp(config.AlturaTextoTablaMm <= 0 ? 2.0 : config.AlturaTextoTablaMm, 0.5, 20.0);
            config.ColorBordeTabla = NormalizeColor(config.ColorBordeTabla, 250);
            config.ColorTextoTabla = NormalizeColor(config.ColorTextoTabla, 7);
            // Decimal counts are clamped without a default, so 0 becomes 1 for distances and 2 for
            // coordinates.
            config.DecimalesDistancia = Utilities.Clamp(config.DecimalesDistancia, 1, 4);
            config.DecimalesCoordenadas = Utilities.Clamp(config.DecimalesCoordenadas, 2, 6);

            config.FrenteMinimoM = Utilities.Clamp(config.FrenteMinimoM <= 0 ? 6.0 : config.FrenteMinimoM, 1.0, 500.0);
            config.FondoMinimoM = Utilities.Clamp(config.FondoMinimoM <= 0 ? 15.0 : config.FondoMinimoM, 1.0, 1000.0);
            config.AreaMinimaLoteM2 = Utilities.Clamp(config.AreaMinimaLoteM2 <= 0 ? 90.0 : config.AreaMinimaLoteM2, 5.0, 100000.0);
            // Zero is a valid percentage; only a negative value resets to 13, before the 0 to 60
            // range is applied.
            config.PorcentajeAportesRne = Utilities.Clamp(config.PorcentajeAportesRne < 0 ? 13.0 : config.PorcentajeAportesRne, 0.0, 60.0);
            config.TamanoTextoGrillaPeriMm = Utilities.Clamp(config.TamanoTextoGrillaPeriMm <= 0 ? 1.65 : config.TamanoTextoGrillaPeriMm, 0.8, 8.0);
            config.TamanoTextoGrillaUbiMm = Utilities.Clamp(config.TamanoTextoGrillaUbiMm <= 0 ? 1.4 : config.TamanoTextoGrillaUbiMm, 0.8, 6.0);
            config.ColorTextoGrilla = NormalizeColor(config.ColorTextoGrilla, 250);
            config.ColorLineaGrilla = NormalizeColor(config.ColorLineaGrilla, 8);
            config.TipoLineaGrilla = string.IsNullOrWhiteSpace(config.TipoLineaGrilla) ? ResourceStrings.HC() : config.TipoLineaGrilla.Trim().ToUpperInvariant();
            config.EscalaLineaGrilla = Utilities.Clamp(config.EscalaLineaGrilla <= 0 ? 10.0 : config.EscalaLineaGrilla, 0.1, 200.0);
            // Both grid spacing factors default to 0.05 and stay within 0.015 to 0.25.
            config.FactorEspaciadoGrillaPeri = Utilities.Clamp(config.FactorEspaciadoGrillaPeri <= 0 ? 0.05 : config.FactorEspaciadoGrillaPeri, 0.015, 0.25);
            config.FactorEspaciadoGrillaUbi = Utilities.Clamp(config.FactorEspaciadoGrillaUbi <= 0 ? 0.05 : config.FactorEspaciadoGrillaUbi, 0.015, 0.25);

            return config;
        }

        /// <summary>
        /// Accepts AutoCAD color indexes 1 to 255. Anything else, including 0 for ByBlock and 256
        /// for ByLayer, becomes the fallback, so 0 with fallback 7 gives 7.
        /// </summary>
        private static short NormalizeColor(short color, short fallback)
        {
            return color >= 1 && color <= 255 ? color : fallback;
        }

        /// <summary>
        /// Calls StandardsManager.EnsureTextStyle for the label, distance, vertex and table styles
        /// in the caller's transaction, and returns only the table style's ObjectId. The table
        /// style always gets bold and italic off. A normalized config ensures no style name or font
        /// passed here is blank.
        /// </summary>
        public static ObjectId CreateTextStyles(Database db, Transaction tr, ConfigLotizarDividir config)
        {
            StandardsManager.EnsureTextStyle(db, tr, config.EstiloTextoRotulo, config.FuenteRotulo, config.NegritaRotulo, config.CursivaRotulo);
            StandardsManager.EnsureTextStyle(db, tr, config.EstiloTextoDistancias, config.FuenteDistancias, config.NegritaDistancias, config.CursivaDistancias);
            StandardsManager.EnsureTextStyle(db, tr, config.EstiloTextoVertices, config.FuenteVertices, config.NegritaVertices, config.CursivaVertices);
            return StandardsManager.EnsureTextStyle(db, tr, config.EstiloTextoTabla, config.FuenteTabla, false, false);
        }
    }
}
