/*
 * Builds a dialog in which the user reviews and completes per-document data before an EDI++ export
 * file is built. EppExportRow copies an invoice and its contractor into editable strings and
 * derives flags that decide which grid cells are editable. EppExportForm shows the batch sender
 * fields as text boxes and the rows in a grid, where grid row i is batch.Rows[i]. On save it
 * writes text boxes and cells back into the batch, then calls BuildFile: success stores the bytes
 * in Contents and sets DialogResult to OK, while an InvalidDataException keeps the dialog open
 * with a warning.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace EppCsvConverter
{
    internal sealed class EppExportRow
    {
        public readonly InvoiceRecord Invoice; public readonly EppConverter.Party Contractor;
        public readonly string Type, DepartureCountry;
        /// <summary>
        /// In this multi-field declaration the initializer applies only to MissingVat, so it alone
        /// starts as an empty string; the other fields are set in the constructor.
        /// </summary>
        public string Number, IssueDate, SaleDate, Currency, ExchangeRate, Country, CorrectedNumber, CorrectedDate, Transaction, MissingVat = "";
        public EppExportRow(InvoiceRecord invoice, string type, EppConverter.Party contractor)
        {
            Invoice = invoice; Type = type; Contractor = contractor;
            Number = invoice.InvoiceNumber; IssueDate = EppAccountingExport.DateLabel(invoice.IssueDate); SaleDate = EppAccountingExport.DateLabel(invoice.SaleDate);
            Currency = invoice.Currency; ExchangeRate = invoice.ExchangeRate.HasValue ? invoice.ExchangeRate.Value.ToString(CultureInfo.InvariantCulture) : "";
            Country = VatValidationEngine.NormalizeCountryCode(contractor.CountryCode); CorrectedNumber = invoice.CorrectedInvoiceNumber;
            CorrectedDate = EppAccountingExport.DateLabel(invoice.CorrectedInvoiceDate);
            // First is passed header field 54 and "0", the code that TransactionCodes pairs with
            // the first label.
            Transaction = EppAccountingExport.First(EppAccountingExport.Field(invoice.EppHeader, 54), "0");
            // The departure country is taken via First from field 3 of EppWsto, with the invoice's
            // own departure country code as the other candidate.
            DepartureCountry = EppAccountingExport.First(EppAccountingExport.Field(invoice.EppWsto, 3), invoice.EppDepartureCountryCode);
        }
        /// <summary>
        /// Only rows without an EPP header and of type FS or KFS get an editable transaction cell;
        /// for all other rows PrepareFile keeps the constructor's Transaction value.
        /// </summary>
        public bool CanChooseTransaction { get { return Invoice.EppHeader == null && (Type == "FS" || Type == "KFS"); } }
        /// <summary>
        /// Codes "22" and "23" are the WSTO entries in TransactionCodes, and only they require a
        /// departure country.
        /// </summary>
        public bool NeedsDepartureCountry { get { return (Transaction == "22" || Transaction == "23") && string.IsNullOrWhiteSpace(DepartureCountry); } }
        /// <summary>
        /// True when any VAT breakdown entry has a blank rate, unless the type is one of the five
        /// listed; this sets cell 7 read-only and decides whether column 7 is shown.
        /// </summary>
        public bool NeedsVat { get { return Invoice.VatBreakdown.Any(t => string.IsNullOrWhiteSpace(t.Rate)) && !new[] { "MMW", "PZ", "WZ", "PW", "RW" }.Contains(Type); } }
    }

    internal sealed class EppExportForm : Form
    {
        private readonly EppAccountingExport batch;
        private readonly ComboBox version;
        private readonly Label notice;
        private readonly DataGridView grid;
        /// <summary>
        /// AddInput adds one closure per text box; they run only in PrepareFile, so Cancel leaves
        /// batch.Sender unchanged.
        /// </summary>
        private readonly List<Action> readInputs = new List<Action>();
        /// <summary>
        /// Parallel arrays looked up with Array.IndexOf in both directions, e.g. "22" at index 3
        /// pairs with "WSTO".
        /// </summary>
        private static readonly string[] TransactionCodes = { "0", "1", "2", "22", "23" };
        private static readonly string[] TransactionLabels = { "Krajowa / zwykła", "Eksport", "WDT", "WSTO", "WSTO OSS" };
        /// <summary>
        /// Stays null unless BuildFile succeeds.
        /// </summary>
        public byte[] Contents { get; private set; }

        public EppExportForm(EppAccountingExport batch)
        {
            this.batch = batch; Text = "Eksport EDI++ do biura rachunkowego"; ClientSize = new Size(1080, 570);
            MinimumSize = new Size(810, 490); StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9F);
            Controls.Add(new Label { Text = "Wersja EDI++", AutoSize = true, Location = new Point(16, 20) });
            version = new ComboBox { Location = new Point(118, 16), Size = new Size(93, 30), DropDownStyle = ComboBoxStyle.DropDownList };
            version.Items.AddRange(new object[] { "1.11", "1.12" }); version.SelectedIndex = 1; Controls.Add(version);
            notice = new Label { Location = new Point(229, 20), AutoSize = true }; Controls.Add(notice);
            // Called once here so the notice matches the default selection of 1.12 before any
            // change event fires.
            version.SelectedIndexChanged += delegate { UpdateNotice(); }; UpdateNotice();

            var sender = new GroupBox { Text = "Dane nadawcy pliku", Location = new Point(16, 55), Size = new Size(1048, 116),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            Controls.Add(sender);
            AddInput(sender, "Nazwa", batch.Sender.Name, 14, 26, 345, v => batch.Sender.Name = v);
            AddInput(sender, "NIP", batch.Sender.Nip, 370, 26, 136, v => batch.Sender.Nip = v);
            AddInput(sender, "Miasto", batch.Sender.City, 518, 26, 153, v => batch.Sender.City = v);
            AddInput(sender, "Kod pocztowy", batch.Sender.PostalCode, 681, 26, 101, v => batch.Sender.PostalCode = v);
            AddInput(sender, "Kraj (kod)", batch.Sender.CountryCode, 793, 26, 88, v => batch.Sender.CountryCode = v);
            AddInput(sender, "Ulica i numer", batch.Sender.Street, 14, 70, 345, v => batch.Sender.Street = v);
            // These inputs appear only when the batch reports documents lacking these values, and
            // the entry then serves as the default for them.
            if (batch.NeedsIssuePlace) AddInput(sender, "Miejsce wystawienia (dla braków)", batch.DefaultIssuePlace, 370, 70, 231, v => batch.DefaultIssuePlace = v);
            if (batch.NeedsDepartureCountry) AddInput(sender, "Kraj nadania WSTO (dla braków)", batch.DefaultDepartureCountry, 615, 70, 225, v => batch.DefaultDepartureCountry = v);
            Controls.Add(new Label { Text = "Uzupełnij brakujące dane. Daty wpisuj jako RRRR-MM-DD.", AutoSize = true, Location = new Point(16, 179) });

            grid = new DataGridView { Location = new Point(16, 204), Size = new Size(1048, 308), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false };
            var headers = new[] { "Typ", "Numer dokumentu", "Data wystawienia", "Data sprzedaży", "Waluta", "Kurs do PLN", "Kraj", "Brakujący VAT", "Nr FV korygowanej", "Data FV korygowanej" };
            var widths = new[] { 52, 180, 103, 103, 62, 80, 57, 91, 147, 125 };
            // Columns 0 to 9 follow the order of values passed to Rows.Add; sorting is disabled so
            // grid row i stays aligned with batch.Rows[i].
            for (int i = 0; i < headers.Length; i++) { int c = grid.Columns.Add("Field" + i, headers[i]); grid.Columns[c].Width = widths[i]; grid.Columns[c].SortMode = DataGridViewColumnSortMode.NotSortable; }
            grid.Columns[0].ReadOnly = true;
            // The combo column gets index 10; its leading empty item lets a cell show no
            // transaction.
            grid.Columns.Add(new DataGridViewComboBoxColumn { HeaderText = "Rodzaj transakcji", Width = 140,
                Items = { "", TransactionLabels[0], TransactionLabels[1], TransactionLabels[2], TransactionLabels[3], TransactionLabels[4] } });
            // DisplayIndex only moves the column on screen to third place; code still addresses it
            // as Cells[10].
            grid.Columns[10].DisplayIndex = 2; grid.Columns[10].Visible = batch.Rows.Any(row => row.CanChooseTransaction);
            foreach (EppExportRow row in batch.Rows)
            {
                int index = grid.Rows.Add(row.Type, row.Number, row.IssueDate, row.SaleDate, row.Currency, row.ExchangeRate, row.Country, row.MissingVat, row.CorrectedNumber, row.CorrectedDate);
                grid.Rows[index].Cells[7].ReadOnly = !row.NeedsVat;
                // For a row whose Transaction is "2", IndexOf gives 2 and the cell shows "WDT"; an
                // unknown code gives -1 and a blank cell.
                var transaction = grid.Rows[index].Cells[10]; int code = Array.IndexOf(TransactionCodes, row.Transaction);
                transaction.Value = row.CanChooseTransaction && code >= 0 ? TransactionLabels[code] : ""; transaction.ReadOnly = !row.CanChooseTransaction;
            }
            grid.Columns[7].Visible = batch.Rows.Any(row => row.NeedsVat);
            // Correction columns appear when any type starts with "K" or equals "ZW".
            bool corrected = batch.Rows.Any(row => row.Type.StartsWith("K", StringComparison.Ordinal) || row.Type == "ZW");
            grid.Columns[8].Visible = corrected; grid.Columns[9].Visible = corrected; Controls.Add(grid);

            var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Size = new Size(95, 32), Location = new Point(969, 524), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var save = new Button { Text = "Zapisz EPP…", Size = new Size(115, 32), Location = new Point(845, 524), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            // Save has no DialogResult, so the form stays open until PrepareFile sets OK after a
            // successful build.
            save.Click += PrepareFile; Controls.Add(cancel); Controls.Add(save); CancelButton = cancel;
        }

        private void UpdateNotice()
        {
            // The KSeF warning replaces the document count only when the batch has KSeF data and
            // 1.11 is selected.
            notice.Text = batch.HasKsef && version.Text == "1.11" ? "Wersja 1.11 pomija numery i dane KSeF." : batch.Rows.Count + " dokumentów do eksportu";
        }

        private void AddInput(Control parent, string label, string value, int left, int top, int width, Action<string> save)
        {
            parent.Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(left, top - 4) });
            var input = new TextBox { Text = value, Location = new Point(left, top + 13), Width = width }; parent.Controls.Add(input);
            // The closure captures the text box and reads its trimmed text at save time, not when
            // the form is built.
            readInputs.Add(delegate { save(input.Text.Trim()); });
        }

        private void PrepareFile(object sender, EventArgs e)
        {
            // EndEdit commits a cell still being edited so the loop below reads its new value.
            grid.EndEdit(); foreach (Action read in readInputs) read(); batch.Version = version.Text;
            for (int i = 0; i < batch.Rows.Count; i++)
            {
                EppExportRow row = batch.Rows[i]; var cells = grid.Rows[i].Cells;
                row.Number = Cell(cells[1]); row.IssueDate = Cell(cells[2]); row.SaleDate = Cell(cells[3]); row.Currency = Cell(cells[4]);
                row.ExchangeRate = Cell(cells[5]); row.Country = Cell(cells[6]); row.MissingVat = Cell(cells[7]);
                row.CorrectedNumber = Cell(cells[8]); row.CorrectedDate = Cell(cells[9]);
                // A blank combo cell gives IndexOf -1, since no label is empty, so Transaction
                // becomes "".
                if (row.CanChooseTransaction) { int code = Array.IndexOf(TransactionLabels, Cell(cells[10])); row.Transaction = code >= 0 ? TransactionCodes[code] : ""; }
            }
            // Only InvalidDataException is caught and shown as a warning; any other exception from
            // BuildFile propagates.
            try { Contents = batch.BuildFile(); DialogResult = DialogResult.OK; }
            catch (System.IO.InvalidDataException error) { MessageBox.Show(this, error.Message, "Uzupełnij dane eksportu", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// Convert.ToString turns a null cell value into an empty string, so untouched empty cells
        /// read as "".
        /// </summary>
        private static string Cell(DataGridViewCell cell) { return Convert.ToString(cell.Value).Trim(); }
    }

    /// <summary>
    /// Every request made by this WebClient is created by AppUpdate.CreateRequest.
    /// </summary>
    internal sealed class UpdateWebClient : WebClient { protected override WebRequest GetWebRequest(Uri address) { return AppUpdate.CreateRequest(address); } }
}
