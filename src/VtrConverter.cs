/*
 * Reads an Amazon VTR comma-separated report and turns its SALE and REFUND rows into invoice
 * records. It also writes invoices, returns and transfers out as semicolon-separated CSV files.
 * Load parses the file with ReadCsvRecords, maps header names to column indexes and builds one raw
 * row per record that has a non-blank type. GroupInvoices then joins rows that share type, rate,
 * currency and an event ID or invoice number, and BuildInvoice sums each group into one invoice.
 * Refunds are linked to sales through shared event IDs, RETURN rows use the same sale lookup, and
 * FC_TRANSFER rows are copied into transfer records. The export methods take the loaded records
 * and pass them to WriteCsv.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace EppCsvConverter {
    internal static class VtrConverter {
        /// <summary>
        /// One parsed report line. String fields default to empty, so later FirstNonEmpty and blank
        /// checks never meet null from Load. Dates and ExchangeRate stay null when the cell is
        /// missing or unparseable, while amounts become 0.
        /// </summary>
        private sealed class VtrRawRow {
            public string Type = "";
            public string EventId = "";
            public string ActivityId = "";
            public DateTime? TaxDate;
            public DateTime? DepartDate;
            public DateTime? ArrivalDate;
            public DateTime? CompleteDate;
            public string Sku = "";
            public string Asin = "";
            public string Description = "";
            public decimal Quantity;
            public decimal Net;
            public decimal Vat;
            public decimal Gross;
            public string RateKey = "";
            public string Rate = "";
            public string Currency = "";
            public string DepartureCity = "";
            public string DepartureCountry = "";
            public string DeparturePostalCode = "";
            public string ArrivalCity = "";
            public string ArrivalCountry = "";
            public string ArrivalPostalCode = "";
            public string ArrivalAddress = "";
            public string InvoiceNumber = "";
            public decimal? ExchangeRate;
            public string SellerName = "";
            public string SellerNip = "";
            public string BuyerName = "";
            public string BuyerNip = "";
            /// <summary>
            /// True when TAX_REPORTING_SCHEME, upper-cased, is OSS, UNION-OSS or UNION_OSS.
            /// </summary>
            public bool Oss;
        }
        /// <summary>
        /// Rows collected into one future invoice. Type, RateKey and Currency are set once at
        /// creation and compared by GroupInvoices. The two sets hold every non-blank event ID and
        /// invoice number added so far, compared ignoring case.
        /// </summary>
        private sealed class InvoiceGroup {
            public string Type = "";
            public readonly List<VtrRawRow> Rows = new List<VtrRawRow>();
            public readonly HashSet<string> EventIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> InvoiceNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public string RateKey = "";
            public string Currency = "";

            /// <summary>
            /// A row belongs here if its non-blank event ID or its non-blank invoice number has
            /// already been seen. A row with both blank never matches, so it starts a group of its
            /// own.
            /// </summary>
            public bool Matches(VtrRawRow row) {
                return (!string.IsNullOrWhiteSpace(row.EventId) && EventIds.Contains(row.EventId)) ||
                    (!string.IsNullOrWhiteSpace(row.InvoiceNumber) && InvoiceNumbers.Contains(row.InvoiceNumber));
            }

            public void Add(VtrRawRow row) {
                Rows.Add(row);
                if (!string.IsNullOrWhiteSpace(row.EventId)) EventIds.Add(row.EventId);
                if (!string.IsNullOrWhiteSpace(row.InvoiceNumber)) InvoiceNumbers.Add(row.InvoiceNumber);
            }

            /// <summary>
            /// Re-adds the other group's rows one by one so their IDs enter this group's sets; the
            /// caller removes the other group afterwards.
            /// </summary>
            public void Merge(InvoiceGroup other) {
                foreach (VtrRawRow row in other.Rows) Add(row);
            }
        }

        /// <summary>
        /// Throws InvalidDataException when there is no data row, when a required column is
        /// missing, or when no SALE, REFUND, RETURN or FC_TRANSFER event was found. Rows of other
        /// types are only counted in RawRecordCount.
        /// </summary>
        public static LoadedVtr Load(string inputFile, string userNip) {
            List<string[]> records = ReadCsvRecords(inputFile);
            // Fewer than two records means the file has at most a header.
            if (records.Count < 2) throw new InvalidDataException("Plik Amazon VTR nie zawiera danych.");
            Dictionary<string, int> columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < records[0].Length; i++) {
                // Names are trimmed and stripped of U+FEFF at either end. When a name repeats, the
                // first column wins, and lookups ignore case.
                string name = (records[0][i] ?? "").Trim().Trim('\uFEFF');
                if (name.Length > 0 && !columns.ContainsKey(name)) columns.Add(name, i);
            }
            string[] required = { "TRANSACTION_TYPE", "TRANSACTION_EVENT_ID", "SELLER_SKU", "QTY", "TOTAL_ACTIVITY_VALUE_AMT_VAT_EXCL", "PRICE_OF_ITEMS_VAT_RATE_PERCENT", "TOTAL_ACTIVITY_VALUE_VAT_AMT", "TOTAL_ACTIVITY_VALUE_AMT_VAT_INCL", "VAT_INV_NUMBER" };
            // Array.Find gives the first required name that has no column, or null when all are
            // present.
            string missing = Array.Find(required, name => !columns.ContainsKey(name));
            if (missing != null) throw new InvalidDataException("To nie jest obsługiwany raport Amazon VTR. Brakuje kolumny " + missing + ".");

            List<VtrRawRow> rows = new List<VtrRawRow>();
            for (int r = 1; r < records.Count; r++) {
                string[] record = records[r];
                // Blank lines come back from ReadCsvRecords as one empty field, so they are
                // skipped here. Upper-casing lets the later comparisons with "SALE", "REFUND" and
                // the others hold whatever case the file uses.
                string type = Value(record, columns, "TRANSACTION_TYPE").ToUpperInvariant();
                if (type.Length == 0) continue;
                VtrRawRow row = new VtrRawRow();
                row.Type = type;
                row.EventId = Value(record, columns, "TRANSACTION_EVENT_ID");
                row.ActivityId = Value(record, columns, "ACTIVITY_TRANSACTION_ID");
                row.TaxDate = ParseDate(Value(record, columns, "TAX_CALCULATION_DATE"));
                row.DepartDate = ParseDate(Value(record, columns, "TRANSACTION_DEPART_DATE"));
                row.ArrivalDate = ParseDate(Value(record, columns, "TRANSACTION_ARRIVAL_DATE"));
                row.CompleteDate = ParseDate(Value(record, columns, "TRANSACTION_COMPLETE_DATE"));
                row.Sku = Value(record, columns, "SELLER_SKU");
                row.Asin = Value(record, columns, "ASIN");
                row.Description = Value(record, columns, "ITEM_DESCRIPTION");
                row.Quantity = ParseDecimal(Value(record, columns, "QTY"));
                row.Net = ParseDecimal(Value(record, columns, "TOTAL_ACTIVITY_VALUE_AMT_VAT_EXCL"));
                row.Vat = ParseDecimal(Value(record, columns, "TOTAL_ACTIVITY_VALUE_VAT_AMT"));
                row.Gross = ParseDecimal(Value(record, columns, "TOTAL_ACTIVITY_VALUE_AMT_VAT_INCL"));
                // The same rate cell feeds two values: RateKey is a normalized number used for
                // grouping, and Rate is display text. For example, "0.23" gives key "0.23" and
                // rate "23%".
                row.RateKey = NormalizeRateKey(Value(record, columns, "PRICE_OF_ITEMS_VAT_RATE_PERCENT"));
                row.Rate = FormatVatRate(Value(record, columns, "PRICE_OF_ITEMS_VAT_RATE_PERCENT"));
                string scheme = Value(record, columns, "TAX_REPORTING_SCHEME").ToUpperInvariant();
                row.Oss = scheme == "OSS" || scheme == "UNION-OSS" || scheme == "UNION_OSS";
                // The transaction currency is preferred, and the invoice currency is the fallback.
                row.Currency = FirstNonEmpty(Value(record, columns, "TRANSACTION_CURRENCY_CODE"), Value(record, columns, "VAT_INV_CURRENCY_CODE"));
                row.DepartureCity = Value(record, columns, "DEPATURE_CITY");
                row.DepartureCountry = Value(record, columns, "DEPARTURE_COUNTRY");
                row.DeparturePostalCode = Value(record, columns, "DEPARTURE_POST_CODE");
                row.ArrivalCity = Value(record, columns, "ARRIVAL_CITY");
                row.ArrivalCountry = Value(record, columns, "ARRIVAL_COUNTRY");
                row.ArrivalPostalCode = Value(record, columns, "ARRIVAL_POST_CODE");
                row.ArrivalAddress = Value(record, columns, "ARRIVAL_ADDRESS");
                row.InvoiceNumber = Value(record, columns, "VAT_INV_NUMBER");
                row.ExchangeRate = ParseNullableDecimal(Value(record, columns, "VAT_INV_EXCHANGE_RATE"));
                row.SellerName = Value(record, columns, "SUPPLIER_NAME");
                // The seller number falls back from the transaction seller VAT number, to the
                // supplier VAT number, and then to the caller's userNip.
                row.SellerNip = FirstNonEmpty(Value(record, columns, "TRANSACTION_SELLER_VAT_NUMBER"), Value(record, columns, "SUPPLIER_VAT_NUMBER"), userNip);
                row.BuyerName = Value(record, columns, "BUYER_NAME");
                row.BuyerNip = Value(record, columns, "BUYER_VAT_NUMBER");
                rows.Add(row);
            }

            LoadedVtr loaded = new LoadedVtr();
            loaded.RawRecordCount = rows.Count;
            loaded.RawSaleCount = rows.Count(r => r.Type == "SALE");
            loaded.RawRefundCount = rows.Count(r => r.Type == "REFUND");
            // Only SALE and REFUND rows become invoices. Invoices follow the order in which each
            // group's first row appeared.
            List<InvoiceGroup> groups = GroupInvoices(rows.Where(r => r.Type == "SALE" || r.Type == "REFUND"));
            foreach (InvoiceGroup group in groups) loaded.Invoices.Add(BuildInvoice(group));
            // Maps every event ID of every sale invoice to that invoice; when two sale invoices
            // share an ID, the earlier one is kept. IDs are recovered by splitting the " |
            // "-joined string that BuildInvoice produced.
            Dictionary<string, InvoiceRecord> saleByEvent = new Dictionary<string, InvoiceRecord>(StringComparer.OrdinalIgnoreCase);
            foreach (InvoiceRecord sale in loaded.Invoices.Where(i => i.Type == "SALE"))
                foreach (string eventId in SplitJoined(sale.TransactionEventId))
                    if (!saleByEvent.ContainsKey(eventId)) saleByEvent.Add(eventId, sale);
            // The first of the refund's event IDs that finds a sale picks the corrected invoice.
            // TryGetValue sets original to null on a miss, so original is null after the loop only
            // when no ID matched. Such refunds keep empty correction fields and are not counted.
            foreach (InvoiceRecord refund in loaded.Invoices.Where(i => i.Type == "REFUND")) {
                InvoiceRecord original = null;
                foreach (string eventId in SplitJoined(refund.TransactionEventId))
                    if (saleByEvent.TryGetValue(eventId, out original)) break;
                if (original == null) continue;
                refund.CorrectedInvoiceNumber = original.InvoiceNumber;
                refund.CorrectedInvoiceDate = original.IssueDate;
                // Runs before the "Brak" default below, so the refund's blank street can still
                // take the sale's street.
                CopyMissingParty(refund.Receiver, original.Receiver);
                loaded.MatchedRefundCount++;
            }
            // Runs after refund matching. A blank street becomes "Brak". For a receiver in PL, a
            // "PL" prefix is cut from the tax number and the rest is trimmed, so "PL 123" becomes
            // "123".
            foreach (InvoiceRecord invoice in loaded.Invoices) {
                if (string.IsNullOrWhiteSpace(invoice.Receiver.Street)) invoice.Receiver.Street = "Brak";
                if (invoice.Receiver.CountryCode.Equals("PL", StringComparison.OrdinalIgnoreCase) && invoice.Receiver.Nip.StartsWith("PL", StringComparison.OrdinalIgnoreCase))
                    invoice.Receiver.Nip = invoice.Receiver.Nip.Substring(2).Trim();
            }
            // RETURN rows are not invoiced. Each one looks up its own raw event ID, without
            // splitting, and gets an empty original invoice number when no sale has that ID. The
            // return date is the arrival date, else the completion date.
            foreach (VtrRawRow raw in rows.Where(r => r.Type == "RETURN")) {
                InvoiceRecord original;
                saleByEvent.TryGetValue(raw.EventId, out original);
                loaded.Returns.Add(new VtrReturnRecord { TransactionEventId = raw.EventId, OriginalInvoiceNumber = original == null ? "" : original.InvoiceNumber, ActivityTransactionId = raw.ActivityId, Date = raw.ArrivalDate ?? raw.CompleteDate, Sku = raw.Sku, Asin = raw.Asin, Description = raw.Description, Quantity = raw.Quantity, FromCity = raw.DepartureCity, FromCountry = raw.DepartureCountry, FromPostalCode = raw.DeparturePostalCode, ToCity = raw.ArrivalCity, ToCountry = raw.ArrivalCountry, ToPostalCode = raw.ArrivalPostalCode });
            }
            // FC_TRANSFER rows map one to one; the arrival date falls back to the completion date.
            foreach (VtrRawRow raw in rows.Where(r => r.Type == "FC_TRANSFER")) {
                loaded.Transfers.Add(new VtrTransferRecord { TransactionEventId = raw.EventId, DepartDate = raw.DepartDate, ArrivalDate = raw.ArrivalDate ?? raw.CompleteDate, Sku = raw.Sku, Asin = raw.Asin, Quantity = raw.Quantity, FromCity = raw.DepartureCity, FromCountry = raw.DepartureCountry, FromPostalCode = raw.DeparturePostalCode, ToCity = raw.ArrivalCity, ToCountry = raw.ArrivalCountry, ToPostalCode = raw.ArrivalPostalCode });
            }
            if (loaded.Invoices.Count == 0 && loaded.Returns.Count == 0 && loaded.Transfers.Count == 0) throw new InvalidDataException("W raporcie nie znaleziono zdarzeń SALE, REFUND, RETURN ani FC_TRANSFER.");
            return loaded;
        }

        /// <summary>
        /// Single greedy pass in input order. A row can match several existing groups of the same
        /// type, rate key and currency, for example one group through its event ID and another
        /// through its invoice number. Those groups are merged into the first, so the row links
        /// them. Rows with a different rate or currency never join, so one event can yield one
        /// invoice per rate and currency.
        /// </summary>
        private static List<InvoiceGroup> GroupInvoices(IEnumerable<VtrRawRow> source) {
            List<InvoiceGroup> groups = new List<InvoiceGroup>();
            foreach (VtrRawRow row in source) {
                var matches = groups.Where(g => g.Type == row.Type && g.RateKey == row.RateKey && g.Currency.Equals(row.Currency, StringComparison.OrdinalIgnoreCase) && g.Matches(row)).ToList();
                InvoiceGroup target;
                if (matches.Count == 0) {
                    target = new InvoiceGroup { Type = row.Type, RateKey = row.RateKey, Currency = row.Currency };
                    groups.Add(target);
                } else {
                    target = matches[0];
                    // Example: group A holds event E1 and group B holds invoice INV2. A row
                    // carrying E1 and INV2 matches both, so B's rows move into A, B is dropped,
                    // and then the row joins A.
                    for (int i = 1; i < matches.Count; i++) {
                        target.Merge(matches[i]);
                        groups.Remove(matches[i]);
                    }
                }
                target.Add(row);
            }
            return groups;
        }

        /// <summary>
        /// Builds one invoice with a single VAT breakdown line. Text fields take the first
        /// non-blank value in row order. Invoice numbers and event IDs keep all distinct values,
        /// joined with " | ".
        /// </summary>
        private static InvoiceRecord BuildInvoice(InvoiceGroup group) {
            InvoiceRecord invoice = new InvoiceRecord();
            invoice.Type = group.Type;
            invoice.InvoiceNumber = JoinDistinct(group.Rows.Select(r => r.InvoiceNumber));
            invoice.TransactionEventId = JoinDistinct(group.Rows.Select(r => r.EventId));
            invoice.IssuePlace = FirstNonEmpty(group.Rows.Select(r => r.DepartureCity).ToArray());
            invoice.EppDepartureCountryCode = FirstNonEmpty(group.Rows.Select(r => r.DepartureCountry).ToArray());
            invoice.EppOss = group.Rows.Any(r => r.Oss);
            // For SALE, the issue date is the earliest completion-or-departure date and the sale
            // date is the earliest tax date. For REFUND the two are swapped. Either is null when
            // no row has that date.
            DateTime? taxDate = MinDate(group.Rows.Select(r => r.TaxDate));
            DateTime? saleDate = MinDate(group.Rows.Select(r => r.CompleteDate ?? r.DepartDate));
            invoice.IssueDate = group.Type == "SALE" ? saleDate : taxDate;
            invoice.SaleDate = group.Type == "SALE" ? taxDate : saleDate;
            invoice.Currency = group.Currency;
            // The first row that has an exchange rate supplies it; it is null when none does.
            invoice.ExchangeRate = group.Rows.Select(r => r.ExchangeRate).FirstOrDefault(v => v.HasValue);
            invoice.Seller = new EppConverter.Party { Name = FirstNonEmpty(group.Rows.Select(r => r.SellerName).ToArray()), Nip = FirstNonEmpty(group.Rows.Select(r => r.SellerNip).ToArray()) };
            string receiverCountryCode = FirstNonEmpty(group.Rows.Select(r => r.ArrivalCountry).ToArray());
            invoice.Receiver = new EppConverter.Party {
                Name = FirstNonEmpty(group.Rows.Select(r => r.BuyerName).ToArray()),
                Nip = FirstNonEmpty(group.Rows.Select(r => r.BuyerNip).ToArray()),
                City = FirstNonEmpty(group.Rows.Select(r => r.ArrivalCity).ToArray()),
                PostalCode = FirstNonEmpty(group.Rows.Select(r => r.ArrivalPostalCode).ToArray()),
                Street = FirstNonEmpty(group.Rows.Select(r => r.ArrivalAddress).ToArray()),
                CountryCode = receiverCountryCode,
                Country = CountryName(receiverCountryCode)
            };
            // CopyMissingParty looks for this exact default text to know that the name may be
            // replaced from the original sale.
            if (string.IsNullOrWhiteSpace(invoice.Receiver.Name)) invoice.Receiver.Name = "Osoba fizyczna";
            // Amounts are summed over all rows before rounding to two places, half away from zero.
            // For example, 1.004 + 2.001 = 3.005, which rounds to 3.01.
            invoice.VatBreakdown.Add(new VatTotals { Rate = FirstNonEmpty(group.Rows.Select(r => r.Rate).ToArray()), Net = RoundMoney(group.Rows.Sum(r => r.Net)), Vat = RoundMoney(group.Rows.Sum(r => r.Vat)), Gross = RoundMoney(group.Rows.Sum(r => r.Gross)) });
            return invoice;
        }

        /// <summary>
        /// The input is enumerated once, so DocumentCount and the exported records come from the
        /// same list. RowCount is the number of records BuildExportRecords returned.
        /// </summary>
        public static ConversionResult ExportInvoicesCsv(IEnumerable<InvoiceRecord> invoices, string outputFile, string dateOrder, string dateSeparator) {
            var snapshot = invoices.ToList();
            var records = EppConverter.BuildExportRecords(snapshot, false);
            string[] headers = { "Typ dokumentu", "Nr faktury", "ID transakcji", "Nr FV korygowanej", "Data FV korygowanej", "Nr KSeF", "Miejsce wystawienia", "Data wystawienia", "Data sprzedaży", "Nazwa sprzedawcy", "NIP sprzedawcy", "Nazwa odbiorcy", "NIP odbiorcy", "Miasto odbiorcy", "Kod pocztowy", "Ulica i numer odbiorcy", "Kraj odbiorcy", "Kod kraju", "Wartość netto", "Wartość VAT", "Wartość brutto", "Stawka VAT", "Waluta", "Kurs wymiany" };
            List<string[]> rows = new List<string[]>();
            // Values must keep the order of headers. Amounts use Polish formatting with two
            // decimals, and dates use the caller's order and separator.
            foreach (var record in records) rows.Add(new[] { record.DocumentType, record.InvoiceNumber, record.TransactionEventId, record.CorrectedInvoiceNumber, EppConverter.FormatDate(record.CorrectedInvoiceDate, dateOrder, dateSeparator), record.KsefNumber, record.IssuePlace, EppConverter.FormatDate(record.IssueDate, dateOrder, dateSeparator), EppConverter.FormatDate(record.SaleDate, dateOrder, dateSeparator), record.SellerName, record.SellerNip, record.ReceiverName, record.ReceiverNip, record.ReceiverCity, record.ReceiverPostalCode, record.ReceiverStreet, record.ReceiverCountry, record.ReceiverCountryCode, FormatAmount(record.Net), FormatAmount(record.Vat), FormatAmount(record.Gross), record.VatRate, record.Currency, EppConverter.FormatExchangeRate(record.ExchangeRate) });
            WriteCsv(outputFile, headers, rows);
            return new ConversionResult { DocumentCount = snapshot.Count, RowCount = records.Count, FormatVersion = "Amazon VTR" };
        }

        /// <summary>
        /// Writes one CSV row per return, so DocumentCount and RowCount are equal.
        /// </summary>
        public static ConversionResult ExportReturnsCsv(IEnumerable<VtrReturnRecord> source, string outputFile, string dateOrder, string dateSeparator) {
            var snapshot = source.ToList();
            string[] headers = { "ID transakcji", "Nr FV pierwotnej", "ID operacji", "Data zwrotu", "SKU", "ASIN", "Produkt", "Ilość", "Skąd", "Dokąd" };
            var rows = snapshot.Select(r => new[] { r.TransactionEventId, r.OriginalInvoiceNumber, r.ActivityTransactionId, EppConverter.FormatDate(r.Date, dateOrder, dateSeparator), r.Sku, r.Asin, r.Description, FormatQuantity(r.Quantity), r.FromLocation, r.ToLocation }).ToList();
            WriteCsv(outputFile, headers, rows);
            return new ConversionResult { DocumentCount = snapshot.Count, RowCount = snapshot.Count, FormatVersion = "Amazon VTR" };
        }

        /// <summary>
        /// Writes one CSV row per transfer; the departure date has no fallback, unlike the arrival
        /// date set in Load.
        /// </summary>
        public static ConversionResult ExportTransfersCsv(IEnumerable<VtrTransferRecord> source, string outputFile, string dateOrder, string dateSeparator) {
            var snapshot = source.ToList();
            string[] headers = { "ID ruchu", "Data wysyłki", "Data przyjęcia", "Skąd", "Dokąd", "SKU", "ASIN", "Ilość" };
            var rows = snapshot.Select(r => new[] { r.TransactionEventId, EppConverter.FormatDate(r.DepartDate, dateOrder, dateSeparator), EppConverter.FormatDate(r.ArrivalDate, dateOrder, dateSeparator), r.FromLocation, r.ToLocation, r.Sku, r.Asin, FormatQuantity(r.Quantity) }).ToList();
            WriteCsv(outputFile, headers, rows);
            return new ConversionResult { DocumentCount = snapshot.Count, RowCount = snapshot.Count, FormatVersion = "Amazon VTR" };
        }

        /// <summary>
        /// Uses the same export records as the invoice CSV but collects them into a batch instead
        /// of writing a file.
        /// </summary>
        public static ApiExportBatch CreateApiBatch(IEnumerable<InvoiceRecord> invoices) {
            ApiExportBatch batch = new ApiExportBatch();
            batch.SourceFormatVersion = "Amazon VTR";
            batch.Records.AddRange(EppConverter.BuildExportRecords(invoices, false));
            return batch;
        }
        /// <summary>
        /// Returns only the country, trimmed and upper-cased; city and postal code are not read,
        /// and null gives an empty string.
        /// </summary>
        internal static string FormatLocation(string city, string postalCode, string country) {
            return (country ?? "").Trim().ToUpperInvariant();
        }


        /// <summary>
        /// Fills only the target's blank fields, plus its name while it still holds the default.
        /// Country and CountryCode are checked separately.
        /// </summary>
        private static void CopyMissingParty(EppConverter.Party target, EppConverter.Party source) {
            if (target.Name == "Osoba fizyczna" && !string.IsNullOrWhiteSpace(source.Name)) target.Name = source.Name;
            if (string.IsNullOrWhiteSpace(target.Nip)) target.Nip = source.Nip;
            if (string.IsNullOrWhiteSpace(target.City)) target.City = source.City;
            if (string.IsNullOrWhiteSpace(target.PostalCode)) target.PostalCode = source.PostalCode;
            if (string.IsNullOrWhiteSpace(target.Street)) target.Street = source.Street;
            if (string.IsNullOrWhiteSpace(target.Country)) target.Country = source.Country;
            if (string.IsNullOrWhiteSpace(target.CountryCode)) target.CountryCode = source.CountryCode;
        }
        /// <summary>
        /// Reverses JoinDistinct: splits on exactly " | ", trims the parts and drops empty ones.
        /// Null gives an empty sequence.
        /// </summary>
        private static IEnumerable<string> SplitJoined(string value) {
            return (value ?? "").Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).Where(v => v.Length > 0);
        }
        /// <summary>
        /// Earliest non-null date, or null when there is none.
        /// </summary>
        private static DateTime? MinDate(IEnumerable<DateTime?> values) {
            var dates = values.Where(v => v.HasValue).Select(v => v.Value).ToList();
            return dates.Count == 0 ? new DateTime?() : dates.Min();
        }

        /// <summary>
        /// Keeps the first spelling of each trimmed, non-blank value, ignoring case, in first-seen
        /// order. For example, "a", "A ", "" and "b" give "a | b".
        /// </summary>
        private static string JoinDistinct(IEnumerable<string> values) {
            List<string> output = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in values) {
                string value = (raw ?? "").Trim();
                if (value.Length > 0 && seen.Add(value)) output.Add(value);
            }
            return string.Join(" | ", output.ToArray());
        }

        /// <summary>
        /// Returns the Polish name for a listed code, ignoring case. Unknown codes come back
        /// trimmed, and null gives "". The table is rebuilt on every call.
        /// </summary>
        internal static string CountryName(string code) {
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "AT", "Austria" }, { "BE", "Belgia" }, { "CZ", "Czechy" }, { "DE", "Niemcy" }, { "DK", "Dania" }, { "ES", "Hiszpania" }, { "FI", "Finlandia" }, { "FR", "Francja" }, { "GB", "Wielka Brytania" }, { "HU", "Węgry" }, { "IE", "Irlandia" }, { "IT", "Włochy" }, { "LU", "Luksemburg" }, { "NL", "Holandia" }, { "PL", "Polska" }, { "PT", "Portugalia" }, { "RO", "Rumunia" }, { "SE", "Szwecja" }, { "SK", "Słowacja" }, { "SI", "Słowenia" }, { "US", "Stany Zjednoczone Ameryki" }, { "CA", "Kanada" }, { "CH", "Szwajcaria" }, { "NO", "Norwegia" }, { "AU", "Australia" } };
            string value;
            return names.TryGetValue((code ?? "").Trim(), out value) ? value : (code ?? "").Trim();
        }

        /// <summary>
        /// Numeric rates become invariant text with up to six decimals and no trailing zeros, so
        /// "0.230" and "0.23" share key "0.23". Text that is not numeric is trimmed and upper-cased
        /// instead.
        /// </summary>
        private static string NormalizeRateKey(string value) {
            decimal rate;
            return decimal.TryParse((value ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out rate) ? rate.ToString("0.######", CultureInfo.InvariantCulture) : (value ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// A rate whose absolute value is at most 1 is taken as a fraction and scaled by 100. So
        /// "0.23" becomes "23%", "0.055" becomes "5.5%" and "5" stays "5%". Whole numbers print
        /// without decimals, others with up to two. Text that is not numeric returns trimmed and
        /// without "%".
        /// </summary>
        private static string FormatVatRate(string value) {
            decimal rate;
            if (!decimal.TryParse((value ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out rate)) return (value ?? "").Trim();
            if (Math.Abs(rate) <= 1) rate *= 100;
            return rate.ToString(rate == decimal.Truncate(rate) ? "0" : "0.##", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Accepts only these six layouts, matched exactly, so a value with a time part returns
        /// null. Any time in the result is dropped.
        /// </summary>
        private static DateTime? ParseDate(string value) {
            DateTime date;
            string[] formats = { "dd-MM-yyyy", "yyyy-MM-dd", "dd.MM.yyyy", "yyyy.MM.dd", "dd/MM/yyyy", "yyyy/MM/dd" };
            return DateTime.TryParseExact((value ?? "").Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date.Date : new DateTime?();
        }

        /// <summary>
        /// Blank or unparseable text gives 0, so a missing amount adds nothing to the group sums.
        /// </summary>
        private static decimal ParseDecimal(string value) {
            decimal number;
            return decimal.TryParse((value ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out number) ? number : 0;
        }

        /// <summary>
        /// Gives null instead of 0, so BuildInvoice can skip rows that have no exchange rate.
        /// </summary>
        private static decimal? ParseNullableDecimal(string value) {
            decimal number;
            return decimal.TryParse((value ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out number) ? number : new decimal?();
        }

        private static decimal RoundMoney(decimal value) {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Returns the first value that is not null or whitespace, otherwise "". The params form
        /// lets Load pass fallbacks inline and BuildInvoice pass arrays.
        /// </summary>
        private static string FirstNonEmpty(params string[] values) {
            return Array.Find(values, v => !string.IsNullOrWhiteSpace(v)) ?? "";
        }

        /// <summary>
        /// A missing column, or a record shorter than the header, gives "" instead of an index
        /// error. The cell is returned trimmed.
        /// </summary>
        private static string Value(string[] row, Dictionary<string, int> columns, string name) {
            int index;
            return columns.TryGetValue(name, out index) && index < row.Length ? (row[index] ?? "").Trim() : "";
        }

        /// <summary>
        /// Splits on commas. Double quotes enclose a field, and two quotes inside them stand for
        /// one. CR, LF or CRLF outside quotes ends a record, so quoted fields may span lines. A
        /// quote inside an unquoted field switches quoting on and is not kept. The encoding comes
        /// from the byte order mark, else UTF-8.
        /// </summary>
        private static List<string[]> ReadCsvRecords(string path) {
            List<string[]> rows = new List<string[]>();
            using (StreamReader reader = new StreamReader(path, Encoding.UTF8, true)) {
                List<string> current = new List<string>();
                StringBuilder field = new StringBuilder();
                bool quoted = false;
                while (true) {
                    int value = reader.Read();
                    if (value < 0) break;
                    char c = (char)value;
                    if (quoted) {
                        if (c == '"') {
                            // A doubled quote is a literal quote; a single quote closes the quoted
                            // part, and later text still joins the same field.
                            if (reader.Peek() == '"') { reader.Read(); field.Append('"'); }
                            else quoted = false;
                        } else field.Append(c);
                    } else if (c == '"') {
                        quoted = true;
                    } else if (c == ',') {
                        current.Add(field.ToString()); field.Length = 0;
                    } else if (c == '\r' || c == '\n') {
                        // CRLF is consumed as one break; otherwise the LF would produce an extra
                        // empty record.
                        if (c == '\r' && reader.Peek() == '\n') reader.Read();
                        current.Add(field.ToString()); field.Length = 0;
                        rows.Add(current.ToArray()); current = new List<string>();
                    } else field.Append(c);
                }
                // Keeps a last record that has no trailing line break; a file ending in a line
                // break adds nothing here.
                if (field.Length > 0 || current.Count > 0) { current.Add(field.ToString()); rows.Add(current.ToArray()); }
            }
            return rows;
        }

        /// <summary>
        /// Creates a missing output directory and overwrites the file. It writes UTF-8 with a byte
        /// order mark, separated by semicolons.
        /// </summary>
        private static void WriteCsv(string outputFile, string[] headers, IEnumerable<string[]> rows) {
            string directory = Path.GetDirectoryName(Path.GetFullPath(outputFile));
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            using (StreamWriter writer = new StreamWriter(outputFile, false, new UTF8Encoding(true))) {
                writer.WriteLine(string.Join(";", headers.Select(EscapeCsv)));
                foreach (string[] row in rows) writer.WriteLine(string.Join(";", row.Select(EscapeCsv)));
            }
        }

        /// <summary>
        /// Every field is quoted and its embedded quotes are doubled, so semicolons and line breaks
        /// in values stay inside one field. Null becomes "".
        /// </summary>
        private static string EscapeCsv(string value) {
            return "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Polish culture gives a comma decimal separator and no grouping, so 1234.5 becomes
        /// "1234,50".
        /// </summary>
        private static string FormatAmount(decimal value) {
            return value.ToString("0.00", CultureInfo.GetCultureInfo("pl-PL"));
        }

        /// <summary>
        /// Shows up to four decimals without trailing zeros, so 2.5000 becomes "2,5".
        /// </summary>
        private static string FormatQuantity(decimal value) {
            return value.ToString("0.####", CultureInfo.GetCultureInfo("pl-PL"));
        }
    }
}
