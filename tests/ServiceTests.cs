#if !OSS_EDITION
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using EppCsvConverter;
using PelnoRix;
using Xunit;

namespace KonwerterEppCsv.Tests
{
    /// <summary>
    /// Jobs that talk to wFirma, Fakturownia, NBP, the update server or the licence server.
    /// </summary>
    public class ServiceTests : TestBase
    {
        private static readonly FakturowniaCompany Shop = new FakturowniaCompany { Name = "Sklep", AccountName = "moja-firma", Token = "demo-token-123" };

        public ServiceTests() { Assert.NotNull(Stubs.Url); }

        private static InvoiceRecord ApiTestInvoice(string number, string country, string rate, decimal net, decimal vat, decimal gross)
        {
            return (InvoiceRecord)Ui.Call(typeof(Program), "ApiTestInvoice", "FV", number, country, rate, net, vat, gross, "");
        }

        [Fact]
        public void FakturowniaDownloadPagesMapsAndLinksDocuments()
        {
            var progress = new List<string>();
            LoadedFakturownia loaded = FakturowniaApi.Download(Shop, 3, new DateTime(2026, 11, 1), new DateTime(2026, 11, 30), (page, count) => progress.Add(page + ":" + count));
            Assert.Equal(new[] { "1:100", "2:103" }, progress);
            Assert.Equal(2, loaded.PageCount);
            Assert.Equal(103, loaded.Invoices.Count);
            Assert.Equal(6, loaded.Invoices.Count(i => i.FakturowniaOss));
            InvoiceRecord first = loaded.Invoices.Single(i => i.InvoiceNumber == "FV 1/11/2026");
            Assert.Equal("Gartenweg 7, 80331 München, Niemcy", first.DeliveryAddress);
            Assert.Equal(4.2450m, first.ExchangeRate);
            Assert.Equal("1234563218", first.Seller.Nip);
            InvoiceRecord twoRates = loaded.Invoices.Single(i => i.InvoiceNumber == "FV 2/11/2026");
            Assert.Equal(new[] { "20%", "5.5%" }, twoRates.VatBreakdown.Select(v => v.Rate));
            Assert.Equal(new[] { 10.00m, 1.10m }, twoRates.VatBreakdown.Select(v => v.Vat));
            InvoiceRecord correction = loaded.Invoices.Single(i => i.Type == "KOR");
            Assert.Equal("Korekta", correction.TypeLabel);
            Assert.Equal("FV 2/11/2026", correction.CorrectedInvoiceNumber);
            Assert.Equal(new DateTime(2026, 11, 3), correction.CorrectedInvoiceDate);
            Assert.Equal(new[] { "FP", "PF", "PA" }, new[] { "FP 4/11/2026", "PF 1/11/2026", "PAR 1/11/2026" }.Select(n => loaded.Invoices.Single(i => i.InvoiceNumber == n).Type));
            Assert.Contains(loaded.Invoices, i => i.KsefNumber.StartsWith("1234563218-"));
            Assert.Equal(new[] { "AT", "DE", "FR", "PL" }, loaded.CountryCodes);
            Assert.Equal(new DateTime(2026, 11, 30), loaded.DateTo);
        }

        [Fact]
        public void FakturowniaRejectsAWrongToken()
        {
            var wrong = new FakturowniaCompany { Name = "Sklep", AccountName = "moja-firma", Token = "zly-token" };
            Assert.Contains("odrzuciła token API firmy „Sklep”", Assert.Throws<InvalidOperationException>(() => FakturowniaApi.Download(wrong, 0, DateTime.Today, DateTime.Today, null)).Message);
        }

        [Fact]
        public void WfirmaCompaniesComeInPagesAndAnAccountIsFoundOnALaterPage()
        {
            List<WfirmaCompanyRecord> firstPage = WfirmaApi.DownloadCompanies(Stubs.AccessKey, Stubs.SecretKey, Stubs.AppKey);
            Assert.Equal(100, firstPage.Count);
            Assert.Contains(firstPage, c => c.Id == "1103" && c.Nip == "1234563218");
            Assert.Equal("Handel 105 sp. z o.o.", WfirmaApi.FindCompanyById("1105", Stubs.AccessKey, Stubs.SecretKey, Stubs.AppKey).Name);
            Assert.Null(WfirmaApi.FindCompanyById("9999", Stubs.AccessKey, Stubs.SecretKey, Stubs.AppKey));
            var refused = Assert.Throws<InvalidOperationException>(() => WfirmaApi.DownloadCompanies(Stubs.AccessKey, "zly-klucz", Stubs.AppKey));
            Assert.Contains("odrzuciła dane dostępowe", refused.Message);
            // Every exchange is logged, the keys are not.
            string log = ApiExchangeLog.ReadRecent();
            Assert.Contains("pobrać klientów z wFirma", log);
            Assert.Contains("HTTP: 401", log);
            Assert.DoesNotContain(Stubs.SecretKey, log);
        }

        [Fact]
        public void VatMatrixIsDownloadedSavedAndLoadedAgain()
        {
            List<WfirmaVatMatrixRow> matrix = WfirmaApi.DownloadVatMatrix(Stubs.AccessKey, Stubs.SecretKey, Stubs.AppKey, "1103");
            Assert.Equal(89, matrix.Count);
            Assert.Equal("Niemcy", matrix.First(r => r.CountryCode == "DE").CountryName);
            WfirmaApi.SaveVatMatrix(matrix, "1103");
            Assert.Equal(matrix.Select(r => r.VatId), WfirmaApi.LoadVatMatrix("1103").Select(r => r.VatId));
            Assert.Empty(WfirmaApi.LoadVatMatrix("brak"));
            Assert.Contains("COMPANY ID REQUIRED", Assert.Throws<InvalidOperationException>(() => WfirmaApi.DownloadVatMatrix(Stubs.AccessKey, Stubs.SecretKey, Stubs.AppKey, "42")).Message);
        }

        [Fact]
        public void SendingAddsTheInvoiceOnceAndFindsItAsADuplicate()
        {
            WfirmaCompanyRecord company = WfirmaApi.FindCompanyById("1103", Stubs.AccessKey, Stubs.SecretKey, Stubs.AppKey);
            List<WfirmaVatMatrixRow> matrix = WfirmaApi.DownloadVatMatrix(Stubs.AccessKey, Stubs.SecretKey, Stubs.AppKey, "1103");
            string number = "FV " + Guid.NewGuid().ToString("N").Substring(0, 8);
            WfirmaPreparedBatch batch = WfirmaInvoiceApi.PrepareBatch(new[] { ApiTestInvoice(number, "PL", "23%", 100m, 23m, 123m) }, company, matrix, true, false);
            Assert.Empty(batch.Errors);
            WfirmaPreparedInvoice item = batch.Items.Single();
            Assert.Contains("<id>222</id>", item.RequestXml);
            Assert.False(WfirmaApi.FindInvoiceByNumber(item, Stubs.AccessKey, Stubs.SecretKey, Stubs.AppKey).Exists);
            WfirmaInvoiceSendResult sent = WfirmaApi.SendInvoice(item, Stubs.AccessKey, Stubs.SecretKey, Stubs.AppKey);
            WfirmaInvoiceLookupResult again = WfirmaApi.FindInvoiceByNumber(item, Stubs.AccessKey, Stubs.SecretKey, Stubs.AppKey);
            Assert.True(again.Exists);
            Assert.Equal(sent.InvoiceId, again.InvoiceId);
        }

        [Fact]
        public void AWriteWfirmaRefusesIsARejectedWrite()
        {
            var company = new WfirmaCompanyRecord { Id = "1103", Nip = "1234563218", VatPayer = true };
            var matrix = new List<WfirmaVatMatrixRow> { new WfirmaVatMatrixRow { CountryId = "0", VatId = "999", VatCode = "23", Rate = "23" } };
            WfirmaPreparedInvoice item = WfirmaInvoiceApi.PrepareBatch(new[] { ApiTestInvoice("FV X/1", "PL", "23%", 100m, 23m, 123m) }, company, matrix, true, false).Items.Single();
            var rejected = Assert.Throws<WfirmaWriteRejectedException>(() => WfirmaApi.SendInvoice(item, Stubs.AccessKey, Stubs.SecretKey, Stubs.AppKey));
            Assert.Contains("Nieznany kod VAT 999", rejected.Message);
        }

        [Fact]
        public void PreparingABatchReportsEachBadDocumentAndKeepsTheRest()
        {
            var company = new WfirmaCompanyRecord { Id = "1103", Nip = "1234563218", VatPayer = true, Oss = true };
            List<WfirmaVatMatrixRow> matrix = WfirmaApi.DownloadVatMatrix(Stubs.AccessKey, Stubs.SecretKey, Stubs.AppKey, "1103");
            var good = ApiTestInvoice("FV 1/OSS", "DE", "19%", 100m, 19m, 119m);
            var wrongRate = ApiTestInvoice("FV 2/OSS", "DE", "23%", 100m, 23m, 123m);
            var twice = ApiTestInvoice("FV 1/OSS", "AT", "20%", 100m, 20m, 120m);
            WfirmaPreparedBatch batch = WfirmaInvoiceApi.PrepareBatch(new[] { good, wrongRate, twice }, company, matrix, true, false);
            Assert.Equal("OSS (WSTO_EE)", batch.Items.Single().ProcedureLabel);
            Assert.Contains("<type_of_sale>WSTO_EE</type_of_sale>", batch.Items[0].RequestXml);
            Assert.Contains("<evidence1_type>A</evidence1_type>", batch.Items[0].RequestXml);
            Assert.Equal(2, batch.Errors.Count);
            Assert.Contains("niezgodna z krajem DE", batch.Errors[0]);
            Assert.Contains("więcej niż jeden dokument o tym numerze", batch.Errors[1]);
        }

        [Fact]
        public void VatValidationFollowsTheClientsOssSmeAndVatSettings()
        {
            Func<string, string, InvoiceRecord> invoice = (country, rate) => (InvoiceRecord)Ui.Call(typeof(Program), "VatTestInvoice", country, rate, 100m, rate == "23%" ? 23m : rate == "" ? 0m : 19m, rate == "23%" ? 123m : 119m, rate != "");
            var oss = new WfirmaCompanyRecord { VatPayer = true, Oss = true };
            var sme = new WfirmaCompanyRecord { VatPayer = true, Sme = true, SmeCountryCodes = "DE" };
            var exempt = new WfirmaCompanyRecord { VatPayer = false };
            InvoiceRecord ok = invoice("DE", "19%"), wrong = invoice("DE", "23%"), smeSale = invoice("DE", "19%"), exemptSale = invoice("PL", "23%"), missing = invoice("DE", "");
            VatValidationEngine.Apply(new[] { ok, wrong, missing }, oss, true);
            VatValidationEngine.Apply(new[] { smeSale }, sme, true);
            VatValidationEngine.Apply(new[] { exemptSale }, exempt, true);
            Assert.Equal(1, ok.ValidationState);
            Assert.Equal("BŁĄD — stawka 23% jest niezgodna z krajem DE (dozwolone: 19%, 7%)", wrong.ValidationMessage);
            Assert.Contains("oczekiwana stawka zw zamiast 19%", smeSale.ValidationMessage);
            Assert.Contains("klient jest zwolniony z VAT", exemptSale.ValidationMessage);
            // A missing rate is filled from the receiver's country and the net is worked out from gross.
            Assert.Equal("19%", missing.VatBreakdown[0].Rate);
            Assert.Equal(100.00m, missing.VatBreakdown[0].Net);
            // Net and VAT given without a rate stay: they are checked against the filled-in rate
            // and survive a later run without a client.
            var given = (InvoiceRecord)Ui.Call(typeof(Program), "VatTestInvoice", "DE", "", 100m, 10m, 110m, true);
            VatValidationEngine.Apply(new[] { given }, oss, true);
            Assert.Equal("BŁĄD — kwota VAT nie odpowiada stawce 19%", given.ValidationMessage);
            VatValidationEngine.Apply(new[] { given }, null, true);
            Assert.Equal(new[] { 100m, 10m }, new[] { given.VatBreakdown[0].Net, given.VatBreakdown[0].Vat });
            bool anyNip;
            var clients = new[] { new WfirmaCompanyRecord { Id = "1", Nip = "1234563218" }, new WfirmaCompanyRecord { Id = "2", Nip = "5260001246" } };
            var sale = ApiTestInvoice("FV 1", "PL", "23%", 1m, 0.23m, 1.23m);
            sale.Seller.Nip = "PL1234563218"; sale.Receiver.Nip = "526-000-12-46";
            Assert.Equal(2, MainForm.BestCompanyMatches(new[] { sale }, clients, out anyNip).Count);
        }

        [Fact]
        public void NbpRatesWindowShowsTheLastBusinessDayRateBeforeTheDate()
        {
            var shown = new List<string>();
            Ui.Run(() =>
            {
                using (var form = new NbpRatesForm())
                {
                    form.Show();
                    form.Controls.OfType<DateTimePicker>().Single().Value = new DateTime(2026, 12, 14);
                    Label result = form.Controls.OfType<Label>().Last();
                    foreach (string code in new[] { "EUR", "HUF" })
                    {
                        form.Controls.OfType<ComboBox>().Single().SelectedItem = code;
                        form.Controls.OfType<Button>().Single(b => b.Text == "Pobierz kurs").PerformClick();
                        Ui.Pump(() => result.Text.Contains(code + " ="));
                        shown.Add(result.Text);
                    }
                }
            });
            Assert.Equal("1 EUR = 4,2210 PLN\r\nKurs średni NBP z dnia 2026-12-11, tabela 240/A/NBP/2026 (ostatni dzień roboczy przed 2026-12-14).", shown[0]);
            // NBP quotes HUF per 100 units, so its per-unit mid has six decimals.
            Assert.StartsWith("1 HUF = 0,011213 PLN", shown[1]);
        }

        [Fact]
        public void NbpReportsADateWithoutARate()
        {
            var error = Assert.Throws<InvalidOperationException>(() => NbpRatesForm.RateText("EUR", new DateTime(2027, 3, 1)));
            Assert.Equal("Brak kursu średniego NBP dla EUR w dniach 2027-02-14 – 2027-02-28.", error.Message);
        }

        private static string PlaceBuild()
        {
            string exe = typeof(MainForm).Assembly.Location;
            File.Copy(exe, Path.Combine(Stubs.Updates, "KonwerterEppCsv.exe"), true);
            return exe;
        }

        private static UpdateManifest ReadManifest()
        {
            using (var client = new UpdateWebClient { Encoding = Encoding.UTF8 })
            using (var buffer = new MemoryStream(Encoding.UTF8.GetBytes(client.DownloadString(Stubs.Url + "updates/manifest.json"))))
                return (UpdateManifest)new DataContractJsonSerializer(typeof(UpdateManifest)).ReadObject(buffer);
        }

        [Fact]
        public void UpdateManifestNamesTheBuildAndItsDownloadIsVerified()
        {
            string exe = PlaceBuild();
            UpdateManifest manifest = ReadManifest();
            string stage = AppUpdateForm.DownloadStage(manifest, @"C:\Program Files\Konwerter\KonwerterEppCsv.exe".Replace('\\', Path.DirectorySeparatorChar));
            try { Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(Path.Combine(stage, "KonwerterEppCsv.exe"))); }
            finally { AppUpdate.CleanupStage(stage); }
            Assert.False(Directory.Exists(stage));
        }

        [Fact]
        public void AnUpdateWhoseChecksumDiffersIsRefusedAndLeavesNothing()
        {
            PlaceBuild();
            UpdateManifest manifest = ReadManifest();
            manifest.Sha256 = new string('0', 64);
            int stagesBefore = Directory.GetDirectories(Path.GetTempPath(), AppUpdate.StagePrefix + "*").Length;
            Assert.Contains("SHA-256", Assert.Throws<InvalidDataException>(() => AppUpdateForm.DownloadStage(manifest, "KonwerterEppCsv.exe")).Message);
            Assert.Equal(stagesBefore, Directory.GetDirectories(Path.GetTempPath(), AppUpdate.StagePrefix + "*").Length);
        }

        [Fact]
        public void ApplyPutsTheStagedBuildInPlaceAndTheRestartedProgramFinishes()
        {
            string exe = typeof(MainForm).Assembly.Location;
            string app = Sandbox.NewFolder(), target = Path.Combine(app, "KonwerterEppCsv.exe");
            File.WriteAllText(target, "old build");
            string stage = Path.Combine(Path.GetTempPath(), AppUpdate.StagePrefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            File.Copy(exe, Path.Combine(stage, "KonwerterEppCsv.exe"));
            Process ended = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            ended.WaitForExit();
            try
            {
                using (Process apply = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(stage, "KonwerterEppCsv.exe") + "\" --apply-miladex-update " + ended.Id + " \"" + stage + "\" \"" + target + "\"") { UseShellExecute = false }))
                {
                    Assert.True(apply.WaitForExit(60000));
                    Assert.Equal(0, apply.ExitCode);
                }
                Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(target));
                // The program started from its new file removes the stage once its window shows.
                var watch = Stopwatch.StartNew();
                while (Directory.Exists(stage) && watch.ElapsedMilliseconds < 60000) System.Threading.Thread.Sleep(200);
                Assert.False(Directory.Exists(stage));
            }
            finally
            {
                // Ends the program started from the new file, found by its command line.
                foreach (Process process in Process.GetProcesses())
                {
                    string command;
                    try { command = File.ReadAllText("/proc/" + process.Id + "/cmdline"); }
                    catch (IOException) { continue; }
                    if (command.Contains(target)) process.Kill();
                }
            }
            Assert.Equal(2, AppUpdate.Apply(new[] { "--apply-miladex-update", "x" }));
        }

        [Fact]
        public void LicenceRegistrationIsRefusedHereAndFileWorkStaysBehindIt()
        {
            var license = new ConverterLicense();
            using (license.Lock())
            {
                Assert.Equal("Podaj nazwę firmy i prawidłowy NIP.", Assert.Throws<LicenseException>(() => license.Register("1234567890", "Sklep Demo")).Message);
                Assert.True(Assert.Throws<LicenseException>(() => license.Register("1234563218", "Sklep Demo")).ConnectionFailure);
                Assert.False(license.Registered);
                Assert.Contains("Zgłoszenie czeka na wysłanie.", license.Summary());
                Assert.Contains("Najpierw zgłoś licencję", Assert.Throws<LicenseException>(() => license.ConfirmCost("file", 1)).Message);
            }
        }

        [Fact]
        public void InstructionsListTheChaptersAndShowTheFirst()
        {
            Ui.Run(() =>
            {
                using (var form = new InstructionsForm())
                {
                    var chapters = Ui.Get<ListBox>(form, "chapters").Items.Cast<string>().ToList();
                    Assert.Equal(13, chapters.Count);
                    Assert.Equal("Pierwsze kroki i ustawienia", chapters[0]);
                    Assert.Contains("Wersja OSS: dowody i połączenie OAuth", chapters);
                    Assert.StartsWith("Program wczytuje faktury", Ui.Get<TextBox>(form, "article").Text);
                    Ui.Get<ListBox>(form, "chapters").SelectedIndex = chapters.IndexOf("Kursy NBP");
                    Assert.Equal("Kursy NBP", Ui.Get<Label>(form, "heading").Text);
                }
            });
        }
    }
}
#endif
