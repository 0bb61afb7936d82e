/*
 * Modal progress dialog that sends prepared invoices one by one through WfirmaApi on a
 * BackgroundWorker and stops at the first failure. For each invoice, DoSend first checks whether
 * the number already exists remotely and skips any duplicate. Otherwise it opens a license
 * reservation, sends the invoice and completes the reservation. Progress and status text reach the
 * UI thread through ReportProgress, and SendCompleted sums up the counters the worker left.
 * Callers read Succeeded, SentCount, DuplicateCount and the failure fields after the dialog
 * closes.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PelnoRix;

namespace EppCsvConverter
{
    internal sealed class WfirmaSendForm : Form
    {
        private readonly IList<WfirmaPreparedInvoice> items;
        private readonly string accessKey;
        private readonly string secretKey;
        private readonly string appKey;
        private readonly ConverterLicense license;
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Label status = new Label();
        private readonly Button closeButton = new Button();
        private readonly BackgroundWorker worker = new BackgroundWorker();

        public bool Succeeded { get; private set; }
        public int SentCount { get; private set; }
        public int DuplicateCount { get; private set; }
        public string FailedInvoiceNumber { get; private set; }
        public string FailureMessage { get; private set; }

        public WfirmaSendForm(IList<WfirmaPreparedInvoice> items, string accessKey, string secretKey, string appKey, ConverterLicense license)
        {
            this.items = items ?? new List<WfirmaPreparedInvoice>();
            this.accessKey = accessKey; this.secretKey = secretKey; this.appKey = appKey;
            this.license = license;
            FailedInvoiceNumber = "";
            FailureMessage = "";

            Text = "Wysyłanie do wFirma";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(610, 190);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.White;
            // The dialog has no title-bar close box and a disabled Close button until
            // SendCompleted runs, so the user cannot close it while the worker is still sending.
            ControlBox = false;

            var title = new Label { Text = "Dodawanie dokumentów jako „Inny przychód”", AutoSize = true, Font = new Font("Segoe UI Semibold", 12), Location = new Point(24, 20) };
            Controls.Add(title);
            status.AutoSize = false; status.Location = new Point(24, 56); status.Size = new Size(560, 45);
            status.Text = "Przygotowanie wysyłki…";
            Controls.Add(status);
            progress.Location = new Point(24, 108); progress.Size = new Size(560, 24);
            // Kept at least 1, so an empty list still gives a valid range.
            progress.Minimum = 0; progress.Maximum = Math.Max(1, this.items.Count);
            Controls.Add(progress);
            closeButton.Text = "Zamknij"; closeButton.Location = new Point(474, 145); closeButton.Size = new Size(110, 32);
            closeButton.Enabled = false;
            closeButton.Click += delegate { Close(); };
            Controls.Add(closeButton);

            worker.WorkerReportsProgress = true;
            worker.DoWork += DoSend;
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                // Reported values run from 0 to items.Count and are clamped to the bar's range.
                progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, e.ProgressPercentage));
                status.Text = e.UserState == null ? "Wysyłanie…" : e.UserState.ToString();
            };
            worker.RunWorkerCompleted += SendCompleted;
            // Sending starts only once the dialog is visible.
            Shown += delegate { worker.RunWorkerAsync(); };
        }

        private void DoSend(object sender, DoWorkEventArgs e)
        {
            // Every exception for an item is caught inside the loop, so the loop itself does not
            // throw. An empty list just sets Succeeded.
            for (int i = 0; i < items.Count; i++)
            {
                WfirmaPreparedInvoice item = items[i];
                worker.ReportProgress(i, "Wysyłanie " + (i + 1) + " z " + items.Count + ": " + item.FullNumber);
                try
                {
                    worker.ReportProgress(i, "Sprawdzanie numeru " + (i + 1) + " z " + items.Count + ": " + item.FullNumber);
                    var existing = WfirmaApi.FindInvoiceByNumber(item, accessKey, secretKey, appKey);
                    if (existing.Exists)
                    {
                        DuplicateCount++;
                        // Status code 3 marks a skipped duplicate. No license reservation is made
                        // for it.
                        item.SetStatus(3, existing.InvoiceId, "Duplikat — dokument o numerze „" + item.FullNumber + "” już istnieje w wFirma" + (string.IsNullOrWhiteSpace(existing.InvoiceId) ? "." : " (ID " + existing.InvoiceId + ")."));
                        worker.ReportProgress(i + 1, "Pominięto duplikat " + (i + 1) + " z " + items.Count + ": " + item.FullNumber);
                        continue;
                    }

                    // The reservation key comes from the company id and the trimmed, upper-cased
                    // number, so differences in case or surrounding spaces give the same key.
                    string remoteId = LicenseProtocol.Hash(item.CompanyId + "\n" + item.FullNumber.Trim().ToUpperInvariant());
                    license.Begin("api", 1, remoteId);
                    WfirmaInvoiceSendResult result;
                    try
                    {
                        result = WfirmaApi.SendInvoice(item, accessKey, secretKey, appKey);
                    }
                    catch (WfirmaWriteRejectedException)
                    {
                        // A rejected write completes the reservation with 0. Any other failure is
                        // rewrapped with a note that the save is uncertain, and Complete is not
                        // called for it.
                        license.Complete(0);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException(ex.Message + "\r\nBrak pewności zapisu. Sprawdź dokument w wFirma i rezerwację w Masterze.");
                    }
                    SentCount++;
                    item.SetStatus(1, result.InvoiceId, "Wysłano poprawnie do wFirma" + (string.IsNullOrWhiteSpace(result.InvoiceId) ? "." : " (ID " + result.InvoiceId + ")."));
                    license.Complete(1);
                    worker.ReportProgress(i + 1, "Wysłano " + SentCount + " z " + items.Count + ": " + item.FullNumber);
                }
                catch (Exception ex)
                {
                    // An item already marked sent (state 1) keeps that status even if a later
                    // step, such as license.Complete(1), throws.
                    if (item.Source.ApiSendState != 1) item.SetStatus(2, "", "Błąd wysyłki: " + ex.Message);
                    FailedInvoiceNumber = item.FullNumber;
                    FailureMessage = ex.Message;
                    // Returning here leaves Succeeded false and the remaining items unsent.
                    return;
                }
            }
            Succeeded = true;
        }

        private void SendCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Error is set only if DoSend throws past its own catch.
            if (e.Error != null) { FailureMessage = e.Error.Message; Succeeded = false; }
            // The failed item counts as processed. For example, with 5 items, 2 sent, 1 duplicate
            // and a failure on the 4th, the bar shows 4 of 5.
            progress.Value = Math.Min(progress.Maximum, SentCount + DuplicateCount + (string.IsNullOrWhiteSpace(FailureMessage) ? 0 : 1));
            status.Text = Succeeded ? "Gotowe — wysłano " + SentCount + ", pominięto duplikatów: " + DuplicateCount + ". Szczegóły zapisano w Logach."
                : "Wysyłka zatrzymana. Wysłano " + SentCount + ", duplikaty: " + DuplicateCount + "; sprawdź Logi przed ponowieniem.";
            status.ForeColor = Succeeded ? Color.FromArgb(19, 120, 75) : Color.FromArgb(180, 45, 45);
            closeButton.Enabled = true; ControlBox = true;
        }
    }
}
