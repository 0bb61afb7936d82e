/*
 * Converts three marketplace CSV order exports into LoadedEpp sets of InvoiceRecord entries, one
 * invoice per order. Each public Load method reads the file through ReadDelimited into raw string
 * rows and finds a header row. It builds a case-insensitive column map with HeaderMap and reads
 * cells only through Value, so missing columns and short rows give empty strings. Rows are grouped
 * by order number, and buyer data comes from an order's first row. Amounts become VatBreakdown
 * entries: net and VAT are derived where a rate is known, otherwise only the gross total is kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EppCsvConverter {
    internal static class MarketplaceCsvConverter {
        /// <summary>
        /// Parsed price cell from LoadEbay; Currency starts as an empty string so the Length checks
        /// there never meet null.
        /// </summary>
        private sealed class MoneyValue {
            public decimal Amount;
            public string Currency = "";
        }

        /// <summary>
        /// Expects two tables stacked in one file: an orders table and, below it, a line-items
        /// table, each found by its leading header cells.
        /// </summary>
        public static LoadedEpp LoadAllegro(string path, string sellerNip) {
            var rows = ReadDelimited(path, ',');
            int ordersHeader = rows.FindIndex(r => HasFirstHeaders(r, "Type", "OrderId", "SellerId", "SellerLogin", "OrderDate", "SellerStatus"));
            int itemsHeader = rows.FindIndex(r => HasFirstHeaders(r, "Type", "OrderId", "LineItemId", "OfferId", "OfferExternalId", "Name"));
            // The order rows are taken as everything between the two header rows, so the items
            // header must come after the orders header.
            if (ordersHeader < 0 || itemsHeader <= ordersHeader) throw new InvalidDataException("Plik Allegro nie zawiera obu wymaganych tabel zamówień i pozycji.");
            var oHeader = HeaderMap(rows[ordersHeader]);
            var iHeader = HeaderMap(rows[itemsHeader]);
            var orders = rows.Skip(ordersHeader + 1).Take(itemsHeader - ordersHeader - 1)
                .Where(r => Value(r, oHeader, "Type").Equals("order", StringComparison.OrdinalIgnoreCase)).ToList();
            // Line items are indexed by OrderId, ignoring case, so each order can look up its
            // items in one step.
            var itemsByOrder = rows.Skip(itemsHeader + 1)
                .Where(r => Value(r, iHeader, "Type").Equals("lineItem", StringComparison.OrdinalIgnoreCase))
                .GroupBy(r => Value(r, iHeader, "OrderId"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            var result = new LoadedEpp { FormatVersion = "Allegro CSV", CodePage = 65001 };
            foreach (var o in orders) {
                string id = Value(o, oHeader, "OrderId");
                // Orders without an id are skipped instead of producing an invoice with an empty
                // number.
                if (id.Length == 0) continue;
                List<string[]> items;
                // An order with no line items still yields an invoice, but with an empty rate list
                // it falls to the gross-only branch below.
                if (!itemsByOrder.TryGetValue(id, out items)) items = new List<string[]>();
                string country = First(Value(o, oHeader, "InvoiceCountry"), Value(o, oHeader, "BuyerCountryCode")).ToUpperInvariant();
                // Prefers invoice data over buyer data and falls back to the literal "Osoba
                // fizyczna" when every name cell is blank.
                string name = First(Value(o, oHeader, "InvoiceCompanyName"), Value(o, oHeader, "InvoiceName"), Value(o, oHeader, "BuyerCompany"), Value(o, oHeader, "BuyerName"), "Osoba fizyczna");
                var inv = new InvoiceRecord {
                    Type = "ALLEGRO", InvoiceNumber = id,
                    SourceStatus = Value(o, oHeader, "SellerStatus"),
                    IssueDate = ParseDate(Value(o, oHeader, "OrderDate")),
                    SaleDate = ParseDate(Value(o, oHeader, "OrderDate")),
                    Currency = Value(o, oHeader, "TotalToPayCurrency").ToUpperInvariant(),
                    Seller = new EppConverter.Party { Name = Value(o, oHeader, "SellerLogin"), Nip = sellerNip ?? "" },
                    Receiver = new EppConverter.Party {
                        Name = name, Nip = NormalizeTaxId(Value(o, oHeader, "InvoiceTaxId"), country),
                        Street = First(Value(o, oHeader, "InvoiceStreet"), Value(o, oHeader, "BuyerAddress"), "Brak"),
                        PostalCode = First(Value(o, oHeader, "InvoiceZipCode"), Value(o, oHeader, "BuyerZip")),
                        City = First(Value(o, oHeader, "InvoiceCity"), Value(o, oHeader, "BuyerCity")),
                        CountryCode = country, Country = VtrConverter.CountryName(country)
                    }
                };
                decimal total = ParseDecimal(Value(o, oHeader, "TotalToPayAmount"));
                // Collects the distinct non-blank TaxRate values of the order's items to decide
                // whether the total can be split.
                var rates = items.Select(i => Value(i, iHeader, "TaxRate")).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                decimal taxRate;
                // The split happens only when all items share exactly one parseable rate. Example:
                // total 123.00 at rate 23 gives net 123 / 1.23 = 100.00 and VAT 23.00. Mixed,
                // missing or unparseable rates leave only the gross, with NetAvailable and
                // VatAvailable false.
                if (rates.Count == 1 && decimal.TryParse(rates[0], NumberStyles.Any, CultureInfo.InvariantCulture, out taxRate)) {
                    decimal net = RoundMoney(total / (1 + taxRate / 100));
                    inv.VatBreakdown.Add(new VatTotals { Rate = FormatRate(taxRate), Net = net, Vat = RoundMoney(total - net), Gross = total });
                } else inv.VatBreakdown.Add(new VatTotals { Rate = "", NetAvailable = false, VatAvailable = false, Gross = total });
                result.Invoices.Add(inv);
            }
            // An export with tables but no usable order is rejected, not returned as an empty set.
            if (result.Invoices.Count == 0) throw new InvalidDataException("W pliku Allegro nie znaleziono zamówień.");
            return result;
        }

        public static LoadedEpp LoadEbay(string path, string sellerNip) {
            var rows = ReadDelimited(path, ',');
            // The header row is the first row that holds both the order-number and the sale-price
            // column, wherever it sits.
            int headerIndex = rows.FindIndex(r => r.Any(v => v.Equals("Nr zamówienia", StringComparison.OrdinalIgnoreCase)) && r.Any(v => v.Equals("Cena sprzedaży", StringComparison.OrdinalIgnoreCase)));
            if (headerIndex < 0) throw new InvalidDataException("Nie znaleziono nagłówka danych eBay w drugim wierszu pliku.");
            var header = HeaderMap(rows[headerIndex]);
            // Only rows whose order number has the shape 12-34567-89012 are kept, which drops
            // every other row that is not an order line.
            var details = rows.Skip(headerIndex + 1).Where(r => Regex.IsMatch(Value(r, header, "Nr zamówienia"), @"^\d{2}-\d{5}-\d{5}$")).ToList();
            var result = new LoadedEpp { FormatVersion = "eBay CSV", CodePage = 65001 };
            foreach (var g in details.GroupBy(r => Value(r, header, "Nr zamówienia"), StringComparer.OrdinalIgnoreCase)) {
                var first = g.First();
                var saleValues = g.Select(r => ParseMoney(Value(r, header, "Cena sprzedaży"))).ToList();
                var shippingValues = g.Select(r => ParseMoney(Value(r, header, "Wysyłka i obsługa"))).ToList();
                // The invoice currency is the first non-empty currency among the sale values, then
                // the shipping values, or empty when none is tagged.
                string currency = saleValues.Concat(shippingValues).Select(m => m.Currency).FirstOrDefault(v => v.Length > 0) ?? "";
                // Only amounts that are untagged or in the chosen currency are summed. Example:
                // sales "EU €10,00" and "EU €5,00" plus shipping "EU €2,50" give 17.50 EUR.
                decimal total = saleValues.Where(m => m.Currency.Length == 0 || m.Currency == currency).Sum(m => m.Amount)
                    + shippingValues.Where(m => m.Currency.Length == 0 || m.Currency == currency).Sum(m => m.Amount);
                string country = First(Value(first, header, "Kraj kupującego"), Value(first, header, "Kraj odbiorcy"));
                string code = CountryCodeFromName(country);
                var inv = new InvoiceRecord {
                    Type = "EBAY", InvoiceNumber = g.Key,
                    IssueDate = g.Select(r => ParseEbayDate(Value(r, header, "Data sprzedaży"))).Where(v => v.HasValue).Select(v => v.Value).OrderBy(v => v).Cast<DateTime?>().FirstOrDefault(),
                    SaleDate = g.Select(r => ParseEbayDate(Value(r, header, "Data sprzedaży"))).Where(v => v.HasValue).Select(v => v.Value).OrderBy(v => v).Cast<DateTime?>().FirstOrDefault(),
                    Currency = currency,
                    Seller = new EppConverter.Party { Nip = sellerNip ?? "" },
                    Receiver = new EppConverter.Party {
                        Name = First(Value(first, header, "Imię i nazwisko kupującego"), Value(first, header, "Nazwa kupującego"), "Osoba fizyczna"),
                        Nip = NormalizeTaxId(Value(first, header, "Wartość identyfikatora podatkowego kupującego"), code),
                        Street = JoinAddress(Value(first, header, "Adres kupującego"), Value(first, header, "Adres kupującego (cd.)")),
                        City = Value(first, header, "Miejscowość kupującego"),
                        PostalCode = Value(first, header, "Kod pocztowy kupującego"),
                        Country = VtrConverter.CountryName(code), CountryCode = code
                    }
                };
                if (string.IsNullOrWhiteSpace(inv.Receiver.Street)) inv.Receiver.Street = "Brak";
                // No rate is known for these orders, so only the rounded gross total is recorded.
                inv.VatBreakdown.Add(new VatTotals { Rate = "", NetAvailable = false, VatAvailable = false, Gross = RoundMoney(total) });
                result.Invoices.Add(inv);
            }
            if (result.Invoices.Count == 0) throw new InvalidDataException("W pliku eBay nie znaleziono zamówień.");
            return result;
        }

        public static LoadedEpp LoadKaufland(string path, string sellerNip) {
            // Semicolon-delimited, with the header expected in the first row.
            var rows = ReadDelimited(path, ';');
            if (rows.Count < 2) throw new InvalidDataException("Plik Kaufland nie zawiera danych.");
            var header = HeaderMap(rows[0]);
            RequireHeaders(header, "order_number", "price", "vat", "date_inserted");
            // Rows without an order number are dropped before grouping.
            var details = rows.Skip(1).Where(r => Value(r, header, "order_number").Length > 0).ToList();
            var result = new LoadedEpp { FormatVersion = "Kaufland CSV", CodePage = 65001 };
            foreach (var g in details.GroupBy(r => Value(r, header, "order_number"), StringComparer.OrdinalIgnoreCase)) {
                var first = g.First();
                // Billing columns are used when any of company name, first name or street is
                // filled; otherwise every receiver field comes from the shipping columns.
                var prefix = string.IsNullOrWhiteSpace(First(Value(first, header, "billing.company_name"), Value(first, header, "billing.first_name"), Value(first, header, "billing.street"))) ? "shipping." : "billing.";
                string country = Value(first, header, prefix + "country").ToUpperInvariant();
                var inv = new InvoiceRecord {
                    Type = "KAUFLAND", InvoiceNumber = g.Key,
                    IssueDate = g.Select(r => ParseDate(Value(r, header, "date_inserted"))).Where(v => v.HasValue).Select(v => v.Value).OrderBy(v => v).Cast<DateTime?>().FirstOrDefault(),
                    Currency = CurrencyForStorefront(Value(first, header, "Storefront")),
                    Seller = new EppConverter.Party { Nip = sellerNip ?? "" },
                    Receiver = new EppConverter.Party {
                        Name = First(Value(first, header, prefix + "company_name"), JoinAddress(Value(first, header, prefix + "first_name"), Value(first, header, prefix + "last_name")), "Osoba fizyczna"),
                        Street = JoinAddress(Value(first, header, prefix + "street"), Value(first, header, prefix + "house_number"), Value(first, header, prefix + "additional_field")),
                        PostalCode = Value(first, header, prefix + "postcode"), City = Value(first, header, prefix + "city"),
                        CountryCode = country, Country = VtrConverter.CountryName(country)
                    }
                };
                // Both dates come from the earliest date_inserted of the order.
                inv.SaleDate = inv.IssueDate;
                var deliveryParty = new EppConverter.Party {
                    Street = JoinAddress(Value(first, header, "shipping.street"), Value(first, header, "shipping.house_number"), Value(first, header, "shipping.additional_field")),
                    PostalCode = Value(first, header, "shipping.postcode"),
                    City = Value(first, header, "shipping.city"),
                    CountryCode = Value(first, header, "shipping.country")
                };
                // A delivery address is attached only when the shipping street, postcode or city
                // holds something.
                if (deliveryParty.Street.Length > 0 || deliveryParty.PostalCode.Length > 0 || deliveryParty.City.Length > 0) inv.DeliveryAddress = deliveryParty.FormatPostalAddress();
                if (string.IsNullOrWhiteSpace(inv.Receiver.Street)) inv.Receiver.Street = "Brak";
                // Rows are grouped by their exact vat cell text, giving one VatBreakdown entry per
                // distinct rate.
                foreach (var rowsByVat in g.GroupBy(r => Value(r, header, "vat"))) {
                    // Prices are in hundredths, so "12300" becomes 123.00. With vat "23" that
                    // gives net 100.00 and VAT 23.00. A vat cell that does not parse counts as
                    // rate 0, so net equals gross.
                    decimal gross = rowsByVat.Sum(r => ParseDecimal(Value(r, header, "price")) / 100);
                    decimal rate = ParseDecimal(rowsByVat.Key);
                    decimal net = RoundMoney(gross / (1 + rate / 100));
                    inv.VatBreakdown.Add(new VatTotals { Rate = FormatRate(rate), Net = net, Vat = RoundMoney(gross - net), Gross = RoundMoney(gross) });
                }
                result.Invoices.Add(inv);
            }
            if (result.Invoices.Count == 0) throw new InvalidDataException("W pliku Kaufland nie znaleziono zamówień.");
            return result;
        }

        /// <summary>
        /// Reads the whole file into rows of cells, with the encoding taken from a byte order mark
        /// or else UTF-8. Quoted cells may hold the delimiter and line breaks, and a doubled quote
        /// inside quotes is one literal quote.
        /// </summary>
        private static List<string[]> ReadDelimited(string path, char delimiter) {
            var result = new List<string[]>();
            using (var r = new StreamReader(path, Encoding.UTF8, true)) {
                var row = new List<string>(); var cell = new StringBuilder(); bool quoted = false;
                int c;
                while ((c = r.Read()) >= 0) {
                    char ch = (char)c;
                    if (quoted) {
                        // A quote followed by another quote is an escaped quote; a single one ends
                        // the quoted part.
                        if (ch == '"') { if (r.Peek() == '"') { r.Read(); cell.Append('"'); } else quoted = false; }
                        else cell.Append(ch);
                    } else if (ch == '"') quoted = true;
                    else if (ch == delimiter) { row.Add(cell.ToString()); cell.Length = 0; }
                    else if (ch == '\r' || ch == '\n') {
                        // CRLF is consumed as one line end, so Windows files do not gain blank
                        // rows between records. A blank line still yields a row with one empty
                        // cell.
                        if (ch == '\r' && r.Peek() == '\n') r.Read();
                        row.Add(cell.ToString()); cell.Length = 0; result.Add(row.ToArray()); row = new List<string>();
                    } else cell.Append(ch);
                }
                // Flushes the last row when the file does not end with a line break.
                if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); result.Add(row.ToArray()); }
            }
            return result;
        }

        /// <summary>
        /// Maps trimmed header names to column indexes, ignoring case. Blank names are skipped, and
        /// for duplicate names the leftmost column wins.
        /// </summary>
        private static Dictionary<string, int> HeaderMap(string[] row) {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < row.Length; i++) {
                // Removes a stray U+FEFF so the first header still matches when a byte order mark
                // reaches the cell text.
                string key = (row[i] ?? "").Trim().TrimStart('\uFEFF');
                if (key.Length > 0 && !result.ContainsKey(key)) result.Add(key, i);
            }
            return result;
        }

        /// <summary>
        /// True only when the row begins with the expected names in order, ignoring case and
        /// surrounding spaces; extra columns after them are allowed.
        /// </summary>
        private static bool HasFirstHeaders(string[] row, params string[] expected) {
            if (row == null || row.Length < expected.Length) return false;
            for (int i = 0; i < expected.Length; i++) if (!String.Equals((row[i] ?? "").Trim().TrimStart('\uFEFF'), expected[i], StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        private static void RequireHeaders(Dictionary<string, int> header, params string[] names) {
            string missing = names.FirstOrDefault(n => !header.ContainsKey(n));
            if (missing != null) throw new InvalidDataException("Brak wymaganej kolumny „" + missing + "”.");
        }

        /// <summary>
        /// Returns the trimmed cell, or an empty string when the column is unknown or the row is
        /// too short, so callers never check for null.
        /// </summary>
        private static string Value(string[] row, Dictionary<string, int> header, string name) {
            int i;
            return header.TryGetValue(name, out i) && i < row.Length ? (row[i] ?? "").Trim() : "";
        }
        /// <summary>
        /// Returns the first non-blank argument, or an empty string when all are blank.
        /// </summary>
        private static string First(params string[] values) { return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? ""; }
        /// <summary>
        /// Joins the non-blank parts with single spaces, for example "ul. Lipowa", "" and "5" give
        /// "ul. Lipowa 5".
        /// </summary>
        private static string JoinAddress(params string[] values) { return string.Join(" ", values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).ToArray()).Trim(); }
        private static decimal ParseDecimal(string value) {
            decimal result;
            // Unparseable or empty text becomes 0 instead of throwing.
            return decimal.TryParse((value ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0;
        }
        /// <summary>
        /// Midpoint values round away from zero, so 2.345 becomes 2.35.
        /// </summary>
        private static decimal RoundMoney(decimal value) { return Math.Round(value, 2, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Whole rates print without decimals and others with at most two: 23 gives "23%", 8.00
        /// gives "8%", 5.5 gives "5.5%".
        /// </summary>
        private static string FormatRate(decimal value) { return value.ToString(value == decimal.Truncate(value) ? "0" : "0.##", CultureInfo.InvariantCulture) + "%"; }

        private static DateTime? ParseDate(string value) {
            string s = (value ?? "").Trim();
            DateTime result;
            // Tries a leading yyyy-MM-dd first, so "2024-03-15 10:22:00" gives 15 March 2024 with
            // the time dropped.
            if (s.Length >= 10 && DateTime.TryParseExact(s.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result)) return result.Date;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out result) ? result.Date : (DateTime?)null;
        }
        /// <summary>
        /// Reads month-day-year dates with Polish month abbreviations, for example "lut-05-24"
        /// becomes 5 February 2024.
        /// </summary>
        private static DateTime? ParseEbayDate(string value) {
            var match = Regex.Match((value ?? "").Trim().ToLowerInvariant(), @"^(sty|lut|mar|kwi|maj|cze|lip|sie|wrz|paź|lis|gru)-(\d{1,2})-(\d{2,4})$");
            // Text of another shape is passed unchanged to ParseDate.
            if (!match.Success) return ParseDate(value);
            var months = new[] { "sty", "lut", "mar", "kwi", "maj", "cze", "lip", "sie", "wrz", "paź", "lis", "gru" };
            int month = Array.IndexOf(months, match.Groups[1].Value) + 1;
            int day = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            int year = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            // Two-digit years are placed in the 2000s.
            if (year < 100) year += 2000;
            // A day that does not exist in that month, such as "lut-30-24", gives null instead of
            // an exception.
            try { return new DateTime(year, month, day); } catch { return null; }
        }

        private static MoneyValue ParseMoney(string value) {
            string raw = (value ?? "").Trim();
            string upper = raw.ToUpperInvariant();
            // The multi-character markers are checked before the bare € and £ signs, so "EU €" and
            // "GB £" settle the currency first. Unmatched text leaves the currency empty.
            string currency = upper.Contains("EU €") ? "EUR" : upper.Contains("US $") ? "USD" : upper.Contains("GB £") ? "GBP" : upper.Contains("C $") ? "CAD" : upper.Contains("AU $") ? "AUD" : upper.Contains("€") ? "EUR" : upper.Contains("£") ? "GBP" : "";
            // Takes the first run of digits with its grouping and decimal marks, plus a leading
            // minus if present.
            var match = Regex.Match(raw, @"-?[0-9][0-9 .,'’]*");
            decimal amount = 0;
            if (match.Success) {
                string n = match.Value.Replace(" ", "").Replace("'", "").Replace("’", "");
                int comma = n.LastIndexOf(','), dot = n.LastIndexOf('.'), sep = Math.Max(comma, dot);
                // The last comma or dot counts as the decimal point and all earlier ones are
                // dropped. Example: "1,234.50" becomes "1234.50" and "12,50" becomes "12.50". If
                // parsing fails, the amount stays 0.
                if (sep >= 0) n = Regex.Replace(n.Substring(0, sep), @"[.,]", "") + "." + Regex.Replace(n.Substring(sep + 1), @"[.,]", "");
                decimal.TryParse(n, NumberStyles.Any, CultureInfo.InvariantCulture, out amount);
            }
            return new MoneyValue { Currency = currency, Amount = amount };
        }

        private static string NormalizeTaxId(string value, string countryCode) {
            // Removes any "PL NIP" style prefix, in any case and with spaces or underscores,
            // before the country check.
            string id = Regex.Replace(value ?? "", @"(?i)PL[_ ]*NIP", "").Trim();
            // A leading "PL" is stripped only for Polish buyers, so "PL1234567890" becomes
            // "1234567890". Foreign ids keep their prefix.
            if (countryCode.Equals("PL", StringComparison.OrdinalIgnoreCase) && id.StartsWith("PL", StringComparison.OrdinalIgnoreCase)) id = id.Substring(2).Trim();
            return id;
        }

        private static string CountryCodeFromName(string name) {
            var codes = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase) {
                {"Polska","PL"},{"Niemcy","DE"},{"Stany Zjednoczone Ameryki","US"},{"Stany Zjednoczone","US"},{"USA","US"},{"Kanada","CA"},
                {"Wielka Brytania","GB"},{"Zjednoczone Królestwo","GB"},{"Austria","AT"},{"Włochy","IT"},{"Francja","FR"},{"Słowenia","SI"},
                {"Hiszpania","ES"},{"Holandia","NL"},{"Belgia","BE"},{"Czechy","CZ"},{"Słowacja","SK"},{"Szwecja","SE"},{"Dania","DK"},
                {"Finlandia","FI"},{"Irlandia","IE"},{"Portugalia","PT"},{"Rumunia","RO"},{"Węgry","HU"},{"Szwajcaria","CH"},{"Norwegia","NO"},{"Australia","AU"}
            };
            string code;
            // Maps a Polish country name to its code, ignoring case. Unknown names are returned
            // trimmed and uppercased, so a cell that already holds "de" becomes "DE".
            return codes.TryGetValue((name ?? "").Trim(), out code) ? code : (name ?? "").Trim().ToUpperInvariant();
        }

        private static string CurrencyForStorefront(string storefront) {
            string value = (storefront ?? "").Trim().ToUpperInvariant();
            // PL maps to PLN and CZ to CZK; any other or empty storefront value gives EUR.
            if (value == "PL") return "PLN"; if (value == "CZ") return "CZK"; return "EUR";
        }
    }
}
