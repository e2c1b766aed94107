/*
 * Holds settings for distances, vertices, angles, hatch, polyline style, a centre label, custom
 * table and block names, and grid text. Each setting gets its default from an initializer or a
 * ResourceStrings value. Nothing shown here checks ranges or blank values, so an out-of-range
 * value that is assigned or loaded stays as it is. The short color fields hold AutoCAD color index
 * numbers, as the defaults 1, 5, 7, 8, 22 and 250 indicate.
 */
using Resources;

namespace TORRINOR
{
    public sealed class ConfigSflp
    {
        public string TipoHojaReferencia { get; set; } = ResourceStrings.be();
        /// <summary>
        /// The default scale here is 1000, while LotSplitHelper.NormalizeConfig falls back to 500
        /// for its own settings class.
        /// </summary>
        public double EscalaReferencia { get; set; } = 1000.0;
        public string EstiloDistancias { get; set; } = ResourceStrings.He();
        public string FuenteDistancias { get; set; } = ResourceStrings.gY();
        public bool NegritaDistancias { get; set; } = false;
        public bool CursivaDistancias { get; set; } = false;
        public double AlturaDistMm { get; set; } = 2.4;
        public short ColorDistancias { get; set; } = 7;
        public double OffsetDistMm { get; set; } = 2.7;
        public string SufijoDistancias { get; set; } = ResourceStrings.Gh();

        public string EstiloVertices { get; set; } = ResourceStrings.HF();
        public string FuenteVertices { get; set; } = ResourceStrings.gY();
        public bool NegritaVertices { get; set; } = true;
        public bool CursivaVertices { get; set; } = false;
        public double AlturaVertMm { get; set; } = 2.8;
        public short ColorVertices { get; set; } = 1;
        public double OffsetVertMm { get; set; } = 3.5;
        public bool DibujarCirculoVertice { get; set; } = true;
        public double RadioCirculoMm { get; set; } = 0.85;
        public short ColorCirculoVertice { get; set; } = 1;
        public bool RellenarCirculoVertice { get; set; } = true;
        public string ModoVerticeDefault { get; set; } = ResourceStrings.Hf();
        public string PrefijoVerticeDefault { get; set; } = ResourceStrings.gz();

        public bool MostrarAngulos { get; set; } = true;
        public string EstiloAngulos { get; set; } = ResourceStrings.HG();
        public string FuenteAngulos { get; set; } = ResourceStrings.gY();
        public bool NegritaAngulos { get; set; } = false;
        public bool CursivaAngulos { get; set; } = false;
        public double AlturaAngMm { get; set; } = 2.2;
        public short ColorAngulos { get; set; } = 5;
        public short ColorArcoAngulo { get; set; } = 8;
        public double RadioArcoAngMm { get; set; } = 7.5;

        public bool DibujarHatchModelo { get; set; } = true;
        public string PatronHatch { get; set; } = ResourceStrings.Ha();
        public double EscalaHatch { get; set; } = 1.0;
        public double AnguloHatchGrados { get; set; } = 45.0;
        public short ColorHatch { get; set; } = 22;
        /// <summary>
        /// Stored as a whole number. LotSplitHelper clamps its own hatch transparency to 0 to 90,
        /// but nothing shown does so for this class.
        /// </summary>
        public int TransparenciaHatchPorc { get; set; } = 50;
        /// <summary>
        /// Has no initializer, so it starts false, unlike most other switches in this class.
        /// </summary>
        public bool AplicarEstiloPolilinea { get; set; }
        public short ColorPolilinea { get; set; } = 1;
        public double GrosorPolilineaMm { get; set; } = 0.35;

        public bool MostrarRotuloCentroModelo { get; set; } = true;
        public bool MostrarAreaYPerimetroCentro { get; set; } = true;
        public string EstiloCentro { get; set; } = ResourceStrings.Hg();
        public string FuenteCentro { get; set; } = ResourceStrings.gY();
        public bool NegritaCentro { get; set; } = true;
        public bool CursivaCentro { get; set; } = false;
        public double AlturaCentroMm { get; set; } = 2.8;
        public short ColorCentro { get; set; } = 5;

        /// <summary>
        /// All five names default to ResourceStrings.C(), the same value used to initialise
        /// ScaleSettings.Notes and the ShapeData text fields.
        /// </summary>
        public string EstiloTablaPersonalizado { get; set; } = ResourceStrings.C();
        public string BloqueNortePersonalizado { get; set; } = ResourceStrings.C();
        public string BloqueEscalaPersonalizado { get; set; } = ResourceStrings.C();
        public string BloqueCorteViaPersonalizado { get; set; } = ResourceStrings.C();
        public string BloqueLeyendaPersonalizado { get; set; } = ResourceStrings.C();

        /// <summary>
        /// The grid settings match the ConfigLotizarDividir fields of the same names, and their
        /// defaults equal the fallbacks NormalizeConfig uses: 1.65 and 1.4 mm, colors 250 and 8,
        /// linetype ResourceStrings.HC(), scale 10 and spacing factors 0.05.
        /// </summary>
        public bool GrillaTextosExternos { get; set; } = false;
        public double TamanoTextoGrillaPeriMm { get; set; } = 1.65;
        public double TamanoTextoGrillaUbiMm { get; set; } = 1.40;
        public short ColorTextoGrilla { get; set; } = 250;
        public short ColorLineaGrilla { get; set; } = 8;
        public string TipoLineaGrilla { get; set; } = ResourceStrings.HC();
        public double EscalaLineaGrilla { get; set; } = 10.0;
        public double FactorEspaciadoGrillaPeri { get; set; } = 0.05;
        public double FactorEspaciadoGrillaUbi { get; set; } = 0.05;
    }
}
