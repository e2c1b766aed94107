/*
 * The add-in's shared look for its Windows Forms windows: the palette of the light and dark
 * themes, the fonts, factories for the themed buttons, boxes, labels and section panels, and the
 * custom title bar whose theme button switches every registered window to the other palette.
 * The dialogs the commands open are in ThemeManager.Dialogs.cs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Resources;

namespace App
{
    public static partial class ThemeManager
    {
        /// <summary>
        /// Palette flag shared by every window of the process. Each colour getter reads it at call
        /// time, so colours already set on controls change only when a refresh or a role applies
        /// them again.
        /// </summary>
        private static bool _light = true;
        /// <summary>
        /// Registered windows with their optional re-colour callbacks. An entry is removed when its
        /// window closes, and ToggleTheme walks a copy of it.
        /// </summary>
        private static readonly Dictionary<Form, Action> Forms = new Dictionary<Form, Action>();
        /// <summary>
        /// Roles given through SetControlRole, keyed by control. Recolour looks here before it
        /// falls back to a colour chosen by control type, and an entry is removed when its control
        /// is disposed.
        /// </summary>
        private static readonly Dictionary<Control, string> Roles = new Dictionary<Control, string>();

        /// <summary>
        /// Sets the alpha byte to opaque over the chosen 24-bit RGB value, so the light page
        /// background 0xF4F6F9 becomes ARGB 0xFFF4F6F9. The unchecked cast is needed because
        /// 0xFF000000 does not fit in a signed int.
        /// </summary>
        private static Color Pick(int light, int dark) => Color.FromArgb(unchecked((int)0xFF000000) | (_light ? light : dark));

        public static bool IsLightTheme() => _light;
        /// <summary>
        /// Each getter returns its light or dark value from the flag as it stands now, so a caller
        /// must ask again after a theme switch rather than keep the result.
        /// </summary>
        public static Color PageBackground() => Pick(0xF4F6F9, 0x1E1F24);
        public static Color CardBackground() => Pick(0xFFFFFF, 0x2A2C33);
        public static Color InsetBackground() => Pick(0xEEF1F5, 0x24262C);
        public static Color InputBackground() => Pick(0xFFFFFF, 0x33363E);
        public static Color SidebarBackground() => Pick(0xE8ECF2, 0x18191D);
        public static Color ToolbarBackground() => Pick(0xDDE3EA, 0x202227);
        public static Color ButtonBackground() => Pick(0xE1E6ED, 0x3A3D46);
        public static Color InfoBackground() => Pick(0xE6F0FB, 0x1F3042);
        public static Color InfoTextColor() => Pick(0x1D4F86, 0x9CC6F2);
        public static Color TextColor() => Pick(0x1F2328, 0xE8EAED);
        public static Color SecondaryTextColor() => Pick(0x4A525C, 0xB9BEC6);
        public static Color MutedTextColor() => Pick(0x7A828C, 0x8A9099);
        public static Color DividerColor() => Pick(0xCDD3DB, 0x454851);
        public static Color AccentColor() => Pick(0x1F6FD1, 0x3B8BEB);
        public static Color AccentLight() => Pick(0x5A9BE6, 0x6AA8F0);
        public static Color PrimaryDarkColor() => Pick(0x174F96, 0x2563B0);
        public static Color SuccessColor() => Pick(0x218A4A, 0x2FA35D);
        public static Color SuccessLightColor() => Pick(0x4CB877, 0x55C585);
        public static Color GreenColor() => Pick(0x3BA55C, 0x46B86A);
        public static Color TealColor() => Pick(0x17838C, 0x1FA0AA);
        public static Color AmberColor() => Pick(0xD98C12, 0xE9A233);
        public static Color YellowColor() => Pick(0xE5C21A, 0xF0D04A);
        /// <summary>
        /// The two danger colours ignore the theme and are the same in both palettes.
        /// </summary>
        public static Color DangerColor => Color.FromArgb(0xC6, 0x28, 0x28);
        public static Color DangerHoverColor => Color.FromArgb(0xE0, 0x4A, 0x4A);
        public static Color ControlBackground => InsetBackground();

        /// <summary>
        /// Each font is created once, and the same instance goes to every control that uses it.
        /// </summary>
        public static Font TitleFont { get; } = new Font("Segoe UI", 11f, FontStyle.Bold);
        public static Font HeadingFont { get; } = new Font("Segoe UI", 10f, FontStyle.Bold);
        public static Font BodyFont { get; } = new Font("Segoe UI", 9f);
        public static Font InputFont { get; } = new Font("Segoe UI", 9.5f);
        public static Font ButtonFont { get; } = new Font("Segoe UI", 9f, FontStyle.Bold);

        /// <summary>
        /// Builds a flat, borderless button that fills its cell. Its text is always white whatever
        /// the theme, and Recolour does not handle buttons, so the background given here stays
        /// through theme switches.
        /// </summary>
        public static Button CreateButton(string text, Color back, Color? hover, bool bold, int height)
        {
            var button = new Button { Text = text, Height = height, BackColor = back, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = bold ? ButtonFont : BodyFont, Cursor = Cursors.Hand, Dock = DockStyle.Fill, Margin = new Padding(3) };
            button.FlatAppearance.BorderSize = 0;
            // Without a hover colour, the flat style keeps its default mouse-over colour.
            if (hover.HasValue) { button.FlatAppearance.MouseOverBackColor = hover.Value; }
            return button;
        }

        public static TextBox CreateTextBox(string text, bool readOnly)
        {
            var box = new TextBox { Text = text, ReadOnly = readOnly, Font = InputFont, BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill, Margin = new Padding(3) };
            StyleInput(box);
            return box;
        }

        public static Label CreateFieldLabel(string text, bool bold)
        {
            // Unless it is given a role, Recolour resets this label to the plain text colour on a
            // theme switch.
            var label = new Label { Text = text, AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = bold ? HeadingFont : BodyFont, ForeColor = TextColor(), BackColor = Color.Transparent };
            return label;
        }

        public static ComboBox CreateComboBox(string[] items)
        {
            // DropDownList allows picking only from the items. With an empty array nothing is
            // selected and SelectedIndex stays -1.
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = InputFont, FlatStyle = FlatStyle.Flat, Dock = DockStyle.Fill, Margin = new Padding(3) };
            combo.Items.AddRange(items);
            if (items.Length > 0) { combo.SelectedIndex = 0; }
            StyleInput(combo);
            return combo;
        }

        private static void StyleInput(Control control)
        {
            // Used by the factories and by Recolour. A read-only text box takes the inset
            // background and every other input takes the input background, so a later change of
            // ReadOnly shows only after this runs again.
            control.BackColor = control is TextBox box && box.ReadOnly ? InsetBackground() : InputBackground();
            control.ForeColor = TextColor();
        }

        /// <summary>A card with a heading over a table that the caller fills.</summary>
        public static Panel CreateSectionPanel(string title, out TableLayoutPanel table)
        {
            // The card colour is read once here. Recolour does not touch panels, so the card keeps
            // this colour unless the window's callback sets it again.
            var panel = new Panel { Dock = DockStyle.Top, AutoSize = true, BackColor = CardBackground(), Padding = new Padding(10, 6, 10, 8), Margin = new Padding(0, 0, 0, 8) };
            table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.Transparent };
            // This heading is a label without a role, so the next theme switch gives it the plain
            // text colour instead of the accent.
            var heading = new Label { Text = title, Dock = DockStyle.Top, Height = 24, Font = HeadingFont, ForeColor = AccentColor() };
            // The table is added before the heading because, with top docking, the control added
            // later is docked first and takes the top edge. That places the heading above the
            // table.
            panel.Controls.Add(table);
            panel.Controls.Add(heading);
            return panel;
        }

        /// <summary>Remembers the role a control plays, so that a theme switch colours it again.</summary>
        public static void SetControlRole(Control control, string role)
        {
            // A null control is ignored. Calling again for the same control replaces its role and
            // attaches one more Disposed handler.
            if (control == null) { return; }
            Roles[control] = role;
            ApplyRole(control, role);
            control.Disposed += delegate { Roles.Remove(control); };
        }

        private static void ApplyRole(Control control, string role)
        {
            // Roles are compared with the resource strings in this order. The first role gives an
            // accent background with white text, and the header accent and count roles change only
            // the text colour. Any unmatched role falls to the last branch, which sets the text
            // colour and leaves the background as it is.
            if (role == ResourceStrings.agO()) { control.BackColor = AccentColor(); control.ForeColor = Color.White; }
            else if (role == ResourceStrings.agq()) { control.BackColor = ButtonBackground(); control.ForeColor = TextColor(); }
            else if (role == ResourceStrings.ToolbarRole() || role == ResourceStrings.ToolbarTitleRole()) { control.BackColor = ToolbarBackground(); control.ForeColor = TextColor(); }
            else if (role == ResourceStrings.HeaderRole || role == ResourceStrings.HeaderTitleRole) { control.BackColor = SidebarBackground(); control.ForeColor = TextColor(); }
            else if (role == ResourceStrings.HeaderAccentRole || role == ResourceStrings.HeaderCountRole) { control.ForeColor = AccentColor(); }
            else if (role == ResourceStrings.agM() || role == ResourceStrings.agL()) { control.ForeColor = MutedTextColor(); }
            else { control.ForeColor = TextColor(); }
        }

        /// <summary>Registers a window for theme switches; the callback re-colours what the window drew itself.</summary>
        public static void RegisterForm(Form form, Action onThemeChanged)
        {
            // Registering the same window again replaces its callback and adds one more FormClosed
            // handler. A null callback is allowed because ToggleTheme calls it with ?.
            Forms[form] = onThemeChanged;
            form.FormClosed += delegate { Forms.Remove(form); };
            // The window takes the current palette at once instead of waiting for a theme switch.
            RefreshFormTheme(form);
        }

        public static void RefreshFormTheme(Form form)
        {
            form.BackColor = PageBackground();
            form.ForeColor = TextColor();
            Recolour(form);
        }

        /// <summary>
        /// Recolours the whole subtree depth-first. A control with a role gets that role, text and
        /// combo boxes get the input colours, and labels get the text colour. Any other control
        /// keeps its colours, but its children are still visited.
        /// </summary>
        private static void Recolour(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                if (Roles.TryGetValue(control, out string role)) { ApplyRole(control, role); }
                else if (control is TextBox || control is ComboBox) { StyleInput(control); }
                else if (control is Label) { control.ForeColor = TextColor(); }
                Recolour(control);
            }
        }

        /// <summary>Switches every registered window to the other theme.</summary>
        public static void ToggleTheme()
        {
            // The flag flips before any refresh so that every colour getter called below returns
            // the new palette.
            _light = !_light;
            // The registry is copied first because a callback may close or register a window,
            // which would change the dictionary during enumeration.
            foreach (var pair in new List<KeyValuePair<Form, Action>>(Forms))
            {
                RefreshFormTheme(pair.Key);
                // The callback runs after the generic recolouring, so colours the window sets
                // itself override the generic ones.
                pair.Value?.Invoke();
            }
        }

        /// <summary>
        /// Replaces the system frame by a themed bar docked on top, added last so it sits above
        /// the form's other top-docked controls; it drags the window and holds the theme, minimise,
        /// maximise and close buttons as asked.
        /// </summary>
        public static void CreateTitleBar(Form form, bool minimize, bool maximize, bool themeToggle)
        {
            // Removing the system frame also removes its dragging and caption buttons, which the
            // bar below supplies.
            form.FormBorderStyle = FormBorderStyle.None;
            var bar = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = SidebarBackground() };
            var title = new Label { Text = form.Text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = TitleFont, ForeColor = TextColor(), Padding = new Padding(10, 0, 0, 0) };
            form.TextChanged += delegate { title.Text = form.Text; };
            bar.Controls.Add(title);
            // Mouse-down point in label coordinates, shared by the three handlers; it is null
            // while no button is held.
            Point? drag = null;
            title.MouseDown += (s, e) => drag = e.Location;
            title.MouseUp += (s, e) => drag = null;
            // Moves the window by the pointer's offset from the press point. Pressing at (50, 10)
            // and moving to (60, 12) shifts the window 10 right and 2 down. The label moves with
            // the window, so the offset is always measured from the same grip point.
            title.MouseMove += (s, e) => { if (drag.HasValue) { form.Location = new Point(form.Left + e.X - drag.Value.X, form.Top + e.Y - drag.Value.Y); } };
            // Buttons dock to the right, and each one added later is docked first and sits further
            // right. The order of these calls therefore sets their order on the bar.
            AddBarButton(bar, "\u2715", DangerColor, () => form.Close());
            if (maximize) { AddBarButton(bar, "\u25A1", AccentLight(), () => form.WindowState = form.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized); }
            if (minimize) { AddBarButton(bar, "\u2013", AccentLight(), () => form.WindowState = FormWindowState.Minimized); }
            if (themeToggle) { AddBarButton(bar, "\u25D0", AccentLight(), ToggleTheme); }
            // Added after the form's other controls, so with top docking the bar takes the top
            // edge above them.
            form.Controls.Add(bar);
        }

        private static void AddBarButton(Panel bar, string glyph, Color hover, Action click)
        {
            // The foreground colour is read once here, because Recolour does not recolour buttons.
            var button = new Button { Text = glyph, Dock = DockStyle.Right, Width = 40, FlatStyle = FlatStyle.Flat, BackColor = Color.Transparent, ForeColor = TextColor() };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = hover;
            button.Click += delegate { click(); };
            bar.Controls.Add(button);
        }

        /// <summary>Draws one of the small page icons (0..6) white when active, muted otherwise.</summary>
        public static Image CreateIcon(int id, bool active)
        {
            // The caller owns the returned bitmap. The graphics object and the pen are disposed
            // here once drawing ends.
            var bitmap = new Bitmap(18, 18);
            // The pen colour is chosen at call time, so an icon drawn before a theme switch keeps
            // its old muted colour until it is drawn again.
            using (var g = Graphics.FromImage(bitmap))
            using (var pen = new Pen(active ? Color.White : MutedTextColor(), 1.6f))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                switch (id)
                {
                    case 0: g.DrawRectangle(pen, 3, 3, 12, 12); break;
                    case 1: g.DrawPolygon(pen, new[] { new Point(9, 2), new Point(16, 15), new Point(2, 15) }); break;
                    case 2: g.DrawEllipse(pen, 3, 3, 12, 12); break;
                    // Three horizontal lines, at y = 4, 9 and 14.
                    case 3: for (int y = 4; y <= 14; y += 5) { g.DrawLine(pen, 3, y, 15, y); } break;
                    case 4: g.DrawLine(pen, 3, 15, 15, 3); g.DrawLine(pen, 3, 3, 15, 15); break;
                    case 5: g.DrawRectangle(pen, 3, 3, 12, 12); g.DrawLine(pen, 9, 3, 9, 15); break;
                    // Any id outside 0 to 5, negative ones included, draws two concentric circles.
                    default: g.DrawEllipse(pen, 6, 6, 6, 6); g.DrawEllipse(pen, 2, 2, 14, 14); break;
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Reads the current palette, so the style must be applied again after a theme switch for
        /// the button to follow it.
        /// </summary>
        public static void ApplyIconButtonStyle(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = ButtonBackground();
            button.ForeColor = TextColor();
            button.FlatAppearance.MouseOverBackColor = AccentLight();
            button.Cursor = Cursors.Hand;
        }

        /// <summary>Paints a tab of a row of <paramref name="count"/> tabs, filled when selected.</summary>
        public static void DrawTabButton(Graphics g, Rectangle bounds, int index, int count, bool selected, string caption)
        {
            using (var back = new SolidBrush(selected ? AccentColor() : ButtonBackground()))
            using (var line = new Pen(DividerColor()))
            {
                g.FillRectangle(back, bounds);
                // Every tab but the last gets a divider at its right edge. It is drawn at Right -
                // 1 because Rectangle.Right is one past the last pixel. With count 3, tabs 0 and 1
                // get a line and tab 2 does not.
                if (index < count - 1) { g.DrawLine(line, bounds.Right - 1, bounds.Top, bounds.Right - 1, bounds.Bottom); }
            }
            // The caption is centred both ways. It is bold and white on the selected tab and uses
            // the body font and text colour on the others.
            TextRenderer.DrawText(g, caption, selected ? ButtonFont : BodyFont, bounds, selected ? Color.White : TextColor(), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
