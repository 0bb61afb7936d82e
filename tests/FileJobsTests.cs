#if !OSS_EDITION
using System;
using System.IO;
using System.Linq;
using System.Text;
using EppCsvConverter;
using Xunit;

namespace KonwerterEppCsv.Tests
{
    public class FileJobsTests : TestBase
    {
        [Fact]
        public void EppLoadReadsDocumentsRatesPartiesAndKsef()
        {
            LoadedEpp epp = EppConverter.Load(Sandbox.Data("sample.epp"));
            Assert.Equal("1.12", epp.FormatVersion);
            Assert.Equal(new[] { "FS", "KFS", "PA", "WZ", "ZK" }, epp.Invoices.Select(i => i.Type));
            InvoiceRecord fs = epp.Invoices[0];
            Assert.Equal("Zażółć Gęślą sp. z o.o.", fs.Receiver.Name);
            Assert.Equal("1234563218", fs.Seller.Nip);
            Assert.Equal("1234563218-20260105-0A1B2C3D4E5F-AB", fs.KsefNumber);
            Assert.Equal(new[] { "23%", "8%" }, fs.VatBreakdown.Select(v => v.Rate));
            Assert.Equal(177.00m, fs.Gross);
            Assert.Equal("FS 1/2026", epp.Invoices[1].CorrectedInvoiceNumber);
            // A document without content rows keeps its header totals under an empty rate.
            Assert.Equal("", epp.Invoices[3].VatBreakdown.Single().Rate);
        }

        [Fact]
        public void EppLoadRejectsAnUnsupportedVersion()
        {
            string path = Path.Combine(Sandbox.NewFolder(), "old.epp");
            File.WriteAllText(path, File.ReadAllText(Sandbox.Data("sample.epp"), Encoding.GetEncoding(1250)).Replace("\"1.12\"", "\"1.10\""), Encoding.GetEncoding(1250));
            var error = Assert.Throws<InvalidDataException>(() => EppConverter.Load(path));
            Assert.Contains("Wykryta wersja: 1.10", error.Message);
        }

        [Fact]
        public void VtrLoadSplitsRatesLinksRefundAndCollectsReturnsAndTransfers()
        {
            LoadedVtr vtr = VtrConverter.Load(Sandbox.Data("vtr.csv"), "");
            Assert.Equal(new[] { "19%", "7%" }, vtr.Invoices.Where(i => i.Type == "SALE").Select(i => i.VatBreakdown.Single().Rate));
            InvoiceRecord refund = vtr.Invoices.Single(i => i.Type == "REFUND");
            Assert.Equal("INV-DE-1", refund.CorrectedInvoiceNumber);
            // The refund takes the buyer's name and address from its sale.
            Assert.Equal("Anna Schmidt", refund.Receiver.Name);
            Assert.Equal(-11.90m, refund.Gross);
            Assert.Equal("INV-DE-1", vtr.Returns.Single().OriginalInvoiceNumber);
            Assert.Equal(10m, vtr.Transfers.Single().Quantity);
            Assert.True(vtr.Invoices.All(i => i.EppOss));
        }

        [Fact]
        public void AllegroLoadSplitsASingleRateAndKeepsGrossOtherwise()
        {
            LoadedEpp allegro = MarketplaceCsvConverter.LoadAllegro(Sandbox.Data("allegro.csv"), "1234563218");
            Assert.Equal(new[] { "A-1", "A-2", "A-3" }, allegro.Invoices.Select(i => i.InvoiceNumber));
            InvoiceRecord first = allegro.Invoices[0];
            Assert.Equal("READY_FOR_SHIPMENT", first.SourceStatus);
            Assert.Equal("526-000-12-46", first.Receiver.Nip);
            Assert.Equal(100.00m, first.Net);
            Assert.Equal("23%", first.VatBreakdown.Single().Rate);
            // Two rates on one order: only the gross is known.
            VatTotals mixed = allegro.Invoices[2].VatBreakdown.Single();
            Assert.False(mixed.NetAvailable);
            Assert.Equal(100.00m, mixed.Gross);
        }

        [Fact]
        public void EbayLoadGroupsRowsOfOneOrderInItsCurrency()
        {
            LoadedEpp ebay = MarketplaceCsvConverter.LoadEbay(Sandbox.Data("ebay.csv"), "");
            Assert.Equal(2, ebay.Invoices.Count);
            InvoiceRecord order = ebay.Invoices[0];
            Assert.Equal("12-34567-89012", order.InvoiceNumber);
            Assert.Equal("EUR", order.Currency);
            Assert.Equal(23.00m, order.Gross);
            Assert.Equal("DE", order.Receiver.CountryCode);
            Assert.Equal(new DateTime(2026, 11, 4), order.IssueDate);
        }

        [Fact]
        public void KauflandLoadReadsHundredthsPerVatGroupAndDeliveryAddress()
        {
            LoadedEpp kaufland = MarketplaceCsvConverter.LoadKaufland(Sandbox.Data("kaufland.csv"), "");
            InvoiceRecord order = kaufland.Invoices[0];
            Assert.Equal("EUR", order.Currency);
            Assert.Equal(new[] { 20.00m, 10.00m }, order.VatBreakdown.Select(v => v.Net));
            Assert.Equal(34.50m, order.Gross);
            Assert.Equal("Max Mustermann", order.Receiver.Name);
            Assert.Equal("Packstation 12, 50668 Köln, Niemcy", order.DeliveryAddress);
            Assert.Equal("PLN", kaufland.Invoices[1].Currency);
        }

        [Fact]
        public void CsvExportWritesOneRowPerRateWithDocumentType()
        {
            LoadedEpp epp = EppConverter.Load(Sandbox.Data("sample.epp"));
            string path = Path.Combine(Sandbox.NewFolder(), "out.csv");
            ConversionResult result = EppConverter.ExportCsv(epp.Invoices, path, epp.FormatVersion, true, "YMD", "-");
            Assert.Equal(5, result.DocumentCount);
            Assert.Equal(6, result.RowCount);
            Assert.Equal(1, result.KsefCount);
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            Assert.StartsWith("\"Typ dokumentu\";\"Nr faktury\"", lines[0].TrimStart('\uFEFF'));
            Assert.StartsWith("\"FS\";\"FS 1/2026\";\"\";\"\";\"1234563218-20260105-0A1B2C3D4E5F-AB\";\"Warszawa\";\"2026-01-05\"", lines[1]);
            Assert.Contains("\"100,00\";\"23,00\";\"123,00\";\"23%\"", lines[1]);
        }

        [Fact]
        public void VtrExportWritesThreeFiles()
        {
            LoadedVtr vtr = VtrConverter.Load(Sandbox.Data("vtr.csv"), "");
            string dir = Sandbox.NewFolder();
            Assert.Equal(3, VtrConverter.ExportInvoicesCsv(vtr.Invoices, Path.Combine(dir, "s.csv"), "DMY", ".").RowCount);
            Assert.Equal(1, VtrConverter.ExportReturnsCsv(vtr.Returns, Path.Combine(dir, "r.csv"), "DMY", ".").RowCount);
            Assert.Equal(1, VtrConverter.ExportTransfersCsv(vtr.Transfers, Path.Combine(dir, "t.csv"), "DMY", ".").RowCount);
            Assert.Contains("\"TR-5\";\"07.11.2026\";\"09.11.2026\";\"PL\";\"DE\"", File.ReadAllText(Path.Combine(dir, "t.csv")));
        }

        [Fact]
        public void EdiExportBuildsAFileThatLoadsBack()
        {
            var orders = MarketplaceCsvConverter.LoadAllegro(Sandbox.Data("allegro.csv"), "PL 123-456-32-18").Invoices.Take(2).ToList();
            var export = new EppAccountingExport(orders, true, null, "1234563218", true);
            // The sender's address is not in the report, so the file cannot be built yet.
            Assert.Contains("pełny adres nadawcy", Assert.Throws<InvalidDataException>(() => export.BuildFile()).Message);
            export.Sender.Name = "Sklep Demo"; export.Sender.Street = "ul. Handlowa 10"; export.Sender.PostalCode = "00-950"; export.Sender.City = "Warszawa"; export.Sender.CountryCode = "PL";
            byte[] file = null;
            // The export window reads its fields and grid back before building the file.
            Ui.Run(() => { using (var form = new EppExportForm(export)) { Ui.Call(form, "PrepareFile", null, EventArgs.Empty); Assert.Equal(System.Windows.Forms.DialogResult.OK, form.DialogResult); file = form.Contents; } });
            Assert.Equal(2, export.ExportedPositions);
            string path = Path.Combine(Sandbox.NewFolder(), "export.epp");
            File.WriteAllBytes(path, file);
            LoadedEpp loaded = EppConverter.Load(path);
            Assert.Equal(new[] { "FS A-1", "FS A-2" }, loaded.Invoices.Select(i => i.InvoiceNumber));
            Assert.Equal(new[] { 123.00m, 54.00m }, loaded.Invoices.Select(i => i.Gross));
            Assert.Equal("Sklep Demo", loaded.Invoices[0].Seller.Name);
            // The sender's NIP is written without its PL prefix and separators.
            Assert.Equal("1234563218", loaded.Invoices[0].Seller.Nip);
        }

        [Fact]
        public void EdiExportRejectsADuplicateNumber()
        {
            var order = MarketplaceCsvConverter.LoadAllegro(Sandbox.Data("allegro.csv"), "1234563218").Invoices[0];
            var export = new EppAccountingExport(new[] { order, order }, true, null, "1234563218", true);
            export.Sender.Name = "Sklep Demo"; export.Sender.Street = "ul. Handlowa 10"; export.Sender.PostalCode = "00-950"; export.Sender.City = "Warszawa"; export.Sender.CountryCode = "PL";
            Assert.Contains("numer dokumentu powtarza się", Assert.Throws<InvalidDataException>(() => export.BuildFile()).Message);
        }
    }
}
#endif
