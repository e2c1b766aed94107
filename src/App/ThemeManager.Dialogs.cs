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

        /// <summary>Registry graphic viewer (CYLAVEL_VISOR_BGR): the registry search browser.</summary>
        public static void ShowReportDialog() => ShowSingle(() => new BrowserForm());

        /// <summary>Cadastre map (CYLAVEL_GEOLLACTA): the web map beside the drawing.</summary>
        public static void ShowLogDialog() => ShowSingle(() => new MainForm5());

        /// <summary>Boundary points and plot to PDF (CYLAVEL_PDF): the point editor.</summary>
        public static void ShowTooltipDialog() => ShowSingle(() => new MainForm2());

        /// <summary>Vertex data tables (CYLAVEL_DATOS): the table capture and export window.</summary>
        public static void ShowImportDialog() => ShowSingle(() => new MainForm3());
    }
}
