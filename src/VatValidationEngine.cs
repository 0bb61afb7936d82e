/*
 * Checks and fills in VAT rates on invoice summaries against the seller company's settings (VAT
 * payer, OSS, SME country list) and the receiver's country. For each invoice, Apply works out one
 * expected rate with ExpectedRate and clears any rate and amounts it filled in on an earlier run.
 * It then assigns that rate to blank-rated rows that have a gross amount, checks the amounts and
 * whether the rate fits the country, and sets the invoice's validation state and message. Two
 * static tables, standard rates and allowed rates per country, are shared read-only lookups keyed
 * by two-letter codes, and country codes go through NormalizeCountryCode before lookup. Helpers
 * also supply the SME country picker and a normalised SME country list string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace EppCsvConverter {
    internal static class VatValidationEngine {
        /// <summary>
        /// Standard rate per member state, keyed case-insensitively; its keys also decide which
        /// codes IsEuCountry accepts, so PL counts as EU here. Both EL and GR are present, but
        /// lookups go through NormalizeCountryCode, which turns EL into GR.
        /// </summary>
        private static readonly Dictionary<string, decimal> StandardRates = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase) {
            { "AT", 20m }, { "BE", 21m }, { "BG", 20m }, { "CY", 19m }, { "CZ", 21m }, { "DE", 19m }, { "DK", 25m },
            { "EE", 24m }, { "EL", 24m }, { "GR", 24m }, { "ES", 21m }, { "FI", 25.5m }, { "FR", 20m }, { "HR", 25m },
            { "HU", 27m }, { "IE", 23m }, { "IT", 22m }, { "LT", 21m }, { "LU", 17m }, { "LV", 21m }, { "MT", 18m },
            { "NL", 21m }, { "PL", 23m }, { "PT", 23m }, { "RO", 21m }, { "SE", 25m }, { "SI", 22m }, { "SK", 23m }
        };

        private static readonly Dictionary<string, decimal[]> AllowedRates = BuildAllowedRates();

        /// <summary>
        /// Normalises first, so "de", " De " and "EL" all count; blank or three-letter input
        /// becomes empty and returns false.
        /// </summary>
        public static bool IsEuCountry(string code) {
            return StandardRates.ContainsKey(NormalizeCountryCode(code));
        }

        /// <summary>
        /// Exact decimal comparison with the country's standard rate; unknown or malformed codes
        /// give false.
        /// </summary>
        internal static bool IsStandardRate(string country, decimal rate) {
            decimal standard;
            return StandardRates.TryGetValue(NormalizeCountryCode(country), out standard) && standard == rate;
        }

        /// <summary>
        /// Choices for the SME country list: every member state except Poland, with Polish display
        /// names, sorted by name under the current culture so the order follows that culture's
        /// letter rules.
        /// </summary>
        public static IEnumerable<SmeCountryOption> GetSmeCountryOptions() {
            var options = new[] {
                new SmeCountryOption { Code = "AT", Name = "Austria" }, new SmeCountryOption { Code = "BE", Name = "Belgia" },
                new SmeCountryOption { Code = "BG", Name = "Bułgaria" }, new SmeCountryOption { Code = "HR", Name = "Chorwacja" },
                new SmeCountryOption { Code = "CY", Name = "Cypr" }, new SmeCountryOption { Code = "CZ", Name = "Czechy" },
                new SmeCountryOption { Code = "DK", Name = "Dania" }, new SmeCountryOption { Code = "EE", Name = "Estonia" },
                new SmeCountryOption { Code = "FI", Name = "Finlandia" }, new SmeCountryOption { Code = "FR", Name = "Francja" },
                new SmeCountryOption { Code = "GR", Name = "Grecja" }, new SmeCountryOption { Code = "ES", Name = "Hiszpania" },
                new SmeCountryOption { Code = "NL", Name = "Niderlandy" }, new SmeCountryOption { Code = "IE", Name = "Irlandia" },
                new SmeCountryOption { Code = "LT", Name = "Litwa" }, new SmeCountryOption { Code = "LU", Name = "Luksemburg" },
                new SmeCountryOption { Code = "LV", Name = "Łotwa" }, new SmeCountryOption { Code = "MT", Name = "Malta" },
                new SmeCountryOption { Code = "DE", Name = "Niemcy" }, new SmeCountryOption { Code = "PT", Name = "Portugalia" },
                new SmeCountryOption { Code = "RO", Name = "Rumunia" }, new SmeCountryOption { Code = "SK", Name = "Słowacja" },
                new SmeCountryOption { Code = "SI", Name = "Słowenia" }, new SmeCountryOption { Code = "SE", Name = "Szwecja" },
                new SmeCountryOption { Code = "HU", Name = "Węgry" }, new SmeCountryOption { Code = "IT", Name = "Włochy" }
            };
            return options.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Turns free text into a sorted comma list of EU codes other than PL, e.g. "de; fr, DE,
        /// pl, XX" becomes "DE,FR". Splitting on non-letters can leave empty pieces, which the
        /// length check drops. Because IsEuCountry normalises, "EL" is kept and written as EL, not
        /// GR.
        /// </summary>
        public static string NormalizeCountryCodeList(string value) {
            return string.Join(",", Regex.Split((value ?? "").ToUpperInvariant(), "[^A-Z]+")
                .Where(v => v.Length == 2 && IsEuCountry(v) && v != "PL")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(v => v)
                .ToArray());
        }

        /// <summary>
        /// A null collection is treated as empty; each invoice is validated on its own and its
        /// state overwritten.
        /// </summary>
        public static void Apply(IEnumerable<InvoiceRecord> invoices, WfirmaCompanyRecord company, bool nonEuAsExport) {
            foreach (var invoice in invoices ?? Enumerable.Empty<InvoiceRecord>()) {
                Apply(invoice, company, nonEuAsExport);
            }
        }

        /// <summary>
        /// Picks the single rate blank rows get, in priority order: no company gives empty (nothing
        /// assigned), a non-VAT payer always zw, a missing country empty, non-EU 0% or 23% by the
        /// export setting, an SME country zw, OSS the receiver's standard rate, otherwise Polish
        /// 23%. Example: an OSS company with receiver "de" gets "19%"; the same company with
        /// receiver "PL" gets "23%" from the table.
        /// </summary>
        public static string ExpectedRate(WfirmaCompanyRecord company, string receiverCountryCode, bool nonEuAsExport) {
            if (company == null) return "";
            if (!company.VatPayer) return "zw";
            var country = NormalizeCountryCode(receiverCountryCode);
            if (country.Length == 0) return "";
            if (!IsEuCountry(country)) return nonEuAsExport ? "0%" : "23%";
            if (IsSmeCountry(company, country)) return "zw";
            if (company.Oss) {
                decimal rate;
                if (StandardRates.TryGetValue(country, out rate)) return FormatRate(rate);
            }
            return "23%";
        }

        private static void Apply(InvoiceRecord invoice, WfirmaCompanyRecord company, bool nonEuAsExport) {
            var errors = new List<string>();
            var warnings = new List<string>();
            var expected = ExpectedRate(company, invoice.Receiver.CountryCode, nonEuAsExport);
            foreach (var totals in invoice.VatBreakdown) {
                // A rate and amounts this engine filled in on an earlier run are cleared first, so
                // a later run with other company settings or another receiver country recomputes
                // them from gross instead of keeping the old guess. Source net and VAT stay.
                if (totals.AutoAssigned) {
                    totals.Rate = "";
                    if (totals.AmountsAutoAssigned) {
                        totals.Net = 0m;
                        totals.Vat = 0m;
                        totals.NetAvailable = false;
                        totals.VatAvailable = false;
                    }
                    totals.AutoAssigned = false;
                    totals.AmountsAutoAssigned = false;
                }
                // A row gets a rate only when it has none, has a gross amount to derive from, and
                // an expected rate exists; rows with a source rate keep it and are only checked.
                if (string.IsNullOrWhiteSpace(totals.Rate) && totals.GrossAvailable && !string.IsNullOrWhiteSpace(expected)) AssignRateAndAmounts(totals, expected);
                ValidateAmounts(totals, errors, warnings);
                // Each row is checked against the receiver context; the same error from several
                // rows is merged below.
                ValidateTaxContext(totals.Rate, invoice.Receiver.CountryCode, expected, company, nonEuAsExport, errors);
            }
            if (invoice.VatBreakdown.Count == 0) warnings.Add("brak podsumowania VAT");
            // OSS and SME checks need the receiver's country, so a missing one is reported rather
            // than silently passed.
            if (company != null && (company.Oss || company.Sme) && string.IsNullOrWhiteSpace(invoice.Receiver.CountryCode)) warnings.Add("brak kodu kraju odbiorcy — nie można sprawdzić OSS/SME");
            if (company != null && company.Sme && string.IsNullOrWhiteSpace(company.SmeCountryCodes)) warnings.Add("SME jest aktywne, ale nie wskazano krajów SME");

            // Duplicates are dropped case-insensitively so several rows with the same problem give
            // one message part.
            errors = errors.Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
            warnings = warnings.Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
            // State 3 when any error, 2 when only warnings, 1 when clean; when errors exist,
            // warnings are left out of the message.
            if (errors.Count > 0) {
                invoice.ValidationState = 3;
                invoice.ValidationMessage = "BŁĄD — " + string.Join("; ", errors.ToArray());
            } else {
                if (warnings.Count > 0) {
                    invoice.ValidationState = 2;
                    invoice.ValidationMessage = "UWAGA — " + string.Join("; ", warnings.ToArray());
                } else {
                    invoice.ValidationState = 1;
                    invoice.ValidationMessage = company != null && company.Oss ? "OK — ceny i stawka VAT zgodne z krajem odbiorcy." : "OK — ceny i stawki VAT są spójne.";
                }
            }
        }

        /// <summary>
        /// Marks the rate as auto-assigned so the next Apply can clear it. Amounts are derived only
        /// when net or VAT is missing; both are then recomputed from gross, even one that was
        /// present, and flagged so a later run clears them too. Example: gross 123.00 at "23%"
        /// gives net 123/1.23 = 100.00 and VAT 23.00; "zw" or "0%" takes the else branch, so net
        /// equals gross and VAT is zero.
        /// </summary>
        private static void AssignRateAndAmounts(VatTotals totals, string rate) {
            totals.Rate = rate;
            totals.AutoAssigned = true;
            // Net and VAT given by the source are kept, so they are checked against the rate.
            if (totals.NetAvailable && totals.VatAvailable) return;
            decimal numeric;
            if (TryNumericRate(rate, out numeric) && numeric != 0m) {
                totals.Net = RoundMoney(totals.Gross / (1m + (numeric / 100m)));
                totals.Vat = RoundMoney(totals.Gross - totals.Net);
            } else {
                totals.Net = RoundMoney(totals.Gross);
                totals.Vat = 0m;
            }
            totals.NetAvailable = true;
            totals.VatAvailable = true;
            totals.AmountsAutoAssigned = true;
        }

        /// <summary>
        /// Missing amounts give a warning and skip every other check. Otherwise net plus VAT must
        /// match gross within 0.02 and VAT must match net times rate within 0.05: net 100.00 at 8%
        /// expects 8.00, so 8.04 passes and 8.10 is an error. Exempt codes require VAT within 0.02
        /// of zero; blank or unparsable rates only warn.
        /// </summary>
        private static void ValidateAmounts(VatTotals totals, List<string> errors, List<string> warnings) {
            if (!totals.GrossAvailable || !totals.NetAvailable || !totals.VatAvailable) {
                warnings.Add(string.IsNullOrWhiteSpace(totals.Rate) ? "brak stawki VAT i danych do wyliczenia netto" : "niepełne kwoty netto/VAT/brutto");
                return;
            }
            if (Math.Abs(RoundMoney(totals.Net + totals.Vat - totals.Gross)) > 0.02m) errors.Add("netto + VAT nie jest równe brutto");
            decimal rate;
            if (TryNumericRate(totals.Rate, out rate)) {
                var expectedVat = RoundMoney(totals.Net * rate / 100m);
                if (Math.Abs(expectedVat - totals.Vat) > 0.05m) errors.Add("kwota VAT nie odpowiada stawce " + DisplayRate(totals.Rate));
            } else if (IsExemptRate(totals.Rate)) {
                if (Math.Abs(totals.Vat) > 0.02m) errors.Add("dla stawki " + DisplayRate(totals.Rate) + " kwota VAT powinna wynosić 0");
            } else if (string.IsNullOrWhiteSpace(totals.Rate)) {
                warnings.Add("brak stawki VAT");
            } else {
                warnings.Add("nierozpoznana stawka VAT " + DisplayRate(totals.Rate));
            }
        }

        /// <summary>
        /// Numeric rates match within 0.001, so "5,5%" equals "5.5"; any two exempt codes match
        /// each other, so "np" equals "zw"; anything else is a trimmed case-insensitive text
        /// comparison.
        /// </summary>
        private static bool RatesEqual(string first, string second) {
            decimal a, b;
            if (TryNumericRate(first, out a) && TryNumericRate(second, out b)) return Math.Abs(a - b) < 0.001m;
            if (IsExemptRate(first) && IsExemptRate(second)) return true;
            return string.Equals((first ?? "").Trim(), (second ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first matching case decides: a non-VAT payer needs exactly zw, WDT and EXP markings
        /// need a fitting receiver, SME countries need zw, OSS accepts any rate listed for the
        /// receiver, non-EU receivers need the export or domestic rate, and everything else must be
        /// a Polish rate. Blank rates return at once; ValidateAmounts warns about them. Under OSS a
        /// blank country gives an empty expected rate and no check.
        /// </summary>
        private static void ValidateTaxContext(string actualRate, string receiverCountryCode, string expectedRate, WfirmaCompanyRecord company, bool nonEuAsExport, List<string> errors) {
            if (company == null || string.IsNullOrWhiteSpace(actualRate)) return;
            var country = NormalizeCountryCode(receiverCountryCode);
            // Keeps only letters, digits and underscore, so "wdt." or " W-D-T" compare as WDT.
            var normalized = Regex.Replace((actualRate ?? "").Trim().ToUpperInvariant(), "[^A-Z0-9_]", "");
            if (!company.VatPayer) {
                if (!IsZwRate(actualRate)) errors.Add("klient jest zwolniony z VAT — oczekiwana stawka zw zamiast " + DisplayRate(actualRate));
                return;
            }
            if (normalized == "WDT") {
                // An empty or unknown country fails here too, since IsEuCountry returns false for
                // it.
                if (country == "PL" || !IsEuCountry(country)) errors.Add("oznaczenie WDT wymaga odbiorcy z kraju UE innego niż Polska");
                return;
            }
            if (normalized == "EXP") {
                // With a missing country only the export setting decides, because an empty code is
                // not EU.
                if (IsEuCountry(country) || !nonEuAsExport) errors.Add("oznaczenie EXP wymaga odbiorcy spoza UE i ustawienia eksportu 0%");
                return;
            }
            if (IsSmeCountry(company, country)) {
                if (!IsZwRate(actualRate)) errors.Add("klient korzysta z SME w kraju " + country + " — oczekiwana stawka zw zamiast " + DisplayRate(actualRate));
                return;
            }
            if (company.Oss) {
                if (!string.IsNullOrWhiteSpace(expectedRate) && !IsRateValidForOss(actualRate, receiverCountryCode, expectedRate)) errors.Add("stawka " + DisplayRate(actualRate) + " jest niezgodna z krajem " + country + " (dozwolone: " + AllowedRatesLabel(receiverCountryCode, expectedRate) + ")");
                return;
            }
            // Only a known non-empty non-EU code reaches this branch; an empty country falls
            // through to the Polish rate check.
            if (country.Length > 0 && !IsEuCountry(country)) {
                var expected = nonEuAsExport ? "0%" : "23%";
                if (!RatesEqual(actualRate, expected)) errors.Add("sprzedaż poza UE jest ustawiona jako " + (nonEuAsExport ? "eksport 0%" : "sprzedaż krajowa 23%") + " — stawka " + DisplayRate(actualRate) + " jest niezgodna");
                return;
            }
            if (!IsPolishRate(actualRate)) errors.Add("klient nie korzysta z OSS — stawka " + DisplayRate(actualRate) + " nie jest stawką polską (dozwolone: 23%, 8%, 5%, 0%, zw)");
        }

        /// <summary>
        /// SME never applies to PL or an empty code. The company's list is split on any non-letter
        /// and each piece normalised, so "de, fr" and "DE;FR" both work and "el" matches GR.
        /// </summary>
        internal static bool IsSmeCountry(WfirmaCompanyRecord company, string countryCode) {
            if (company == null || !company.Sme) return false;
            var country = NormalizeCountryCode(countryCode);
            if (country.Length == 0 || country == "PL") return false;
            return Regex.Split(company.SmeCountryCodes ?? "", "[^A-Za-z]+").Select(NormalizeCountryCode).Any(v => v.Equals(country, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Accepts any exempt code, or a numeric rate within 0.001 of the PL entries 23, 8, 5 or 0.
        /// </summary>
        private static bool IsPolishRate(string value) {
            if (IsExemptRate(value)) return true;
            decimal actual;
            decimal[] allowed;
            return TryNumericRate(value, out actual) && AllowedRates.TryGetValue("PL", out allowed) && allowed.Any(rate => Math.Abs(rate - actual) < 0.001m);
        }

        /// <summary>
        /// When the expected rate is exempt, any exempt code passes. Otherwise a numeric rate must
        /// be listed for the country, e.g. 7% passes for DE; a non-numeric rate, or a country
        /// without an entry, falls back to RatesEqual with the expected rate, so "zw" against "19%"
        /// fails.
        /// </summary>
        private static bool IsRateValidForOss(string actualRate, string countryCode, string expectedRate) {
            var country = NormalizeCountryCode(countryCode);
            if (IsExemptRate(expectedRate)) return IsExemptRate(actualRate);
            decimal[] allowed;
            decimal actual;
            if (AllowedRates.TryGetValue(country, out allowed) && TryNumericRate(actualRate, out actual)) return allowed.Any(rate => Math.Abs(rate - actual) < 0.001m);
            return RatesEqual(actualRate, expectedRate);
        }

        /// <summary>
        /// Lists the country's rates for the error text, e.g. FI gives "25.5%, 10%, 13.5%"; a
        /// country without an entry shows the expected rate instead.
        /// </summary>
        private static string AllowedRatesLabel(string countryCode, string fallback) {
            decimal[] allowed;
            return AllowedRates.TryGetValue(NormalizeCountryCode(countryCode), out allowed) ? string.Join(", ", allowed.Select(FormatRate).ToArray()) : fallback;
        }

        /// <summary>
        /// Strips trailing percent signs and turns a decimal comma into a point before parsing with
        /// the invariant culture, so "23%", " 5,5 " and "0" parse while "zw" does not.
        /// </summary>
        private static bool TryNumericRate(string value, out decimal rate) {
            var normalized = (value ?? "").Trim().TrimEnd('%').Replace(',', '.');
            return decimal.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out rate);
        }

        /// <summary>
        /// These codes, compared case-insensitively, count as zero-VAT markings; WDT and EXP are
        /// among them, so amount checks expect zero VAT for those too.
        /// </summary>
        private static bool IsExemptRate(string value) {
            var normalized = (value ?? "").Trim().ToLowerInvariant();
            return normalized == "zw" || normalized == "ex" || normalized == "npo" || normalized == "np" || normalized == "oo" || normalized == "ue" || normalized == "wdt" || normalized == "exp";
        }

        /// <summary>
        /// Stricter than IsExemptRate: only zw itself, ignoring case and outer spaces.
        /// </summary>
        private static bool IsZwRate(string value) {
            return string.Equals((value ?? "").Trim(), "zw", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uppercases, removes every non-letter and maps EL to GR; anything not exactly two letters
        /// becomes empty, e.g. " d-e " gives "DE" and "DEU" gives "".
        /// </summary>
        internal static string NormalizeCountryCode(string value) {
            var normalized = Regex.Replace((value ?? "").Trim().ToUpperInvariant(), "[^A-Z]", "");
            if (normalized == "EL") return "GR";
            return normalized.Length == 2 ? normalized : "";
        }

        /// <summary>
        /// Whole numbers drop decimals and others keep up to two with a point: 20 gives "20%", 25.5
        /// gives "25.5%".
        /// </summary>
        private static string FormatRate(decimal value) {
            return value.ToString(value == decimal.Truncate(value) ? "0" : "0.##", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Every accepted rate per country with the standard rate first; PL is included for the
        /// domestic check and Greece is keyed GR to match normalised codes.
        /// </summary>
        private static Dictionary<string, decimal[]> BuildAllowedRates() {
            var values = new Dictionary<string, decimal[]>(StringComparer.OrdinalIgnoreCase);
            values.Add("AT", new[] { 20m, 10m, 13m });
            values.Add("BE", new[] { 21m, 6m, 12m });
            values.Add("BG", new[] { 20m, 9m });
            values.Add("CY", new[] { 19m, 5m, 9m, 3m });
            values.Add("CZ", new[] { 21m, 12m, 0m });
            values.Add("DE", new[] { 19m, 7m });
            values.Add("DK", new[] { 25m, 0m });
            values.Add("EE", new[] { 24m, 9m });
            values.Add("GR", new[] { 24m, 6m, 13m, 17m, 4m });
            values.Add("ES", new[] { 21m, 10m, 4m });
            values.Add("FI", new[] { 25.5m, 10m, 13.5m });
            values.Add("FR", new[] { 20m, 5.5m, 10m, 2.1m });
            values.Add("HR", new[] { 25m, 5m, 13m });
            values.Add("HU", new[] { 27m, 5m, 18m });
            values.Add("IE", new[] { 23m, 9m, 13.5m });
            values.Add("IT", new[] { 22m, 5m, 10m, 4m });
            values.Add("LT", new[] { 21m, 5m, 12m });
            values.Add("LU", new[] { 17m, 8m, 3m, 14m });
            values.Add("LV", new[] { 21m, 5m, 12m });
            values.Add("MT", new[] { 18m, 5m, 7m, 12m });
            values.Add("NL", new[] { 21m, 9m });
            values.Add("PL", new[] { 23m, 8m, 5m, 0m });
            values.Add("PT", new[] { 23m, 6m, 13m });
            values.Add("RO", new[] { 21m, 11m });
            values.Add("SE", new[] { 25m, 6m, 12m });
            values.Add("SI", new[] { 22m, 5m, 9.5m });
            values.Add("SK", new[] { 23m, 5m, 19m });
            return values;
        }
        /// <summary>
        /// Shows a placeholder for a missing rate in messages.
        /// </summary>
        private static string DisplayRate(string value) { return string.IsNullOrWhiteSpace(value) ? "(brak)" : value.Trim(); }
        /// <summary>
        /// Rounds to cents with halves away from zero, e.g. 0.125 becomes 0.13 and -0.125 becomes
        /// -0.13.
        /// </summary>
        private static decimal RoundMoney(decimal value) { return Math.Round(value, 2, MidpointRounding.AwayFromZero); }
    }
}
