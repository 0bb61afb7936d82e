/*
 * Shows the accounting office's wFirma client companies in a grid, lets the user set OSS and SME
 * flags for each one, and opens a checklist dialog to choose SME countries. The companies list
 * from the caller is edited in place. Each flag change, country choice or download then calls
 * saveSettings so the caller can persist the list. Each grid row keeps its WfirmaCompanyRecord in
 * Tag, and cell events use that to find the record to change. A download replaces the list but
 * keeps earlier OSS/SME choices, matched by ID, or by NIP when the ID is blank.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EppCsvConverter {
  internal sealed class WfirmaBrForm : Form {
    private readonly string appKey;
    private readonly string accessKey;
    private readonly string secretKey;
    /// <summary>
    /// Unless null was passed, this is the caller's own list object; Clear, AddRange and the flag
    /// edits all act on it, so the caller sees every change.
    /// </summary>
    private readonly List<WfirmaCompanyRecord> companies;
    /// <summary>
    /// May be null; every call site checks before invoking it.
    /// </summary>
    private readonly Action saveSettings;
    private readonly DataGridView grid = new DataGridView();
    private readonly Button downloadButton = new Button();
    private readonly Label status = new Label();
    /// <summary>
    /// True while PopulateGrid adds rows, so that GridCellValueChanged ignores values written by
    /// code and does not save for each row.
    /// </summary>
    private bool suppress;

    /// <summary>
    /// Null keys become empty strings and are passed to WfirmaApi.DownloadCompanies in the order
    /// access, secret, app.
    /// </summary>
    public WfirmaBrForm(string appKey, string accessKey, string secretKey, List<WfirmaCompanyRecord> companies, Action saveSettings) {
      this.appKey = appKey ?? "";
      this.accessKey = accessKey ?? "";
      this.secretKey = secretKey ?? "";
      this.companies = companies ?? new List<WfirmaCompanyRecord>();
      this.saveSettings = saveSettings;
      Text = "BR wFirma";
      StartPosition = FormStartPosition.CenterParent;
      ClientSize = new Size(1040, 650);
      MinimumSize = new Size(820, 520);
      Font = new Font("Segoe UI", 9.5F);
      BackColor = Color.FromArgb(246, 248, 251);

      var title = new Label { Text = "Klienci biura rachunkowego wFirma", Font = new Font("Segoe UI Semibold", 17F), AutoSize = true, Location = new Point(28, 24), ForeColor = Color.FromArgb(28, 45, 72) };
      Controls.Add(title);
      var help = new Label { Text = "Pobierz firmy przypisane do konta wFirma. Po zaznaczeniu SME wybierz kraje z listy.", AutoSize = true, Location = new Point(30, 64), ForeColor = Color.FromArgb(74, 85, 104) };
      Controls.Add(help);

      downloadButton.Text = "Pobierz klientów z wFirma";
      downloadButton.Font = new Font("Segoe UI Semibold", 9.5F);
      downloadButton.BackColor = Color.FromArgb(34, 96, 180);
      downloadButton.ForeColor = Color.White;
      downloadButton.FlatStyle = FlatStyle.Flat;
      downloadButton.FlatAppearance.BorderSize = 0;
      downloadButton.Location = new Point(30, 98);
      downloadButton.Size = new Size(225, 36);
      downloadButton.Click += (s, e) => DownloadCompanies();
      Controls.Add(downloadButton);

      status.AutoSize = false;
      status.Location = new Point(275, 101);
      status.Size = new Size(735, 30);
      status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      status.TextAlign = ContentAlignment.MiddleLeft;
      status.ForeColor = Color.FromArgb(74, 85, 104);
      Controls.Add(status);

      ConfigureGrid();
      grid.Location = new Point(30, 151);
      grid.Size = new Size(980, 445);
      grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      Controls.Add(grid);

      var close = new Button { Text = "Zamknij", DialogResult = DialogResult.OK, Location = new Point(910, 609), Size = new Size(100, 32), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
      Controls.Add(close);
      AcceptButton = close;

      // The grid first shows the companies already saved; nothing is fetched until the button is
      // clicked.
      PopulateGrid();
      status.Text = this.companies.Count == 0 ? "Nie pobrano jeszcze klientów." : "Zapisani klienci: " + this.companies.Count + ". Kliknij przycisk, aby odświeżyć dane.";
    }

    private void ConfigureGrid() {
      grid.AllowUserToAddRows = false;
      grid.AllowUserToDeleteRows = false;
      grid.AllowUserToOrderColumns = true;
      grid.AllowUserToResizeRows = false;
      grid.BackgroundColor = Color.White;
      grid.BorderStyle = BorderStyle.FixedSingle;
      grid.RowHeadersVisible = false;
      grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
      grid.MultiSelect = false;
      grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 253);
      grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(42, 63, 91);
      grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
      grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 9F);
      grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
      grid.ColumnHeadersHeight = 42;
      grid.EnableHeadersVisualStyles = false;
      grid.RowTemplate.Height = 28;

      AddTextColumn("Name", "Nazwa", 300);
      AddTextColumn("Id", "ID", 90);
      AddTextColumn("Nip", "NIP", 125);
      AddTextColumn("Tax", "Rodzaj ewidencji", 155);
      AddTextColumn("VatPayer", "Płatnik VAT", 145);
      AddCheckColumn("Oss", "OSS", 70);
      AddCheckColumn("Sme", "SME", 70);
      AddButtonColumn("SmeCountries", "Kraje SME", 165);
      grid.Columns["Name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
      // A checkbox edit normally raises CellValueChanged only after the cell loses focus;
      // committing as soon as the cell is dirty makes each click save at once.
      grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
      grid.CellValueChanged += GridCellValueChanged;
      grid.CellContentClick += GridCellContentClick;
    }

    private void AddTextColumn(string name, string header, int width) {
      // Text columns are read-only, so only the OSS and SME checkboxes raise user edits; sorting
      // moves whole rows, and Tag moves with them.
      var column = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Automatic };
      grid.Columns.Add(column);
    }

    private void AddCheckColumn(string name, string header, int width) {
      var column = new DataGridViewCheckBoxColumn { Name = name, HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable };
      grid.Columns.Add(column);
    }

    private void AddButtonColumn(string name, string header, int width) {
      var column = new DataGridViewButtonColumn { Name = name, HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable, FlatStyle = FlatStyle.Flat };
      grid.Columns.Add(column);
    }

    private void PopulateGrid() {
      suppress = true;
      // suppress must already be true here, because clearing and adding rows raise value events.
      grid.Rows.Clear();
      // Sorts only the displayed rows by name, ignoring case; the order of the companies list is
      // left unchanged.
      foreach (var c in companies.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)) {
        // Values follow the column order; the empty last value is replaced by UpdateSmeCountryCell
        // on the next line.
        int row = grid.Rows.Add(c.Name, c.Id, c.Nip, c.TaxLabel, c.VatPayerLabel, c.Oss, c.Sme, "");
        grid.Rows[row].Tag = c;
        UpdateSmeCountryCell(grid.Rows[row], c);
      }
      suppress = false;
    }

    private void UpdateSmeCountryCell(DataGridViewRow row, WfirmaCompanyRecord company) {
      var cell = row.Cells["SmeCountries"];
      // With SME off, the cell is read-only, greyed and shows "Nieaktywne"; with SME on, it shows
      // the saved codes, or "Wybierz…" when there are none.
      cell.ReadOnly = !company.Sme;
      cell.Value = !company.Sme ? "Nieaktywne" : (string.IsNullOrWhiteSpace(company.SmeCountryCodes) ? "Wybierz…" : company.SmeCountryCodes);
      cell.Style.BackColor = company.Sme ? Color.White : Color.FromArgb(230, 233, 238);
      cell.Style.ForeColor = company.Sme ? Color.FromArgb(28, 45, 72) : Color.FromArgb(130, 138, 150);
    }

    private void GridCellContentClick(object sender, DataGridViewCellEventArgs e) {
      // Header clicks come with index -1, and clicks in other columns are ignored.
      if (e.RowIndex < 0 || e.ColumnIndex < 0 || grid.Columns[e.ColumnIndex].Name != "SmeCountries") return;
      var company = grid.Rows[e.RowIndex].Tag as WfirmaCompanyRecord;
      if (company == null) return;
      // A click on a row without SME opens no dialog; it only shows an amber hint.
      if (!company.Sme) {
        status.Text = "Najpierw zaznacz SME dla firmy „" + company.Name + "”.";
        status.ForeColor = Color.FromArgb(176, 112, 0);
        return;
      }
      using (var form = new SmeCountriesForm(company.SmeCountryCodes)) {
        // Cancel returns before any change, so the saved codes and the cell stay as they were.
        if (form.ShowDialog(this) != DialogResult.OK) return;
        company.SmeCountryCodes = form.SelectedCountryCodes;
      }
      UpdateSmeCountryCell(grid.Rows[e.RowIndex], company);
      if (saveSettings != null) saveSettings();
      status.Text = "Zapisano kraje SME dla firmy „" + company.Name + "”.";
      status.ForeColor = Color.FromArgb(19, 120, 75);
    }

    /// <summary>
    /// Acts only on the OSS and SME checkbox columns; any other column returns before saving.
    /// </summary>
    private void GridCellValueChanged(object sender, DataGridViewCellEventArgs e) {
      if (suppress || e.RowIndex < 0 || e.ColumnIndex < 0) return;
      var company = grid.Rows[e.RowIndex].Tag as WfirmaCompanyRecord;
      if (company == null) return;
      string column = grid.Columns[e.ColumnIndex].Name;
      // UpdateSmeCountryCell writes this cell's Value, which raises this event again; returning
      // here stops that from counting as an edit and saving.
      if (column == "SmeCountries") return;
      // A null cell value counts as unchecked.
      bool value = grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value != null && Convert.ToBoolean(grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value);
      if (column == "Oss") company.Oss = value;
      else if (column == "Sme") { company.Sme = value; UpdateSmeCountryCell(grid.Rows[e.RowIndex], company); }
      else return;
      if (saveSettings != null) saveSettings();
      status.Text = "Zapisano oznaczenia dla firmy „" + company.Name + "”.";
      status.ForeColor = Color.FromArgb(19, 120, 75);
    }

    /// <summary>
    /// Runs on the UI thread and blocks until the download ends; DoEvents lets the status text
    /// repaint first, and the disabled button stops a second click.
    /// </summary>
    private void DownloadCompanies() {
      try {
        downloadButton.Enabled = false;
        Cursor = Cursors.WaitCursor;
        status.Text = "Pobieranie klientów z wFirma...";
        status.ForeColor = Color.FromArgb(74, 85, 104);
        Application.DoEvents();
        var downloaded = WfirmaApi.DownloadCompanies(accessKey, secretKey, appKey);
        // Zachowaj lokalne zaznaczenia OSS/SME dla firm, które nadal istnieją w wFirma.
        var previous = companies.GroupBy(c => string.IsNullOrWhiteSpace(c.Id) ? "NIP:" + c.Nip : "ID:" + c.Id, StringComparer.OrdinalIgnoreCase)
                                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Each key is prefixed so IDs and NIPs never match each other: Id "45" gives "ID:45",
        // while a blank Id with Nip "123" gives "NIP:123". When old entries share a key, the first
        // one wins, and keys are compared ignoring case.
        foreach (var c in downloaded) {
          string key = string.IsNullOrWhiteSpace(c.Id) ? "NIP:" + c.Nip : "ID:" + c.Id;
          WfirmaCompanyRecord old;
          // A company with no match keeps the flags it was downloaded with.
          if (previous.TryGetValue(key, out old)) {
            c.Oss = old.Oss;
            c.Sme = old.Sme;
            c.SmeCountryCodes = old.SmeCountryCodes;
          }
        }
        // The list is refilled in place rather than replaced, so the caller's reference still
        // points to the current data.
        companies.Clear();
        companies.AddRange(downloaded);
        PopulateGrid();
        if (saveSettings != null) saveSettings();
        status.Text = "Pobrano klientów: " + companies.Count + ".";
        status.ForeColor = Color.FromArgb(19, 120, 75);
      } catch (Exception ex) {
        status.Text = "Nie udało się pobrać klientów.";
        status.ForeColor = Color.FromArgb(180, 45, 45);
        MessageBox.Show(this, ex.Message, "BR wFirma", MessageBoxButtons.OK, MessageBoxIcon.Error);
      } finally {
        Cursor = Cursors.Default;
        downloadButton.Enabled = true;
      }
    }
  }

  /// <summary>
  /// The CheckedListBox shows each option through ToString, for example a code and a name joined by
  /// a dash.
  /// </summary>
  internal sealed class SmeCountryOption {
    public string Code;
    public string Name;
    public override string ToString() { return Code + " — " + Name; }
  }

  internal sealed class SmeCountriesForm : Form {
    /// <summary>
    /// Set only by the Save button; a cancelled dialog leaves it null, and the caller reads it only
    /// after OK.
    /// </summary>
    public string SelectedCountryCodes { get; private set; }
    private readonly CheckedListBox countries = new CheckedListBox();

    public SmeCountriesForm(string selectedCodes) {
      Text = "Kraje objęte procedurą SME";
      StartPosition = FormStartPosition.CenterParent;
      ClientSize = new Size(470, 650);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      ShowInTaskbar = false;
      Font = new Font("Segoe UI", 9.5F);
      BackColor = Color.White;

      var title = new Label { Text = "Wybierz kraje UE, w których klient korzysta z SME", Font = new Font("Segoe UI Semibold", 12F), AutoSize = true, Location = new Point(24, 20) };
      Controls.Add(title);
      var info = new Label { Text = "Dla zaznaczonych krajów oczekiwana jest stawka „zw”. Polska nie jest wybierana.", AutoSize = false, Location = new Point(24, 54), Size = new Size(420, 42), ForeColor = Color.FromArgb(74, 85, 104) };
      Controls.Add(info);
      countries.CheckOnClick = true;
      countries.Location = new Point(24, 100);
      countries.Size = new Size(420, 440);
      countries.IntegralHeight = false;
      countries.BorderStyle = BorderStyle.FixedSingle;
      Controls.Add(countries);
      // Pre-checks options whose code appears in the normalized comma list, ignoring case. A code
      // with no matching option has no item, so saving keeps only listed codes.
      HashSet<string> selected = new HashSet<string>(
      VatValidationEngine.NormalizeCountryCodeList(selectedCodes).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
      StringComparer.OrdinalIgnoreCase);
      foreach (var option in VatValidationEngine.GetSmeCountryOptions()) countries.Items.Add(option, selected.Contains(option.Code));

      var all = new Button { Text = "Zaznacz wszystkie", Location = new Point(24, 552), Size = new Size(135, 32) };
      all.Click += (s, e) => { for (int i = 0; i < countries.Items.Count; i++) countries.SetItemChecked(i, true); };
      Controls.Add(all);
      var none = new Button { Text = "Wyczyść", Location = new Point(167, 552), Size = new Size(90, 32) };
      none.Click += (s, e) => { for (int i = 0; i < countries.Items.Count; i++) countries.SetItemChecked(i, false); };
      Controls.Add(none);
      var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Location = new Point(276, 600), Size = new Size(80, 32) };
      Controls.Add(cancel);
      // Has no DialogResult of its own; the click handler builds the result before it sets OK and
      // closes.
      var save = new Button { Text = "Zapisz", Location = new Point(364, 600), Size = new Size(80, 32), BackColor = Color.FromArgb(34, 96, 180), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
      save.FlatAppearance.BorderSize = 0;
      save.Click += (s, e) => {
        // Joins the checked codes with commas and normalizes them with the same routine used when
        // the dialog opens.
        SelectedCountryCodes = VatValidationEngine.NormalizeCountryCodeList(string.Join(",", countries.CheckedItems.Cast<SmeCountryOption>().Select(c => c.Code).ToArray()));
        DialogResult = DialogResult.OK;
        Close();
      };
      Controls.Add(save);
      AcceptButton = save;
      // Escape cancels and Enter saves.
      CancelButton = cancel;
    }
  }
}
