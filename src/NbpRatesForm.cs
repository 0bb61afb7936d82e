using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelnoRix;

namespace EppCsvConverter
{
    /// <summary>
    /// "Kursy NBP": the NBP table A average rate of the last business day before an invoice date.
    /// KONWERTER_NBP_URL overrides NBP's API address.
    /// </summary>
    internal sealed class NbpRatesForm : Form
    {
        private static readonly string[] Currencies = { "EUR", "USD", "GBP", "CHF", "CZK", "SEK", "DKK", "NOK", "HUF", "RON", "CAD", "AUD", "JPY" };
        private readonly ComboBox currency = new ComboBox();
        private readonly DateTimePicker date = new DateTimePicker();
        private readonly Label result = new Label();

        public NbpRatesForm()
        {
            Text = "Kursy NBP";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 250);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9.5F); BackColor = Color.White;
            Controls.Add(new Label { Text = "Kurs średni NBP (tabela A) z ostatniego dnia roboczego przed datą faktury.", AutoSize = true, Location = new Point(20, 16) });
            Controls.Add(new Label { Text = "Waluta", AutoSize = true, Location = new Point(20, 54) });
            currency.DropDownStyle = ComboBoxStyle.DropDownList; currency.Items.AddRange(Currencies); currency.SelectedIndex = 0;
            currency.SetBounds(20, 76, 120, 28); Controls.Add(currency);
            Controls.Add(new Label { Text = "Data faktury", AutoSize = true, Location = new Point(160, 54) });
            date.Format = DateTimePickerFormat.Custom; date.CustomFormat = "yyyy-MM-dd"; date.Value = DateTime.Today;
            date.SetBounds(160, 76, 140, 28); Controls.Add(date);
            var fetch = new Button { Text = "Pobierz kurs", Location = new Point(320, 74), Size = new Size(130, 32) };
            Controls.Add(fetch);
            result.AutoSize = false; result.SetBounds(20, 122, 520, 70); Controls.Add(result);
            var close = new Button { Text = "Zamknij", DialogResult = DialogResult.Cancel, Location = new Point(440, 204), Size = new Size(100, 32) };
            Controls.Add(close); CancelButton = close; AcceptButton = fetch;
            fetch.Click += async delegate
            {
                fetch.Enabled = false;
                result.ForeColor = Color.FromArgb(74, 85, 104); result.Text = "Pobieranie kursu z NBP...";
                string code = currency.Text; DateTime day = date.Value.Date;
                // A missing rate or a failed call is shown in the window, never thrown.
                try { string text = await Task.Run(() => RateText(code, day)); if (IsDisposed) return; result.ForeColor = Color.FromArgb(19, 120, 75); result.Text = text; }
                catch (Exception ex) { if (IsDisposed) return; result.ForeColor = Color.FromArgb(180, 45, 45); result.Text = ex.Message; }
                fetch.Enabled = true;
            };
        }

        /// <summary>
        /// Asks for the two weeks before the invoice date and takes the latest rate, so weekends
        /// and holidays fall back to the business day before them.
        /// </summary>
        internal static string RateText(string code, DateTime invoiceDate)
        {
            DateTime to = invoiceDate.Date.AddDays(-1), from = to.AddDays(-14);
            string range = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "/" + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string missing = "Brak kursu średniego NBP dla " + code + " w dniach " + range.Replace("/", " – ") + ".";
            string text;
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    client.Headers[HttpRequestHeader.Accept] = "application/json";
                    text = client.DownloadString((Environment.GetEnvironmentVariable("KONWERTER_NBP_URL") ?? "https://api.nbp.pl/api/") + "exchangerates/rates/a/" + code.ToLowerInvariant() + "/" + range + "/?format=json");
                }
            }
            catch (WebException ex)
            {
                using (var response = ex.Response as HttpWebResponse)
                {
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound) throw new InvalidOperationException(missing);
                    throw new InvalidOperationException("Nie udało się pobrać kursu z NBP: " + ex.Message);
                }
            }
            Dictionary<string, object> rate = LicenseProtocol.Rows(LicenseProtocol.Json().Deserialize<Dictionary<string, object>>(text), "rates")
                .OrderBy(r => LicenseProtocol.Str(r, "effectiveDate"), StringComparer.Ordinal).LastOrDefault();
            decimal mid;
            if (rate == null || !decimal.TryParse(LicenseProtocol.Str(rate, "mid"), NumberStyles.Number, CultureInfo.InvariantCulture, out mid)) throw new InvalidOperationException(missing);
            return "1 " + code + " = " + mid.ToString("0.0000##", CultureInfo.GetCultureInfo("pl-PL")) + " PLN\r\nKurs średni NBP z dnia " + LicenseProtocol.Str(rate, "effectiveDate")
                + ", tabela " + LicenseProtocol.Str(rate, "no") + " (ostatni dzień roboczy przed " + invoiceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ").";
        }
    }
}
