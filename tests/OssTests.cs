#if OSS_EDITION
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using EppCsvConverter;
using PelnoRix;
using Xunit;

namespace KonwerterEppCsv.Tests
{
    /// <summary>
    /// The OSS edition's jobs, run against the build made with -p:Edition=Oss.
    /// </summary>
    public class OssTests : TestBase
    {
        private static readonly FakturowniaCompany Shop = new FakturowniaCompany { Name = "Sklep", AccountName = "moja-firma", Token = "demo-token-123" };
        private static readonly WfirmaCompanyRecord Client = new WfirmaCompanyRecord { Id = "1103", Name = "Sklep Demo sp. z o.o.", Nip = "1234563218", VatPayer = true, Oss = true };
        private static readonly OssEvidence[] DefaultEvidence = { new OssEvidence("A", 0, ""), new OssEvidence("F", 1, "") };

        public OssTests() { Assert.NotNull(Stubs.Url); }

        private static LoadedFakturownia November() { return FakturowniaApi.Download(Shop, 3, new DateTime(2026, 11, 1), new DateTime(2026, 11, 30), null); }

        [Fact]
        public void OssWindowDownloadsOnlyOssDocumentsAndSendsNoProforma()
        {
            List<string> dialogs = Ui.Run(() =>
            {
                using (var form = new MainForm(null))
                {
                    form.Show();
                    Assert.False(Ui.Get<ComboBox>(form, "inputTypeBox").Visible);
                    Ui.Get<List<FakturowniaCompany>>(form, "companies").Add(Shop);
                    Ui.Call(form, "RefreshCompanyBox");
                    Ui.Get<ComboBox>(form, "apiPeriodBox").SelectedIndex = 3;
                    Ui.Get<DateTimePicker>(form, "apiDateFrom").Value = new DateTime(2026, 11, 1);
                    Ui.Get<DateTimePicker>(form, "apiDateTo").Value = new DateTime(2026, 11, 30);
                    Ui.Call(form, "LoadSelectedFile");
                    Assert.Equal("Znaleziono 6 dokumentów OSS w firmie „Sklep”.", Ui.Get<Label>(form, "status").Text);
                    var grid = Ui.Get<DataGridView>(form, "invoiceGrid");
                    // The FV/FP/Korekta filter leaves the proforma out, and it is never sent.
                    Assert.Equal(new[] { "FV", "FP", "Korekta" }, grid.Rows.Cast<DataGridViewRow>().Select(r => ((InvoiceRecord)r.Tag).DisplayType).Distinct());
                    Assert.Equal(5, grid.Rows.Count);
                    Assert.Equal(5, ((List<InvoiceRecord>)Ui.Call(form, "GetSelectedInvoicesForApi")).Count);
                    var types = Ui.Get<CheckedListBox>(Ui.Get<CheckedDropDown>(form, "apiTypeFilterBox"), "list");
                    types.SetItemChecked(types.Items.IndexOf("FP"), false);
                    Ui.Pump(() => grid.Rows.Count == 4, 3000);
                    Assert.Equal(4, grid.Rows.Count);
                    Ui.Pump(() => false, 1000);
                }
            });
            Assert.Contains("Zgłoszenie licencji Miladex", dialogs);
        }

        [Fact]
        public void EvidenceNeedsTwoDistinctCodesAndResolvesItsDescription()
        {
            Assert.Throws<InvalidOperationException>(() => OssEvidence.Validate(new[] { new OssEvidence("", 0, ""), new OssEvidence("", 1, "") }));
            Assert.Contains("Wpisz stały opis", Assert.Throws<InvalidOperationException>(() => OssEvidence.Validate(new[] { new OssEvidence("A", 0, ""), new OssEvidence("F", 2, " ") })).Message);
            Assert.Throws<InvalidOperationException>(() => OssEvidence.Validate(new[] { new OssEvidence("A", 0, ""), new OssEvidence("F", 3, "") }));
            var invoice = new InvoiceRecord { Receiver = { Street = "Hauptstr. 5", PostalCode = "10115", City = "Berlin", CountryCode = "DE" } };
            Assert.Equal("Hauptstr. 5, 10115 Berlin, Niemcy", new OssEvidence("A", 0, "").Resolve(invoice));
            invoice.DeliveryAddress = "Gartenweg 7, 80331 München, Niemcy";
            Assert.Equal("Gartenweg 7, 80331 München, Niemcy", new OssEvidence("A", 0, "").Resolve(invoice));
            Assert.Equal("", new OssEvidence("F", 1, "x").Resolve(invoice));
            Assert.Equal("Adres IP klienta", new OssEvidence("B", 2, " Adres IP klienta ").Resolve(invoice));
        }

        [Fact]
        public void EvidenceSettingsRefuseInvalidInputAndSurviveARestart()
        {
            int step = 0;
            Func<Form, bool> fill = dialog =>
            {
                if (!(dialog is OssEvidenceForm)) return false;
                var codes = Ui.Get<TextBox[]>(dialog, "codes");
                Button save = dialog.Controls.OfType<Button>().Single(b => b.Text == "Zapisz");
                // Clicks are posted, so the refusal message opens after this tick and the next tick closes it.
                if (step++ == 0) { codes[0].Text = "A"; codes[1].Text = "A"; dialog.BeginInvoke((Action)save.PerformClick); return true; }
                if (dialog.DialogResult == DialogResult.OK) return true;
                codes[1].Text = "B";
                Ui.Get<ComboBox[]>(dialog, "sources")[1].SelectedIndex = 2;
                Ui.Get<TextBox[]>(dialog, "texts")[1].Text = "Adres IP klienta";
                dialog.BeginInvoke((Action)save.PerformClick);
                return true;
            };
            List<string> dialogs = Ui.Run(() => { using (var form = new MainForm(null)) Ui.Call(form, "OpenOssEvidenceSettings"); }, fill);
            // The first try with two equal codes was refused with a message.
            Assert.Contains("Dowody OSS", dialogs);
            Ui.Run(() =>
            {
                using (var again = new MainForm(null))
                {
                    OssEvidence[] evidence = Ui.Get<OssEvidence[]>(again, "ossEvidence");
                    Assert.Equal(new[] { "A", "B" }, evidence.Select(e => e.Code));
                    Assert.Equal(new[] { 0, 2 }, evidence.Select(e => e.Source));
                    Assert.Equal("Adres IP klienta", evidence[1].Text);
                }
            });
        }

        [Fact]
        public void ConnectingWfirmaReachesTheLicenceServerAndShowsItsRefusal()
        {
            List<string> dialogs = Ui.Run(() =>
            {
                var oauth = new WfirmaOAuth(new ConverterLicense());
                using (var settings = new DateSettingsForm("DMY", ".", "", new FakturowniaCompany[0], "", "", "", "1103", true, oauth))
                {
                    settings.Show();
                    Button connect = settings.Controls.OfType<Button>().Single(b => b.Text == "Połącz z wFirma");
                    connect.PerformClick();
                    Ui.Pump(() => connect.Enabled);
                    Assert.False(oauth.HasSession);
                    Assert.False(oauth.Connected("1103"));
                }
            });
            Assert.Contains("OAuth wFirma", dialogs);
            var alone = new WfirmaOAuth(new ConverterLicense());
            Assert.Equal("Podaj numeryczne ID konta wFirma.", Assert.ThrowsAsync<InvalidOperationException>(() => alone.ConnectAsync(null, "konto")).Result.Message);
            // Without a connection no wFirma call is made.
            WfirmaOAuth.Current = alone;
            Assert.Contains("Połącz konto wFirma przez OAuth", Assert.Throws<InvalidOperationException>(() => WfirmaApi.DownloadCompanies("", "", "")).Message);
        }

        [Fact]
        public void OssInvoicesArePreparedWithTheEmbeddedMatrixAndEvidenceAndSentOnlyThroughOAuth()
        {
            List<WfirmaVatMatrixRow> matrix = WfirmaApi.LoadVatMatrix("");
            string germany19 = matrix.Single(r => r.CountryCode == "DE" && r.VatCode == "19").VatId;
            List<InvoiceRecord> documents = November().Invoices;
            WfirmaPreparedBatch batch = WfirmaInvoiceApi.PrepareBatch(documents, Client, matrix, true, false, DefaultEvidence);
            Assert.Empty(batch.Errors);
            Assert.Equal(new[] { "FV 1/11/2026", "FV 2/11/2026", "FV 3/11/2026", "FP 4/11/2026", "KOR 1/11/2026" }, batch.Items.Select(i => i.FullNumber));
            string xml = batch.Items[0].RequestXml;
            Assert.Contains("<type_of_sale>WSTO_EE</type_of_sale>", xml);
            Assert.Contains("<evidence1_description>Gartenweg 7, 80331 München, Niemcy</evidence1_description>", xml);
            Assert.Contains("<id>" + germany19 + "</id>", xml);
            Assert.Contains("Korekta do faktury nr FV 2/11/2026", batch.Items[4].RequestXml);
            // Sending itself goes through the OAuth connection, which the licence server refuses here.
            WfirmaOAuth.Current = new WfirmaOAuth(new ConverterLicense());
            Assert.Contains("Połącz konto wFirma przez OAuth", Assert.Throws<InvalidOperationException>(() => WfirmaApi.SendInvoice(batch.Items[0], "", "", "")).Message);
        }

        [Fact]
        public void DocumentsThatAreNotOssOrLackEvidenceAreNotPrepared()
        {
            List<WfirmaVatMatrixRow> matrix = WfirmaApi.LoadVatMatrix("");
            InvoiceRecord invoice = November().Invoices.First();
            Assert.Contains("Ustaw dwa dowody OSS", WfirmaInvoiceApi.PrepareBatch(new[] { invoice }, Client, matrix, true, false, null).Errors.Single());
            invoice.FakturowniaOss = false;
            Assert.Contains("można wysłać tylko dokument OSS z Fakturowni", WfirmaInvoiceApi.PrepareBatch(new[] { invoice }, Client, matrix, true, false, DefaultEvidence).Errors.Single());
            var otherSeller = new WfirmaCompanyRecord { Id = "1", Nip = "5260001246", VatPayer = true, Oss = true };
            Assert.Null(OssEdition.MatchCompany(new[] { invoice }, new[] { otherSeller }));
            Assert.Same(Client, OssEdition.MatchCompany(new[] { invoice }, new[] { otherSeller, Client }));
            Assert.Null(OssEdition.MatchCompany(new[] { invoice }, new[] { Client, Client }));
        }
    }
}
#endif
