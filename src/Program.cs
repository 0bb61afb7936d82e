/*
 * Starts the application in one of three modes chosen by the first command-line argument: apply an
 * update without any UI, finish an update once the main window is shown, or open the main form,
 * handing it the first argument. Two helpers build sample InvoiceRecord values with fixed dates,
 * currency and receiver address. CheckedDropDown is a flat button that opens a popup
 * CheckedListBox, sums up the checked items in its caption, and raises SelectionChanged after the
 * user toggles an item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace EppCsvConverter
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Apply mode runs before visual styles are set and returns its own exit code, so no
            // form is ever created in that mode.
            if (args.Length > 0 && args[0] == "--apply-miladex-update") return AppUpdate.Apply(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool finishingUpdate = args.Length > 0 && args[0] == "--finish-miladex-update";
            // In finish mode args[0] is the flag, so the form gets null; Finish is attached to
            // Shown so it runs only once the window is visible.
            using (MainForm form = new MainForm(args.Length > 0 && !finishingUpdate ? args[0] : null))
            {
                if (finishingUpdate) form.Shown += (s,e) => AppUpdate.Finish(args);
                Application.Run(form);
            }
            return 0;
        }

        private static InvoiceRecord VatTestInvoice(string country, string rate, decimal net, decimal vat, decimal gross, bool amountsAvailable)
        {
            return new InvoiceRecord
            {
                Receiver = { CountryCode = country },
                VatBreakdown =
                {
                    new VatTotals { Rate = rate, Net = net, Vat = vat, Gross = gross, NetAvailable = amountsAvailable, VatAvailable = amountsAvailable }
                }
            };
        }

        private static InvoiceRecord ApiTestInvoice(string type, string number, string country, string rate, decimal net, decimal vat, decimal gross, string buyerNip)
        {
            InvoiceRecord invoice = new InvoiceRecord
            {
                Type = type,
                InvoiceNumber = number,
                IssueDate = new DateTime(2026, 9, 15),
                SaleDate = new DateTime(2026, 9, 14),
                Currency = "PLN"
            };
            // A blank buyerNip produces a private-person receiver name, anything else a company
            // name.
            invoice.Receiver.Name = string.IsNullOrWhiteSpace(buyerNip) ? "Osoba fizyczna" : "Kontrahent UE";
            invoice.Receiver.Nip = buyerNip;
            invoice.Receiver.CountryCode = country;
            invoice.Receiver.City = "Miasto";
            invoice.Receiver.PostalCode = "00-001";
            invoice.Receiver.Street = "Testowa 1";
            invoice.VatBreakdown.Add(new VatTotals { Rate = rate, Net = net, Vat = vat, Gross = gross });
            return invoice;
        }
    }

    internal sealed class CheckedDropDown : Button
    {
        private readonly CheckedListBox list = new CheckedListBox();
        private readonly ToolStripControlHost host;
        private readonly ToolStripDropDown dropDown = new ToolStripDropDown();
        /// <summary>
        /// Set while SetItems rebuilds the list so the bulk adds do not queue caption updates or
        /// SelectionChanged events.
        /// </summary>
        private bool suppress;
        public event EventHandler SelectionChanged;
        public CheckedDropDown()
        {
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            BackColor = System.Drawing.Color.White;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(190, 199, 212);
            list.CheckOnClick = true; list.BorderStyle = BorderStyle.None; list.IntegralHeight = false;
            host = new ToolStripControlHost(list) { Padding = Padding.Empty, Margin = Padding.Empty, AutoSize = false };
            dropDown.Padding = Padding.Empty; dropDown.Items.Add(host);
            // ItemCheck fires before the checked state changes, so BeginInvoke defers the caption
            // update and the event until CheckedItems shows the new state.
            list.ItemCheck += (s,e) => { if (suppress) return; BeginInvoke((MethodInvoker)(() => { UpdateCaption(); if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty); })); };
            UpdateCaption();
        }
        public void SetItems(IEnumerable<string> values, bool checkAll)
        {
            suppress = true; list.Items.Clear();
            // Blank values are dropped, and values that differ only by case keep the first one
            // seen.
            foreach (string value in values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase)) list.Items.Add(value, checkAll);
            suppress = false; UpdateCaption();
        }
        /// <summary>
        /// Builds a fresh case-insensitive set on every read, so changing it does not touch the
        /// list.
        /// </summary>
        public HashSet<string> CheckedValues { get { return new HashSet<string>(list.CheckedItems.Cast<object>().Select(v => v.ToString()), StringComparer.OrdinalIgnoreCase); } }
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // Allows 22 px per item plus 6, clamped to 48–220: 3 items give 72, 12 items give 270,
            // capped at 220.
            int height = Math.Min(220, Math.Max(48, list.Items.Count * 22 + 6));
            list.Size = new System.Drawing.Size(Math.Max(Width, 180), height);
            host.Size = list.Size; dropDown.Show(this, new System.Drawing.Point(0, Height));
        }
        private void UpdateCaption()
        {
            int total = list.Items.Count, selected = list.CheckedItems.Count;
            // With 2 of 3 items checked, the caption joins their texts, e.g. "A, B".
            if (total == 0) Text = "Brak danych"; else if (selected == total) Text = "Wszystkie";
            else if (selected == 0) Text = "Brak wybranych"; else Text = string.Join(", ", list.CheckedItems.Cast<object>().Select(v => v.ToString()).ToArray());
        }
    }
}
