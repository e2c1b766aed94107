/*
 * The Earth window (CYLAVEL_EARTH, CYLAVEL_EARTH_IMAGEN): picks a window of the drawing and sends
 * what lies in it to GeoExporter on the chosen UTM zone and hemisphere, as KML for the globe
 * viewer, or brings KML features and an imagery tile mosaic of the window into the drawing.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using CadTools;

namespace App
{
    /// <summary>
    /// Modeless tool window whose four buttons each run one action against the active drawing; the
    /// picked window is kept between clicks in _window, so an export depends on an earlier pick.
    /// </summary>
    public sealed class EarthForm : Form
    {
        private readonly ComboBox _zone = ThemeManager.CreateComboBox(new[] { "17", "18", "19" });
        private readonly CheckBox _south = new CheckBox { Text = "Hemisferio sur", Checked = true, Dock = DockStyle.Fill };
        private readonly TextBox _title = ThemeManager.CreateTextBox("Predio", false);
        private readonly Label _status = new Label { Dock = DockStyle.Fill, AutoSize = false, Height = 48 };
        /// <summary>
        /// Null until PickWindow runs; ExportKml refuses to run while it is null, and every pick
        /// replaces it.
        /// </summary>
        private ViewportSpec _window;

        public EarthForm()
        {
            Text = "CW Earth";
            Width = 420;
            Height = 330;
            StartPosition = FormStartPosition.CenterScreen;
            // Index 1 makes "18" the default zone.
            _zone.SelectedIndex = 1;
            Panel section = ThemeManager.CreateSectionPanel("Zona UTM y ventana", out TableLayoutPanel table);
            table.ColumnCount = 2;
            table.Controls.Add(ThemeManager.CreateFieldLabel("Zona", true)); table.Controls.Add(_zone);
            table.Controls.Add(ThemeManager.CreateFieldLabel("Titulo", true)); table.Controls.Add(_title);
            table.Controls.Add(_south); table.SetColumnSpan(_south, 2);
            AddButton(table, "Seleccionar ventana", PickWindow);
            AddButton(table, "Exportar KML", ExportKml);
            AddButton(table, "Importar KML", ImportKml);
            AddButton(table, "Imagen de la ventana", InsertImagery);
            table.Controls.Add(_status); table.SetColumnSpan(_status, 2);
            Controls.Add(section);
            ThemeManager.CreateTitleBar(this, true, false, true);
            ThemeManager.RegisterForm(this, null);
        }

        /// <summary>
        /// Parsed from the combo text at each use, so every action takes the zone shown when its
        /// button is pressed, not the one in force when the window was picked.
        /// </summary>
        private int Zone => int.Parse(_zone.Text);

        private void AddButton(TableLayoutPanel table, string text, Action click)
        {
            Button button = ThemeManager.CreateButton(text, ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 32);
            // The form hides while the action runs so the drawing can be reached for picks, and
            // the finally block shows it again even when the action throws.
            button.Click += delegate { Hide(); try { click(); } finally { Show(); } };
            table.Controls.Add(button);
        }

        private void PickWindow()
        {
            // On success the exporter's message is shown as is; on failure it is prefixed so the
            // user sees that the pick did not succeed.
            _status.Text = GeoExporter.PickWindowEntities(Zone, _south.Checked, false, out _window, out string message) ? message : "Sin ventana: " + message;
        }

        private void ExportKml()
        {
            if (_window == null) { _status.Text = "Seleccione primero una ventana."; return; }
            // The zone and the hemisphere box are read now, while the corners and handles come
            // from the last pick.
            var options = new SheetOptions { Title = _title.Text, Priority = Zone, IsVisible = _south.Checked, Origin = _window.MinCorner, Extent = _window.MaxCorner, Entities = _window.Handles };
            _status.Text = GeoExporter.ExportDrawingToFile(options, null, out string path, out string message) ? "KML: " + path : message;
        }

        private void ImportKml()
        {
            using (var dialog = new OpenFileDialog { Filter = "KML (*.kml)|*.kml" })
            {
                // Cancelling the file dialog leaves the status text unchanged.
                if (dialog.ShowDialog() != DialogResult.OK) return;
                GeoExporter.ImportKml(dialog.FileName, Zone, _south.Checked, out string message);
                _status.Text = message;
            }
        }

        private void InsertImagery()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            PromptPointResult first = ed.GetPoint("\nPrimera esquina de la imagen: ");
            // Cancelling either prompt ends the action without calling the exporter or touching
            // the status.
            if (first.Status != PromptStatus.OK) return;
            PromptPointResult second = ed.GetCorner("\nEsquina opuesta: ", first.Value);
            if (second.Status != PromptStatus.OK) return;
            // The corners are passed in the order the user picked them and are not reordered here.
            GeoExporter.ExportTileRaster(Zone, _south.Checked, first.Value, second.Value, false, 1024, out string path, out string message);
            _status.Text = message;
        }
    }
}
