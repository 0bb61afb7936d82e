/*
 * Builds an EDI++ (EPP) accounting file, encoded as Windows-1250, from invoice records. The
 * constructor picks one sender from the invoices' own parties and merges VTR rows that share a
 * SALE or REFUND number through CombineVtrRates. It then maps each source type to an EPP type and
 * preselects a transaction code per row. Callers may then adjust Version, the default places and
 * the rows before calling BuildFile. BuildFile validates the sender and writes [INFO], then one
 * header/content pair per row through WriteDocument. It ends with the JPK, WSTO, foreign-rate and,
 * for version 1.12 only, KSeF sections, which WriteDocument fills into collections owned by
 * BuildFile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EppCsvConverter {
    internal sealed class EppAccountingExport {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Document types accepted after mapping; any other type makes the constructor throw for
        /// that invoice.
        /// </summary>
        private static readonly HashSet<string> NativeTypes = new HashSet<string>(
            "FS FZ FR RS RZ KFS KFZ KRS KRZ MMW PZ WZ VPZ VWZ PW RW ZW ZD ZK PA FWN FWO KWN KWO FM KFM".Split(' '));
        /// <summary>
        /// For these types a missing sale date or contractor country is allowed, and breakdown
        /// entries without a rate only add to the totals instead of becoming content lines.
        /// </summary>
        private static readonly HashSet<string> WarehouseTypes = new HashSet<string>("MMW PZ WZ PW RW".Split(' '));
        /// <summary>
        /// Header indexes written exactly as WriteDocument set them; every other index goes through
        /// RequoteHeader, so numeric fields must be listed here to stay unquoted.
        /// </summary>
        private static readonly HashSet<int> HeaderNumberFields = new HashSet<int>(new[] { 1, 2, 3, 8, 21, 22, 23, 24, 25, 27, 28, 29, 30, 32, 34, 35, 36, 37, 38, 39, 40, 44, 45, 47, 52, 53, 54, 56, 58, 61 });
        /// <summary>
        /// Header indexes already quoted by Quote in WriteDocument, with a length limit where one
        /// applies.
        /// </summary>
        private static readonly HashSet<int> FormattedHeaderText = new HashSet<int>(new[] { 0, 6, 7, 12, 13, 14, 15, 16, 17, 20, 46, 59, 60 });

        /// <summary>
        /// One entry per exported document, in input order after merging; position plus one becomes
        /// the sequence number in new headers.
        /// </summary>
        public readonly List<EppExportRow> Rows = new List<EppExportRow>();
        /// <summary>
        /// BuildFile rejects anything other than "1.11" or "1.12"; only "1.12" writes the KSeF
        /// section.
        /// </summary>
        public string Version = "1.12";
        /// <summary>
        /// Used instead of a row's own departure country for WSTO rows whose NeedsDepartureCountry
        /// is set.
        /// </summary>
        public string DefaultDepartureCountry = "";
        /// <summary>
        /// Reset at the start of each BuildFile and increased by the content lines written per
        /// document, so after a failed build it holds a partial count.
        /// </summary>
        public int ExportedPositions { get; private set; }
        /// <summary>
        /// May be null; the constructor then skips procedure detection and falls back to userNip
        /// for the sender NIP.
        /// </summary>
        private readonly WfirmaCompanyRecord company;
        public readonly EppConverter.Party Sender;
        /// <summary>
        /// Starts as the sender city; WriteDocument uses it only when the invoice has no issue
        /// place of its own.
        /// </summary>
        public string DefaultIssuePlace;
        /// <summary>
        /// Missing also treats the text "Brak" as empty, so such invoices count as lacking a place.
        /// </summary>
        public bool NeedsIssuePlace { get { return Rows.Any(row => Missing(row.Invoice.IssuePlace)); } }
        public bool NeedsDepartureCountry {
            get { return Rows.Any(row => row.NeedsDepartureCountry || row.CanChooseTransaction && string.IsNullOrWhiteSpace(row.DepartureCountry)); }
        }
        public bool HasKsef { get { return Rows.Any(row => !Missing(row.Invoice.KsefNumber) || row.Invoice.EppKsef != null); } }

        /// <summary>
        /// All invoices must belong to one sender NIP; the constructor throws before building any
        /// row otherwise.
        /// </summary>
        public EppAccountingExport(IList<InvoiceRecord> invoices, bool marketplaceInvoice, WfirmaCompanyRecord company, string userNip, bool nonEuAsExport) {
            this.company = company;
            // For purchase types the exporting side is the receiver, for all others the seller.
            var parties = invoices.Select(i => EppConverter.PurchaseTypes.Contains(i.Type) ? i.Receiver : i.Seller).ToList();
            // NIPs are compared after NormalizeNip, so "PL 111-222-33-44" and "1112223344" count
            // as one; blank NIPs are ignored.
            if (parties.Select(p => NormalizeNip(p.Nip)).Where(n => n.Length > 0).Distinct().Count() > 1) throw new InvalidDataException("Plik EPP ma jednego nadawcę. Zaznacz dokumenty tylko jednej firmy.");
            // When every selected sale has the same seller, build the header from that seller. Otherwise keep the local company as a safe fallback.
            Sender = new EppConverter.Party {
                Name = First(FirstPartyValue(parties, p => p.Name), company == null ? "" : company.Name),
                Nip = First(FirstPartyValue(parties, p => p.Nip), company == null ? "" : company.Nip, userNip),
                City = FirstPartyValue(parties, p => p.City), PostalCode = FirstPartyValue(parties, p => p.PostalCode),
                Street = FirstPartyValue(parties, p => p.Street), CountryCode = FirstPartyValue(parties, p => p.CountryCode)
            };
            DefaultIssuePlace = Sender.City;
            // Iterates the merged list, so several VTR rate rows of one SALE become a single row
            // here.
            foreach (var invoice in CombineVtrRates(invoices)) {
                // The source type is trimmed and upper-cased before mapping, so "sale" and "SALE"
                // both map to FS.
                var sourceType = (invoice.Type ?? "").Trim().ToUpperInvariant();
                var eppType = sourceType;
                // Marketplace orders become FS sales invoices when marketplaceInvoice is set,
                // otherwise ZK.
                if (sourceType == "ALLEGRO" || sourceType == "EBAY" || sourceType == "KAUFLAND") eppType = marketplaceInvoice ? "FS" : "ZK";
                if (sourceType == "FV" || sourceType == "FP" || sourceType == "SALE") eppType = "FS";
                if (sourceType == "KOR" || sourceType == "REFUND") eppType = "KFS";
                if (!NativeTypes.Contains(eppType)) throw new InvalidDataException(
                    "Dokument „" + invoice.InvoiceNumber + "” ma typ " + sourceType + ", którego ten eksport EDI++ nie obsługuje.");
                // The contractor is the party opposite to the one chosen as sender above.
                var contractor = EppConverter.PurchaseTypes.Contains(eppType) ? invoice.Seller : invoice.Receiver;
                var row = new EppExportRow(invoice, eppType, contractor);
                // Transactions are preselected only for new FS/KFS headers with a
                // two-uppercase-letter country. The later checks override the earlier ones: OSS
                // flag, then procedure, then breakdown rates. An invoice holding both "ue" and
                // "ex" rates ends up with "1".
                if (invoice.EppHeader == null && (eppType == "FS" || eppType == "KFS") && ValidCode(row.Country)) {
                    if (invoice.EppOss) row.Transaction = "23";
                    else if (company != null) {
                        var procedure = WfirmaInvoiceApi.DetermineProcedure(invoice, company, row.Country, nonEuAsExport);
                        if (procedure == "OSS") row.Transaction = "23";
                        if (procedure == "WDT") row.Transaction = "2";
                        if (procedure == "EXP") row.Transaction = "1";
                    }
                    if (invoice.VatBreakdown.Any(v => IsRate(v.Rate, "WDT", "ue"))) row.Transaction = "2";
                    if (invoice.VatBreakdown.Any(v => IsRate(v.Rate, "EXP", "ex"))) row.Transaction = "1";
                }
                // An empty transaction forces a user choice; WriteDocument throws if it is still
                // empty when the row can choose.
                if (row.CanChooseTransaction && row.Transaction == "0" && (row.Country.Length == 0 || company == null && row.Country != "PL")) row.Transaction = "";
                Rows.Add(row);
            }
        }

        // VTR exports VAT rates as result blocks on the same invoice. EPP accepts one
        // header with all VAT breakdown contents, so group rows with identical invoice data.
        internal static IEnumerable<InvoiceRecord> CombineVtrRates(IEnumerable<InvoiceRecord> invoices) {
            // Keys are "Type|number" compared case-insensitively, so "SALE|a-7" and "SALE|A-7"
            // merge.
            var keys = new Dictionary<string, InvoiceRecord>(StringComparer.OrdinalIgnoreCase);
            var output = new List<InvoiceRecord>();
            foreach (var invoice in invoices) {
                // Only SALE and REFUND rows with a number are merged; the type test is
                // case-sensitive, and all others pass through unchanged and in order.
                if ((invoice.Type != "SALE" && invoice.Type != "REFUND") || Missing(invoice.InvoiceNumber)) {
                    output.Add(invoice);
                    continue;
                }
                string key = invoice.Type + "|" + invoice.InvoiceNumber.Trim();
                InvoiceRecord first;
                if (!keys.TryGetValue(key, out first)) {
                    // The copy takes header fields only; every row's breakdown, including this
                    // first one, is appended at the end of the loop.
                    first = new InvoiceRecord {
                        Type = invoice.Type, InvoiceNumber = invoice.InvoiceNumber, Seller = invoice.Seller,
                        Receiver = invoice.Receiver, IssuePlace = invoice.IssuePlace, IssueDate = invoice.IssueDate,
                        SaleDate = invoice.SaleDate, CorrectedInvoiceNumber = invoice.CorrectedInvoiceNumber,
                        CorrectedInvoiceDate = invoice.CorrectedInvoiceDate, Currency = invoice.Currency,
                        ExchangeRate = invoice.ExchangeRate, KsefNumber = invoice.KsefNumber,
                        EppOss = invoice.EppOss, EppDepartureCountryCode = invoice.EppDepartureCountryCode
                    };
                    keys.Add(key, first);
                    output.Add(first);
                } else {
                    // Issue place, seller and KSeF number are not compared, so the first row's
                    // values win for those.
                    bool compatible = first.Currency == invoice.Currency && first.ExchangeRate == invoice.ExchangeRate
                        && first.IssueDate == invoice.IssueDate && first.SaleDate == invoice.SaleDate
                        && first.Receiver.CountryCode == invoice.Receiver.CountryCode && first.EppOss == invoice.EppOss
                        && first.EppDepartureCountryCode == invoice.EppDepartureCountryCode
                        && first.CorrectedInvoiceNumber == invoice.CorrectedInvoiceNumber
                        && first.CorrectedInvoiceDate == invoice.CorrectedInvoiceDate
                        && first.Receiver.Nip == invoice.Receiver.Nip
                        && first.Receiver.Name == invoice.Receiver.Name
                        && first.Receiver.FormatPostalAddress() == invoice.Receiver.FormatPostalAddress();
                    if (!compatible) throw new InvalidDataException("Wiersze VTR o numerze „" + invoice.InvoiceNumber + "” mają różne dane faktury. Sprawdź zaznaczenie.");
                }
                first.VatBreakdown.AddRange(invoice.VatBreakdown);
            }
            return output;
        }

        /// <summary>
        /// Rebuilds the whole file on each call from the current Rows and settings; any validation
        /// failure throws InvalidDataException and no bytes are returned.
        /// </summary>
        public byte[] BuildFile() {
            ExportedPositions = 0;
            if (Version != "1.11" && Version != "1.12") throw new InvalidDataException("Wybierz wersję EDI++.");
            if (Rows.Count == 0) throw new InvalidDataException("Zaznacz dokumenty do eksportu.");
            // ValidCode below requires exactly two uppercase letters, so the code is normalised
            // first.
            var senderCountry = VatValidationEngine.NormalizeCountryCode(Sender.CountryCode);
            if (Missing(Sender.Name) || Missing(Sender.Nip) || Missing(Sender.Street) ||
                Missing(Sender.PostalCode) || Missing(Sender.City) || !ValidCode(senderCountry)) throw new InvalidDataException(
                "Uzupełnij nazwę, NIP oraz pełny adres nadawcy, w tym dwuliterowy kod kraju.");
            var output = new StringBuilder();
            // The header starts from the first row's imported INFO fields, padded to 24; indexes
            // not overwritten below keep imported values, and index 4 keeps an imported value when
            // present.
            var header = CopyFields(Rows[0].Invoice.EppInfo, 24);
            header[0] = Quote(Version); header[1] = "0"; header[2] = "1250"; header[3] = Quote("Miladex Konwerter");
            header[4] = Quote(First(header[4], NormalizeNip(Sender.Nip)), 20); header[5] = Quote(Sender.Name, 40); header[6] = Quote(Sender.Name, 80);
            header[7] = Quote(Sender.City, 30); header[8] = Quote(PostalCode(Sender.PostalCode)); header[9] = Quote(Sender.Street, 50);
            header[10] = Quote(NormalizeNip(Sender.Nip), 13);
            // Imported values at 11–14 are kept but wrapped in quotes.
            for (int i = 11; i <= 14; i++) header[i] = Quote(header[i]);
            header[15] = "0"; header[16] = ""; header[17] = ""; header[18] = Quote("Miladex");
            header[19] = Date(DateTime.Today); header[20] = Quote(CountryName(senderCountry)); header[21] = Quote(EuPrefix(senderCountry));
            header[22] = Quote(header[22]);
            header[23] = First(header[23], "0");
            output.AppendLine("[INFO]"); WriteRow(output, header);
            var ksef = new List<string[]>();
            var jpk = new List<string[]>();
            var wsto = new List<string[]>();
            // Keyed by "country|symbol", so a rate used on several OSS documents produces one
            // line, the last written one winning.
            var foreignRates = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // Duplicates are detected case-insensitively on the full number including type, so "FS
            // 1" and "fs 1" clash.
            var exportedNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < Rows.Count; index++) { var row = Rows[index];
                // Any validation message from a document is rethrown prefixed with that document's
                // number; the inner messages are lower-case fragments for this reason.
                try {
                    var fullNumber = EppConverter.FormatInvoiceNumber(row.Type, row.Number, true);
                    if (Missing(row.Number) || fullNumber.Length > 30) throw new InvalidDataException("uzupełnij numer dokumentu, maksymalnie 30 znaków łącznie z typem.");
                    if (!exportedNumbers.Add(fullNumber)) throw new InvalidDataException("numer dokumentu powtarza się w tym eksporcie.");
                    WriteDocument(output, row, fullNumber, index + 1, ksef, jpk, wsto, foreignRates);
                } catch (InvalidDataException exception) { throw new InvalidDataException("Dokument „" + row.Invoice.InvoiceNumber + "”: " + exception.Message); }
            }
            // Sections follow all documents in this fixed order; WriteSection skips empty ones.
            WriteSection(output, "DOKUMENTYZNACZNIKIJPKVAT", jpk);
            WriteSection(output, "INFORMACJEWSTO", wsto);
            WriteSection(output, "STAWKIVATZAGRANICZNE", foreignRates.Values);
            if (Version == "1.12") WriteSection(output, "DOKUMENTYKSEF", ksef);
            // The exception fallback makes a character missing from code page 1250 throw instead
            // of being silently replaced.
            try { return Encoding.GetEncoding(1250, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetBytes(output.ToString()); }
            catch (EncoderFallbackException) { throw new InvalidDataException("Co najmniej jeden znak w dokumentach nie jest obsługiwany przez stronę kodową Windows-1250 formatu EDI++."); }
        }
        /// <summary>
        /// Writes one document and appends its side records to the collections passed in from
        /// BuildFile. When the row carries an imported header, that header is kept and several
        /// checks and defaults are skipped.
        /// </summary>
        private void WriteDocument(StringBuilder output, EppExportRow row, string number, int sequence, List<string[]> ksef, List<string[]> jpk, List<string[]> wsto, Dictionary<string, string[]> foreignRates) {
            var invoice = row.Invoice;
            bool original = invoice.EppHeader != null;
            // Corrections need the corrected number and date; correctedType drops the first
            // letter, so "KFS" refers to an "FS".
            bool correction = row.Type == "KFS" || row.Type == "KFZ" || row.Type == "KRS" || row.Type == "KRZ" || row.Type == "KFM" || row.Type == "KWN" || row.Type == "KWO";
            if (correction && (Missing(row.CorrectedNumber) || !ParseDate(row.CorrectedDate).HasValue))
                throw new InvalidDataException("podaj numer i datę wystawienia faktury korygowanej.");
            var correctedType = correction ? row.Type.Substring(1) : "";
            var correctedNumber = EppConverter.FormatInvoiceNumber(correctedType, row.CorrectedNumber, correction);
            if (correctedNumber.Length > 30) throw new InvalidDataException("numer dokumentu korygowanego przekracza 30 znaków z typem.");
            var issueDate = ParseDate(row.IssueDate);
            var saleDate = ParseDate(row.SaleDate);
            // Warehouse types may omit the sale date; an empty Date value is then written at index
            // 22.
            if (!issueDate.HasValue || (!saleDate.HasValue && !WarehouseTypes.Contains(row.Type))) throw new InvalidDataException("podaj daty w formacie RRRR-MM-DD.");
            // Fallback chain: invoice place, then DefaultIssuePlace, then sender city.
            var issuePlace = First(invoice.IssuePlace, DefaultIssuePlace, Sender.City);
            if (Missing(issuePlace)) throw new InvalidDataException("podaj miejsce wystawienia.");
            var currency = (row.Currency ?? "").Trim().ToUpperInvariant();
            if (!Regex.IsMatch(currency, "^[A-Z]{3}$")) throw new InvalidDataException("podaj trzyliterowy kod waluty.");
            decimal rate = 1;
            // For PLN the rate stays 1 and ExchangeRate is ignored; otherwise a comma is accepted,
            // so "4,3215" parses as 4.3215.
            if (currency != "PLN" && (!TryDecimal(row.ExchangeRate, out rate) || rate <= 0)) throw new InvalidDataException("podaj kurs wymiany względem PLN.");
            var country = VatValidationEngine.NormalizeCountryCode(row.Country);
            if (!ValidCode(country) && !WarehouseTypes.Contains(row.Type)) throw new InvalidDataException("podaj dwuliterowy kod kraju kontrahenta.");
            if (row.CanChooseTransaction && string.IsNullOrEmpty(row.Transaction)) throw new InvalidDataException("wybierz rodzaj transakcji.");
            // WDT and export consistency is enforced only for new headers; imported headers are
            // trusted as given.
            if (!original && row.Transaction == "2" && (!VatValidationEngine.IsEuCountry(country) || country == "PL" || Missing(row.Contractor.Nip))) throw new InvalidDataException("dla WDT wymagany jest kontrahent z innego kraju UE z numerem VAT.");
            if (!original && row.Transaction == "1" && VatValidationEngine.IsEuCountry(country)) throw new InvalidDataException("oznaczenie eksportu wymaga kraju odbiorcy spoza UE.");
            // Imported header values are padded or cut to 62 fields; new headers start empty and
            // get zero defaults below.
            var record = CopyFields(invoice.EppHeader, 62);
            record[0] = Quote(row.Type);
            if (!original) {
                foreach (int index in new[] { 1, 2, 25, 30, 32, 35, 38, 39, 40, 43, 44, 45, 52, 53, 56, 58, 61 }) record[index] = "0";
                // Index 3 holds the document's position in the file, e.g. the third row gets "3".
                record[1] = "1"; record[3] = sequence.ToString(Invariant); record[11] = Quote(NormalizeNip(row.Contractor.Nip), 20); record[18] = Quote("Sprzedaż");
            }
            record[6] = Quote(number); record[7] = Quote(correctedNumber); record[8] = Date(ParseDate(row.CorrectedDate));
            record[12] = Quote(First(row.Contractor.Name, "Osoba fizyczna"), 40);
            record[13] = Quote(First(row.Contractor.Name, "Osoba fizyczna"), 255);
            record[14] = Quote(row.Contractor.City, 30); record[15] = Quote(PostalCode(row.Contractor.PostalCode));
            record[16] = Quote(Missing(row.Contractor.Street) ? "" : row.Contractor.Street, 50);
            record[17] = Quote(row.Contractor.Nip, 20); record[20] = Quote(issuePlace, 30);
            record[21] = Date(issueDate); record[22] = Date(saleDate);
            record[46] = Quote(currency); record[47] = Amount(rate); record[54] = row.Transaction;
            // Index 60 holds the EU VAT prefix when there is one, otherwise the two-letter code,
            // and is empty for an invalid code.
            record[59] = Quote(First(row.Contractor.Country, CountryName(country)), 50); record[60] = Quote(ValidCode(country) ? First(EuPrefix(country), country) : "");
            if (!original) {
                // Flags 53 and 61 follow export and intra-EU VAT-registered contractors, but only
                // on new headers.
                record[53] = row.Transaction == "1" ? "1" : "0";
                record[61] = !Missing(row.Contractor.Nip) && country != "PL" && VatValidationEngine.IsEuCountry(country) ? "1" : "0";
            }
            var items = new List<string[]>();
            decimal net = 0, vat = 0, gross = 0;
            foreach (var total in invoice.VatBreakdown) {
                if (!total.GrossAvailable) throw new InvalidDataException("brak kwoty brutto.");
                // An entry without its own rate uses the row's MissingVat value.
                var effectiveRate = First(total.Rate, row.MissingVat);
                // Warehouse entries without any rate add to the totals but write no content line.
                if (WarehouseTypes.Contains(row.Type) && Missing(effectiveRate)) {
                    net += total.Net; vat += total.Vat; gross += total.Gross;
                    continue;
                }
                decimal rateValue; string rateSymbol;
                if (!TryRate(effectiveRate, out rateValue, out rateSymbol)) throw new InvalidDataException("podaj prawidłową stawkę VAT.");
                if (!original && (row.Transaction == "1" || row.Transaction == "2")) {
                    // The expected negative codes match TryRate's coding: zw -1, ex -2, ue -3, npo
                    // -4, oo -5.
                    var expected = row.Transaction == "1" ? -2M : -3M;
                    if ((rateValue != 0 && rateValue != expected) || (total.VatAvailable && total.Vat != 0)) throw new InvalidDataException("stawka i kwota VAT są niezgodne z wybranym oznaczeniem eksportu lub WDT.");
                }
                // A numeric 0% on an export or WDT row is rewritten to the "ex" or "ue" code, also
                // on imported headers.
                if ((row.Transaction == "1" || row.Transaction == "2") && rateValue == 0) {
                    rateSymbol = row.Transaction == "1" ? "ex" : "ue"; rateValue = row.Transaction == "1" ? -2 : -3;
                }
                decimal rowNet = total.Net, rowVat = total.Vat;
                // Net is derived from gross when any part is missing. Gross 123.00 at 23 gives
                // 100.00 net and 23.00 VAT. Negative codes count as 0%, so net equals gross.
                if (!total.NetAvailable || !total.VatAvailable || Missing(total.Rate)) {
                    rowNet = Math.Round(total.Gross / (1 + Math.Max(0, rateValue) / 100M), 2, MidpointRounding.AwayFromZero);
                    rowVat = total.Gross - rowNet;
                }
                // Allows up to 0.02 of rounding difference between net plus VAT and gross.
                if (Math.Abs(rowNet + rowVat - total.Gross) > 0.02M) throw new InvalidDataException("kwoty netto, VAT i brutto są niespójne.");
                items.Add(new[] { Quote(rateSymbol), Amount(rateValue), Amount(rowNet), Amount(rowVat), Amount(total.Gross) });
                net += rowNet; vat += rowVat; gross += total.Gross;
                // Only real percentage rates on OSS rows (code 23) are collected, with a flag for
                // whether it is the country's standard rate.
                if (row.Transaction == "23" && rateValue >= 0) foreignRates[country + "|" + rateSymbol] = new[] { Quote(rateSymbol), Amount(rateValue), VatValidationEngine.IsStandardRate(country, rateValue) ? "1" : "0", Quote(CountryName(country)), Quote(EuPrefix(country)), Quote(country) };
            }
            // Header totals are sums of the content lines plus any skipped warehouse amounts;
            // index 36 also gets gross, but only on new headers.
            record[27] = Amount(net); record[28] = Amount(vat); record[29] = Amount(gross); if (!original) record[36] = Amount(gross);
            // New headers count the written content lines, not the warehouse rows skipped above.
            if (!original) record[24] = items.Count.ToString(Invariant);
            // Numeric indexes are written raw; the rest pass through RequoteHeader so imported
            // text ends up quoted.
            output.AppendLine().AppendLine("[NAGLOWEK]"); WriteRow(output, record.Select((value, index) => HeaderNumberFields.Contains(index) ? value : RequoteHeader(value, index, original)));
            output.AppendLine().AppendLine("[ZAWARTOSC]"); foreach (var item in items) WriteRow(output, item);
            ExportedPositions += items.Count;
            // A JPK marker line is written when imported markers exist, the source type is FP, or
            // the row is OSS.
            if (invoice.EppJpk != null || invoice.Type == "FP" || row.Transaction == "23") {
                var jpkRecord = CopyFields(invoice.EppJpk, 31);
                jpkRecord[0] = Quote(number);
                // Blank marker fields become "0"; FP then sets field 28 to "3" and OSS sets field
                // 29 to "1".
                for (int i = 1; i < jpkRecord.Length; i++) jpkRecord[i] = First(jpkRecord[i], "0");
                if (invoice.Type == "FP") jpkRecord[28] = "3";
                if (row.Transaction == "23") jpkRecord[29] = "1";
                jpk.Add(jpkRecord);
            }
            // Codes 23 and 22 both need an EU departure and an EU consumer country for the WSTO
            // line.
            if (row.Transaction == "23" || row.Transaction == "22") {
                var departure = VatValidationEngine.NormalizeCountryCode(row.NeedsDepartureCountry ? DefaultDepartureCountry : row.DepartureCountry);
                if (!VatValidationEngine.IsEuCountry(departure) || !VatValidationEngine.IsEuCountry(country)) throw new InvalidDataException("dla WSTO podaj kraj rozpoczęcia wysyłki i kraj konsumenta w UE.");
                wsto.Add(new[] { Quote(number), Quote(CountryName(departure)), Quote(EuPrefix(departure)), Quote(departure), Quote(CountryName(country)), Quote(EuPrefix(country)), Quote(country), Quote(Field(invoice.EppWsto, 7)) });
            }
            // KSeF lines exist only in version 1.12 and only for documents with a KSeF number or
            // imported KSeF data.
            if (Version == "1.12" && (!Missing(invoice.KsefNumber) || invoice.EppKsef != null)) {
                var ksefRecord = CopyFields(invoice.EppKsef, 5);
                ksefRecord[0] = Quote(number); ksefRecord[1] = Quote(invoice.KsefNumber); ksefRecord[2] = First(ksefRecord[2], "0"); ksefRecord[4] = Quote(ksefRecord[4]);
                ksef.Add(ksefRecord);
            }
        }
        /// <summary>
        /// Values already quoted by WriteDocument are returned as they are, including 11 and 18 on
        /// new headers. Blank imported text becomes an empty unquoted field; anything else is
        /// quoted.
        /// </summary>
        private static string RequoteHeader(string value, int index, bool original) {
            if (FormattedHeaderText.Contains(index) || (!original && (index == 11 || index == 18))) return value;
            return Missing(value) ? "" : Quote(value);
        }
        /// <summary>
        /// Each side section is written as a header holding only its quoted name, followed by its
        /// records as content.
        /// </summary>
        private static void WriteSection(StringBuilder output, string section, IEnumerable<string[]> records) {
            if (!records.Any()) return;
            output.AppendLine().AppendLine("[NAGLOWEK]").AppendLine(Quote(section)); output.AppendLine().AppendLine("[ZAWARTOSC]"); foreach (var record in records) WriteRow(output, record);
        }
        /// <summary>
        /// Fields must already be quoted where needed; they are joined by bare commas.
        /// </summary>
        private static void WriteRow(StringBuilder output, IEnumerable<string> fields) { output.AppendLine(string.Join(",", fields)); }
        /// <summary>
        /// Shorter or null sources are padded with empty strings, and longer ones are cut to the
        /// given length.
        /// </summary>
        private static string[] CopyFields(string[] source, int length) { var result = new string[length]; for (int i = 0; i < length; i++) result[i] = Field(source, i); return result; }
        internal static string Field(string[] values, int index) { return values != null && values.Length > index ? values[index] ?? "" : ""; }
        /// <summary>
        /// Trims, turns control characters into spaces and truncates before doubling inner quotes,
        /// so `a"b` becomes `"a""b"` and the output may exceed the limit.
        /// </summary>
        private static string Quote(string value, int limit = int.MaxValue) {
            string clean = Regex.Replace((value ?? "").Trim(), @"[\x00-\x1F]", " ");
            if (clean.Length > limit) clean = clean.Substring(0, limit);
            return "\"" + clean.Replace("\"", "\"\"") + "\"";
        }
        /// <summary>
        /// Always four decimals with a point, e.g. 23 gives "23.0000" and -3 gives "-3.0000".
        /// </summary>
        private static string Amount(decimal value) { return value.ToString("0.0000", Invariant); }
        /// <summary>
        /// Values up to six characters are kept; longer ones lose all whitespace, so "00 - 950"
        /// becomes "00-950".
        /// </summary>
        private static string PostalCode(string value) { var clean = (value ?? "").Trim(); return clean.Length <= 6 ? clean : Regex.Replace(clean, @"\s+", ""); }
        /// <summary>
        /// Writes yyyyMMdd followed by a literal 000000 time; null gives an empty field.
        /// </summary>
        private static string Date(DateTime? date) { return date == null ? "" : date.Value.ToString("yyyyMMdd'000000'", Invariant); }
        internal static string DateLabel(DateTime? date) { return date == null ? "" : date.Value.ToString("yyyy-MM-dd", Invariant); }
        /// <summary>
        /// Only the two exact formats parse; anything else, including a time part, gives null.
        /// </summary>
        private static DateTime? ParseDate(string value) {
            DateTime result;
            return DateTime.TryParseExact((value ?? "").Trim(), new[] { "yyyy-MM-dd", "dd.MM.yyyy" }, Invariant, DateTimeStyles.None, out result) ? result : (DateTime?)null;
        }
        /// <summary>
        /// A comma becomes the decimal point; thousands separators, spaces inside the number and
        /// exponents fail.
        /// </summary>
        private static bool TryDecimal(string value, out decimal amount) { return decimal.TryParse((value ?? "").Trim().Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Invariant, out amount); }
        /// <summary>
        /// Named codes map to negative numbers by their position in the list, e.g. "zw" gives -1.
        /// Percentages from 0 to 100 are returned with the symbol reformatted, so "23%" gives 23
        /// with symbol "23", and "8.50" gives symbol "8.5".
        /// </summary>
        private static bool TryRate(string value, out decimal rate, out string symbol) {
            symbol = (value ?? "").Trim().TrimEnd('%').ToLowerInvariant();
            if (symbol == "exp") symbol = "ex";
            if (symbol == "wdt") symbol = "ue";
            if (symbol == "np") symbol = "npo"; // accepted as an input alias, exported to EPP as npo
            int index = Array.IndexOf(new[] { "zw", "ex", "ue", "npo", "oo" }, symbol);
            if (index >= 0) { rate = -(index + 1); return true; }
            if (!TryDecimal(symbol, out rate) || rate < 0 || rate > 100) return false;
            symbol = rate.ToString("0.##", Invariant); return true;
        }
        /// <summary>
        /// Trimmed, case-insensitive exact match against any of the aliases.
        /// </summary>
        private static bool IsRate(string rate, params string[] aliases) { return aliases.Contains((rate ?? "").Trim(), StringComparer.OrdinalIgnoreCase); }
        /// <summary>
        /// Greece uses "EL" as its VAT prefix; non-EU codes get an empty prefix.
        /// </summary>
        private static string EuPrefix(string code) {
            return VatValidationEngine.IsEuCountry(code) ? code == "GR" ? "EL" : code : "";
        }
        /// <summary>
        /// Lower-case codes fail, so "pl" is invalid unless normalised first.
        /// </summary>
        private static bool ValidCode(string code) { return Regex.IsMatch(code ?? "", "^[A-Z]{2}$"); }
        /// <summary>
        /// Prefers the name from the SME country options and falls back to VtrConverter for other
        /// codes.
        /// </summary>
        private static string CountryName(string code) {
            var option = VatValidationEngine.GetSmeCountryOptions().FirstOrDefault(c => c.Code == code);
            return option == null ? VtrConverter.CountryName(code) : option.Name;
        }
        /// <summary>
        /// The word "Brak" in any letter case counts as missing, like null or whitespace.
        /// </summary>
        internal static bool Missing(string value) { return string.IsNullOrWhiteSpace(value) || value.Trim().Equals("Brak", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Returns the first value that is not Missing, or "" when every value is.
        /// </summary>
        internal static string First(params string[] values) { return values.FirstOrDefault(value => !Missing(value)) ?? ""; }
        /// <summary>
        /// Strips everything but letters and digits, plus a leading PL before the digits, e.g. "PL
        /// 111-222-33-44" -&gt; "1112223344".
        /// </summary>
        private static string NormalizeNip(string value) { return Regex.Replace((value ?? "").Trim().ToUpperInvariant(), @"[^A-Z0-9]|^PL(?=[^A-Z0-9]*\d)", ""); }
        /// <summary>
        /// Each field is taken separately, so name and city may come from different parties when
        /// some values are missing.
        /// </summary>
        private static string FirstPartyValue(IEnumerable<EppConverter.Party> parties, Func<EppConverter.Party, string> getter) { return First(parties.Select(getter).ToArray()); }
    }
}
