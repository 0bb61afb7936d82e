/*
 * A modal settings dialog collects the date order and separator, the user's NIP, a list of
 * Fakturownia company profiles, wFirma credentials or an OAuth connection, and the non-EU VAT
 * rule. After it closes, the caller reads each choice back through properties that trim text or
 * map a combo index to a value. Company profiles are added or changed through a nested
 * CompanySettingsForm. That form validates and normalizes one profile and hands it back through
 * its Company property only when it closes with OK. Three small data types follow: counters for a
 * conversion result, a data-contract update manifest, and a value/text pair for filter lists.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace EppCsvConverter
{
    internal sealed class DateSettingsForm : Form
    {
        private readonly ComboBox orderBox = new ComboBox();
        private readonly ComboBox separatorBox = new ComboBox();
        private readonly TextBox nipBox = new TextBox();
        private readonly Label preview = new Label();
        private readonly ListBox companiesBox = new ListBox();
        /// <summary>
        /// This is the dialog's working copy of the profiles. RefreshCompanies rebuilds
        /// companiesBox from it in the same order, so a list-box index can be used directly as an
        /// index into this list.
        /// </summary>
        private readonly List<FakturowniaCompany> companies = new List<FakturowniaCompany>();
        private readonly TextBox wfirmaAppKeyBox = new TextBox();
        private readonly TextBox wfirmaAccessKeyBox = new TextBox();
        private readonly TextBox wfirmaSecretKeyBox = new TextBox();
        private readonly TextBox wfirmaAccountIdBox = new TextBox();
        private readonly ComboBox nonEuVatModeBox = new ComboBox();

        /// <summary>
        /// Index 1 is "yyyy mm dd", the second item added in the constructor. Any other index,
        /// including -1 when nothing is selected, yields "DMY".
        /// </summary>
        public string DateOrder { get { return orderBox.SelectedIndex == 1 ? "YMD" : "DMY"; } }
        /// <summary>
        /// Falls back to "." when nothing is selected. The constructor always selects an item, so
        /// this fallback only matters if the selection is cleared.
        /// </summary>
        public string DateSeparator { get { return separatorBox.SelectedItem == null ? "." : separatorBox.SelectedItem.ToString(); } }
        public string UserNip { get { return (nipBox.Text ?? "").Trim(); } }
        /// <summary>
        /// Each read builds a new list of clones, so the caller can change the result without
        /// touching the dialog's working list.
        /// </summary>
        public List<FakturowniaCompany> Companies { get { return companies.Select(c => c.Clone()).ToList(); } }
        public string WfirmaAppKey
        {
            // When OssEdition.Enabled is set, the app key box is never added to the form, and this
            // returns the fixed literal instead of its text.
            get { return OssEdition.Enabled ? "YOUR_WFIRMA_APP_KEY" : (wfirmaAppKeyBox.Text ?? "").Trim(); }
        }
        public string WfirmaAccessKey { get { return (wfirmaAccessKeyBox.Text ?? "").Trim(); } }
        public string WfirmaSecretKey { get { return (wfirmaSecretKeyBox.Text ?? "").Trim(); } }
        public string WfirmaAccountId { get { return (wfirmaAccountIdBox.Text ?? "").Trim(); } }
        /// <summary>
        /// Only index 1, the 23% domestic option, gives false. Index 0 and no selection both count
        /// as export. The value is still returned when the combo is hidden.
        /// </summary>
        public bool NonEuAsExport { get { return nonEuVatModeBox.SelectedIndex != 1; } }

        /// <summary>
        /// oauth is only used when OssEdition.Enabled is set. Passing null there means no OAuth
        /// status or buttons are created.
        /// </summary>
        public DateSettingsForm(string dateOrder, string dateSeparator, string userNip, IEnumerable<FakturowniaCompany> savedCompanies, string wfirmaAppKey, string wfirmaAccessKey, string wfirmaSecretKey, string wfirmaAccountId, bool nonEuAsExport, WfirmaOAuth oauth = null)
        {
            Text = "Ustawienia";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(680, 800);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9.5F); BackColor = Color.White;
            var title = new Label { Text = "Ustawienia aplikacji", Font = new Font("Segoe UI Semibold", 12F), AutoSize = true, Location = new Point(24, 20) }; Controls.Add(title);
            var orderLabel = new Label { Text = "Układ daty", AutoSize = true, Location = new Point(24, 64) }; Controls.Add(orderLabel);
            orderBox.DropDownStyle = ComboBoxStyle.DropDownList; orderBox.Items.Add("dd mm yyyy"); orderBox.Items.Add("yyyy mm dd");
            // Only a normalized "YMD" selects index 1, so this mapping round-trips with the
            // DateOrder getter.
            orderBox.SelectedIndex = EppConverter.NormalizeDateOrder(dateOrder) == "YMD" ? 1 : 0; orderBox.Location = new Point(145, 60); orderBox.Size = new Size(220, 28);
            // The handler is attached after the index is set, so setup causes no preview updates.
            // The UpdatePreview call at the end of the constructor draws the first preview.
            orderBox.SelectedIndexChanged += delegate { UpdatePreview(); }; Controls.Add(orderBox);
            var separatorLabel = new Label { Text = "Rozdzielnik", AutoSize = true, Location = new Point(24, 104) }; Controls.Add(separatorLabel);
            separatorBox.DropDownStyle = ComboBoxStyle.DropDownList; separatorBox.Items.Add("."); separatorBox.Items.Add("-"); separatorBox.Items.Add("/");
            // Example: "/" selects index 2. Any normalized value other than "-" or "/" falls back
            // to "." at index 0.
            string currentSeparator = EppConverter.NormalizeDateSeparator(dateSeparator); separatorBox.SelectedIndex = currentSeparator == "-" ? 1 : currentSeparator == "/" ? 2 : 0;
            separatorBox.Location = new Point(145, 100); separatorBox.Size = new Size(220, 28); separatorBox.SelectedIndexChanged += delegate { UpdatePreview(); }; Controls.Add(separatorBox);
            preview.AutoSize = false; var nipLabel = new Label { Text = "NIP użytkownika", AutoSize = true, Location = new Point(24, 147) }; Controls.Add(nipLabel);
            // The NIP is not checked here. UserNip only trims whatever was typed.
            nipBox.Text = userNip ?? ""; nipBox.Location = new Point(145, 143); nipBox.Size = new Size(220, 28); nipBox.MaxLength = 20; Controls.Add(nipBox);
            preview.Location = new Point(24, 188); preview.Size = new Size(341, 28); preview.ForeColor = Color.FromArgb(74, 85, 104); Controls.Add(preview);

            var companyTitle = new Label { Text = "Firmy Fakturownia", Font = new Font("Segoe UI Semibold", 10.5F), AutoSize = true, Location = new Point(24, 230) }; Controls.Add(companyTitle);
            var companyHelp = new Label { Text = "Dodaj nazwę profilu, nazwę użytkownika (subdomenę) i token API.", AutoSize = true, ForeColor = Color.FromArgb(74, 85, 104), Location = new Point(24, 257) }; Controls.Add(companyHelp);
            companiesBox.Location = new Point(24, 285); companiesBox.Size = new Size(500, 115); companiesBox.DoubleClick += delegate { EditCompany(); }; Controls.Add(companiesBox);
            var addCompany = NewSettingsButton("Dodaj", 538, 285); addCompany.Click += delegate { AddCompany(); }; Controls.Add(addCompany);
            var editCompany = NewSettingsButton("Edytuj", 538, 323); editCompany.Click += delegate { EditCompany(); }; Controls.Add(editCompany);
            var removeCompany = NewSettingsButton("Usuń", 538, 361); removeCompany.Click += delegate { RemoveCompany(); }; Controls.Add(removeCompany);

            // The saved profiles are cloned so that edits in the dialog work on separate objects.
            // A null argument leaves the list empty.
            if (savedCompanies != null) companies.AddRange(savedCompanies.Select(c => c.Clone()));
            // This also selects the first profile, if there is one, so Edit and Remove have a
            // target right away.
            RefreshCompanies();
            var wfirmaTitle = new Label { Text = "API wFirma", Font = new Font("Segoe UI Semibold", 10.5F), AutoSize = true, Location = new Point(24, 424) }; Controls.Add(wfirmaTitle);
            var wfirmaHelp = new Label { Text = OssEdition.Enabled ? "NIP konta wFirma musi być zgodny z NIP-em licencji." : "Opcjonalne. Podłączenie konta wymaga NIP-u zgodnego z licencją.", AutoSize = true, ForeColor = Color.FromArgb(74, 85, 104), Location = new Point(24, 451) }; Controls.Add(wfirmaHelp);
            // With OssEdition.Enabled, only the account ID field is shown, at top 482, and the
            // OAuth status and buttons sit below it. Otherwise four credential fields are stacked
            // 38 pixels apart, from 482 to 596.
            if (OssEdition.Enabled)
            {
                AddWfirmaField("ID konta / biura", wfirmaAccountIdBox, 482, wfirmaAccountId);
                AddOAuthControls(oauth);
            }
            else
            {
                AddWfirmaField("appKey", wfirmaAppKeyBox, 482, wfirmaAppKey);
                AddWfirmaField("accessKey", wfirmaAccessKeyBox, 520, wfirmaAccessKey);
                AddWfirmaField("secretKey", wfirmaSecretKeyBox, 558, wfirmaSecretKey);
                AddWfirmaField("ID konta / biura", wfirmaAccountIdBox, 596, wfirmaAccountId);
            }
            // Masking and the account ID length limit are set on all boxes, whether or not they
            // were added to the form.
            wfirmaAppKeyBox.UseSystemPasswordChar = true; wfirmaAccessKeyBox.UseSystemPasswordChar = true;
            wfirmaSecretKeyBox.UseSystemPasswordChar = true; wfirmaAccountIdBox.MaxLength = 30;
            var nonEuLabel = new Label { Text = "Sprzedaż poza UE", AutoSize = true, Location = new Point(24, 642) }; Controls.Add(nonEuLabel);
            nonEuVatModeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            nonEuVatModeBox.Items.Add("Eksport — stawka 0%");
            nonEuVatModeBox.Items.Add("Sprzedaż krajowa — stawka 23%");
            // This is the inverse of the NonEuAsExport getter: true maps to index 0 and false to
            // index 1.
            nonEuVatModeBox.SelectedIndex = nonEuAsExport ? 0 : 1;
            nonEuVatModeBox.Location = new Point(145, 638); nonEuVatModeBox.Size = new Size(503, 28); Controls.Add(nonEuVatModeBox);
            var nonEuHelp = new Label { Text = "Reguła jest stosowana globalnie przy uzupełnianiu brakujących stawek VAT.", AutoSize = true, ForeColor = Color.FromArgb(74,85,104), Location = new Point(145, 672) };
            Controls.Add(nonEuHelp);
            // Hiding the controls does not change the selection, so NonEuAsExport still returns
            // the value passed in.
            if (OssEdition.Enabled) { nonEuLabel.Visible = nonEuVatModeBox.Visible = nonEuHelp.Visible = false; }

            var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Location = new Point(480, 746), Size = new Size(80, 32) }; Controls.Add(cancel);
            // Both buttons close the dialog through their DialogResult, so Zapisz does no
            // validation here. AcceptButton and CancelButton bind Enter and Esc to them.
            var ok = new Button { Text = "Zapisz", DialogResult = DialogResult.OK, Location = new Point(568, 746), Size = new Size(80, 32), BackColor = Color.FromArgb(34, 96, 180), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; ok.FlatAppearance.BorderSize = 0; Controls.Add(ok); AcceptButton = ok; CancelButton = cancel; UpdatePreview();
        }

        private void AddOAuthControls(WfirmaOAuth oauth)
        {
            // Without an OAuth helper, no status label or connect/disconnect buttons are added.
            if (oauth == null) return;
            var status = new Label { Location = new Point(145, 520), Size = new Size(503, 28) };
            var connect = new Button { Text = "Połącz z wFirma", Location = new Point(145, 555), Size = new Size(158, 33) };
            var disconnect = new Button { Text = "Rozłącz konto", Location = new Point(312, 555), Size = new Size(140, 33) };
            // The status text is recomputed from oauth.Connected using the account ID currently
            // typed. Disconnect is enabled only while oauth.HasSession is true.
            Action refresh = delegate { status.Text = oauth.Connected(WfirmaAccountId) ? "Połączono przez OAuth 2.0." : "Połącz konto wFirma przez OAuth 2.0."; disconnect.Enabled = oauth.HasSession; };
            // Each change to the account ID re-checks the connection state for the new text.
            wfirmaAccountIdBox.TextChanged += delegate { refresh(); };
            connect.Click += async delegate
            {
                // Both buttons are disabled while the call is awaited, so a second click cannot
                // start another connect or disconnect in the meantime.
                connect.Enabled = disconnect.Enabled = false;
                // Errors are shown as a warning rather than thrown out of the event handler. The
                // finally block re-enables Connect, and refresh restores Disconnect from
                // HasSession. The IsDisposed checks cover the form being closed while the await
                // was pending.
                try { await oauth.ConnectAsync(this, WfirmaAccountId); }
                catch (Exception ex) { if (!IsDisposed) MessageBox.Show(this, ex.Message, "OAuth wFirma", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                finally { if (!IsDisposed) { connect.Enabled = true; refresh(); } }
            };
            // Follows the same disable, await, report and refresh pattern as Connect.
            disconnect.Click += async delegate
            {
                connect.Enabled = disconnect.Enabled = false;
                try { await oauth.DisconnectAsync(); }
                catch (Exception ex) { if (!IsDisposed) MessageBox.Show(this, ex.Message, "OAuth wFirma", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                finally { if (!IsDisposed) { connect.Enabled = true; refresh(); } }
            };
            // The first refresh shows the status before the user changes anything.
            Controls.AddRange(new Control[]{status,connect,disconnect}); refresh();
        }

        private void AddWfirmaField(string labelText, TextBox box, int top, string value)
        {
            // The label sits 4 pixels lower than the box so its text lines up with the box's text.
            var label = new Label { Text = labelText, AutoSize = true, Location = new Point(24, top + 4) }; Controls.Add(label);
            box.Text = value ?? ""; box.Location = new Point(145, top); box.Size = new Size(503, 28); Controls.Add(box);
        }

        private void UpdatePreview()
        { preview.Text = "Przykład: " + EppConverter.FormatDate(new DateTime(2026, 08, 31), DateOrder, DateSeparator); }

        private static Button NewSettingsButton(string text, int left, int top)
        { return new Button { Text = text, Location = new Point(left, top), Size = new Size(110, 32) }; }

        private void RefreshCompanies()
        {
            companiesBox.Items.Clear();
            // With no DisplayMember set, the list box shows each profile through its ToString.
            foreach (var company in companies) companiesBox.Items.Add(company);
            // An empty list leaves SelectedIndex at -1, which makes Edit and Remove do nothing.
            if (companiesBox.Items.Count > 0) companiesBox.SelectedIndex = 0;
        }

        private void AddCompany()
        {
            // null puts the editor in "add" mode, with empty fields and the add title.
            using (var editor = new CompanySettingsForm(null))
            {
                if (editor.ShowDialog(this) != DialogResult.OK) return;
                // Company is set only after SaveClicked has validated the input, and a cancelled
                // editor returns before this line.
                companies.Add(editor.Company);
                RefreshCompanies();
                // Moves the selection to the newly added profile at the end, replacing the
                // first-item selection made by RefreshCompanies.
                companiesBox.SelectedIndex = companies.Count - 1;
            }
        }

        private void EditCompany()
        {
            // -1 means nothing is selected, for example after a double-click on an empty list.
            int index = companiesBox.SelectedIndex;
            if (index < 0) return;
            // The editor only reads the existing profile to fill its boxes and builds a new object
            // on save, so a cancel leaves this entry as it was.
            using (var editor = new CompanySettingsForm(companies[index]))
            {
                if (editor.ShowDialog(this) != DialogResult.OK) return;
                // The new object replaces the old one at the same position, and the selection is
                // restored to that index afterwards.
                companies[index] = editor.Company;
                RefreshCompanies();
                companiesBox.SelectedIndex = index;
            }
        }

        private void RemoveCompany()
        {
            int index = companiesBox.SelectedIndex;
            if (index < 0) return;
            // The profile name is quoted in the prompt so the user can confirm which entry will be
            // removed.
            var result = MessageBox.Show(this, "Usunąć profil firmy „" + companies[index].Name + "”?", "Usuń firmę", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes) return;
            companies.RemoveAt(index);
            // After removal the selection goes back to the first profile, or to none if the list
            // is now empty.
            RefreshCompanies();
        }
    }

    internal sealed class CompanySettingsForm : Form
    {
        private readonly TextBox nameBox = new TextBox();
        private readonly TextBox accountBox = new TextBox();
        private readonly TextBox tokenBox = new TextBox();
        /// <summary>
        /// Stays null until a save passes validation. Callers read it only after ShowDialog returns
        /// OK.
        /// </summary>
        public FakturowniaCompany Company { get; private set; }

        public CompanySettingsForm(FakturowniaCompany company)
        {
            Text = company == null ? "Dodaj firmę Fakturownia" : "Edytuj firmę Fakturownia";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 300);
            AutoScaleMode = AutoScaleMode.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9.5F); BackColor = Color.White;

            AddField("Nazwa profilu", nameBox, 28, company == null ? "" : company.Name);
            AddField("Subdomena (nazwa użytkownika)", accountBox, 97, company == null ? "" : company.AccountName);
            AddField("Token API", tokenBox, 187, company == null ? "" : company.Token);
            tokenBox.UseSystemPasswordChar = true;
            var example = new Label { Text = "Przykład: moja-firma dla adresu moja-firma.fakturownia.pl", AutoSize = true, ForeColor = Color.FromArgb(74, 85, 104), Location = new Point(24, 152), MaximumSize = new Size(472, 0) };
            Controls.Add(example);
            var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Location = new Point(326, 245), Size = new Size(80, 32) }; Controls.Add(cancel);
            // This button has no DialogResult, so clicking it does not close the form by itself.
            // SaveClicked decides whether to close.
            var ok = new Button { Text = "Zapisz", Location = new Point(414, 245), Size = new Size(80, 32), BackColor = Color.FromArgb(34, 96, 180), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; ok.FlatAppearance.BorderSize = 0;
            // With AcceptButton set, Enter also runs SaveClicked and its validation.
            ok.Click += SaveClicked; Controls.Add(ok); AcceptButton = ok; CancelButton = cancel;
        }

        private void AddField(string labelText, TextBox box, int top, string value)
        {
            var label = new Label { Text = labelText, AutoSize = true, Location = new Point(24, top) }; Controls.Add(label);
            // The text box is placed 24 pixels below its label.
            box.Text = value ?? ""; box.Location = new Point(24, top + 24); box.Size = new Size(472, 28); Controls.Add(box);
        }

        private void SaveClicked(object sender, EventArgs e)
        {
            string name = (nameBox.Text ?? "").Trim();
            string account = (accountBox.Text ?? "").Trim();
            string token = (tokenBox.Text ?? "").Trim();
            // All three fields are required after trimming. For example, a token made only of
            // spaces counts as empty and keeps the dialog open.
            if (name.Length == 0 || account.Length == 0 || token.Length == 0)
            {
                MessageBox.Show(this, "Uzupełnij nazwę profilu, nazwę użytkownika i token API.", "Brak danych", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // If NormalizeAccountName throws, its message is shown and the dialog stays open with
            // the user's input untouched.
            try { account = FakturowniaApi.NormalizeAccountName(account); }
            catch (Exception ex)
            { MessageBox.Show(this, ex.Message, "Nieprawidłowa nazwa użytkownika", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            Company = new FakturowniaCompany { Name = name, AccountName = account, Token = token };
            // Setting DialogResult to OK makes ShowDialog return OK, which is the only path on
            // which AddCompany and EditCompany use Company.
            DialogResult = DialogResult.OK; Close();
        }
    }

    /// <summary>
    /// Public fields with no logic of their own, set and read by other code.
    /// </summary>
    internal sealed class ConversionResult
    {
        public int DocumentCount;
        public int RowCount;
        public int KsefCount;
        public string FormatVersion;
    }

    /// <summary>
    /// Under DataContract serialization, only the members marked DataMember are read or written,
    /// using their property names.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    internal sealed class UpdateManifest
    {
        [System.Runtime.Serialization.DataMember] public string Version { get; set; }
        [System.Runtime.Serialization.DataMember] public string DownloadUrl { get; set; }
        [System.Runtime.Serialization.DataMember] public string Sha256 { get; set; }
        [System.Runtime.Serialization.DataMember] public string ReleaseNotes { get; set; }
    }

    internal sealed class FilterOption
    {
        public readonly string Value;
        public readonly string Text;
        /// <summary>
        /// null arguments become empty strings, so neither field, nor ToString, ever yields null.
        /// </summary>
        public FilterOption(string value, string text) { Value = value ?? ""; Text = text ?? ""; }
        /// <summary>
        /// Controls that display items through ToString show Text, while Value stays available on
        /// the selected item.
        /// </summary>
        public override string ToString() { return Text; }
    }
}
