/*
 * Decodes an EDI++ text file, splits it into an [INFO] record, per-document header and content
 * rows and supplement sections, and turns each usable document into an InvoiceRecord with parties,
 * dates and a per-rate VAT breakdown. Load picks the code page from the first [INFO] data line,
 * ParseEpp builds the raw structures, and AggregateVat with ReconcileToDocumentHeader derive rate
 * totals that sum to the header amounts. Supplement rows are matched to documents by normalized
 * invoice number. BuildExportRecords flattens invoices into one record per VAT rate, which
 * ExportCsv writes as quoted, semicolon-separated UTF-8 CSV and CreateApiBatch wraps in a batch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EppCsvConverter
{
    internal static class EppConverter
    {
        /// <summary>
        /// Text shown in the version mismatch message only; the actual check uses
        /// SupportedFormatVersions, so the two must be changed together.
        /// </summary>
        internal const string SupportedFormatVersion = "1.11 / 1.12";
        /// <summary>
        /// Matched exactly and case-sensitively against the trimmed first [INFO] field.
        /// </summary>
        private static readonly HashSet<string> SupportedFormatVersions = new HashSet<string>(StringComparer.Ordinal)
        {
            "1.11",
            "1.12"
        };

        /// <summary>
        /// For these document types Load swaps roles: the header party becomes the seller and the
        /// [INFO] company becomes the receiver.
        /// </summary>
        internal static readonly HashSet<string> PurchaseTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FZ", "KFZ", "FR", "RZ", "KRZ", "PZ", "VPZ", "ZD", "FWO", "KWO"
        };

        /// <summary>
        /// Built only through FromInfo or FromHeader, which read fields via Get, so every field
        /// ends up a trimmed string and never null.
        /// </summary>
        internal sealed class Party
        {
            public string Name = "";
            public string Nip = "";
            public string City = "";
            public string PostalCode = "";
            public string Street = "";
            public string Country = "";
            public string CountryCode = "";

            /// <summary>
            /// Joins street, "postal code city" and country with ", ", dropping empty parts; e.g.
            /// Street "S", PostalCode "P", City "C" and no country gives "S, P C".
            /// </summary>
            public string FormatPostalAddress()
            {
                string locality = String.Join(" ", new[] { PostalCode, City }.Select(AddressPart).Where(part => part.Length > 0).ToArray());
                // Country text wins; the name from VtrConverter.CountryName is used only when
                // Country is blank or the "Brak" placeholder.
                string countryName = FirstNonEmpty(AddressPart(Country), VtrConverter.CountryName(CountryCode));
                return String.Join(", ", new[] { AddressPart(Street), locality, countryName }.Where(part => part.Length > 0).ToArray());
            }

            /// <summary>
            /// Trims the value and treats "Brak" in any case as empty, so that placeholder never
            /// reaches the formatted address.
            /// </summary>
            private static string AddressPart(string value)
            {
                string text = (value ?? "").Trim();
                return text.Equals("Brak", StringComparison.OrdinalIgnoreCase) ? "" : text;
            }

            /// <summary>
            /// Reads [INFO] fields: name from index 6, or 5 when 6 is blank, city 7, postal code 8,
            /// street 9, NIP 10, country 20 and code 21; Load only guarantees 11 fields, so country
            /// fields may come back empty.
            /// </summary>
            public static Party FromInfo(string[] info)
            {
                return new Party
                {
                    Name = FirstNonEmpty(Get(info, 6), Get(info, 5)), Nip = Get(info, 10), City = Get(info, 7),
                    PostalCode = Get(info, 8), Street = Get(info, 9), Country = Get(info, 20), CountryCode = Get(info, 21)
                };
            }

            /// <summary>
            /// Reads header fields: name 13, or 12 when 13 is blank, city 14, postal code 15,
            /// street 16, NIP 17, country 59 and code 60; Load only guarantees 30 header fields, so
            /// the country fields may be empty.
            /// </summary>
            public static Party FromHeader(string[] header)
            {
                return new Party
                {
                    Name = FirstNonEmpty(Get(header, 13), Get(header, 12)), Nip = Get(header, 17), City = Get(header, 14),
                    PostalCode = Get(header, 15), Street = Get(header, 16), Country = Get(header, 59), CountryCode = Get(header, 60)
                };
            }

            /// <summary>
            /// A whitespace-only first value counts as empty; the second is returned as is, even
            /// when empty.
            /// </summary>
            private static string FirstNonEmpty(string first, string second)
            {
                return !String.IsNullOrWhiteSpace(first) ? first : second;
            }
        }

        /// <summary>
        /// Loads the file and exports every invoice in it, using the default invoice number column
        /// title.
        /// </summary>
        public static ConversionResult Convert(string inputFile, string outputFile, bool includeDocumentType, string dateOrder, string dateSeparator)
        {
            LoadedEpp loaded = Load(inputFile);
            return ExportCsv(loaded.Invoices, outputFile, loaded.FormatVersion, includeDocumentType, dateOrder, dateSeparator);
        }

        /// <summary>
        /// Throws InvalidDataException when [INFO] is missing or shorter than 11 fields, no
        /// [NAGLOWEK] document exists, the version is not supported, or no document survives the
        /// filters below.
        /// </summary>
        public static LoadedEpp Load(string inputFile)
        {
            byte[] bytes = File.ReadAllBytes(inputFile);
            // Only the first 1024 bytes are inspected, so an [INFO] section placed later leaves
            // detection at its 1250 default.
            string asciiStart = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 1024));
            int codePage = DetectCodePage(asciiStart);
            string text;
            // Any exception while decoding falls back to code page 1250, and CodePage then records
            // the page actually used.
            try { text = Encoding.GetEncoding(codePage).GetString(bytes); }
            catch { text = Encoding.GetEncoding(1250).GetString(bytes); codePage = 1250; }

            string[] info;
            List<EppDocument> documents;
            Dictionary<string, Dictionary<string, string[]>> supplements;
            ParseEpp(text, out info, out documents, out supplements);

            if (info == null || info.Length < 11) throw new InvalidDataException("Plik nie zawiera prawidłowej sekcji [INFO].");
            if (documents.Count == 0) throw new InvalidDataException("W pliku nie znaleziono dokumentów z sekcjami [NAGLOWEK].");

            LoadedEpp result = new LoadedEpp { FormatVersion = Get(info, 0) };
            if (!SupportedFormatVersions.Contains(result.FormatVersion))
            {
                string version = String.IsNullOrWhiteSpace(result.FormatVersion) ? "brak informacji" : result.FormatVersion;
                throw new InvalidDataException("Niezgodna wersja pliku EDI++. Obsługiwana wersja: " + SupportedFormatVersion + ". Wykryta wersja: " + version + ".");
            }
            result.CodePage = codePage;
            // INFO field 1 selects the content row layout; a non-integer value defaults to 3, and
            // only 0 selects the short layout in AggregateVat.
            int purpose = ParseInt(Get(info, 1), 3);
            Party companyFromInfo = Party.FromInfo(info);

            foreach (EppDocument document in documents)
            {
                // Headers with fewer than 30 fields are skipped silently, because the totals are
                // read from indices 27 to 29.
                if (document.Header == null || document.Header.Length < 30) continue;
                string type = Get(document.Header, 0);
                // Only types of one to five uppercase ASCII letters are kept; anything else is
                // skipped without error.
                if (!Regex.IsMatch(type ?? "", "^[A-Z]{1,5}$")) continue;

                string number = Get(document.Header, 6);
                bool purchase = PurchaseTypes.Contains(type);
                Party headerParty = Party.FromHeader(document.Header);
                Party companyFromHeader = purchase ? headerParty : companyFromInfo;
                Party counterpartyFromHeader = purchase ? companyFromInfo : headerParty;

                // When no content row yields totals, a single entry with an empty rate is taken
                // unrounded from header fields 27, 28 and 29; otherwise the rounded rate totals
                // are adjusted to match those fields.
                List<VatTotals> breakdown = AggregateVat(document, purpose);
                if (breakdown.Count == 0)
                {
                    breakdown.Add(new VatTotals { Rate = "", Net = ParseDecimal(Get(document.Header, 27)),
                        Vat = ParseDecimal(Get(document.Header, 28)), Gross = ParseDecimal(Get(document.Header, 29)) });
                }
                else ReconcileToDocumentHeader(breakdown, document.Header);

                // KsefNumber is field 1 of the matching KSeF supplement row; when no row matches,
                // Get on the null array yields "".
                InvoiceRecord invoice = new InvoiceRecord
                {
                    Type = type,
                    InvoiceNumber = number,
                    CorrectedInvoiceNumber = Get(document.Header, 7),
                    CorrectedInvoiceDate = ParseEppDate(Get(document.Header, 8)),
                    EppInfo = info,
                    EppHeader = document.Header,
                    EppKsef = FindSupplement(supplements, "DOKUMENTYKSEF", type, number),
                    EppJpk = FindSupplement(supplements, "DOKUMENTYZNACZNIKIJPKVAT", type, number),
                    EppWsto = FindSupplement(supplements, "INFORMACJEWSTO", type, number),
                    KsefNumber = Get(FindSupplement(supplements, "DOKUMENTYKSEF", type, number), 1), IssuePlace = Get(document.Header, 20),
                    IssueDate = ParseEppDate(Get(document.Header, 21)), SaleDate = ParseEppDate(Get(document.Header, 22)),
                    Seller = companyFromHeader, Receiver = counterpartyFromHeader,
                    Currency = Get(document.Header, 46), ExchangeRate = ParseNullableDecimal(Get(document.Header, 47))
                };
                // Highest percentage first; non-percentage rates such as "zw" or "" sort after all
                // percentages.
                invoice.VatBreakdown.AddRange(breakdown.OrderByDescending(v => RateSort(v.Rate)));
                result.Invoices.Add(invoice);
            }

            // Reached when every header was too short or had an unusable type.
            if (result.Invoices.Count == 0) throw new InvalidDataException("W pliku nie znaleziono dokumentów możliwych do wyświetlenia.");
            return result;
        }

        /// <summary>
        /// Emits one ExportRecord per VAT entry, so an invoice with three rates yields three rows
        /// that repeat its document and party data. TransactionEventId is carried here but has no
        /// CSV column in ExportCsv.
        /// </summary>
        public static List<ExportRecord> BuildExportRecords(IEnumerable<InvoiceRecord> invoices, bool includeDocumentType)
        {
            List<ExportRecord> records = new List<ExportRecord>();
            foreach (InvoiceRecord invoice in invoices)
            {
                foreach (VatTotals vat in invoice.VatBreakdown.OrderByDescending(v => RateSort(v.Rate)))
                {
                    records.Add(new ExportRecord
                    {
                        DocumentType = invoice.DisplayType,
                        InvoiceNumber = FormatInvoiceNumber(invoice.Type, invoice.InvoiceNumber, includeDocumentType),
                        TransactionEventId = invoice.TransactionEventId,
                        CorrectedInvoiceNumber = invoice.CorrectedInvoiceNumber,
                        CorrectedInvoiceDate = invoice.CorrectedInvoiceDate,
                        KsefNumber = invoice.KsefNumber, IssuePlace = invoice.IssuePlace, IssueDate = invoice.IssueDate,
                        SaleDate = invoice.SaleDate, SellerName = invoice.Seller.Name, SellerNip = invoice.Seller.Nip,
                        ReceiverName = invoice.Receiver.Name, ReceiverNip = invoice.Receiver.Nip,
                        ReceiverCity = invoice.Receiver.City, ReceiverPostalCode = invoice.Receiver.PostalCode,
                        ReceiverStreet = invoice.Receiver.Street, ReceiverCountry = invoice.Receiver.Country,
                        ReceiverCountryCode = invoice.Receiver.CountryCode, Net = vat.Net, Vat = vat.Vat, Gross = vat.Gross,
                        NetAvailable = vat.NetAvailable, VatAvailable = vat.VatAvailable, GrossAvailable = vat.GrossAvailable, VatRate = vat.Rate,
                        Currency = invoice.Currency, ExchangeRate = invoice.ExchangeRate
                    });
                }
            }
            return records;
        }

        /// <summary>
        /// SourceFormatVersion is never null in the batch; a null argument becomes "".
        /// </summary>
        public static ApiExportBatch CreateApiBatch(IEnumerable<InvoiceRecord> invoices, string sourceFormatVersion, bool includeDocumentType)
        {
            ApiExportBatch batch = new ApiExportBatch { SourceFormatVersion = sourceFormatVersion ?? "" };
            batch.Records.AddRange(BuildExportRecords(invoices, includeDocumentType));
            return batch;
        }

        public static ConversionResult ExportCsv(IEnumerable<InvoiceRecord> invoices, string outputFile, string formatVersion, bool includeDocumentType, string dateOrder, string dateSeparator)
        {
            return ExportCsv(invoices, outputFile, formatVersion, includeDocumentType, dateOrder, dateSeparator, "Nr faktury");
        }

        /// <summary>
        /// The CSV columns in header and values must stay in the same order, 23 of each. An empty
        /// selection throws InvalidOperationException before any directory or file is created.
        /// </summary>
        public static ConversionResult ExportCsv(IEnumerable<InvoiceRecord> invoices, string outputFile, string formatVersion, bool includeDocumentType, string dateOrder, string dateSeparator, string numberHeader)
        {
            List<InvoiceRecord> selected = invoices.ToList();
            List<ExportRecord> records = BuildExportRecords(selected, includeDocumentType);
            if (selected.Count == 0) throw new InvalidOperationException("Nie wybrano żadnych faktur do eksportu.");

            // Creates missing parent folders so the writer can open a path in a new directory.
            string directory = Path.GetDirectoryName(Path.GetFullPath(outputFile));
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            string[] header = new[] { "Typ dokumentu", String.IsNullOrWhiteSpace(numberHeader) ? "Nr faktury" : numberHeader, "Nr FV korygowanej", "Data FV korygowanej", "Nr KSeF", "Miejsce wystawienia", "Data wystawienia",
                "Data sprzedaży", "Nazwa sprzedawcy", "NIP sprzedawcy", "Nazwa odbiorcy", "NIP odbiorcy",
                "Miasto odbiorcy", "Kod pocztowy", "Ulica i numer odbiorcy", "Kraj odbiorcy", "Kod kraju",
                "Wartość netto", "Wartość VAT", "Wartość brutto", "Stawka VAT", "Waluta", "Kurs wymiany" };

            // Overwrites any existing file (append is false) and writes a UTF-8 byte order mark.
            using (StreamWriter writer = new StreamWriter(outputFile, false, new UTF8Encoding(true)))
            {
                // Every field, header included, is quoted by EscapeCsv, so semicolons inside
                // values do not split columns.
                writer.WriteLine(String.Join(";", header.Select(EscapeCsv)));
                foreach (ExportRecord r in records)
                {
                    string[] values = new[] { r.DocumentType, r.InvoiceNumber, r.CorrectedInvoiceNumber,
                        FormatDate(r.CorrectedInvoiceDate, dateOrder, dateSeparator), r.KsefNumber, r.IssuePlace,
                        FormatDate(r.IssueDate, dateOrder, dateSeparator), FormatDate(r.SaleDate, dateOrder, dateSeparator), r.SellerName, r.SellerNip, r.ReceiverName, r.ReceiverNip,
                        r.ReceiverCity, r.ReceiverPostalCode, r.ReceiverStreet, r.ReceiverCountry, r.ReceiverCountryCode,
                        FormatOptionalAmount(r.Net, r.NetAvailable), FormatOptionalAmount(r.Vat, r.VatAvailable), FormatOptionalAmount(r.Gross, r.GrossAvailable),
                        r.VatRate, r.Currency, FormatExchangeRate(r.ExchangeRate) };
                    writer.WriteLine(String.Join(";", values.Select(EscapeCsv)));
                }
            }
            // KsefCount counts distinct non-blank KSeF numbers, compared case-sensitively, while
            // DocumentCount counts invoices and RowCount counts exported rows.
            return new ConversionResult { DocumentCount = selected.Count, RowCount = records.Count,
                KsefCount = selected.Where(i => !String.IsNullOrWhiteSpace(i.KsefNumber)).Select(i => i.KsefNumber).Distinct().Count(),
                FormatVersion = formatVersion ?? "" };
        }

        /// <summary>
        /// Looks for the line after an "[INFO]" line and accepts its third field only when it is
        /// 1250 or 852; the loop stops one line early so that next line always exists, and any
        /// other result falls back to 1250.
        /// </summary>
        private static int DetectCodePage(string asciiStart)
        {
            string[] lines = asciiStart.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length - 1; i++)
            {
                if (lines[i].Trim().Equals("[INFO]", StringComparison.OrdinalIgnoreCase))
                {
                    string[] fields = ParseCsvLine(lines[i + 1]);
                    int page;
                    if (fields.Length > 2 && Int32.TryParse(fields[2], out page) && (page == 1250 || page == 852)) return page;
                }
            }
            return 1250;
        }

        /// <summary>
        /// Line-driven state machine: any trimmed line in brackets switches the current section.
        /// Only the first [INFO] data line is kept. A [NAGLOWEK] line with several fields starts a
        /// new document whose [ZAWARTOSC] rows follow, while a single-field [NAGLOWEK] line names a
        /// supplement whose [ZAWARTOSC] rows are stored by invoice key instead. Supplement sections
        /// can also appear directly by name, and lines in other sections are ignored.
        /// </summary>
        private static void ParseEpp(string text, out string[] info, out List<EppDocument> documents, out Dictionary<string, Dictionary<string, string[]>> supplements)
        {
            info = null;
            documents = new List<EppDocument>();
            supplements = new Dictionary<string, Dictionary<string, string[]>>(StringComparer.OrdinalIgnoreCase);
            string section = "";
            string exportSupplement = "";
            EppDocument current = null;

            using (StringReader reader = new StringReader(text))
            {
                string raw;
                while ((raw = reader.ReadLine()) != null)
                {
                    string line = raw.Trim();
                    if (line.Length == 0) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).ToUpperInvariant();
                        // Clears the supplement name on each new header section so it cannot carry
                        // over from an earlier one.
                        if (section == "NAGLOWEK") exportSupplement = "";
                        continue;
                    }

                    // Parses the untrimmed line; fields are trimmed later when read through Get.
                    string[] fields = ParseCsvLine(raw);
                    if (section == "INFO")
                    {
                        if (info == null) info = fields;
                    }
                    else if (section == "NAGLOWEK")
                    {
                        // A one-field line such as "DOKUMENTYKSEF" also clears current, so the
                        // following content rows are not appended to the previous document.
                        exportSupplement = fields.Length == 1 ? fields[0].Trim().ToUpperInvariant() : "";
                        current = exportSupplement.Length == 0 ? new EppDocument { Header = fields } : null;
                        if (current != null) documents.Add(current);
                    }
                    else if (section == "ZAWARTOSC")
                    {
                        if (current != null) current.Content.Add(fields);
                        else if (IsExportSupplement(exportSupplement)) AddSupplement(supplements, exportSupplement, fields);
                    }
                    else if (IsExportSupplement(section)) AddSupplement(supplements, section, fields);
                }
            }
        }

        /// <summary>
        /// Groups content rows by formatted rate, ignoring case and keeping the first spelling
        /// seen. With purpose 0, rows need at least 5 fields (symbol 0, rate 1, net 2, VAT 3, gross
        /// 4); otherwise at least 19 (rate 15, net 16, VAT 17, gross 18). E.g. two "23" rows with
        /// net 10.00 and 5.50 give one "23%" entry with net 15.50. Unparsable amounts add 0.
        /// </summary>
        private static List<VatTotals> AggregateVat(EppDocument document, int purpose)
        {
            Dictionary<string, VatTotals> totals = new Dictionary<string, VatTotals>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] row in document.Content)
            {
                string rate;
                decimal net, vat, gross;
                if (purpose == 0)
                {
                    if (row.Length < 5) continue;
                    rate = FormatVatRate(Get(row, 1), Get(row, 0)); net = ParseDecimal(Get(row, 2)); vat = ParseDecimal(Get(row, 3)); gross = ParseDecimal(Get(row, 4));
                }
                else
                {
                    if (row.Length < 19) continue;
                    rate = FormatVatRate(Get(row, 15), ""); net = ParseDecimal(Get(row, 16)); vat = ParseDecimal(Get(row, 17)); gross = ParseDecimal(Get(row, 18));
                }
                string key = rate.ToUpperInvariant();
                VatTotals current;
                if (!totals.TryGetValue(key, out current)) { current = new VatTotals { Rate = rate }; totals.Add(key, current); }
                current.Net += net; current.Vat += vat; current.Gross += gross;
            }
            return totals.Values.ToList();
        }

        /// <summary>
        /// Rounds each rate total to 2 places, then adds the gap between the rounded header totals
        /// (fields 27 to 29) and their sums to the entry with the largest absolute gross. E.g.
        /// gross 123.004 and 10.80 round to 123.00 and 10.80; with a header gross of 133.81 the
        /// 0.01 gap goes to the first entry, giving 123.01.
        /// </summary>
        private static void ReconcileToDocumentHeader(List<VatTotals> totals, string[] header)
        {
            if (totals == null || totals.Count == 0 || header == null || header.Length < 30) return;
            foreach (VatTotals total in totals) { total.Net = RoundMoney(total.Net); total.Vat = RoundMoney(total.Vat); total.Gross = RoundMoney(total.Gross); }
            decimal expectedNet = RoundMoney(ParseDecimal(Get(header, 27)));
            decimal expectedVat = RoundMoney(ParseDecimal(Get(header, 28)));
            decimal expectedGross = RoundMoney(ParseDecimal(Get(header, 29)));
            decimal deltaNet = expectedNet - totals.Sum(v => v.Net);
            decimal deltaVat = expectedVat - totals.Sum(v => v.Vat);
            decimal deltaGross = expectedGross - totals.Sum(v => v.Gross);
            // On equal gross values the earliest entry wins, since OrderByDescending keeps list
            // order for ties.
            VatTotals target = totals.OrderByDescending(v => Math.Abs(v.Gross)).First();
            target.Net += deltaNet; target.Vat += deltaVat; target.Gross += deltaGross;
        }

        private static decimal RoundMoney(decimal value)
        {
            // Midpoints round away from zero, so 2.345 becomes 2.35 rather than 2.34.
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Values -1 to -5 map to fixed codes; other numbers become percentages, e.g. "23.00" gives
        /// "23%" and "5.5" gives "5.5%", with "0.##" rounding 0.125 to "0.13%". Non-numeric input
        /// returns the trimmed symbol, or the trimmed raw value when the symbol is blank.
        /// </summary>
        private static string FormatVatRate(string numericValue, string symbol)
        {
            decimal rate;
            if (decimal.TryParse(numericValue, NumberStyles.Any, CultureInfo.InvariantCulture, out rate))
            {
                if (rate == -1m) return "zw";
                if (rate == -2m) return "ex";
                if (rate == -3m) return "ue";
                if (rate == -4m) return "npo";
                if (rate == -5m) return "oo";
                return rate.ToString(rate == decimal.Truncate(rate) ? "0" : "0.##", CultureInfo.InvariantCulture) + "%";
            }
            if (!String.IsNullOrWhiteSpace(symbol)) return symbol.Trim();
            return numericValue.Trim();
        }

        /// <summary>
        /// Compared exactly in uppercase; ParseEpp uppercases section and supplement names before
        /// calling.
        /// </summary>
        private static bool IsExportSupplement(string section)
        {
            return section == "DOKUMENTYKSEF" || section == "DOKUMENTYZNACZNIKIJPKVAT" || section == "INFORMACJEWSTO";
        }

        /// <summary>
        /// Tries three normalized keys in order: "TYPE number", the number as given, and the number
        /// without a short letter prefix; e.g. type FV and number "12/A" try "FV 12/A", then "12/A"
        /// twice. Returns null when the section or key is absent.
        /// </summary>
        private static string[] FindSupplement(Dictionary<string, Dictionary<string, string[]>> supplements, string section, string type, string number)
        {
            Dictionary<string, string[]> items;
            if (!supplements.TryGetValue(section, out items)) return null;
            string[] fields;
            if (items.TryGetValue(NormalizeKey(FormatInvoiceNumber(type, number, true)), out fields)
                || items.TryGetValue(NormalizeKey(number), out fields)
                || items.TryGetValue(NormalizeKey(StripDocumentType(number)), out fields)) return fields;
            return null;
        }

        /// <summary>
        /// Field 0 is the lookup key; rows with fewer than 2 fields or a blank key are dropped, and
        /// for duplicate keys the first row is kept.
        /// </summary>
        private static void AddSupplement(Dictionary<string, Dictionary<string, string[]>> supplements, string section, string[] fields)
        {
            if (fields.Length < 2 || String.IsNullOrWhiteSpace(fields[0])) return;
            Dictionary<string, string[]> items;
            if (!supplements.TryGetValue(section, out items)) { items = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase); supplements.Add(section, items); }
            string key = NormalizeKey(fields[0]);
            if (!items.ContainsKey(key)) items.Add(key, fields);
        }

        /// <summary>
        /// Removes a leading run of 1 to 4 letters followed by a space, so "FV 12/A" becomes "12/A"
        /// while "FAKTURA 1" stays unchanged because its space lies beyond position 4.
        /// </summary>
        private static string StripDocumentType(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return "";
            string trimmed = value.Trim();
            int space = trimmed.IndexOf(' ');
            if (space > 0 && space <= 4)
            {
                string prefix = trimmed.Substring(0, space);
                if (prefix.All(Char.IsLetter)) return trimmed.Substring(space + 1).Trim();
            }
            return trimmed;
        }

        /// <summary>
        /// Uppercases and collapses runs of spaces and tabs to one space, e.g. " fv  12 " becomes
        /// "FV 12"; other whitespace characters are left in place.
        /// </summary>
        private static string NormalizeKey(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return "";
            return String.Join(" ", value.Trim().ToUpperInvariant().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Splits on commas outside double quotes; quote characters are dropped, and a doubled
        /// quote inside quotes yields one quote. E.g. "A,B",1 gives A,B and 1. An empty line gives
        /// one empty field, and an unclosed quote runs to the end of the line.
        /// </summary>
        private static string[] ParseCsvLine(string line)
        {
            List<string> fields = new List<string>();
            System.Text.StringBuilder current = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                        else quoted = false;
                    }
                    else current.Append(c);
                }
                else
                {
                    if (c == '"') quoted = true;
                    else if (c == ',') { fields.Add(current.ToString()); current.Length = 0; }
                    else current.Append(c);
                }
            }
            fields.Add(current.ToString());
            return fields.ToArray();
        }

        /// <summary>
        /// Always quotes and doubles inner quotes; null becomes an empty quoted field.
        /// </summary>
        private static string EscapeCsv(string value)
        {
            value = value ?? "";
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Uses invariant culture, so '.' is the decimal point; any unparsable value becomes 0 and
        /// cannot be told apart from a real zero.
        /// </summary>
        private static decimal ParseDecimal(string value)
        {
            decimal result;
            return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0m;
        }

        /// <summary>
        /// Same parsing as ParseDecimal, but failure gives null so a missing exchange rate stays
        /// empty in the CSV.
        /// </summary>
        private static decimal? ParseNullableDecimal(string value)
        {
            decimal result;
            return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : default(decimal?);
        }

        /// <summary>
        /// Accepts a 14-digit timestamp or an 8-digit date, drops the time part, and returns null
        /// for anything else, including blank input.
        /// </summary>
        private static DateTime? ParseEppDate(string value)
        {
            DateTime result;
            string text = (value ?? "").Trim();
            string[] formats = { "yyyyMMddHHmmss", "yyyyMMdd" };
            return DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result.Date : default(DateTime?);
        }

        /// <summary>
        /// Parses with the current culture; any failure returns the given fallback.
        /// </summary>
        private static int ParseInt(string value, int fallback)
        {
            int result;
            return Int32.TryParse(value, out result) ? result : fallback;
        }

        /// <summary>
        /// Polish formatting gives a comma decimal and, with "0.00", no grouping: 1234.5 becomes
        /// "1234,50".
        /// </summary>
        private static string FormatAmount(decimal value)
        {
            return value.ToString("0.00", CultureInfo.GetCultureInfo("pl-PL"));
        }

        private static string FormatOptionalAmount(decimal value, bool available)
        {
            return available ? FormatAmount(value) : "";
        }

        /// <summary>
        /// Four decimals with a comma, e.g. 4.31 becomes "4,3100"; null gives "".
        /// </summary>
        internal static string FormatExchangeRate(decimal? value)
        {
            return value.HasValue ? value.Value.ToString("0.0000", CultureInfo.GetCultureInfo("pl-PL")) : "";
        }

        /// <summary>
        /// Anything other than "YMD", ignoring case and spaces, means day-month-year.
        /// </summary>
        internal static string NormalizeDateOrder(string value)
        {
            return String.Equals((value ?? "").Trim(), "YMD", StringComparison.OrdinalIgnoreCase) ? "YMD" : "DMY";
        }

        /// <summary>
        /// Only "-" and "/" are kept; every other value, including null, becomes ".".
        /// </summary>
        internal static string NormalizeDateSeparator(string value)
        {
            string separator = (value ?? "").Trim();
            return separator == "-" || separator == "/" ? separator : ".";
        }

        internal static string GetDateFormatLabel(string dateOrder, string dateSeparator)
        {
            string separator = NormalizeDateSeparator(dateSeparator);
            return NormalizeDateOrder(dateOrder) == "YMD"
                ? "yyyy" + separator + "mm" + separator + "dd"
                : "dd" + separator + "mm" + separator + "yyyy";
        }

        /// <summary>
        /// Zero-pads each part, so with order DMY and separator "-" a day 5, month 3, year 7 date
        /// prints as "05-03-0007".
        /// </summary>
        internal static string FormatDate(DateTime? value, string dateOrder, string dateSeparator)
        {
            if (!value.HasValue) return "";
            string separator = NormalizeDateSeparator(dateSeparator);
            DateTime date = value.Value;
            return NormalizeDateOrder(dateOrder) == "YMD"
                ? date.Year.ToString("0000", CultureInfo.InvariantCulture) + separator + date.Month.ToString("00", CultureInfo.InvariantCulture) + separator + date.Day.ToString("00", CultureInfo.InvariantCulture)
                : date.Day.ToString("00", CultureInfo.InvariantCulture) + separator + date.Month.ToString("00", CultureInfo.InvariantCulture) + separator + date.Year.ToString("0000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Prefixes the type and a space unless the number already starts with it in any case; e.g.
        /// ("FV", "12/A") gives "FV 12/A", and ("FV", "fv 12/A") is returned unchanged. With the
        /// flag off or an empty type or number, only the trimmed number is returned.
        /// </summary>
        internal static string FormatInvoiceNumber(string documentType, string invoiceNumber, bool includeDocumentType)
        {
            string number = (invoiceNumber ?? "").Trim();
            string type = (documentType ?? "").Trim();
            if (!includeDocumentType || type.Length == 0 || number.Length == 0) return number;
            return number.StartsWith(type + " ", StringComparison.OrdinalIgnoreCase) ? number : type + " " + number;
        }

        /// <summary>
        /// "23%" sorts as 23 and "5.5%" as 5.5; any other text sorts as -1000, after every ordinary
        /// percentage.
        /// </summary>
        private static double RateSort(string rate)
        {
            decimal value;
            if (rate != null && rate.EndsWith("%") && decimal.TryParse(rate.TrimEnd('%'), NumberStyles.Any, CultureInfo.InvariantCulture, out value)) return (double)value;
            return -1000;
        }

        /// <summary>
        /// Returns the trimmed field, or "" for a null array or an index out of range, so callers
        /// never receive null.
        /// </summary>
        private static string Get(string[] fields, int index)
        {
            return fields != null && index >= 0 && index < fields.Length ? fields[index].Trim() : "";
        }
    }
}
