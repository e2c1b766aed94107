/*
 * The windows the commands open. Each opens its form on the host's main window, modeless where
 * the user keeps working in the drawing, and brings an open one to the front instead of opening it
 * twice.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace App
{
    public static partial class ThemeManager
    {
        private static void ShowSingle<T>(Func<T> create) where T : Form
        {
            T open = Application.OpenForms.OfType<T>().FirstOrDefault();
            if (open != null) { open.Activate(); return; }
            create().Show();
        }

        private static void ShowModal(Form form)
        {
            using (form) { form.ShowDialog(); }
        }

        /// <summary>Log in, account, licence key and expiry (CYLAVEL_INGRESAR, _MI_CUENTA, _KEY, _CADUCA).</summary>
        public static void ShowModalDialog() => ShowModal(new LoginForm());

        /// <summary>Version and update check (CW_VERSION).</summary>
        public static void ShowModalPrompt() => ShowModal(new UpdateForm());

        /// <summary>About (CYLAVEL_ABOUT): the product and its version.</summary>
        public static void ShowModalInfo() => InfoDialog.Show("TORRINOR", "TORRINOR " + UpdateForm.Version, "Herramientas de topografia para lotizacion, planos, reportes y exportacion.", new[] { ("Version", UpdateForm.Version) }, ExportFormat.Text);

        /// <summary>Datum converter (CYLAVEL_CONVERSOR_DATUM).</summary>
        public static void ShowHelpDialog() => ShowSingle(() => new EstimatorForm());

        /// <summary>Lot division window on the given page (division commands).</summary>
        public static void ShowMainDialog(int page) => ShowSingle(() => new LotSplitForm(page));

        /// <summary>Lot division window on its first page (division settings commands).</summary>
        public static void ShowMainDialogDefault() => ShowSingle(() => new LotSplitForm());

        /// <summary>Sheet panel (CYLAVEL_SFLP): metric units and the first tab.</summary>
        public static void ShowSflpPanel(bool metric, int tab) => ShowSingle(() => new SheetLayoutForm(metric, tab));

        /// <summary>Rural sheet panel on tab 0 (plans), 1 (memoirs) or 2 (settings).</summary>
        public static void ShowPrimaryPanel(int tab) => ShowSflpPanel(true, tab);

        /// <summary>Urban sheet panel on tab 0 (plans), 1 (memoirs) or 2 (settings).</summary>
        public static void HidePrimaryPanel(int tab) => ShowSflpPanel(false, tab);

        /// <summary>Styles tab of the sheet panel: hatch, screen colour and SFLP settings.</summary>
        public static void ShowCurrentPanel() => ShowSflpPanel(true, 2);

        /// <summary>Registry graphic viewer (CYLAVEL_VISOR_BGR): the registry search browser.</summary>
        public static void ShowReportDialog() => ShowSingle(() => new BrowserForm());

        /// <summary>Cadastre map (CYLAVEL_GEOLLACTA): the web map beside the drawing.</summary>
        public static void ShowLogDialog() => ShowSingle(() => new MainForm5());

        /// <summary>Boundary points and plot to PDF (CYLAVEL_PDF): the point editor.</summary>
        public static void ShowTooltipDialog() => ShowSingle(() => new MainForm2());

        /// <summary>Globe export and imagery (CYLAVEL_EARTH, CYLAVEL_EARTH_IMAGEN).</summary>
        public static void ShowSecondaryDialog() => ShowSingle(() => new EarthForm());

        /// <summary>Unit converter (CYLAVEL_CONVERSOR_UNITS).</summary>
        public static void ShowProfileDialog() => ShowSingle(() => new UnitsForm());

        /// <summary>AI agent window (CYLAVEL_AGENTE_IA).</summary>
        public static void ShowExportDialog() => ShowSingle(() => new MainForm());

        /// <summary>Table import and Excel export (CYLAVEL_EXCEL).</summary>
        public static void ShowAboutDialog() => ShowSingle(() => new MainForm4());

        /// <summary>Vertex data tables (CYLAVEL_DATOS): the table capture and export window.</summary>
        public static void ShowImportDialog() => ShowSingle(() => new MainForm3());
    }
}
