/*
 * The small modeless callout under a button that shows a plot recommendation: the paper and its
 * orientation, the main and secondary scales and the text heights of the scale profile. Accepting
 * runs the caller's callback, which applies the recommendation to its form; closing otherwise
 * leaves the form as it was.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using CadTools;

namespace App
{
    public sealed class CalloutPopup : Form
    {
        public CalloutPopup(bool metric, AppSettings recommendation, ScaleSettings profile, Control anchor, Action onAccept)
        {
            Text = "Recomendacion de ploteo";
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(10) };
            void Row(string name, string value)
            {
                layout.Controls.Add(ThemeManager.CreateFieldLabel(name, true));
                layout.Controls.Add(ThemeManager.CreateFieldLabel(value, false));
            }
            string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
            Row("Papel", recommendation.Title + (recommendation.Enabled ? " horizontal" : " vertical"));
            Row("Escala", "1/" + F(recommendation.LowerBound) + (recommendation.UpperBound > 0 ? "  (1/" + F(recommendation.UpperBound) + ")" : ""));
            Row("Textos (mm)", F(profile.PrimaryHeightMm) + " / " + F(profile.SecondaryHeightMm) + " / " + F(profile.TitleHeightMm));
            Row("Unidades", metric ? "metros" : "sin conversion");
            layout.Controls.Add(new Label { Text = recommendation.Prefix, AutoSize = true, MaximumSize = new Size(320, 0) });
            layout.SetColumnSpan(layout.Controls[layout.Controls.Count - 1], 2);
            Button accept = ThemeManager.CreateButton("Aplicar", ThemeManager.AccentColor(), ThemeManager.AccentLight(), true, 30);
            accept.Click += delegate { onAccept?.Invoke(); Close(); };
            layout.Controls.Add(accept);
            layout.SetColumnSpan(accept, 2);
            Controls.Add(layout);
            ThemeManager.CreateTitleBar(this, false, false, false);
            ThemeManager.RefreshFormTheme(this);
            if (anchor != null) { Location = anchor.PointToScreen(new Point(0, anchor.Height)); }
        }
    }
}
