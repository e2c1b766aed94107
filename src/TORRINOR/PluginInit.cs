/*
 * Sets up the plug-in when the CAD program loads it. Initialize installs the resolver and then
 * calls IniciarModulos, which starts the grid monitor, prepares the ribbon service and hooks the
 * first Idle event. That Idle handler runs once: it builds the ribbon, refreshes the account
 * display and applies the layer filter to the active document. It then starts a background task
 * that refreshes the licence and fetches update info. Any work that touches the UI is sent back to
 * the captured UI dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using App;
using CadTools;

namespace TORRINOR
{
    /// <summary>
    /// IExtensionApplication - Se carga AUTOMÁTICAMENTE al iniciar AutoCAD
    /// Esto desacobla la inicialización del módulo del estado del Ribbon
    /// </summary>
    public class PluginInit : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        public void Initialize()
        {
            // Any exception from the resolver or from module start-up is swallowed, so a failure
            // here never stops the program from finishing its load.
            try
            {
                Utilities.InitializeResolver();

                // GESTIÓN ROBUSTA DE INICIALIZACIÓN
                // -------------------------------------------------------------
                // No intentamos construir el Ribbon aquí directamente:
                // se construye en el primer Idle, cuando AutoCAD ya terminó de cargar su UI.
                IniciarModulos();
            }
            catch { }
        }

        /// <summary>
        /// Kept as a separate method that is never inlined, so the types it references are only
        /// resolved when it is compiled on its first call, after InitializeResolver has run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void IniciarModulos()
        {
            VinculoNorteGrilla.IniciarMonitor();
            CylavelRibbonBuilderService.Inicializar();

            // Si todo carga de inmediato a veces el Document está listo y a veces no.
            // Esperamos al primer Idle para sincronizar el Ribbon.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnStartupSyncRibbon;
            // The null-conditional skips the message when no drawing is open at load time.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(PluginMessages.VertexHelperListo());
        }

        /// <summary>
        /// Unsubscribing first means this runs on the first Idle only, even though Idle fires again
        /// and again.
        /// </summary>
        private static void OnStartupSyncRibbon(object sender, EventArgs e)
        {
            // Desuscribirse para evitar múltiples Sync por cada dibujo abierto o Idle
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnStartupSyncRibbon;

            // Si el ribbon de adwindows ya está cargado, lo clonamos e insertamos ahora
            // que AutoCAD terminó de inicializar la UI.
            CylavelRibbonBuilderService.IntentarConstruirRibbon();

            AccountManager.RefreshRibbonAccount();
            LayerFilterTools.ApplyCwLayerFilterToActiveDocument();

            // The Idle handler runs on the UI thread, so this captures the dispatcher that the
            // background task later posts to.
            var mainDispatcher = Dispatcher.CurrentDispatcher;

            // Primera ejecucion del check de forma rapida e independiente
            _ = Task.Run(async () =>
            {
                try
                {
                    // The licence refresh is awaited before the update check, so a failed refresh
                    // skips the update check as well.
                    await LicenseManager.RefreshAsync();
                    var info = await UpdateForm.FetchUpdateInfoAsync();
                    // A popup appears only when update info came back and ShowLabels allows it.
                    if (info != null && info.ShowLabels)
                    {
                        // Ribbon text and the popup are WPF work, so they are posted back to the
                        // UI thread at ApplicationIdle priority rather than run on the pool
                        // thread.
                        mainDispatcher.BeginInvoke(new Action(() =>
                        {
                            CylavelRibbonBuilderService.ActualizarTextoVersion(Resources.ResourceStrings.aWw());
                            UpdateForm.ShowUpdatePopup(info);
                        }), DispatcherPriority.ApplicationIdle);
                    }
                }
                catch
                {
                    // Silencioso al arranque: si no hay red, no molesta.
                }
            });
        }

        /// <summary>
        /// Nothing is torn down on unload, and the Idle handler has already removed itself.
        /// </summary>
        public void Terminate()
        {
        }
    }

}
