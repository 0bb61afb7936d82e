/*
 * Turns imported sales records into XML request bodies for creating income documents in wFirma.
 * PrepareBatch drops PF records, merges Amazon VTR rows that share a type and number, and runs
 * VatValidationEngine on them. It then passes each resulting document to PrepareInvoice, which
 * checks it and picks a VAT procedure (domestic, WDT, export, SME or OSS). BuildInvoiceXml writes
 * the request using the company's VAT code matrix, where each rate group must resolve to exactly
 * one code id. A failure on one document is recorded in the batch's error list and does not stop
 * the others; SetStatus later copies a send result back onto every source row of a document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace EppCsvConverter
{
    /// <summary>Firma wFirma z polami wymaganymi dla VAT.</summary>
    internal sealed class WfirmaCompanyRecord
    {
        public string Id = "";
        public string Name = "";
        public string Nip = "";
        public string Tax = "";
        public bool VatPayer;
        public bool Oss;
        public bool Sme;
        public string SmeCountryCodes = "";

        /// <summary>
        /// Maps the known tax register codes to short labels, matching case-insensitively. A blank
        /// value shows "Brak danych" and any other value is shown unchanged.
        /// </summary>
        public string TaxLabel => Tax.Equals("taxregister", StringComparison.OrdinalIgnoreCase) ? "KPiR"
            : Tax.Equals("lumpregister", StringComparison.OrdinalIgnoreCase) ? "Ryczałt"
            : Tax.Equals("ledger_register", StringComparison.OrdinalIgnoreCase) ? "KH"
            : string.IsNullOrWhiteSpace(Tax) ? "Brak danych" : Tax;

        public string VatPayerLabel => VatPayer ? "Tak" : "Nie (Zwolniony)";
    }

    internal sealed class WfirmaDeclarationCountry
    {
        public string Id = "";
        public string Name = "";
        public string Code = "";
    }

    internal sealed class WfirmaVatCodeRecord
    {
        public string Id = "";
        public string Code = "";
        public string Rate = "";
        public string CountryId = "";
        public string CountryName = "";
        public string CountryCode = "";
    }

    internal sealed class WfirmaVatMatrixRow
    {
        public string CountryId = "";
        public string CountryName = "";
        public string CountryCode = "";
        public string VatId = "";
        public string VatCode = "";
        public string Rate = "";
    }

    internal sealed class WfirmaPreparedBatch
    {
        /// <summary>
        /// Documents that passed all checks, each with its request XML already built.
        /// </summary>
        public readonly List<WfirmaPreparedInvoice> Items = new List<WfirmaPreparedInvoice>();
        /// <summary>
        /// One message per rejected document, each prefixed with its invoice number or "(brak
        /// numeru)".
        /// </summary>
        public readonly List<string> Errors = new List<string>();
    }

    internal sealed class WfirmaApiDisplayResult
    {
        public int State;
        public string Message = "";
        public string InvoiceId = "";
    }

    /// <summary>Dokument gotów do wysyłki, wraz z wiersami źródłowymi po scaleniu VTR Amazon.</summary>
    internal sealed class WfirmaPreparedInvoice
    {
        /// <summary>
        /// First source row of the document; for a merged VTR document the remaining rows are in
        /// AdditionalRows.
        /// </summary>
        public InvoiceRecord Source;
        public readonly List<InvoiceRecord> AdditionalRows = new List<InvoiceRecord>();
        public string CompanyId = "";
        public string FullNumber = "";
        public string Procedure = "";
        public string ProcedureLabel = "";
        public string RequestXml = "";

        /// <summary>
        /// Writes the same state, wFirma id and message to the main row and to every merged VTR
        /// row. Without this, the merged rows would keep their old status even though the combined
        /// document was sent.
        /// </summary>
        public void SetStatus(int state, string invoiceId, string message)
        {
            foreach (InvoiceRecord row in new[] { Source }.Concat(AdditionalRows))
            {
                row.ApiSendState = state;
                row.WfirmaInvoiceId = invoiceId;
                row.ApiSendMessage = message;
            }
        }
    }

    internal sealed class WfirmaInvoiceSendResult
    {
        public string InvoiceId = "";
        public string FullNumber = "";
        public string ResponseXml = "";
    }

    internal sealed class WfirmaInvoiceLookupResult
    {
        public bool Exists;
        public string InvoiceId = "";
        public string FullNumber = "";
    }

    internal static class WfirmaInvoiceApi
    {
        /// <summary>Zwraca klucz Amazon VTR grupujący stawki jednego dokumentu.</summary>
        internal static string VtrDocumentKey(InvoiceRecord invoice)
        {
            // Only the exact upper-case types SALE and REFUND get a key; for example, type SALE
            // with number " INV-7 " gives "SALE|INV-7". Any other type, or a blank number, gives
            // null, which means the record is not grouped.
            return (invoice.Type == "SALE" || invoice.Type == "REFUND") && !string.IsNullOrWhiteSpace(invoice.InvoiceNumber) ? invoice.Type + "|" + invoice.InvoiceNumber.Trim() : null;
        }

        public static WfirmaPreparedBatch PrepareBatch(IEnumerable<InvoiceRecord> invoices, WfirmaCompanyRecord company,
                                                        IEnumerable<WfirmaVatMatrixRow> matrix, bool nonEuAsExport,
                                                        bool includeDocumentType, OssEvidence[] ossEvidence = null)
        {
            WfirmaPreparedBatch batch = new WfirmaPreparedBatch();
            // A null matrix or null invoice list is treated as empty rather than failing.
            List<WfirmaVatMatrixRow> rates = (matrix ?? Enumerable.Empty<WfirmaVatMatrixRow>()).ToList();
            List<InvoiceRecord> availableInvoices = (invoices ?? Enumerable.Empty<InvoiceRecord>())
                .Where(i => !string.Equals(i.Type, "PF", StringComparison.OrdinalIgnoreCase)).ToList();
            // Groups every VTR-eligible row by key, ignoring case; within a group the rows keep
            // their input order.
            ILookup<string, InvoiceRecord> vtrRows = availableInvoices
                .Where(i => VtrDocumentKey(i) != null).ToLookup(VtrDocumentKey, StringComparer.OrdinalIgnoreCase);
            // Holds the VTR keys already turned into a document, so later rows of the same group
            // are skipped.
            HashSet<string> handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Holds the full numbers already in this batch, compared without regard to case.
            HashSet<string> outputNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (InvoiceRecord invoice in availableInvoices)
            {
                try
                {
                    string groupKey = VtrDocumentKey(invoice);
                    // The first row of a group claims the key; every later row with the same key
                    // is skipped here, because its amounts are already part of the group's
                    // document.
                    if (groupKey != null && !handled.Add(groupKey)) continue;

                    // Jeden dokument mimo rozdziału rekordu na wiele stawek.
                    List<InvoiceRecord> allPartRows = groupKey == null
                        ? new List<InvoiceRecord> { invoice } : vtrRows[groupKey].ToList();
                    // Validation runs on all rows of the group before merging, so a problem on any
                    // rate row rejects the whole document.
                    VatValidationEngine.Apply(allPartRows, company, nonEuAsExport);
                    InvoiceRecord blocked = allPartRows.FirstOrDefault(row => row.ValidationState == 3);
                    if (blocked != null) throw new InvalidOperationException(blocked.ValidationMessage);
                    // A single row is used as is. Several rows are combined into one record, and
                    // Single throws if the merge does not give exactly one, which turns the case
                    // into a batch error.
                    InvoiceRecord prepared = allPartRows.Count == 1 ? invoice
                        : EppAccountingExport.CombineVtrRates(allPartRows).Single();
                    WfirmaPreparedInvoice item = PrepareInvoice(prepared, company, rates, nonEuAsExport, includeDocumentType, ossEvidence);
                    // The number is checked after prefixing, so "FS 1" and a plain "1" with type
                    // FS collide once includeDocumentType is on.
                    if (!outputNumbers.Add(item.FullNumber)) throw new InvalidOperationException("w paczce jest więcej niż jeden dokument o tym numerze");
                    item.Source = invoice;
                    // The first row is the one this loop is on, so Skip(1) leaves only the other
                    // rows of the group.
                    item.AdditionalRows.AddRange(allPartRows.Skip(1));
                    batch.Items.Add(item);
                }
                catch (Exception ex)
                {
                    // Any exception, including validation and VAT code lookup failures, becomes a
                    // readable error line, and the loop carries on with the next record.
                    batch.Errors.Add((string.IsNullOrWhiteSpace(invoice.InvoiceNumber) ? "(brak numeru)" : invoice.InvoiceNumber) + ": " + ex.Message);
                }
            }
            return batch;
        }

        /// <summary>
        /// Each check below throws with a Polish message meant for the batch error list. The order
        /// matters: basic data comes first, then the amount rules, then the procedure and its
        /// rules, and only after that is the XML built.
        /// </summary>
        internal static WfirmaPreparedInvoice PrepareInvoice(InvoiceRecord invoice, WfirmaCompanyRecord company,
                                                             IList<WfirmaVatMatrixRow> matrix, bool nonEuAsExport,
                                                             bool includeDocumentType, OssEvidence[] ossEvidence = null)
        {
            if (invoice == null) throw new InvalidOperationException("brak danych dokumentu");
            if (company == null || string.IsNullOrWhiteSpace(company.Id)) throw new InvalidOperationException("brak ID dopasowanej firmy wFirma");
            string sourceType = (invoice.Type ?? "").Trim().ToUpperInvariant();
            // For an empty type the message shows "nieznany" instead of an empty pair of brackets.
            if (IsUnsupportedType(sourceType)) throw new InvalidOperationException("ten typ dokumentu wymaga innego mechanizmu niż „Inny przychód” (" + (sourceType.Length == 0 ? "nieznany" : sourceType) + ")");
            if (!invoice.IssueDate.HasValue) throw new InvalidOperationException("brak daty wystawienia");
            if (string.IsNullOrWhiteSpace(invoice.InvoiceNumber)) throw new InvalidOperationException("brak numeru dokumentu");
            // A VTR number holding " | " means the row covers several invoices, so it cannot
            // become a single document.
            if (VtrDocumentKey(invoice) != null && invoice.InvoiceNumber.Contains(" | ")) throw new InvalidOperationException("wiersz Amazon VTR obejmuje kilka numerów faktur; sprawdź raport źródłowy");
            if (invoice.VatBreakdown.Count == 0) throw new InvalidOperationException("brak pozycji lub podsumowania VAT");
            if (invoice.VatBreakdown.Any(v => !v.NetAvailable || !v.VatAvailable || !v.GrossAvailable)) throw new InvalidOperationException("brak kwoty netto, VAT lub brutto dla co najmniej jednej stawki");
            // A record is a correction if it has one of the correction types or names a corrected
            // invoice, whatever its type.
            bool isCorrection = sourceType == "KOR" || sourceType == "REFUND" || sourceType == "KFS" || sourceType == "KFV" || sourceType == "KRS" || sourceType == "KFM" || !string.IsNullOrWhiteSpace(invoice.CorrectedInvoiceNumber);
            // Only a sale needs a positive gross. A correction may be negative but must change at
            // least one amount.
            if (!isCorrection && invoice.Gross <= 0) throw new InvalidOperationException("wartość brutto sprzedaży musi być większa od zera");
            if (isCorrection && invoice.VatBreakdown.All(v => v.Net == 0 && v.Vat == 0 && v.Gross == 0)) throw new InvalidOperationException("korekta nie zawiera zmian w kwotach");

            // The receiver's country drives the procedure, so a record without a two-letter code
            // is rejected here.
            string country = VatValidationEngine.NormalizeCountryCode(invoice.Receiver.CountryCode);
            if (country.Length == 0) throw new InvalidOperationException("brak dwuliterowego kodu kraju odbiorcy");
            string procedure = DetermineProcedure(invoice, company, country, nonEuAsExport);
            // In the OSS edition only Fakturownia OSS consumer documents are accepted. They need a
            // seller NIP matching the target company, an OSS procedure, no receiver NIP, explicit
            // rates, a currency and valid evidence.
            if (OssEdition.Enabled)
            {
                if (!OssEdition.IsInvoice(invoice)) throw new InvalidOperationException("można wysłać tylko dokument OSS z Fakturowni");
                if (OssEdition.MatchCompany(new[] { invoice }, new[] { company }) == null) throw new InvalidOperationException("NIP sprzedawcy jest niezgodny z firmą docelową");
                if (procedure != "OSS") throw new InvalidOperationException("sprawdź ustawienia OSS w BR wFirma i kraj oraz dane odbiorcy");
                if (!string.IsNullOrWhiteSpace(NormalizeContractorNip(invoice.Receiver.Nip, country))) throw new InvalidOperationException("sprawdź NIP odbiorcy; wysyłka OSS dotyczy sprzedaży konsumenckiej");
                if (invoice.VatBreakdown.Any(v => v.AutoAssigned || string.IsNullOrWhiteSpace(v.Rate))) throw new InvalidOperationException("stawka VAT OSS musi pochodzić z dokumentu w Fakturowni");
                if (string.IsNullOrWhiteSpace(invoice.Currency)) throw new InvalidOperationException("brak waluty dokumentu OSS w Fakturowni");
                OssEvidence.Validate(ossEvidence);
            }
            // A record that validation marked with state 3 is blocked, and its own validation
            // message becomes the error.
            if (invoice.ValidationState == 3) throw new InvalidOperationException(invoice.ValidationMessage);
            // This checks the raw receiver NIP, before the NIP is normalized for the XML.
            if (procedure == "WDT" && string.IsNullOrWhiteSpace(invoice.Receiver.Nip)) throw new InvalidOperationException("WDT wymaga numeru VAT UE odbiorcy");
            // Zero-VAT procedures and companies that are not VAT payers reject any rate line with
            // non-zero VAT, because the whole line is reported under a zero or exempt code.
            if ((procedure == "WDT" || procedure == "EXP" || procedure == "SME" || !company.VatPayer) && invoice.VatBreakdown.Any(v => v.Vat != 0))
                throw new InvalidOperationException("w tej procedurze kwota VAT musi wynosić zero dla każdej stawki");

            // The FP flag can come from the type or from the EppJpk field at index 28 having the
            // value "3".
            bool isFp = sourceType == "FP" || sourceType.StartsWith("FP ", StringComparison.OrdinalIgnoreCase)
                || (invoice.EppJpk != null && invoice.EppJpk.Length > 28 && invoice.EppJpk[28] == "3");
            string procedureLabel = ProcedureLabel(procedure);
            if (isFp) procedureLabel = "FP / " + procedureLabel;
            // Prefixes stack in order, for example "Korekta / FP / Sprzedaż krajowa".
            if (isCorrection) procedureLabel = "Korekta / " + procedureLabel;
            string fullNumber = invoice.InvoiceNumber.Trim();
            // With includeDocumentType, type FS and number "12/A" give "FS 12/A". A number that
            // already starts with "FS " is left as it is.
            if (includeDocumentType && sourceType.Length > 0 && !fullNumber.StartsWith(sourceType + " ", StringComparison.OrdinalIgnoreCase)) fullNumber = sourceType + " " + fullNumber;
            return new WfirmaPreparedInvoice
            {
                Source = invoice,
                CompanyId = company.Id.Trim(),
                FullNumber = fullNumber,
                Procedure = procedure,
                ProcedureLabel = procedureLabel,
                RequestXml = BuildInvoiceXml(invoice, company, matrix, country, procedure, isFp, isCorrection, fullNumber, ossEvidence)
            };
        }

        private static bool IsUnsupportedType(string sourceType)
        {
            return EppConverter.PurchaseTypes.Contains(sourceType) || sourceType == "PF" || sourceType == "FVZ" || sourceType == "FVK"
                || sourceType == "FM" || sourceType == "WZ" || sourceType == "VWZ" || sourceType == "ZK" || sourceType == "MMW"
                || sourceType == "PW" || sourceType == "RW" || sourceType == "ZW" || sourceType == "PA" || sourceType.StartsWith("PAR", StringComparison.Ordinal);
        }

        /// <summary>
        /// The checks run in order and the first match wins. A company that is not a VAT payer is
        /// always domestic, and a non-EU buyer counts as export only when the option is set. For
        /// example, a VAT payer selling to DE (not an SME country) with all rates "0" and a
        /// receiver NIP gets WDT. The same sale without a NIP becomes OSS if the company uses OSS,
        /// and domestic otherwise.
        /// </summary>
        internal static string DetermineProcedure(InvoiceRecord invoice, WfirmaCompanyRecord company, string country, bool nonEuAsExport)
        {
            if (!company.VatPayer) return "DOMESTIC";
            if (!VatValidationEngine.IsEuCountry(country)) return nonEuAsExport ? "EXP" : "DOMESTIC";
            if (country == "PL") return "DOMESTIC";
            if (VatValidationEngine.IsSmeCountry(company, country)) return "SME";
            if (invoice.VatBreakdown.Any(v => RateMarker(v.Rate) == "WDT")) return "WDT";
            // Rates that are all zero count as WDT only for a buyer with a NIP; a buyer without
            // one falls through to OSS or domestic.
            if (invoice.VatBreakdown.All(v => IsZeroRate(v.Rate)) && !string.IsNullOrWhiteSpace(invoice.Receiver.Nip)) return "WDT";
            return company.Oss ? "OSS" : "DOMESTIC";
        }

        /// <summary>
        /// Builds the api/invoices/invoice tree for one document. The contractor comes first, then
        /// the dates, numbering, correction and KSeF data, payment, then the OSS details and VAT
        /// lines.
        /// </summary>
        private static string BuildInvoiceXml(InvoiceRecord invoice, WfirmaCompanyRecord company, IList<WfirmaVatMatrixRow> matrix,
            string country, string procedure, bool isFp, bool isCorrection, string fullNumber, OssEvidence[] ossEvidence)
        {
            XmlDocument document = new XmlDocument();
            XmlDeclaration declaration = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            document.AppendChild(declaration);
            XmlElement api = document.CreateElement("api");
            document.AppendChild(api);
            XmlElement invoices = AddElement(document, api, "invoices", null);
            XmlElement item = AddElement(document, invoices, "invoice", null);
            XmlElement contractor = AddElement(document, item, "contractor", null);
            // A receiver without a name is sent as "Osoba fizyczna".
            AddElement(document, contractor, "name", string.IsNullOrWhiteSpace(invoice.Receiver.Name) ? "Osoba fizyczna" : invoice.Receiver.Name.Trim());
            string contractorNip = NormalizeContractorNip(invoice.Receiver.Nip, country);
            // When no NIP is left after normalization, the contractor is marked with tax_id_type
            // "none" instead of getting an empty nip.
            if (contractorNip.Length > 0) AddElement(document, contractor, "nip", contractorNip);
            else AddElement(document, contractor, "tax_id_type", "none");
            if (!string.IsNullOrWhiteSpace(invoice.Receiver.Street)) AddElement(document, contractor, "street", invoice.Receiver.Street.Trim());
            if (!string.IsNullOrWhiteSpace(invoice.Receiver.PostalCode)) AddElement(document, contractor, "zip", invoice.Receiver.PostalCode.Trim());
            if (!string.IsNullOrWhiteSpace(invoice.Receiver.City)) AddElement(document, contractor, "city", invoice.Receiver.City.Trim());
            AddElement(document, contractor, "country", country);

            DateTime issue = invoice.IssueDate.Value.Date;
            AddElement(document, item, "date", issue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // When there is no sale date, the issue date is used as the disposal date.
            AddElement(document, item, "disposaldate", (invoice.SaleDate ?? invoice.IssueDate).Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddElement(document, item, "fullnumber", fullNumber);
            AddElement(document, item, "type", "income_normal");
            AddElement(document, item, "schema", "normal");
            if (isFp) AddElement(document, item, "schema_bill", "1");
            if (isCorrection)
            {
                AddElement(document, item, "correction", "1");
                AddElement(document, item, "income_correction", "1");
                AddElement(document, item, "description", string.IsNullOrWhiteSpace(invoice.CorrectedInvoiceNumber)
                    ? "Korekta sprzedaży" : "Korekta do faktury nr " + invoice.CorrectedInvoiceNumber.Trim());
            }
            // FP and OSS documents get the BFK annotation and never a KSeF reference. Other
            // documents get the reference only when it is non-blank and not "-".
            if (isFp || procedure == "OSS") AddElement(document, item, "ksef_annotation", "BFK");
            else if (!string.IsNullOrWhiteSpace(invoice.KsefNumber) && invoice.KsefNumber.Trim() != "-") AddElement(document, item, "ksef_reference_number", invoice.KsefNumber.Trim());
            AddElement(document, item, "currency", string.IsNullOrWhiteSpace(invoice.Currency) ? "PLN" : invoice.Currency.Trim().ToUpperInvariant());
            AddElement(document, item, "paymentmethod", "transfer");
            // Each document is sent as already paid by transfer on its issue date, with the full
            // gross as the amount paid.
            AddElement(document, item, "paymentdate", issue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddElement(document, item, "paymentstate", "paid");
            AddElement(document, item, "alreadypaid_initial", invoice.Gross.ToString("0.00", CultureInfo.InvariantCulture));
            AddElement(document, item, "price_type", "brutto");
            AddElement(document, item, "register_description", "Sprzedaż towarów");
            if (procedure == "OSS") AddOssDetails(document, item, invoice, ossEvidence);
            AddVatContents(document, item, invoice, matrix, country, procedure, company.VatPayer);

            StringBuilder builder = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = false, Encoding = new UTF8Encoding(false), NewLineChars = "\r\n" };
            // Writing into a StringBuilder makes XmlWriter declare utf-16 whatever Encoding is set
            // to, so the declaration is rewritten to utf-8 below.
            using (XmlWriter writer = XmlWriter.Create(builder, settings)) document.Save(writer);
            return builder.ToString().Replace("encoding=\"utf-16\"", "encoding=\"utf-8\"");
        }

        /// <summary>
        /// Adds the WSTO_EE sale type and the MOSS detail block. Supplied evidence entries are
        /// written in order as evidence1, evidence2 and so on. Without them, a default pair is
        /// written: "A" with the delivery address, or the receiver's postal address if there is
        /// none, and "F" with an empty description.
        /// </summary>
        private static void AddOssDetails(XmlDocument document, XmlElement item, InvoiceRecord invoice, OssEvidence[] evidence)
        {
            AddElement(document, item, "type_of_sale", "WSTO_EE");
            XmlElement moss = AddElement(document, item, "vat_moss_detail", null);
            AddElement(document, moss, "type", "WO");
            if (evidence != null)
            {
                for (int i = 0; i < evidence.Length; i++)
                {
                    string prefix = "evidence" + (i + 1);
                    AddElement(document, moss, prefix + "_type", evidence[i].Code);
                    AddElement(document, moss, prefix + "_description", evidence[i].Resolve(invoice));
                }
                // An evidence array that is given but empty produces no evidence elements and does
                // not use the default pair either.
                return;
            }
            AddElement(document, moss, "evidence1_type", "A");
            string destination = string.IsNullOrWhiteSpace(invoice.DeliveryAddress) ? invoice.Receiver.FormatPostalAddress() : invoice.DeliveryAddress.Trim();
            AddElement(document, moss, "evidence1_description", destination);
            AddElement(document, moss, "evidence2_type", "F");
            AddElement(document, moss, "evidence2_description", "");
        }

        private static void AddVatContents(XmlDocument document, XmlElement item, InvoiceRecord invoice, IEnumerable<WfirmaVatMatrixRow> matrix,
            string country, string procedure, bool vatPayer)
        {
            XmlElement vatContents = AddElement(document, item, "vat_contents", null);
            // VAT codes are looked up for the buyer's country only under OSS; every other
            // procedure uses the Polish codes.
            string vatCountry = procedure == "OSS" ? country : "PL";
            // Rate lines that end up with the same marker are summed into one vat_content. For
            // example, "23" and "23%" both become "23". For a company that is not a VAT payer,
            // every line goes into a single "ZW" group.
            IEnumerable<IGrouping<string, VatTotals>> groups = invoice.VatBreakdown.GroupBy(totals =>
                vatPayer ? VatMarkerForProcedure(procedure, totals.Rate) : "ZW");
            foreach (IGrouping<string, VatTotals> group in groups)
            {
                // The lookup throws if the matrix has no code or more than one code for this
                // country and rate, and that rejects the whole document.
                string vatId = ResolveVatId(matrix, vatCountry, group.Key);
                XmlElement content = AddElement(document, vatContents, "vat_content", null);
                AddElement(document, content, "object_name", "Invoice");
                AddElement(document, content, "netto", group.Sum(v => v.Net).ToString("0.00", CultureInfo.InvariantCulture));
                AddElement(document, content, "tax", group.Sum(v => v.Vat).ToString("0.00", CultureInfo.InvariantCulture));
                AddElement(document, content, "brutto", group.Sum(v => v.Gross).ToString("0.00", CultureInfo.InvariantCulture));
                AddElement(document, content, "gtu", "");
                XmlElement code = AddElement(document, content, "vat_code", null);
                AddElement(document, code, "id", vatId);
            }
        }

        /// <summary>
        /// A null value creates an empty container element, while an empty string creates an
        /// element with empty text.
        /// </summary>
        private static XmlElement AddElement(XmlDocument document, XmlNode parent, string name, string value)
        {
            XmlElement element = document.CreateElement(name);
            if (value != null) element.InnerText = value;
            parent.AppendChild(element);
            return element;
        }

        private static string ResolveVatId(IEnumerable<WfirmaVatMatrixRow> matrix, string country, string rate)
        {
            decimal expected;
            bool numeric = TryNumericRate(rate, out expected);
            // Take(2) is enough to tell "none", "one" and "several" apart once identical ids are
            // merged by Distinct.
            string[] ids = (matrix ?? Enumerable.Empty<WfirmaVatMatrixRow>()).Where(row => VatCodeCountry(row) == country
                && !string.IsNullOrWhiteSpace(row.VatId) && MatchesVatCode(row, rate, numeric, expected))
                .Select(row => row.VatId.Trim()).Distinct().Take(2).ToArray();
            if (ids.Length == 1) return ids[0];
            throw new InvalidOperationException((ids.Length == 0 ? "brak kodu VAT" : "niejednoznaczny kod VAT")
                + " w matrycy wFirma dla " + country + " i stawki " + rate + (OssEdition.Enabled
                    ? ". Sprawdź kraj i stawkę dokumentu." : ". Zapisz ponownie ustawienia wFirma, aby pobrać aktualną matrycę."));
        }

        private static string VatCodeCountry(WfirmaVatMatrixRow row)
        {
            string code = VatValidationEngine.NormalizeCountryCode(row.CountryCode);
            // A matrix row with no country code and country id "0" is treated as a Polish code.
            return code.Length == 0 && row.CountryId == "0" ? "PL" : code;
        }

        /// <summary>
        /// A non-numeric marker such as ZW or WDT must equal the row's normalized VAT code, or the
        /// normalized rate when the code is empty. A numeric rate never matches special codes. It
        /// is compared with the code when the code is numeric, and otherwise with the Rate column.
        /// For zero, the Rate column counts only when the code is empty, so a row with some other
        /// marker and rate 0 is not picked.
        /// </summary>
        private static bool MatchesVatCode(WfirmaVatMatrixRow row, string rate, bool numeric, decimal expected)
        {
            string vatCode = RateMarker(row.VatCode);
            if (!numeric) return vatCode == rate || (vatCode.Length == 0 && RateMarker(row.Rate) == rate);
            if (vatCode == "WDT" || vatCode == "EXP" || vatCode == "ZW" || vatCode == "NP" || vatCode == "NPUE" || vatCode == "VAT_BUYER") return false;
            decimal value;
            if (TryNumericRate(row.VatCode, out value)) return value == expected;
            return (expected != 0 || vatCode.Length == 0) && TryNumericRate(row.Rate, out value) && value == expected;
        }

        /// <summary>
        /// WDT, EXP and SME force one marker for every line. Otherwise the source rate is used: a
        /// known exempt or not-taxable marker passes through, and a number is formatted with up to
        /// two decimals, so "23,00%" gives "23" and "8.50" gives "8.5". Anything else is rejected.
        /// </summary>
        private static string VatMarkerForProcedure(string procedure, string sourceRate)
        {
            if (procedure == "WDT") return "WDT";
            if (procedure == "EXP") return "EXP";
            if (procedure == "SME") return "ZW";
            string marker = RateMarker(sourceRate);
            if (marker == "ZW" || marker == "NP" || marker == "NPUE" || marker == "VAT_BUYER") return marker;
            decimal value;
            if (TryNumericRate(sourceRate, out value)) return value.ToString(value == decimal.Truncate(value) ? "0" : "0.##", CultureInfo.InvariantCulture);
            throw new InvalidOperationException("nierozpoznana stawka VAT " + DisplayRate(sourceRate));
        }

        private static string RateMarker(string value)
        {
            // The value is upper-cased and every character except A-Z, 0-9 and underscore is
            // removed, then spelling variants are mapped. For example, "0% WDT" becomes "0WDT" and
            // then "WDT", and "zw." becomes "ZW". Dots are removed too, so "8.5" becomes "85".
            string marker = Regex.Replace((value ?? "").Trim().ToUpperInvariant(), "[^A-Z0-9_]", "");
            if (marker == "0WDT" || marker == "WDT0") return "WDT";
            if (marker == "EX" || marker == "EXPORT" || marker == "EXP0" || marker == "0EXP") return "EXP";
            if (marker == "ZW" || marker == "ZWOL" || marker == "ZWOLNIONA" || marker == "ZWOLNIONY") return "ZW";
            if (marker == "NIEPODL" || marker == "NIEPODLEGA") return "NP";
            if (marker == "NIEPODLUE" || marker == "NIEPODLEGAUE") return "NPUE";
            if (marker == "VATROZLICZANABYWCA" || marker == "OO") return "VAT_BUYER";
            return marker;
        }

        private static bool IsZeroRate(string value)
        {
            decimal rate;
            // The && binds tighter than ||: the value counts as zero when it parses to within
            // 0.001 of zero, or when it is a WDT marker.
            return TryNumericRate(value, out rate) && Math.Abs(rate) < 0.001m || RateMarker(value) == "WDT";
        }

        private static bool TryNumericRate(string value, out decimal rate)
        {
            // A trailing percent sign is dropped and a comma becomes the decimal point, so "23%"
            // and "7,5" both parse.
            string normalized = (value ?? "").Trim().TrimEnd('%').Replace(',', '.');
            return decimal.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out rate);
        }

        private static string NormalizeContractorNip(string value, string country)
        {
            // Only letters and digits are kept, so spaces and dashes go. A "PL" prefix is removed
            // only when the receiver is in Poland; foreign VAT numbers keep their country prefix.
            string nip = Regex.Replace((value ?? "").Trim().ToUpperInvariant(), "[^A-Z0-9]", "");
            if (country == "PL" && nip.StartsWith("PL", StringComparison.OrdinalIgnoreCase)) nip = nip.Substring(2);
            return nip;
        }

        /// <summary>
        /// Any procedure other than OSS, SME, WDT and EXP is shown as a domestic sale.
        /// </summary>
        private static string ProcedureLabel(string procedure)
        {
            if (procedure == "OSS") return "OSS (WSTO_EE)";
            if (procedure == "SME") return "SME (ZW)";
            if (procedure == "WDT") return "WDT";
            if (procedure == "EXP") return "Eksport";
            return "Sprzedaż krajowa";
        }

        /// <summary>
        /// Used in error messages so that a blank rate shows as "(brak)".
        /// </summary>
        private static string DisplayRate(string rate)
        {
            return string.IsNullOrWhiteSpace(rate) ? "(brak)" : rate.Trim();
        }
    }
}
