/*
 * The unit converter (CYLAVEL_CONVERSOR_UNITS): converts a length or an area between metric,
 * imperial and traditional units through the metre or square metre.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// A themed window whose value box and two unit lists recompute the result label on every edit.
    /// All conversion goes through the static Convert.
    /// </summary>
    public sealed class UnitsForm : Form
    {
        /// <summary>Each unit with its size in metres (lengths) or square metres (areas).</summary>
        public static readonly (string Name, double Size, bool Area)[] Units =
        {
            ("m", 1.0, false), ("km", 1000.0, false), ("cm", 0.01, false), ("ft", 0.3048, false), ("yd", 0.9144, false), ("vara", 0.8359, false), ("mi", 1609.344, false),
            ("m2", 1.0, true), ("ha", 10000.0, true), ("km2", 1e6, true), ("ft2", 0.09290304, true), ("acre", 4046.8564224, true), ("fanegada", 28978.0, true),
        };

        /// <summary>The value in the target unit, or null when the units measure different things.</summary>
        public static double? Convert(double value, string from, string to)
        {
            // First throws InvalidOperationException when a name is not in the table, so callers
            // pass names taken from Units.
            var a = Units.First(u => u.Name == from);
            var b = Units.First(u => u.Name == to);
            // Scales to the base unit and back: 1 km to ft gives 1 × 1000 / 0.3048 ≈ 3280.84.
            // Mixing a length with an area returns null.
            return a.Area != b.Area ? (double?)null : value * a.Size / b.Size;
        }

        public UnitsForm()
        {
            Text = "Conversor de unidades";
            Width = 380;
            Height = 230;
            StartPosition = FormStartPosition.CenterScreen;
            string[] names = Units.Select(u => u.Name).ToArray();
            TextBox value = ThemeManager.CreateTextBox("1", false);
            ComboBox from = ThemeManager.CreateComboBox(names), to = ThemeManager.CreateComboBox(names);
            // Index 3 is ft, and the first list already starts at m, so the window opens on metres
            // to feet.
            to.SelectedIndex = 3;
            Label result = ThemeManager.CreateFieldLabel("", true);
            void Update()
            {
                // Commas become dots before an invariant parse, so "2,5" reads as 2.5. Text that
                // does not parse gives null, the same as incompatible units.
                double? converted = double.TryParse(value.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? Convert(v, from.Text, to.Text) : null;
                // Shows up to six decimals with trailing zeros dropped.
                result.Text = converted.HasValue ? converted.Value.ToString("0.######", CultureInfo.InvariantCulture) + " " + to.Text : "Unidades no compatibles o valor no valido";
            }
            value.TextChanged += delegate { Update(); };
            from.SelectedIndexChanged += delegate { Update(); };
            to.SelectedIndexChanged += delegate { Update(); };
            Panel section = ThemeManager.CreateSectionPanel("Longitud y area", out TableLayoutPanel table);
            table.ColumnCount = 2;
            table.Controls.Add(ThemeManager.CreateFieldLabel("Valor", true)); table.Controls.Add(value);
            table.Controls.Add(ThemeManager.CreateFieldLabel("De", true)); table.Controls.Add(from);
            table.Controls.Add(ThemeManager.CreateFieldLabel("A", true)); table.Controls.Add(to);
            table.Controls.Add(result); table.SetColumnSpan(result, 2);
            Controls.Add(section);
            // Created after the section is added, so the bar docks above it.
            ThemeManager.CreateTitleBar(this, false, false, true);
            // No callback is needed, because Recolour already covers these boxes and labels.
            ThemeManager.RegisterForm(this, null);
            // Fills the label before any edit, with 1 m shown in ft.
            Update();
        }
    }
}
