/*
 * Builds and runs a fixed-size dialog for licence activation and account sign-in, laid out as a
 * themed header, a scrolling three-section body and a four-button footer. The constructor builds
 * every control in InitializeLayout, registers the form with ThemeManager, then calls LoadState.
 * LoadState fills the inputs and status labels from the stored licence record, falls back to the
 * stored account, and decides which footer actions are enabled. Activate, sign-in and re-check
 * each lock the buttons through SetBusy, await a LicenseManager call, unlock, then call LoadState
 * again so the screen shows whatever state that call left behind. The handlers for logout, copy,
 * website and close are synchronous.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using CadTools;

namespace App
{
    /// <summary>
    /// The controls kept as fields are the ones LoadState, SetBusy and the handlers change after
    /// construction; controls that never change stay locals inside InitializeLayout.
    /// </summary>
    public sealed class LoginForm : Form
    {
        /// <summary>
        /// Filled once from LicenseManager.ComputeHardwareId when the layout is built, and never
        /// refreshed afterwards; OnCopyClick copies its current text.
        /// </summary>
        private TextBox hardwareIdTextBox;
        private TextBox userTextBox;
        private TextBox emailTextBox;
        /// <summary>
        /// ActivateAsync trims and upper-cases this box's text. LoadState fills it only when the
        /// licence record has a non-blank title, and Logout clears it.
        /// </summary>
        private TextBox keyTextBox;

        private Label statusLabel;
        private Label descriptionLabel;
        private Label activatedLabel;
        private Label expiresLabel;
        /// <summary>
        /// Several places write this line: LoadState, SetBusy when it gets a non-blank message, and
        /// a successful copy of the machine ID.
        /// </summary>
        private Label messageLabel;

        private Button activateButton;
        private Button signInButton;
        /// <summary>
        /// SyncAsync has no input check of its own; the enabled state that LoadState gives this
        /// button is its only gate.
        /// </summary>
        private Button syncButton;
        private Button logoutButton;

        /// <summary>
        /// Order matters here. InitializeLayout must run first because LoadState writes to the
        /// fields it assigns and would hit null references otherwise. The form is registered with
        /// ThemeManager only after its controls exist.
        /// </summary>
        public LoginForm()
        {
            Text = Resources.ResourceStrings.aqZ();
            // With auto-scaling off, the pixel sizes set here and in InitializeLayout are used as
            // written rather than rescaled for the system font or DPI.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Size = new Size(610, 680);
            BackColor = ThemeManager.PageBackground();
            ForeColor = ThemeManager.TextColor();

            InitializeLayout();
            ThemeManager.RegisterForm(this, null);
            LoadState();
        }

        /// <summary>
        /// Builds the whole control tree: a header docked to the top, a footer docked to the
        /// bottom, and a scrolling content panel that fills the rest. The content panel holds the
        /// status, account and info sections stacked in one column.
        /// </summary>
        private void InitializeLayout()
        {
            Panel headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 72,
                BackColor = ThemeManager.SidebarBackground(),
                Padding = new Padding(14, 10, 14, 8)
            };

            Label titleLabel = new Label
            {
                Text = Resources.ResourceStrings.aqz(),
                Dock = DockStyle.Top,
                Height = 26,
                Font = ThemeManager.TitleFont,
                ForeColor = ThemeManager.TextColor(),
                TextAlign = ContentAlignment.MiddleLeft
            };

            Label subtitleLabel = new Label
            {
                Text = Resources.ResourceStrings.aRA(),
                Dock = DockStyle.Top,
                Height = 22,
                Font = ThemeManager.BodyFont,
                ForeColor = ThemeManager.AccentLight(),
                TextAlign = ContentAlignment.MiddleLeft
            };

            Panel accentBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 3,
                BackColor = ThemeManager.AccentLight()
            };

            // Both labels dock to the top, and WinForms docks the most recently added control
            // first, so the title label, added second, ends up above the subtitle.
            headerPanel.Controls.Add(subtitleLabel);
            headerPanel.Controls.Add(titleLabel);
            ThemeManager.SetControlRole(titleLabel, Resources.ResourceStrings.agg());
            ThemeManager.SetControlRole(subtitleLabel, Resources.ResourceStrings.agH());
            ThemeManager.SetControlRole(accentBar, Resources.ResourceStrings.agh());
            // The accent bar docks to the bottom of the header, under the two labels, whatever
            // order they are in.
            headerPanel.Controls.Add(accentBar);
            ThemeManager.SetControlRole(headerPanel, Resources.ResourceStrings.Sa());

            Panel footerPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 58,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(12, 8, 12, 8)
            };

            TableLayoutPanel footerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = ThemeManager.CardBackground()
            };
            // Four percentage columns that add up to 100 (26+28+26+20) split the footer width
            // between sync, website, logout and close, in that order.
            footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26));
            footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
            footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26));
            footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            footerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            syncButton = ThemeManager.CreateButton(Resources.ResourceStrings.aRa(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 36);
            syncButton.Click += OnSyncClick;
            Button websiteButton = ThemeManager.CreateButton(Resources.ResourceStrings.aRB(), ThemeManager.TealColor(), ThemeManager.GreenColor(), false, 36);
            websiteButton.Click += OnOpenWebsiteClick;
            logoutButton = ThemeManager.CreateButton(Resources.ResourceStrings.aRb(), ThemeManager.InputBackground(), ThemeManager.DividerColor(), false, 36);
            logoutButton.Click += OnLogoutClick;
            Button closeButton = ThemeManager.CreateButton(Resources.ResourceStrings.agW(), ThemeManager.DangerColor, ThemeManager.DangerHoverColor, false, 36);
            closeButton.Click += OnCloseClick;
            // Pressing Escape triggers the close button's click, which runs OnCloseClick.
            CancelButton = closeButton;

            footerLayout.Controls.Add(syncButton, 0, 0);
            footerLayout.Controls.Add(websiteButton, 1, 0);
            footerLayout.Controls.Add(logoutButton, 2, 0);
            footerLayout.Controls.Add(closeButton, 3, 0);
            footerPanel.Controls.Add(footerLayout);

            // AutoScroll lets the body scroll when the auto-sized content layout grows taller than
            // the space left between header and footer.
            Panel contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = ThemeManager.PageBackground(),
                Padding = new Padding(12, 10, 12, 10)
            };

            // The layout docks to the top and sizes itself, so its height follows its content
            // rather than the panel; that is what lets the parent panel scroll.
            TableLayoutPanel contentLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                BackColor = ThemeManager.PageBackground()
            };
            contentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // A RowStyle is added just before each row's controls, in row order: 30, 28, 28, 28
            // and 36 pixels, then an auto-sized row for the message panel.
            Panel statusSection = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.aRC(), out TableLayoutPanel statusLayout);
            statusLayout.ColumnCount = 2;
            statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
            statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            statusLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

            // This text and colour stay until LoadState runs. The colour literal is the same one
            // LoadState uses for the not-activated branch.
            statusLabel = new Label
                {
                    Text = Resources.ResourceStrings.aRc(),
                    Dock = DockStyle.Fill,
                    Font = ThemeManager.HeadingFont,
                    ForeColor = Color.FromArgb(245, 158, 11),
                    TextAlign = ContentAlignment.MiddleLeft
                };
            // Field labels are created with true for this status row and for the user and key rows
            // below. User and key are the two inputs ActivateAsync rejects when blank.
            statusLayout.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aRD(), true), 0, 0);
            statusLayout.Controls.Add(statusLabel, 1, 0);

            statusLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            descriptionLabel = new Label
                {
                    Text = Resources.ResourceStrings.cA(),
                    Dock = DockStyle.Fill,
                    Font = ThemeManager.ButtonFont,
                    ForeColor = ThemeManager.TextColor(),
                    TextAlign = ContentAlignment.MiddleLeft
                };
            statusLayout.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aRd(), false), 0, 1);
            statusLayout.Controls.Add(descriptionLabel, 1, 1);

            statusLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            activatedLabel = new Label
                {
                    Text = Resources.ResourceStrings.cA(),
                    Dock = DockStyle.Fill,
                    Font = ThemeManager.ButtonFont,
                    ForeColor = ThemeManager.AccentLight(),
                    TextAlign = ContentAlignment.MiddleLeft
                };
            statusLayout.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aRE(), false), 0, 2);
            statusLayout.Controls.Add(activatedLabel, 1, 2);

            statusLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            expiresLabel = new Label
                {
                    Text = Resources.ResourceStrings.cA(),
                    Dock = DockStyle.Fill,
                    Font = ThemeManager.BodyFont,
                    ForeColor = ThemeManager.MutedTextColor(),
                    TextAlign = ContentAlignment.MiddleLeft
                };
            statusLayout.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aRe(), false), 0, 3);
            statusLayout.Controls.Add(expiresLabel, 1, 3);

            statusLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            // A nested two-column grid: the ID box stretches to fill the width while the copy
            // button keeps a fixed 96-pixel column.
            TableLayoutPanel hardwareIdLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = ThemeManager.CardBackground()
            };
            hardwareIdLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            hardwareIdLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96));
            hardwareIdLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The ID is computed here only for display. OpenWebsite computes it again instead of
            // reading this box.
            hardwareIdTextBox = ThemeManager.CreateTextBox(LicenseManager.ComputeHardwareId(), true);
            hardwareIdTextBox.ForeColor = ThemeManager.AccentLight();
            Button copyButton = ThemeManager.CreateButton(Resources.ResourceStrings.aRF(), ThemeManager.InputBackground(), ThemeManager.AccentLight(), false, 28);
            copyButton.Margin = new Padding(6, 2, 0, 2);
            copyButton.Click += OnCopyClick;
            hardwareIdLayout.Controls.Add(hardwareIdTextBox, 0, 0);
            hardwareIdLayout.Controls.Add(copyButton, 1, 0);
            statusLayout.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aRf(), false), 0, 4);
            statusLayout.Controls.Add(hardwareIdLayout, 1, 4);

            statusLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Panel messagePanel = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = ThemeManager.InfoBackground(),
                Padding = new Padding(10, 7, 10, 7),
                Margin = new Padding(0, 6, 0, 2)
            };

            // MaximumSize with width 515 and height 0 makes the auto-sized label wrap at 515
            // pixels and grow downward with no height limit; the auto-sized panel and row grow
            // with it.
            messageLabel = new Label
                {
                    Text = Resources.ResourceStrings.C(),
                    AutoSize = true,
                    MaximumSize = new Size(515, 0),
                    Font = ThemeManager.BodyFont,
                    ForeColor = ThemeManager.TextColor()
                };
            messagePanel.Controls.Add(messageLabel);
            // The message panel spans both columns of row 5, so long messages use the full width
            // of the section.
            statusLayout.Controls.Add(messagePanel, 0, 5);
            statusLayout.SetColumnSpan(messagePanel, 2);

            contentLayout.Controls.Add(statusSection, 0, 0);

            Panel accountSection = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.aRG(), out TableLayoutPanel accountLayout);
            accountLayout.ColumnCount = 2;
            accountLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
            accountLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            accountLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            // Each input starts from the same resource text and gets its real value from
            // LoadState; each one gets its own cue banner.
            userTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.C(), false);
            Utilities.AttachCueBanner(userTextBox, Resources.ResourceStrings.aRg());
            accountLayout.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aRH(), true), 0, 0);
            accountLayout.Controls.Add(userTextBox, 1, 0);

            accountLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            emailTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.C(), false);
            Utilities.AttachCueBanner(emailTextBox, Resources.ResourceStrings.aRh());
            accountLayout.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aRI(), false), 0, 1);
            accountLayout.Controls.Add(emailTextBox, 1, 1);

            accountLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            keyTextBox = ThemeManager.CreateTextBox(Resources.ResourceStrings.C(), false);
            Utilities.AttachCueBanner(keyTextBox, Resources.ResourceStrings.aRi());
            accountLayout.Controls.Add(ThemeManager.CreateFieldLabel(Resources.ResourceStrings.aRJ(), true), 0, 2);
            accountLayout.Controls.Add(keyTextBox, 1, 2);

            accountLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            TableLayoutPanel actionLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = ThemeManager.CardBackground(),
                Padding = new Padding(0, 6, 0, 0)
            };
            actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
            actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
            actionLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            activateButton = ThemeManager.CreateButton(Resources.ResourceStrings.aRj(), ThemeManager.SuccessColor(), ThemeManager.SuccessLightColor(), true, 38);
            activateButton.Click += OnSubmitClick;

            // Pressing Enter triggers the activate button's click, so it takes the same
            // OnSubmitClick path.
            AcceptButton = activateButton;
            signInButton = ThemeManager.CreateButton(Resources.ResourceStrings.aRK(), ThemeManager.AccentColor(), ThemeManager.AccentLight(), false, 38);
            signInButton.Margin = new Padding(8, 0, 0, 0);
            signInButton.Click += OnSignInClick;
            actionLayout.Controls.Add(activateButton, 0, 0);
            actionLayout.Controls.Add(signInButton, 1, 0);
            accountLayout.Controls.Add(actionLayout, 0, 3);
            accountLayout.SetColumnSpan(actionLayout, 2);
            contentLayout.Controls.Add(accountSection, 0, 1);

            Panel infoSection = ThemeManager.CreateSectionPanel(Resources.ResourceStrings.aRk(), out TableLayoutPanel infoLayout);
            infoLayout.ColumnCount = 2;
            infoLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
            infoLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            (string Label, string Value)[] rows = new (string Label, string Value)[]
            {
                (Resources.ResourceStrings.aRL(), Resources.ResourceStrings.aRl()),
                (Resources.ResourceStrings.aRM(), Resources.ResourceStrings.aRm()),
                (Resources.ResourceStrings.aRN(), Resources.ResourceStrings.aRn()),
                (Resources.ResourceStrings.aRO(), Resources.ResourceStrings.aRo())
            };
            // Each tuple becomes one row. The label gets the shared suffix appended and the value
            // goes in column 1. Only row index 1 gets the heading font and accent colour, so of
            // the four tuples the second value is the highlighted one.
            for (int row = 0; row < rows.Length; row++)
            {
                infoLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
                infoLayout.Controls.Add(ThemeManager.CreateFieldLabel(rows[row].Label + Resources.ResourceStrings.aRP(), false), 0, row);
                Label valueLabel = new Label
                {
                    Text = rows[row].Value,
                    Dock = DockStyle.Fill,
                    Font = row == 1 ? ThemeManager.HeadingFont : ThemeManager.BodyFont,
                    ForeColor = row == 1 ? ThemeManager.AccentLight() : ThemeManager.TextColor(),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                infoLayout.Controls.Add(valueLabel, 1, row);
            }

            contentLayout.Controls.Add(infoSection, 0, 2);

            // The fill panel is added first and the header last. Because later-added controls dock
            // first, the header and footer claim their edges and the content panel gets only the
            // space between them.
            contentPanel.Controls.Add(contentLayout);
            Controls.Add(contentPanel);
            Controls.Add(footerPanel);
            Controls.Add(headerPanel);
            // The title bar is created only after every other control has been added to the form.
            ThemeManager.CreateTitleBar(this, false, false, true);
        }

        /// <summary>
        /// Rebuilds every status display from the stored licence record and account. Every action
        /// calls it afterwards, so it is the single place that decides texts, colours and whether
        /// sync and logout are enabled.
        /// </summary>
        private void LoadState()
        {
            OptionsRecord license = LicenseManager.LoadLicenseState();
            TORRINOR.DatosCuentaCw account = AccountManager.LoadAccount();
            // Licence values win over account values for user and e-mail. When both are blank, the
            // box keeps whatever text it already had; it is not cleared.
            if (!string.IsNullOrWhiteSpace(license.GetNotes()))
            {
                userTextBox.Text = license.GetNotes();
            }
            else if (!string.IsNullOrWhiteSpace(account.NombreUsuario))
            {
                userTextBox.Text = account.NombreUsuario;
            }
            if (!string.IsNullOrWhiteSpace(license.GetCategory()))
            {
                emailTextBox.Text = license.GetCategory();
            }
            else if (!string.IsNullOrWhiteSpace(account.CorreoUsuario))
            {
                emailTextBox.Text = account.CorreoUsuario;
            }
            // The key comes only from the licence record, and a blank title leaves the box
            // untouched. Without Logout's own clearing, a removed key would still show.
            if (!string.IsNullOrWhiteSpace(license.GetTitle()))
            {
                keyTextBox.Text = license.GetTitle();
            }
            descriptionLabel.Text = license.GetDescription();
            // Three states are checked in order and only one applies: enabled, then hidden, then
            // everything else. In the enabled state GetIsDefault picks between a fixed text and a
            // text formatted with GetPriority, shown in green.
            if (license.GetIsEnabled())
            {
                statusLabel.Text = license.GetIsDefault() ? Resources.ResourceStrings.aRQ() : string.Format(Resources.ResourceStrings.aRp(), license.GetPriority());
                statusLabel.ForeColor = ThemeManager.GreenColor();
                // In the default case a fixed text is shown. Otherwise the start date is converted
                // to local time and formatted in, or a fallback text is shown when there is no
                // start date.
                activatedLabel.Text = license.GetIsDefault() ? Resources.ResourceStrings.aRR() : license.GetStartDate().HasValue ? string.Format(Resources.ResourceStrings.aRq(), license.GetStartDate().Value.ToLocalTime()) : Resources.ResourceStrings.cA();
                // A missing end date gets its own text instead of a formatted date.
                expiresLabel.Text = license.GetEndDate().HasValue ? string.Format(Resources.ResourceStrings.aRS(), license.GetEndDate().Value.ToLocalTime()) : Resources.ResourceStrings.aRr();
                messageLabel.Text = license.GetTag();
            }
            else if (license.GetIsHidden())
            {
                statusLabel.Text = Resources.ResourceStrings.aRs();
                statusLabel.ForeColor = ThemeManager.AccentLight();
                activatedLabel.Text = Resources.ResourceStrings.aRT();
                expiresLabel.Text = Resources.ResourceStrings.aRt();
                // In the hidden state, a fixed resource text is appended to the record's tag.
                messageLabel.Text = license.GetTag() + Resources.ResourceStrings.aRU();
            }
            else
            {
                // For a record that is neither enabled nor hidden, GetIsLocked picks between two
                // status texts, shown in the fixed literal colour.
                statusLabel.Text = license.GetIsLocked() ? Resources.ResourceStrings.aRV() : Resources.ResourceStrings.aRu();
                statusLabel.ForeColor = Color.FromArgb(245, 158, 11);
                activatedLabel.Text = license.GetStartDate().HasValue ? string.Format(Resources.ResourceStrings.aRW(), license.GetStartDate().Value.ToLocalTime()) : Resources.ResourceStrings.aRv();
                expiresLabel.Text = Resources.ResourceStrings.aRw();
                messageLabel.Text = license.GetTag();
            }
            // Sync needs a stored key title. Logout is offered when there is a title or the
            // account is flagged as logged in. These lines come after SetBusy(false) in every
            // caller, so they replace its blanket enabling.
            syncButton.Enabled = !string.IsNullOrWhiteSpace(license.GetTitle());
            logoutButton.Enabled = !string.IsNullOrWhiteSpace(license.GetTitle()) || account.EstaLogueado;
            // The ribbon's account display is refreshed on every reload, including the first one
            // from the constructor.
            AccountManager.RefreshRibbonAccount();
        }

        /// <summary>
        /// Toggles all four action buttons and the wait cursor together. A message replaces
        /// messageLabel only when it is not blank. Because unlocking enables sync and logout
        /// whatever the licence state, each caller later calls LoadState to correct them.
        /// </summary>
        private void SetBusy(bool busy, string message)
        {
            activateButton.Enabled = !busy;
            signInButton.Enabled = !busy;
            syncButton.Enabled = !busy;
            logoutButton.Enabled = !busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            if (!string.IsNullOrWhiteSpace(message))
            {
                messageLabel.Text = message;
            }
        }

        /// <summary>
        /// Key is required and checked before user. E-mail is passed on even when blank.
        /// </summary>
        private async Task ActivateAsync()
        {
            // The key is trimmed and upper-cased with invariant rules, so " ab-12 " becomes
            // "AB-12"; user and e-mail are only trimmed.
            string key = keyTextBox.Text.Trim().ToUpperInvariant();
            string user = userTextBox.Text.Trim();
            string email = emailTextBox.Text.Trim();
            // Whitespace-only input counts as missing. Focus goes back to the empty box and
            // nothing is sent.
            if (string.IsNullOrWhiteSpace(key))
            {
                InfoDialog.Show(Resources.ResourceStrings.aYp(), Resources.ResourceStrings.aYQ(), Resources.ResourceStrings.aYq(), null, ExportFormat.Json);
                keyTextBox.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(user))
            {
                InfoDialog.Show(Resources.ResourceStrings.aYp(), Resources.ResourceStrings.aYR(), Resources.ResourceStrings.aYr(), null, ExportFormat.Json);
                userTextBox.Focus();
                return;
            }

            // The buttons stay disabled while activation is awaited. The returned tuple gives the
            // outcome and the text shown in the result dialog.
            SetBusy(true, Resources.ResourceStrings.aYS());
            (bool success, string message) = await LicenseManager.ActivateAsync(key, user, email);
            SetBusy(false, Resources.ResourceStrings.C());
            // On success the account is saved before LoadState, which reads it back through
            // LoadAccount for its user and e-mail fallbacks and the logged-in flag. A failure
            // skips the save but still reloads, so the screen shows the current licence state.
            if (success)
            {
                StoreAccount(user, email);
                LoadState();
                InfoDialog.Show(Resources.ResourceStrings.aYs(), Resources.ResourceStrings.aYT(), message, null, ExportFormat.Text);
            }
            else
            {
                LoadState();
                InfoDialog.Show(Resources.ResourceStrings.aYt(), Resources.ResourceStrings.aYU(), message, null, ExportFormat.Json);
            }
        }

        /// <summary>
        /// Same busy-then-reload pattern as ActivateAsync, but it calls RegisterAsync with user and
        /// e-mail only. Only the user name is required, and the key box is ignored.
        /// </summary>
        private async Task SignInAsync()
        {
            string user = userTextBox.Text.Trim();
            string email = emailTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(user))
            {
                InfoDialog.Show(Resources.ResourceStrings.aYu(), Resources.ResourceStrings.aYR(), Resources.ResourceStrings.aYV(), null, ExportFormat.Json);
                userTextBox.Focus();
                return;
            }

            SetBusy(true, Resources.ResourceStrings.aYv());
            (bool success, string message) = await LicenseManager.RegisterAsync(user, email);
            SetBusy(false, Resources.ResourceStrings.C());
            // On success user and e-mail are saved as the logged-in account; once LoadState reads
            // that back, the logout button is enabled.
            if (success)
            {
                StoreAccount(user, email);
                LoadState();
                InfoDialog.Show(Resources.ResourceStrings.aYW(), Resources.ResourceStrings.aYw(), message, null, ExportFormat.Text);
            }
            else
            {
                LoadState();
                InfoDialog.Show(Resources.ResourceStrings.aYX(), Resources.ResourceStrings.aYx(), message, null, ExportFormat.Json);
            }
        }

        /// <summary>
        /// Re-checks the stored licence without reading any input. The reload and the result dialog
        /// happen whatever the outcome, and success picks the dialog title.
        /// </summary>
        private async Task SyncAsync()
        {
            SetBusy(true, Resources.ResourceStrings.aYY());
            (bool success, string message) = await LicenseManager.ValidateAsync();
            SetBusy(false, Resources.ResourceStrings.C());
            LoadState();
            InfoDialog.Show(success ? Resources.ResourceStrings.aYZ() : Resources.ResourceStrings.aYy(), Resources.ResourceStrings.aYz(), message, null, success ? ExportFormat.Text : ExportFormat.Json);
        }

        /// <summary>
        /// Asks for confirmation first; declining returns with nothing changed.
        /// </summary>
        private void Logout()
        {
            if (!InfoDialog.Confirm(Resources.ResourceStrings.aRX(), Resources.ResourceStrings.aRx(), Resources.ResourceStrings.aRY(), Resources.ResourceStrings.aRb(), Resources.ResourceStrings.Gx(), ExportFormat.Csv))
            {
                return;
            }

            // The local token is deleted before the account login so that the reload that follows
            // sees both gone.
            LicenseManager.DeleteLocalToken();
            AccountManager.Logout();
            // The key box is cleared here because LoadState never blanks it. The user and e-mail
            // boxes are left alone, and LoadState only overwrites them with non-blank values.
            keyTextBox.Text = Resources.ResourceStrings.C();
            LoadState();
        }

        /// <summary>
        /// Loads the full stored account, changes only the logged-in flag, name and e-mail, and
        /// saves it back, so the record's other fields are kept as they were.
        /// </summary>
        private static void StoreAccount(string user, string email)
        {
            TORRINOR.DatosCuentaCw account = AccountManager.LoadAccount();
            account.EstaLogueado = true;
            account.NombreUsuario = user;
            account.CorreoUsuario = email;
            AccountManager.SaveAccount(account);
        }

        private void OpenWebsite()
        {
            // The hardware ID is recomputed here rather than read from the text box.
            string hardwareId = LicenseManager.ComputeHardwareId();
            // The prefix and ID are escaped together with EscapeDataString, so reserved characters
            // in either, such as a space becoming %20, are percent-encoded before being appended
            // to the base address.
            string query = Uri.EscapeDataString(Resources.ResourceStrings.aRy() + hardwareId);
            string url = Resources.ResourceStrings.aRZ() + query;
            try
            {
                // UseShellExecute hands the address to the shell's default handler. Any failure to
                // start it is swallowed, so the click simply does nothing.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Event handlers must return void, hence async void. The awaited work resumes on the UI
        /// thread's context, so the form updates after the await stay on the UI thread.
        /// </summary>
        private async void OnSyncClick(object sender, EventArgs e)
        {
            await SyncAsync();
        }

        private void OnOpenWebsiteClick(object sender, EventArgs e)
        {
            OpenWebsite();
        }

        private void OnLogoutClick(object sender, EventArgs e)
        {
            Logout();
        }

        private void OnCloseClick(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Clipboard.SetText throws on empty text or when the clipboard is busy, and the catch
        /// ignores that. The confirmation text is set only after a copy succeeds.
        /// </summary>
        private void OnCopyClick(object sender, EventArgs e)
        {
            try
            {
                System.Windows.Forms.Clipboard.SetText(hardwareIdTextBox.Text);
                messageLabel.Text = Resources.ResourceStrings.aRz();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Bound to the activate button, which is also the form's AcceptButton, so pressing Enter
        /// reaches this handler too.
        /// </summary>
        private async void OnSubmitClick(object sender, EventArgs e)
        {
            await ActivateAsync();
        }

        /// <summary>
        /// Runs the sign-in path, which does not need a licence key.
        /// </summary>
        private async void OnSignInClick(object sender, EventArgs e)
        {
            await SignInAsync();
        }
    }
}
