#if !OSS_EDITION
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EppCsvConverter;
using Xunit;

namespace KonwerterEppCsv.Tests
{
    /// <summary>
    /// The window's own paths, driven as the user's clicks drive them.
    /// </summary>
    public class MainFormTests : TestBase
    {
        private static void Drop(MainForm form, string path)
        {
            var data = new DataObject(DataFormats.FileDrop, new[] { path });
            Ui.Call(form, "OnDragDrop", form, new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        }

        private static string Status(MainForm form) { return Ui.Get<Label>(form, "status").Text; }

        [Fact]
        public void StartWithACsvArgumentDetectsTheSourceAndLoadsIt()
        {
            List<string> dialogs = Ui.Run(() =>
            {
                using (var form = new MainForm(Sandbox.Data("allegro.csv")))
                {
                    form.Show();
                    Ui.Pump(() => Status(form).StartsWith("Wczytano"));
                    Assert.Equal(3, Ui.Get<ComboBox>(form, "inputTypeBox").SelectedIndex);
                    Assert.Equal("Wczytano 3 zamówień z pliku Allegro CSV.", Status(form));
                    Assert.Equal(3, Ui.Get<DataGridView>(form, "invoiceGrid").Rows.Count);
                    Ui.Pump(() => false, 1500);
                }
            });
            // No licence is registered, so the registration dialog opens at start.
            Assert.Contains("Zgłoszenie licencji Miladex", dialogs);
        }

        [Fact]
        public void DroppedEppFileFillsFiveTabsAndTheTypeFilterHidesDocuments()
        {
            Ui.Run(() =>
            {
                using (var form = new MainForm(null))
                {
                    form.Show();
                    Drop(form, Sandbox.Data("sample.epp"));
                    var tabs = Ui.Get<TabControl>(form, "eppTabs");
                    Assert.Equal(new[] { "Faktury (1)", "Korekty (1)", "Paragony (1)", "Dok. magazynowe (1)", "Pozostałe (1)" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                    Assert.Equal("Wczytano 5 dokumentów. Wersja EDI++: 1.12.", Status(form));
                    Assert.True(Ui.Get<CheckedDropDown>(form, "localTypeFilterBox").Visible);
                    var types = Ui.Get<CheckedListBox>(Ui.Get<CheckedDropDown>(form, "localTypeFilterBox"), "list");
                    types.SetItemChecked(types.Items.IndexOf("FS"), false);
                    Ui.Pump(() => tabs.TabPages[0].Text == "Faktury (0)", 3000);
                    Assert.Equal("Faktury (0)", tabs.TabPages[0].Text);
                    Assert.Equal("Korekty (1)", tabs.TabPages[1].Text);
                }
            });
        }

        [Fact]
        public void SearchAndClearingVisibleRowsUpdateTheSelectionCounts()
        {
            Ui.Run(() =>
            {
                using (var form = new MainForm(null))
                {
                    form.Show();
                    Drop(form, Sandbox.Data("sample.epp"));
                    Ui.Get<TextBox>(form, "searchBox").Text = "Zażółć";
                    var tabs = Ui.Get<TabControl>(form, "eppTabs");
                    Assert.Equal(new[] { "Faktury (1)", "Korekty (1)", "Paragony (0)" }, tabs.TabPages.Cast<TabPage>().Take(3).Select(p => p.Text));
                    Ui.Call(form, "SetVisibleSelection", false);
                    Assert.Equal("Widoczne: 1    Zaznaczone: 4 z 5", Ui.Get<Label>(form, "selectionInfo").Text);
                    Assert.False(Ui.Get<LoadedEpp>(form, "loaded").Invoices[0].Selected);
                    Ui.Call(form, "SetVisibleSelection", true);
                    Assert.Equal("Widoczne: 1    Zaznaczone: 5 z 5", Ui.Get<Label>(form, "selectionInfo").Text);
                }
            });
        }

        [Fact]
        public void AllegroStatusAndBuyerNipFiltersNarrowTheOrders()
        {
            Ui.Run(() =>
            {
                using (var form = new MainForm(null))
                {
                    form.Show();
                    Drop(form, Sandbox.Data("allegro.csv"));
                    var grid = Ui.Get<DataGridView>(form, "invoiceGrid");
                    var nip = Ui.Get<ComboBox>(form, "allegroNipFilterBox");
                    nip.SelectedIndex = 1;
                    Assert.Equal(new[] { "A-1" }, grid.Rows.Cast<DataGridViewRow>().Select(r => ((InvoiceRecord)r.Tag).InvoiceNumber));
                    nip.SelectedIndex = 2;
                    Assert.Equal(2, grid.Rows.Count);
                    nip.SelectedIndex = 0;
                    var statuses = Ui.Get<CheckedListBox>(Ui.Get<CheckedDropDown>(form, "localTypeFilterBox"), "list");
                    statuses.SetItemChecked(statuses.Items.IndexOf("SENT"), false);
                    Ui.Pump(() => grid.Rows.Count == 1, 3000);
                    Assert.Equal("A-1", ((InvoiceRecord)grid.Rows[0].Tag).InvoiceNumber);
                }
            });
        }

        [Fact]
        public void MarketplaceGroupingSumsOrdersPerMonthCountryAndCurrency()
        {
            Ui.Run(() =>
            {
                using (var form = new MainForm(null))
                {
                    Drop(form, Sandbox.Data("kaufland.csv"));
                    Assert.Equal(5, Ui.Get<ComboBox>(form, "inputTypeBox").SelectedIndex);
                    var grid = Ui.Get<DataGridView>(form, "invoiceGrid");
                    Ui.Get<ComboBox>(form, "marketplaceGroupingBox").SelectedIndex = 2;
                    var groups = grid.Rows.Cast<DataGridViewRow>().Select(r => (InvoiceRecord)r.Tag).ToList();
                    Assert.Equal(new[] { "DE", "PL" }, groups.Select(g => g.Receiver.CountryCode));
                    Assert.Equal("Zestawienie sprzedaży 11-2026", groups[0].InvoiceNumber);
                    // Rates are ordered as text, descending.
                    Assert.Equal(new[] { "7%", "19%" }, groups[0].VatBreakdown.Select(v => v.Rate));
                    Assert.Equal(34.50m, groups[0].Gross);
                    Assert.Equal("Nr\nzamówienia", grid.Columns["Number"].HeaderText);
                    Ui.Get<CheckBox>(form, "marketplaceOrderAsInvoice").Checked = true;
                    Assert.Equal("Nr\nfaktury", grid.Columns["Number"].HeaderText);
                }
            });
        }

        [Fact]
        public void SettingsAreSavedAndLoadedAgainAndWfirmaNeedsALicence()
        {
            string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KonwerterEppCsv", "settings.txt");
            try
            {
                Ui.Run(() =>
                {
                    using (var form = new MainForm(null))
                    {
                        Ui.Set(form, "dateOrder", "YMD"); Ui.Set(form, "dateSeparator", "-"); Ui.Set(form, "userNip", "1234563218");
                        Ui.Set(form, "wfirmaAppKey", Stubs.AppKey); Ui.Set(form, "wfirmaAccessKey", Stubs.AccessKey); Ui.Set(form, "wfirmaSecretKey", Stubs.SecretKey);
                        Ui.Set(form, "wfirmaAccountId", "1103"); Ui.Set(form, "nonEuAsExport", false);
                        Ui.Get<List<FakturowniaCompany>>(form, "companies").Add(new FakturowniaCompany { Name = "Sklep", AccountName = "moja-firma", Token = "demo-token-123" });
                        Ui.Get<List<WfirmaCompanyRecord>>(form, "wfirmaCompanies").Add(new WfirmaCompanyRecord { Id = "1103", Name = "Sklep | Demo", Nip = "1234563218", VatPayer = true, Oss = true, Sme = true, SmeCountryCodes = "DE,AT" });
                        Ui.Call(form, "SaveUserSettings");
                        // Connecting wFirma keys is refused while no licence is registered.
                        Assert.Contains("najpierw zgłoś licencję", Assert.Throws<PelnoRix.LicenseException>(() => Ui.Call(form, "VerifyWfirmaConnection", "1103", Stubs.AccessKey, Stubs.SecretKey, Stubs.AppKey)).Message);
                    }
                    using (var again = new MainForm(null))
                    {
                        Assert.Equal("YMD", Ui.Get<string>(again, "dateOrder"));
                        Assert.Equal("-", Ui.Get<string>(again, "dateSeparator"));
                        Assert.Equal(Stubs.SecretKey, Ui.Get<string>(again, "wfirmaSecretKey"));
                        Assert.False(Ui.Get<bool>(again, "nonEuAsExport"));
                        FakturowniaCompany company = Ui.Get<List<FakturowniaCompany>>(again, "companies").Single();
                        Assert.Equal("demo-token-123", company.Token);
                        WfirmaCompanyRecord client = Ui.Get<List<WfirmaCompanyRecord>>(again, "wfirmaCompanies").Single();
                        Assert.Equal("Sklep | Demo", client.Name);
                        Assert.Equal("AT,DE", client.SmeCountryCodes);
                    }
                });
                Assert.DoesNotContain(Stubs.SecretKey, File.ReadAllText(settings));
            }
            finally { File.Delete(settings); }
        }

        [Fact]
        public void FakturowniaProfileStoresTheNormalizedAccountAndRejectsOthers()
        {
            List<string> dialogs = Ui.Run(() =>
            {
                using (var editor = new CompanySettingsForm(null))
                {
                    Ui.Get<TextBox>(editor, "nameBox").Text = "Sklep";
                    Ui.Get<TextBox>(editor, "tokenBox").Text = "demo-token-123";
                    Ui.Get<TextBox>(editor, "accountBox").Text = "moja firma";
                    editor.Show();
                    Ui.Call(editor, "SaveClicked", null, EventArgs.Empty);
                    Assert.Null(editor.Company);
                    Ui.Get<TextBox>(editor, "accountBox").Text = "https://Moja-Firma.fakturownia.pl/invoices";
                    Ui.Call(editor, "SaveClicked", null, EventArgs.Empty);
                    Assert.Equal("moja-firma", editor.Company.AccountName);
                }
            });
            Assert.Contains("Nieprawidłowa nazwa użytkownika", dialogs);
        }

        [Fact]
        public void FakturowniaDownloadFillsTheGridAndCountryAndRateFilters()
        {
            Assert.NotNull(Stubs.Url);
            Ui.Run(() =>
            {
                using (var form = new MainForm(null))
                {
                    Ui.Get<List<FakturowniaCompany>>(form, "companies").Add(new FakturowniaCompany { Name = "Sklep", AccountName = "moja-firma", Token = "demo-token-123" });
                    Ui.Get<ComboBox>(form, "inputTypeBox").SelectedIndex = 2;
                    Ui.Get<ComboBox>(form, "apiPeriodBox").SelectedIndex = 3;
                    Ui.Get<DateTimePicker>(form, "apiDateFrom").Value = new DateTime(2026, 11, 1);
                    Ui.Get<DateTimePicker>(form, "apiDateTo").Value = new DateTime(2026, 11, 30);
                    Ui.Call(form, "LoadSelectedFile");
                    var grid = Ui.Get<DataGridView>(form, "invoiceGrid");
                    Assert.Equal("Pobrano 103 dokumentów z firmy „Sklep”.", Status(form));
                    Assert.Equal(103, grid.Rows.Count);
                    var countries = Ui.Get<ComboBox>(form, "apiCountryFilterBox");
                    countries.SelectedItem = countries.Items.Cast<FilterOption>().Single(o => o.Value == "DE");
                    Assert.Equal(4, grid.Rows.Count);
                    countries.SelectedIndex = 0;
                    var rates = Ui.Get<ComboBox>(form, "apiVatFilterBox");
                    rates.SelectedItem = rates.Items.Cast<FilterOption>().Single(o => o.Value == "5.5%");
                    Assert.Equal("FV 2/11/2026", ((InvoiceRecord)grid.Rows.Cast<DataGridViewRow>().Single().Tag).InvoiceNumber);
                }
            });
        }

        [Fact]
        public void LoadedDataIsMatchedToTheWfirmaClientAndValidated()
        {
            Ui.Run(() =>
            {
                using (var form = new MainForm(null))
                {
                    Ui.Set(form, "userNip", "1234563218");
                    Ui.Get<List<WfirmaCompanyRecord>>(form, "wfirmaCompanies").Add(new WfirmaCompanyRecord { Id = "1103", Name = "Sklep Demo", Nip = "PL 123-456-32-18", VatPayer = true, Oss = true });
                    Drop(form, Sandbox.Data("kaufland.csv"));
                    Assert.StartsWith("Import klienta: Sklep Demo | NIP: PL 123-456-32-18 | VAT: Tak | OSS: Tak", Ui.Get<Label>(form, "importClientInfo").Text);
                    var orders = Ui.Get<LoadedEpp>(form, "loaded").Invoices;
                    Assert.Equal(new[] { 1, 1 }, orders.Select(o => o.ValidationState));
                    Assert.Equal("OK — ceny i stawka VAT zgodne z krajem odbiorcy.", orders[0].ValidationMessage);
                }
            });
        }

        [Fact]
        public void BrWfirmaDownloadKeepsTheMarksOfClientsStillThere()
        {
            var clients = new List<WfirmaCompanyRecord> { new WfirmaCompanyRecord { Id = "1001", Name = "stara nazwa", Oss = true, Sme = true, SmeCountryCodes = "DE" }, new WfirmaCompanyRecord { Id = "5", Name = "usunięty" } };
            int saves = 0;
            Assert.NotNull(Stubs.Url);
            Ui.Run(() =>
            {
                using (var form = new WfirmaBrForm(Stubs.AppKey, Stubs.AccessKey, Stubs.SecretKey, clients, () => saves++)) Ui.Call(form, "DownloadCompanies");
            });
            Assert.Equal(100, clients.Count);
            WfirmaCompanyRecord kept = clients.Single(c => c.Id == "1001");
            Assert.Equal("Handel 1 sp. z o.o.", kept.Name);
            Assert.True(kept.Oss && kept.Sme);
            Assert.Equal("DE", kept.SmeCountryCodes);
            Assert.Equal(1, saves);
        }
    }
}
#endif
