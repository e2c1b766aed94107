/*
 * Holds the defaults for lot division and labelling as settable properties, grouped by feature:
 * general sheet reference, lot labels, perimeter distances, vertex marks, subdivision and hatch,
 * tables, urban minimums and the grid. Text and style names come from ResourceStrings, and colours
 * are short ACI indices. Paper sizes carry an Mm suffix, while the urban minimums use metres and
 * square metres. ToSflpConfig copies only the grid values into a new ConfigSflp.
 */
using Resources;

namespace TORRINOR
{
    /// <summary>
    /// Configuración de Lotizar/Dividir.
    /// </summary>
    public sealed class ConfigLotizarDividir
    {
        /// <summary>
        /// Copies the nine grid properties one to one into a fresh ConfigSflp, so later changes
        /// here do not reach the returned object. Any grid property added to this class must be
        /// added here too; otherwise it stays at whatever ConfigSflp initialises it to.
        /// </summary>
        public ConfigSflp ToSflpConfig()
        {
            return new ConfigSflp
            {
                TamanoTextoGrillaPeriMm = TamanoTextoGrillaPeriMm,
                TamanoTextoGrillaUbiMm = TamanoTextoGrillaUbiMm,
                ColorTextoGrilla = ColorTextoGrilla,
                ColorLineaGrilla = ColorLineaGrilla,
                TipoLineaGrilla = TipoLineaGrilla,
                EscalaLineaGrilla = EscalaLineaGrilla,
                FactorEspaciadoGrillaPeri = FactorEspaciadoGrillaPeri,
                FactorEspaciadoGrillaUbi = FactorEspaciadoGrillaUbi,
                GrillaTextosExternos = GrillaTextosExternos
            };
        }

        #region General

        /// <summary>Tipo de papel de referencia.</summary>
        public string TipoHojaReferencia { get; set; } = ResourceStrings.TipoHojaDefecto();

        /// <summary>Escala de referencia del papel.</summary>
        public double EscalaReferencia { get; set; } = 500.0;

        #endregion

        #region Rotulado del lote

        /// <summary>Estilo de texto del rótulo.</summary>
        public string EstiloTextoRotulo { get; set; } = ResourceStrings.EstiloTextoRotulo();

        /// <summary>Fuente del rótulo del lote.</summary>
        public string FuenteRotulo { get; set; } = ResourceStrings.TecnicaFuente();

        /// <summary>
        /// The lot label is bold by default.
        /// </summary>
        public bool NegritaRotulo { get; set; } = true;

        /// <summary>
        /// The lot label is upright by default.
        /// </summary>
        public bool CursivaRotulo { get; set; }

        /// <summary>Altura del rótulo, mm.</summary>
        public double AlturaRotuloMm { get; set; } = 2.6;

        /// <summary>Color del rótulo por índice ACI.</summary>
        public short ColorRotulo { get; set; } = 7;

        /// <summary>Prefijo por defecto del rótulo.</summary>
        public string PrefijoDefecto { get; set; } = ResourceStrings.PrefijoDefecto();

        /// <summary>
        /// Starts false, so the default prefix is used rather than letters.
        /// </summary>
        public bool UsarLetrasDefecto { get; set; }

        /// <summary>
        /// Starts true, so area and perimeter are shown with each lot label.
        /// </summary>
        public bool MostrarAreaYPerimetro { get; set; } = true;

        #endregion

        #region Distancias perimetrales

        /// <summary>
        /// Starts true, so perimeter distances are drawn unless they are turned off.
        /// </summary>
        public bool MostrarDistanciasLotes { get; set; } = true;

        /// <summary>Estilo de texto de las distancias perimetrales.</summary>
        public string EstiloTextoDistancias { get; set; } = ResourceStrings.EstiloTextoDistancias();

        /// <summary>Fuente de las distancias perimetrales.</summary>
        public string FuenteDistancias { get; set; } = ResourceStrings.TecnicaFuente();

        /// <summary>
        /// Distance text is plain by default, unlike the bold lot label.
        /// </summary>
        public bool NegritaDistancias { get; set; }

        public bool CursivaDistancias { get; set; }

        /// <summary>
        /// The default distance text height is 2.0 mm, smaller than the 2.6 mm lot label.
        /// </summary>
        public double AlturaDistanciaMm { get; set; } = 2.0;

        /// <summary>Separación del texto a la línea del perímetro, mm.</summary>
        public double OffsetDistanciaMm { get; set; } = 1.6;

        /// <summary>Color de las distancias (ACI).</summary>
        public short ColorDistancias { get; set; } = 5;

        /// <summary>Sufijo agregado al valor de la distancia.</summary>
        public string SufijoDistancias { get; set; } = ResourceStrings.SufijoDistancias();

        #endregion

        #region Cotas (vértices Mz-Lt)

        /// <summary>
        /// Starts true, so vertex marks and their labels are drawn unless they are turned off.
        /// </summary>
        public bool MostrarVerticesAbc { get; set; } = true;

        /// <summary>
        /// Starts true, which places vertex labels outside the lot outline by default.
        /// </summary>
        public bool VerticesAfueraDelLote { get; set; } = true;

        /// <summary>Prefijo de cada cota.</summary>
        public string PrefijoVertice { get; set; } = ResourceStrings.PrefijoVertice();

        /// <summary>
        /// Starts false, so vertex labels do not combine the prefix with a number.
        /// </summary>
        public bool UsarPrefijoNumeroVertices { get; set; }

        /// <summary>Estilo de texto de las cotas.</summary>
        public string EstiloTextoVertices { get; set; } = ResourceStrings.EstiloTextoVertices();

        /// <summary>Fuente de las cotas.</summary>
        public string FuenteVertices { get; set; } = ResourceStrings.TecnicaFuente();

        /// <summary>
        /// Vertex labels are bold by default, like the lot label.
        /// </summary>
        public bool NegritaVertices { get; set; } = true;

        public bool CursivaVertices { get; set; }

        /// <summary>
        /// The default vertex text height is 2.4 mm, between the distance text and the lot label.
        /// </summary>
        public double AlturaVerticeMm { get; set; } = 2.4;

        /// <summary>Separación del rótulo de cota a su marca, mm.</summary>
        public double OffsetVerticeMm { get; set; } = 2.2;

        /// <summary>
        /// Shares ACI 1 with ColorMarcaVertice and ColorPredioMatriz by default.
        /// </summary>
        public short ColorVertice { get; set; } = 1;

        /// <summary>
        /// Starts true, so a mark is drawn at each vertex along with its label.
        /// </summary>
        public bool DibujarMarcaVertice { get; set; } = true;

        /// <summary>Radio de la marca de vértice, mm.</summary>
        public double RadioMarcaVerticeMm { get; set; } = 0.65;

        /// <summary>Relleno de la marca del vértice.</summary>
        public bool RellenarMarcaVertice { get; set; } = true;

        /// <summary>
        /// The default mark colour matches the vertex text colour, so label and mark appear
        /// together.
        /// </summary>
        public short ColorMarcaVertice { get; set; } = 1;

        #endregion

        #region Subdivision y hatch

        /// <summary>Color del borde de los sublotes.</summary>
        public short ColorSubloteBorde { get; set; } = 3;

        /// <summary>Grosor del borde de los sublotes, mm.</summary>
        public double GrosorSubloteMm { get; set; } = 0.3;

        /// <summary>
        /// Starts false, so all sublots use the single ColorSubloteBorde colour.
        /// </summary>
        public bool AlternarColoresSublotes { get; set; }

        /// <summary>
        /// Starts false, so sublots get no hatch unless this is enabled.
        /// </summary>
        public bool AplicarHatchSublotes { get; set; }

        /// <summary>
        /// Starts true, so the parent parcel is kept by default.
        /// </summary>
        public bool ConservarMatrizDefecto { get; set; } = true;

        public short ColorPredioMatriz { get; set; } = 1;

        public string PatronHatch { get; set; } = ResourceStrings.PatronHatch();

        /// <summary>
        /// A scale factor of 1.0 leaves the pattern at its own size.
        /// </summary>
        public double EscalaHatch { get; set; } = 1.0;

        /// <summary>Ángulo del patrón de hatch, grados.</summary>
        public double AnguloHatchGrados { get; set; } = 45.0;

        /// <summary>
        /// Hatch colour as an ACI index.
        /// </summary>
        public short ColorHatch { get; set; } = 8;

        /// <summary>Transparencia del hatch, porcentaje.</summary>
        public int TransparenciaHatchPorc { get; set; } = 65;

        #endregion

        #region Tablas de lotizacion

        /// <summary>Estilo de tabla AutoCAD.</summary>
        public string EstiloTabla { get; set; } = ResourceStrings.EstiloTabla();

        /// <summary>Estilo de texto de tabla AutoCAD.</summary>
        public string EstiloTextoTabla { get; set; } = ResourceStrings.EstiloTextoTabla();

        /// <summary>
        /// Shares the same ResourceStrings.TecnicaFuente default as the label, distance and vertex
        /// fonts.
        /// </summary>
        public string FuenteTabla { get; set; } = ResourceStrings.TecnicaFuente();

        /// <summary>
        /// The default table title height of 2.6 mm matches the lot label height.
        /// </summary>
        public double AlturaTituloTablaMm { get; set; } = 2.6;

        public double AlturaTextoTablaMm { get; set; } = 2.0;

        /// <summary>
        /// The default table border colour shares ACI 250 with the grid text colour.
        /// </summary>
        public short ColorBordeTabla { get; set; } = 250;

        /// <summary>
        /// Text colour for table cells, as an ACI index.
        /// </summary>
        public short ColorTextoTabla { get; set; } = 7;

        /// <summary>Decimales de distancia en tablas de vértices/líneas.</summary>
        public int DecimalesDistancia { get; set; } = 2;

        /// <summary>Decimales de coordenadas en la tabla de datos técnicos.</summary>
        public int DecimalesCoordenadas { get; set; } = 4;

        #endregion

        #region Aportes urbanos

        /// <summary>Frente mínimo, m.</summary>
        public double FrenteMinimoM { get; set; } = 6.0;

        /// <summary>Fondo mínimo, m.</summary>
        public double FondoMinimoM { get; set; } = 15.0;

        /// <summary>Área mínima de lote, m2.</summary>
        public double AreaMinimaLoteM2 { get; set; } = 90.0;

        /// <summary>Porcentaje de aportes RNE.</summary>
        public double PorcentajeAportesRne { get; set; } = 13.0;

        #endregion

        #region Grilla

        /// <summary>Altura del rótulo de perímetro en la grilla, mm.</summary>
        public double TamanoTextoGrillaPeriMm { get; set; } = 1.65;

        /// <summary>Altura del rótulo de ubicación (Datum/Zona) en la grilla, mm.</summary>
        public double TamanoTextoGrillaUbiMm { get; set; } = 1.4;

        /// <summary>Color del texto de los rótulos de la grilla por índice ACI.</summary>
        public short ColorTextoGrilla { get; set; } = 250;

        /// <summary>Color de las líneas de la grilla por índice ACI.</summary>
        public short ColorLineaGrilla { get; set; } = 8;

        /// <summary>Tipo de línea de la grilla.</summary>
        public string TipoLineaGrilla { get; set; } = ResourceStrings.TipoLineaGrilla();

        /// <summary>Escala (LinetypeScale) de las líneas de la grilla.</summary>
        public double EscalaLineaGrilla { get; set; } = 10.0;

        /// <summary>Factor de espaciado perimetral de la grilla.</summary>
        public double FactorEspaciadoGrillaPeri { get; set; } = 0.05;

        /// <summary>
        /// The location-label counterpart of FactorEspaciadoGrillaPeri, and it has the same 0.05
        /// default.
        /// </summary>
        public double FactorEspaciadoGrillaUbi { get; set; } = 0.05;

        #endregion

        #region Grilla externa

        /// <summary>
        /// Starts false, and it is passed to the SFLP config through ToSflpConfig along with the
        /// other grid values.
        /// </summary>
        public bool GrillaTextosExternos { get; set; }

        #endregion
    }
}
