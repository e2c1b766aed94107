/*
 * Registers the add-in's AutoCAD commands. Each command method hands control to a helper elsewhere
 * in the program: a window, a web link, a ribbon rebuild or a drawing routine. The commands in the
 * first region run straight away. Every command after that first calls Lic with a module id and
 * runs its action only when Lic returns true. Several command names share one module id and one
 * target call, so one licence check and one routine serve several entries.
 */
using App;
using CadTools;
using Resources;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace TORRINOR
{
    /// <summary>
    /// Every command is an instance method, but the class has no fields, so nothing carries over
    /// from one command to the next. The result of each command depends only on the helper it
    /// calls.
    /// </summary>
    public class ComandoBase
    {
        #region Comandos de Licencias

        /// <summary>
        /// Metodo usado para validar la licencia del comando
        /// </summary>
        [CommandMethod("CYLAVEL_INGRESAR")]
        public void IngresarCuenta()
        {
            // No Lic call comes first, so this command runs whatever the licence state is.
            // CYLAVEL_MI_CUENTA, CYLAVEL_KEY and CYLAVEL_CADUCA make this same ThemeManager.ShowModalDialog
            // call.
            ThemeManager.ShowModalDialog();
        }

        [CommandMethod("CYLAVEL_MI_CUENTA")]
        public void MostrarMiCuenta()
        {
            // This is a second command name for the same modal dialog opened by CYLAVEL_INGRESAR.
            ThemeManager.ShowModalDialog();
        }

        [CommandMethod("CW_VERSION")]
        public void MostrarVersion()
        {
            // Shows the modal prompt rather than the account dialog, and like the rest of this
            // region it runs without a licence check.
            ThemeManager.ShowModalPrompt();
        }

        [CommandMethod("CYLAVEL_ABOUT")]
        public void MostrarAbout()
        {
            // Shows the modal info window, with no licence check.
            ThemeManager.ShowModalInfo();
        }

        [CommandMethod("CYLAVEL_WEB")]
        public void AbrirWebCw()
        {
            // Each link command delegates to one HelpLinks method, without a licence check and
            // without touching the drawing or its editor here.
            HelpLinks.OpenTrainingWebsite();
        }

        [CommandMethod("CYLAVEL_MANUAL")]
        public void AbrirManualUsuario()
        {
            // The manual command routes to HelpLinks.OpenYoutubeShow, so whatever that method
            // opens is what CYLAVEL_MANUAL gives the user.
            HelpLinks.OpenYoutubeShow();
        }

        [CommandMethod("CYLAVEL_YOUTUBE")]
        public void AbrirYoutube()
        {
            HelpLinks.OpenYoutubeChannel();
        }

        [CommandMethod("CYLAVEL_FACEBOOK")]
        public void AbrirFacebook()
        {
            HelpLinks.OpenFacebookPage();
        }

        [CommandMethod("CYLAVEL_SOPORTE")]
        public void AbrirSoporte()
        {
            HelpLinks.OpenWhatsAppChat();
        }

        [CommandMethod("CYLAVEL_RECARGAR_RIBBON")]
        public void RecargarRibbonCw()
        {
            // Lets the user rerun the ribbon build from the command line, and no licence check
            // guards it.
            CylavelRibbonBuilderService.IntentarConstruirRibbon();
        }

        [CommandMethod("CYLAVEL_KEY")]
        public void Key()
        {
            // Ends in the same modal dialog as CYLAVEL_INGRESAR.
            ThemeManager.ShowModalDialog();
        }

        [CommandMethod("CYLAVEL_CADUCA")]
        public void Caduca()
        {
            // Also ends in the same modal dialog as CYLAVEL_INGRESAR and CYLAVEL_KEY.
            ThemeManager.ShowModalDialog();
        }




        #endregion

        #region Comandos de Tierra
        /// <summary>
        /// This is the single gate for every licensed command. It passes the module id through to
        /// LicenseManager.EnsureLicensed, with true as the second argument, and returns the answer
        /// unchanged. On false the caller just returns without doing anything. Any message the user
        /// sees in that case must come from EnsureLicensed, because nothing is written here.
        /// </summary>
        private static bool Lic(string modulo)
        {
            return LicenseManager.EnsureLicensed(modulo, true);
        }

        /// <summary>
        /// Writes a notice to the command line of the active drawing. The text is built from three
        /// parts: the VenPendiente resource text, then the given window name, then the
        /// VenPendientePunto text.
        /// </summary>
        private static void AvisarPendiente(string nombreVentana)
        {
            // The leading newline starts the notice on its own command-line row. The
            // null-conditional skips the write entirely when no drawing is active, so in that case
            // nothing is shown.
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + ResourceStrings.VenPendiente() + nombreVentana + ResourceStrings.VenPendientePunto());
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_EARTH")]
        public void CwEarth()
        {
            // CYLAVEL_EARTH and CYLAVEL_EARTH_IMAGEN check the same module and open the same secondary
            // dialog, so the two command names behave identically.
            if (Lic(ResourceStrings.IdProgEarth())) {
                ThemeManager.ShowSecondaryDialog();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_EARTH_IMAGEN")]
        public void CwEarthImportarImagen()
        {
            // Same module id and same ThemeManager.ShowSecondaryDialog call as CYLAVEL_EARTH.
            if (Lic(ResourceStrings.IdProgEarth())) {
                ThemeManager.ShowSecondaryDialog();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_VISOR_BGR")]
        public void VisorBgr()
        {
            if (Lic(ResourceStrings.IdProgVisorBgr())) {
                // Licensed, unlike the link commands in the first region, even though it also goes
                // through HelpLinks.
                HelpLinks.RunMainTool();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_GEOLLACTA")]
        public void GeoLlacta()
        {
            if (Lic(ResourceStrings.IdProgGeoLlacta())) {
                // Gated by its own module id and runs HelpLinks.RunSecondaryTool only when
                // licensed.
                HelpLinks.RunSecondaryTool();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_CONVERSOR_DATUM")]
        public void ConversorDatum()
        {
            if (Lic(ResourceStrings.IdProgConversorDatum())) {
                // The datum converter is gated by its own module id and opens
                // ThemeManager.ShowHelpDialog.
                ThemeManager.ShowHelpDialog();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_CONVERSOR_UNITS")]
        public void ConversorUnidades()
        {
            if (Lic(ResourceStrings.IdProgConversorUnidades())) {
                // The unit converter is gated separately from the datum converter and opens
                // ThemeManager.ShowProfileDialog.
                ThemeManager.ShowProfileDialog();
            }
        }

        #endregion

        #region Comandos de LotizarDividir

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_LOTIZAR_DIVIDIR")]
        public void AbrirLotizarDividir()
        {
            if (Lic(ResourceStrings.IdProgLotizarDividir())) {
                // ShowMainDialog(0) is reached from five command names under three module ids.
                // CYLAVEL_LOTIZAR_DIVIDIR is gated by LotizarDividir; CYLAVEL_DIV1, CYLAVEL_DIV_PORCION and
                // CYLAVEL_DIV_FRENT_DEF by DivPartes; and CYLAVEL_PARCELACION by Parcelacion. Whichever
                // licence the user holds decides which of these names opens the dialog.
                ThemeManager.ShowMainDialog(0);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_LOTIZACION_AUTO")]
        public void LotizacionAutomatica()
        {
            if (Lic(ResourceStrings.IdProgLotizacionAuto())) {
                // The automatic, manual and polyline numbering commands all check
                // IdProgLotizacionAuto, so one licence enables all three LotTools routines.
                LotTools.NumberLotTexts();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_LOTIZACION_MANUAL")]
        public void LotizacionManual()
        {
            if (Lic(ResourceStrings.IdProgLotizacionAuto())) {
                // Same licence as CYLAVEL_LOTIZACION_AUTO, but it numbers the selected polygons
                // instead of the lot texts.
                LotTools.NumberSelectedPolygons();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_LOTIZACION_POLY")]
        public void LotizacionPorPolilinea()
        {
            if (Lic(ResourceStrings.IdProgLotizacionAuto())) {
                // Same licence again, but it runs LotTools.NumberPickedPolygons.
                LotTools.NumberPickedPolygons();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_ORIENTAR")]
        public void OrientarLotes()
        {
            if (Lic(ResourceStrings.IdProgLotizacionOrientar())) {
                // Gated by the orientation module, and the work is done by
                // LotTools.NumberTextsInPolygons.
                LotTools.NumberTextsInPolygons();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_MANZANEO")]
        public void Manzaneo()
        {
            if (Lic(ResourceStrings.IdProgLotizacionManzaneo())) {
                // Gated by the manzaneo module, it runs LotTools.TagPolylines.
                LotTools.TagPolylines();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_LOTIZACION_APORTES")]
        public void LotizacionAportes()
        {
            if (Lic(ResourceStrings.IdProgLotizacionAportes())) {
                // Gated by the aportes module, it runs LotTools.HatchAndAnnotateArea.
                LotTools.HatchAndAnnotateArea();
            }
        }

        #endregion

        #region Comandos de Reporte

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_REPORTE_MANZANAS")]
        public void ReporteManzanas()
        {
            if (Lic(ResourceStrings.IdProgReporteManzanas())) {
                // Each report command has its own module id and builds a different kind of table
                // through TableCommands.
                TableCommands.BuildBomTables();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_REPORTE_GENERAL")]
        public void ReporteGeneral()
        {
            if (Lic(ResourceStrings.IdProgReporteGeneral())) {
                // Builds the polyline tables under the general-report licence.
                TableCommands.BuildPolylineTables();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_REPORTE_TABLAS_PLANO")]
        public void ReporteTablasEnPlano()
        {
            if (Lic(ResourceStrings.IdProgReporteTablas())) {
                // Builds the summary tables under the drawing-tables licence.
                TableCommands.BuildSummaryTables();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_REPLANTEO_LOTES")]
        public void ReplanteoLotes()
        {
            if (Lic(ResourceStrings.IdProgReplanteoLotes())) {
                // After the licence check, the only action is the notice from AvisarPendiente,
                // with VenExportSurfecs as the window name spliced into the message.
                AvisarPendiente(ResourceStrings.VenExportSurfecs());
            }
        }

        #endregion

        #region Comandos de Vias

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_VIAS")]
        public void VentanaSeccionVias()
        {
            if (Lic(ResourceStrings.IdProgSecVias())) {
                // CYLAVEL_VIAS, CYLAVEL_INSERTAR_VIAS and CYLAVEL_LOTIZA2 all check IdProgSecVias and all call
                // LayoutBuilder.InsertFrameBlocks.
                LayoutBuilder.InsertFrameBlocks();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_INSERTAR_VIAS")]
        public void InsertarVias()
        {
            if (Lic(ResourceStrings.IdProgSecVias())) {
                // Identical licence check and call to CYLAVEL_VIAS.
                LayoutBuilder.InsertFrameBlocks();
            }
        }

        #endregion

        #region Comandos de Dividir

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_DIVIDE_PARTES")]
        public void DividirEnPartesIguales()
        {
            if (Lic(ResourceStrings.IdProgDivPartes())) {
                // Runs PolylineCommands.DivideEntityCommand under the DivPartes licence, which
                // also covers the frontage split and the three ShowMainDialog(0) entries in this
                // region.
                PolylineCommands.DivideEntityCommand();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_DIV1")]
        public void DividirAreaDefinida()
        {
            if (Lic(ResourceStrings.IdProgDivPartes())) {
                // Same licence as CYLAVEL_DIVIDE_PARTES, but it opens the main dialog instead of
                // running a polyline routine.
                ThemeManager.ShowMainDialog(0);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_DIV_PORCION")]
        public void DividirPorcionDefinida()
        {
            if (Lic(ResourceStrings.IdProgDivPartes())) {
                // Same licence and the same ShowMainDialog(0) call as CYLAVEL_DIV1.
                ThemeManager.ShowMainDialog(0);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_DIVIDE_FRENTERA")]
        public void DividirPorFrentera()
        {
            if (Lic(ResourceStrings.IdProgDivPartes())) {
                // Runs PolylineCommands.SplitPolygonCommand under the DivPartes licence.
                PolylineCommands.SplitPolygonCommand();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_DIV_FRENT_DEF")]
        public void DividirFrenteraDefinida()
        {
            if (Lic(ResourceStrings.IdProgDivPartes())) {
                // Same licence and the same ShowMainDialog(0) call as CYLAVEL_DIV1.
                ThemeManager.ShowMainDialog(0);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_DATEC_SUB")]
        public void DatosTecnicosSubdivision()
        {
            if (Lic(ResourceStrings.IdProgDatecSub())) {
                // IdProgDatecSub gates both this command and CYLAVEL_DATEC_PARCELA. This command draws
                // a sequence of parcels with ParcelPlotter.DrawParcelSequence, while the other
                // draws a single parcel with DrawParcel.
                ParcelPlotter.DrawParcelSequence();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_CUADRO_INDE")]
        public void CuadroIndependizacion()
        {
            if (Lic(ResourceStrings.IdProgCuadIndep())) {
                // Gated by its own module id, it runs TableExporter.Export.
                TableExporter.Export();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_LOTIZA1")]
        public void PlanoTrazadoLotizacion()
        {
            if (Lic(ResourceStrings.IdProgPlanosUrba())) {
                // HidePrimaryPanel is called with 0, 1 or 2, and the call is always gated by
                // either the PlanosUrba or the MemoriasUrbanas id. CYLAVEL_LOTIZA1, CYLAVEL_SUB1 and
                // CYLAVEL_PLANOS_URBANO pass 0.
                ThemeManager.HidePrimaryPanel(0);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_LOTIZA2")]
        public void PlanoSeccionVias()
        {
            if (Lic(ResourceStrings.IdProgSecVias())) {
                // Same licence and call as CYLAVEL_VIAS.
                LayoutBuilder.InsertFrameBlocks();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_LOTIZA3")]
        public void PlanosAutoSunarp()
        {
            if (Lic(ResourceStrings.IdProgPlanosSunarp())) {
                // Creates the first layout under the SUNARP plans licence, and CYLAVEL_LOTEAUTO1
                // repeats this exact call.
                LayoutBuilder.CreateFirstLayout();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_LOTIZA4")]
        public void PlanosAutoLicencia()
        {
            if (Lic(ResourceStrings.IdProgPlanosMuni())) {
                // Creates the second layout under the municipal plans licence, and CYLAVEL_LOTEAUTO2
                // repeats this exact call.
                LayoutBuilder.CreateSecondLayout();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_LOTEAUTO1")]
        public void LoteAuto1()
        {
            // Duplicado exacto de CYLAVEL_LOTIZA3.
            if (Lic(ResourceStrings.IdProgPlanosSunarp())) {
                LayoutBuilder.CreateFirstLayout();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_LOTEAUTO2")]
        public void LoteAuto2()
        {
            // Duplicado exacto de CYLAVEL_LOTIZA4.
            if (Lic(ResourceStrings.IdProgPlanosMuni())) {
                LayoutBuilder.CreateSecondLayout();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_SUB1")]
        public void PlanoSubDivision1()
        {
            // Duplicado exacto de CYLAVEL_LOTIZA1.
            if (Lic(ResourceStrings.IdProgPlanosUrba())) {
                ThemeManager.HidePrimaryPanel(0);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_SUB2")]
        public void PlanoSubDivision2()
        {
            if (Lic(ResourceStrings.IdProgPlanosRurales())) {
                // ShowPrimaryPanel is called with 0, 1 or 2. Here, and in CYLAVEL_PLANOS_RURAL, it is
                // called with 0 under IdProgPlanosRurales.
                ThemeManager.ShowPrimaryPanel(0);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_MEMO8")]
        public void MemoriaLotizacion()
        {
            if (Lic(ResourceStrings.IdProgMemoriasUrbanas())) {
                // CYLAVEL_MEMO8 and CYLAVEL_MEMO6 check IdProgMemoriasUrbanas and both call
                // HidePrimaryPanel(1).
                ThemeManager.HidePrimaryPanel(1);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_MEMO6")]
        public void MemoriaSubUrbano()
        {
            if (Lic(ResourceStrings.IdProgMemoriasUrbanas())) {
                // Identical licence check and call to CYLAVEL_MEMO8.
                ThemeManager.HidePrimaryPanel(1);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_MEMO7")]
        public void MemoriaSubRural()
        {
            if (Lic(ResourceStrings.IdProgMemoriasUrbanas())) {
                // Reaches the same ShowPrimaryPanel(1) call as CYLAVEL_MEMO_RURAL, but it is gated by
                // the urban memorias id rather than IdProgPlanosRurales.
                ThemeManager.ShowPrimaryPanel(1);
            }
        }

        #endregion

        #region Comandos de Lotizar

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_SETTING_LOTIZAR")]
        public void AbrirSettingLotizarDividir()
        {
            if (Lic(ResourceStrings.IdProgLotizarDividir())) {
                // CYLAVEL_SETTING_LOTIZAR, CYLAVEL_CONFILOTIZA and CYLAVEL_CONFISUB all check
                // IdProgLotizarDividir and all open ThemeManager.ShowMainDialogDefault.
                ThemeManager.ShowMainDialogDefault();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_CONFILOTIZA")]
        public void ConfiguracionLotizacion()
        {
            if (Lic(ResourceStrings.IdProgLotizarDividir())) {
                // Same licence and call as CYLAVEL_SETTING_LOTIZAR.
                ThemeManager.ShowMainDialogDefault();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_CONFISUB")]
        public void ConfiguracionSubdivision()
        {
            if (Lic(ResourceStrings.IdProgLotizarDividir())) {
                // Same licence and call as CYLAVEL_SETTING_LOTIZAR.
                ThemeManager.ShowMainDialogDefault();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_SFLP")]
        public void PanelSflp()
        {
            if (Lic(ResourceStrings.IdPanelSflp())) {
                // Gated by the SFLP panel id, it opens ThemeManager.ShowSflpPanel with true and 0.
                ThemeManager.ShowSflpPanel(true, 0);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_PLANOS_RURAL")]
        public void PlanosZonaRural()
        {
            if (Lic(ResourceStrings.IdProgPlanosRurales())) {
                // Same licence and the same ShowPrimaryPanel(0) call as CYLAVEL_SUB2.
                ThemeManager.ShowPrimaryPanel(0);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_MEMO_RURAL")]
        public void MemoriaZonaRural()
        {
            if (Lic(ResourceStrings.IdProgPlanosRurales())) {
                // Calls ShowPrimaryPanel(1) under the rural plans licence.
                ThemeManager.ShowPrimaryPanel(1);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_PARCELACION")]
        public void Parcelacion()
        {
            if (Lic(ResourceStrings.IdProgParcelacion())) {
                // Opens the main dialog with the same argument as CYLAVEL_LOTIZAR_DIVIDIR, but under
                // the Parcelacion licence.
                ThemeManager.ShowMainDialog(0);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_DATEC_PARCELA")]
        public void DatosTecnicosParcela()
        {
            if (Lic(ResourceStrings.IdProgDatecSub())) {
                // Same licence as CYLAVEL_DATEC_SUB, but it draws one parcel instead of a sequence.
                ParcelPlotter.DrawParcel();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_INICIOVER")]
        public void ElegirVerticeInicio()
        {
            if (Lic(ResourceStrings.IdAjusteCambiarVertice())) {
                // Gated by the vertex-change adjustment id, the command runs
                // ParcelPlotter.ValidatePolyline.
                ParcelPlotter.ValidatePolyline();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_ESCALA_PREDIO")]
        public void EscalaPredio()
        {
            if (Lic(ResourceStrings.IdProgEscalaPredio())) {
                // Runs TableCommands.ReportPolylineScale under the property-scale licence.
                TableCommands.ReportPolylineScale();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_HATCH_PREDIO")]
        public void HatchPredios()
        {
            if (Lic(ResourceStrings.IdProgMenuCortes())) {
                // CYLAVEL_HATCH_PREDIO and CYLAVEL_COLOR_PANTALLA both check IdProgMenuCortes and both
                // open ThemeManager.ShowCurrentPanel.
                ThemeManager.ShowCurrentPanel();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_COLOR_PANTALLA")]
        public void ColorPantalla()
        {
            if (Lic(ResourceStrings.IdProgMenuCortes())) {
                // Same licence and call as CYLAVEL_HATCH_PREDIO.
                ThemeManager.ShowCurrentPanel();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_CONFIPREDIO")]
        public void ConfiguracionPredioRural()
        {
            if (Lic(ResourceStrings.IdProgPlanosRurales())) {
                // Calls ShowPrimaryPanel(2) under the rural plans licence, which completes the 0,
                // 1, 2 set with CYLAVEL_PLANOS_RURAL and CYLAVEL_MEMO_RURAL.
                ThemeManager.ShowPrimaryPanel(2);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_CONFI_SFLP")]
        public void ConfiguracionSflp()
        {
            if (Lic(ResourceStrings.IdPanelSflp())) {
                // Opens the same ShowCurrentPanel call as CYLAVEL_HATCH_PREDIO, but it is gated by the
                // SFLP panel id instead of MenuCortes.
                ThemeManager.ShowCurrentPanel();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_ACOTAR_MODELO")]
        public void AcotarPredioModelo()
        {
            if (Lic(ResourceStrings.IdProgAcotarModelo())) {
                // Runs ParcelCommands.LabelPickedPolyline under the model-dimensioning licence.
                ParcelCommands.LabelPickedPolyline();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_PLANOS_URBANO")]
        public void PlanosZonaUrbana()
        {
            if (Lic(ResourceStrings.IdProgPlanosUrba())) {
                // Same licence and the same HidePrimaryPanel(0) call as CYLAVEL_LOTIZA1.
                ThemeManager.HidePrimaryPanel(0);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_MEMO_URBANO")]
        public void MemoriaZonaUrbana()
        {
            if (Lic(ResourceStrings.IdProgPlanosUrba())) {
                // Calls HidePrimaryPanel(1) under PlanosUrba, while CYLAVEL_MEMO8 reaches the same
                // call under MemoriasUrbanas.
                ThemeManager.HidePrimaryPanel(1);
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_CONFILOTE")]
        public void ConfiguracionLotes()
        {
            if (Lic(ResourceStrings.IdProgPlanosUrba())) {
                // Calls HidePrimaryPanel(2) under PlanosUrba.
                ThemeManager.HidePrimaryPanel(2);
            }
        }

        #endregion

        #region Comandos de Terreno

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_DATOS")]
        public void CwDatos()
        {
            if (Lic(ResourceStrings.IdProgCwDatos())) {
                // Each terrain command has its own module id and opens one ThemeManager dialog.
                ThemeManager.ShowImportDialog();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_EXCEL")]
        public void CwExcel()
        {
            if (Lic(ResourceStrings.IdProgCwExcel())) {
                // Under the Excel licence, this command opens ThemeManager.ShowAboutDialog.
                ThemeManager.ShowAboutDialog();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_PDF")]
        public void CwPdf()
        {
            if (Lic(ResourceStrings.IdProgPlanosPdf())) {
                // Under the PDF plans licence, this command opens ThemeManager.ShowTooltipDialog.
                ThemeManager.ShowTooltipDialog();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_AGENTE_IA")]
        public void AgenteIa()
        {
            if (Lic(ResourceStrings.IdProgAgenteIa())) {
                // Under the AI agent licence, this command opens ThemeManager.ShowExportDialog.
                ThemeManager.ShowExportDialog();
            }
        }

        #endregion

        #region Comandos de DWG

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_INSPECCIONAR_DWT")]
        public void InspeccionarDwt()
        {
            if (Lic(ResourceStrings.IdProgInspeccionarDwt())) {
                // Runs TitleBlockDrawer.OpenLayoutReport under the DWT inspection licence.
                TitleBlockDrawer.OpenLayoutReport();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_CREAR_PLANTILLAS_BASE")]
        public void CrearPlantillasBase()
        {
            if (Lic(ResourceStrings.IdProgPlantillasBase())) {
                // Runs TitleBlockDrawer.RunBatch under the base templates licence.
                TitleBlockDrawer.RunBatch();
            }
        }

        /// <summary>
        /// Metodo usado para mostrar la ventana del comando
        /// </summary>
        [CommandMethod("CYLAVEL_TEXTOS")]
        public void CrearEstilosYCapas()
        {
            if (Lic(ResourceStrings.IdProgSisEscala())) {
                // Runs TextAndTableSetup.BuildDrawingStandards under the scale system licence.
                TextAndTableSetup.BuildDrawingStandards();
            }
        }

        /// <summary>
        /// Metodo usado para borrar bloques especiales
        /// </summary>
        [CommandMethod("CYLAVEL_BORRAGRILLAS")]
        public void BorrarGrillas()
        {
            if (Lic(ResourceStrings.IdBorraGrillasEtiquetas())) {
                // The two erase commands have separate module ids, so holding one licence does not
                // enable the other.
                EntityCleaner.EraseGrillageEntities();
            }
        }

        [CommandMethod("CYLAVEL_BORRARLOTES")]
        public void BorrarLotes()
        {
            if (Lic(ResourceStrings.IdBorraLotesCw())) {
                // Runs EntityCleaner.EraseLotEntities under the lot erasing licence.
                EntityCleaner.EraseLotEntities();
            }
        }

        #endregion
    }
}
