/*
 * Talks to the wFirma XML API. Each request is an XML body sent by POST through PostXml, and
 * LoadApiDocument parses each reply, turning a status code other than OK or NO_CONTENT into an
 * exception before any caller reads data. Company records are downloaded and parsed, and
 * declaration countries and VAT codes are joined into a VAT matrix that is saved to and read back
 * from a semicolon CSV per account. Invoices are sent with invoices/add and looked up by full
 * number with invoices/find to find duplicates. When OssEdition.Enabled is set, requests go
 * through WfirmaOAuth instead of key headers, and the VAT matrix comes from an embedded resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace EppCsvConverter
{
    internal static class WfirmaApi
    {
        // KONWERTER_WFIRMA_URL overrides wFirma's API address.
        private static string ApiUrl { get { return Environment.GetEnvironmentVariable("KONWERTER_WFIRMA_URL") ?? "https://api2.wfirma.pl/"; } }
        /// <summary>
        /// Each URL is rebuilt from ApiUrl on every read, and the path is appended with no
        /// separator, so an override in KONWERTER_WFIRMA_URL has to end with a slash.
        /// </summary>
        private static string CompaniesUrl { get { return ApiUrl + "user_companies/find?inputFormat=xml&outputFormat=xml"; } }
        /// <summary>
        /// These end in "company_id=", so callers append the trimmed, URL-escaped company id
        /// directly.
        /// </summary>
        private static string DeclarationCountriesUrl { get { return ApiUrl + "declaration_countries/find?outputFormat=xml&inputFormat=xml&company_id="; } }
        private static string VatCodesUrl { get { return ApiUrl + "vat_codes/find?outputFormat=xml&inputFormat=xml&company_id="; } }
        private static string InvoicesAddUrl { get { return ApiUrl + "invoices/add?outputFormat=xml&inputFormat=xml&company_id="; } }
        private static string InvoicesFindUrl { get { return ApiUrl + "invoices/find?outputFormat=xml&inputFormat=xml&company_id="; } }
        /// <summary>
        /// FindCompanyById adds paging to this body by replacing "&lt;/parameters&gt;", so this
        /// closing tag must appear exactly once.
        /// </summary>
        private const string CompaniesRequest = "<api><user_companies><parameters><limit>100</limit></parameters></user_companies></api>";
        private const string CountriesRequest = "<api><declaration_countries><parameters><limit>300</limit></parameters></declaration_countries></api>";
        private const string VatCodesRequest = "<api><vat_codes><parameters><limit>200</limit></parameters></vat_codes></api>";

        /// <summary>
        /// Sends one request with no page element, unlike FindCompanyById, and returns the parsed
        /// and deduplicated records.
        /// </summary>
        public static List<WfirmaCompanyRecord> DownloadCompanies(string accessKey, string secretKey, string appKey)
        {
            ValidateCredentials(accessKey, secretKey, appKey);
            return ParseCompaniesXml(PostXml(CompaniesUrl, CompaniesRequest, accessKey, secretKey, appKey, "pobrać klientów z wFirma"));
        }

        /// <summary>
        /// Walks pages 1 to 100 and returns the first company whose Id equals id, or null. It stops
        /// early when a page brings no id not seen before, so an empty page ends the loop. So does
        /// a page that only repeats earlier ids: if page 1 gives ids 5 and 7 and page 2 returns 5
        /// and 7 again, foundNewId stays false and the loop breaks.
        /// </summary>
        public static WfirmaCompanyRecord FindCompanyById(string id, string accessKey, string secretKey, string appKey)
        {
            ValidateCredentials(accessKey, secretKey, appKey);
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            for (int page = 1; page <= 100; page++)
            {
                string request = CompaniesRequest.Replace("</parameters>", "<page>" + page + "</page></parameters>");
                var companies = ParseCompaniesXml(PostXml(CompaniesUrl, request, accessKey, secretKey, appKey, "odczytać dane biura wFirma"));
                // The comparison is exact and case-sensitive, and parsed ids are trimmed, so id
                // has to be passed already trimmed to match.
                var hit = companies.FirstOrDefault(c => c.Id == id);
                if (hit != null) return hit;

                bool foundNewId = false;
                foreach (var company in companies) foundNewId |= seenIds.Add(company.Id);
                if (!foundNewId) break;
            }
            return null;
        }

        /// <summary>
        /// In the OSS edition this returns the embedded matrix with no request and no credential
        /// check. Otherwise it needs accountId, fetches countries and then VAT codes, and joins
        /// them. The result is only returned, so callers persist it through SaveVatMatrix.
        /// </summary>
        public static List<WfirmaVatMatrixRow> DownloadVatMatrix(string accessKey, string secretKey, string appKey, string accountId)
        {
            if (OssEdition.Enabled) return LoadVatMatrix(accountId);
            ValidateCredentials(accessKey, secretKey, appKey);
            if (string.IsNullOrWhiteSpace(accountId)) throw new InvalidOperationException("Uzupełnij ID konta / biura w ustawieniach wFirma.");
            string encodedAccountId = Uri.EscapeDataString(accountId.Trim());
            string countriesXml = PostXml(DeclarationCountriesUrl + encodedAccountId, CountriesRequest, accessKey, secretKey, appKey, "pobrać słownika krajów z wFirma");
            string vatCodesXml = PostXml(VatCodesUrl + encodedAccountId, VatCodesRequest, accessKey, secretKey, appKey, "pobrać kodów VAT z wFirma");
            var matrix = CreateVatMatrix(countriesXml, vatCodesXml);
            // An empty join is treated as a failure, so a stored matrix is never replaced by an
            // empty one through this path.
            if (matrix.Count == 0) throw new InvalidOperationException("wFirma nie zwróciła żadnych pozycji do matrycy krajów i VAT.");
            return matrix;
        }

        /// <summary>
        /// Elements are matched by local-name(), so namespace prefixes in the reply do not matter.
        /// A user_company without a company child is skipped.
        /// </summary>
        internal static List<WfirmaCompanyRecord> ParseCompaniesXml(string xml)
        {
            var doc = LoadApiDocument(xml);
            var result = new List<WfirmaCompanyRecord>();
            foreach (XmlNode userCompany in doc.SelectNodes("//*[local-name()='user_companies']/*[local-name()='user_company']"))
            {
                var company = userCompany.SelectSingleNode("./*[local-name()='company']");
                if (company == null) continue;
                var record = new WfirmaCompanyRecord
                {
                    Name = ChildText(company, "name"),
                    Id = ChildText(company, "id"),
                    Nip = ChildText(company, "nip"),
                    Tax = ChildText(company, "tax"),
                    VatPayer = IsTrue(ChildText(company, "vat_payer"))
                };
                // A record is kept when at least one of id, name or NIP is present. Tax and VAT
                // payer alone do not keep it.
                if (!string.IsNullOrWhiteSpace(record.Id) || !string.IsNullOrWhiteSpace(record.Name) || !string.IsNullOrWhiteSpace(record.Nip))
                    result.Add(record);
            }
            // The key is "ID:" plus the id when there is one, else "NIP:" plus NIP, "|" and name.
            // Keys compare case-insensitively and the first record of each group wins in its
            // original order. For example, two entries with id 12 collapse into one.
            return result.GroupBy(c => !string.IsNullOrWhiteSpace(c.Id) ? "ID:" + c.Id : "NIP:" + c.Nip + "|" + c.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Joins each VAT code to a declaration country, first by country id and then by country
        /// code. When no country matches, the row keeps the VAT code's own country fields. Rows
        /// without both a VAT id and a VAT code are dropped. Duplicates on the combined key are
        /// removed and the rest is sorted by country code, then VAT code.
        /// </summary>
        internal static List<WfirmaVatMatrixRow> CreateVatMatrix(string countriesXml, string vatCodesXml)
        {
            var countries = ParseDeclarationCountriesXml(countriesXml);
            var vatCodes = ParseVatCodesXml(vatCodesXml);
            // Countries with a blank id are left out of this index, and for a repeated id,
            // compared case-insensitively, the first country wins.
            var byId = countries.Where(c => !string.IsNullOrWhiteSpace(c.Id))
                .GroupBy(c => c.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var byCode = countries.Where(c => !string.IsNullOrWhiteSpace(c.Code))
                .GroupBy(c => c.Code, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var rows = new List<WfirmaVatMatrixRow>();
            foreach (var vat in vatCodes)
            {
                WfirmaDeclarationCountry country = null;
                // TryGetValue sets country to null on a miss, which is what lets the lookup by
                // code on the next line run.
                if (!string.IsNullOrWhiteSpace(vat.CountryId)) byId.TryGetValue(vat.CountryId, out country);
                if (country == null && !string.IsNullOrWhiteSpace(vat.CountryCode)) byCode.TryGetValue(vat.CountryCode, out country);
                var row = new WfirmaVatMatrixRow
                {
                    CountryId = country == null ? vat.CountryId : country.Id,
                    CountryName = country == null ? vat.CountryName : country.Name,
                    CountryCode = country == null ? vat.CountryCode : country.Code,
                    VatId = vat.Id,
                    VatCode = vat.Code,
                    Rate = vat.Rate
                };
                // A row needs a VAT id or a VAT code. A country alone is not enough.
                if (!string.IsNullOrWhiteSpace(row.VatId) || !string.IsNullOrWhiteSpace(row.VatCode)) rows.Add(row);
            }
            // The key joins country id, country code, VAT id and VAT code with "|". For example,
            // "PL|PL|3|23" appearing twice keeps only the first row.
            return rows.GroupBy(r => r.CountryId + "|" + r.CountryCode + "|" + r.VatId + "|" + r.VatCode, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()).OrderBy(r => r.CountryCode, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.VatCode, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The id is taken from a child element, or else from an id attribute. A country without
        /// both an id and a code is skipped.
        /// </summary>
        internal static List<WfirmaDeclarationCountry> ParseDeclarationCountriesXml(string xml)
        {
            var doc = LoadApiDocument(xml);
            var result = new List<WfirmaDeclarationCountry>();
            foreach (XmlNode node in doc.SelectNodes("//*[local-name()='declaration_countries']/*[local-name()='declaration_country']"))
            {
                // FirstNonEmpty prefers the child element, so the attribute is used only when the
                // child is missing or blank.
                var record = new WfirmaDeclarationCountry { Id = FirstNonEmpty(ChildText(node, "id"), AttributeText(node, "id")), Name = ChildText(node, "name"), Code = ChildText(node, "code") };
                if (!string.IsNullOrWhiteSpace(record.Id) || !string.IsNullOrWhiteSpace(record.Code)) result.Add(record);
            }
            return result;
        }

        internal static List<WfirmaVatCodeRecord> ParseVatCodesXml(string xml)
        {
            var doc = LoadApiDocument(xml);
            var result = new List<WfirmaVatCodeRecord>();
            // The country of a VAT code can arrive as flat fields or as a nested
            // declaration_country or country element, and each field below takes the first
            // non-empty source in the listed order.
            foreach (XmlNode node in doc.SelectNodes("//*[local-name()='vat_codes']/*[local-name()='vat_code']"))
            {
                // countryNode may be null. ChildText and AttributeText then return "", so the
                // nested sources simply drop out.
                XmlNode countryNode = node.SelectSingleNode("./*[local-name()='declaration_country']") ?? node.SelectSingleNode("./*[local-name()='country']");
                var record = new WfirmaVatCodeRecord
                {
                    Id = FirstNonEmpty(ChildText(node, "id"), AttributeText(node, "id")),
                    Code = ChildText(node, "code"),
                    Rate = ChildText(node, "rate"),
                    CountryId = FirstNonEmpty(ChildText(node, "declaration_country_id"), ChildText(node, "country_id"), ChildText(countryNode, "id"), AttributeText(countryNode, "id")),
                    CountryName = FirstNonEmpty(ChildText(node, "country_name"), ChildText(countryNode, "name")),
                    CountryCode = FirstNonEmpty(ChildText(node, "declaration_country_code"), ChildText(node, "country_code"), ChildText(countryNode, "code"))
                };
                if (!string.IsNullOrWhiteSpace(record.Id) || !string.IsNullOrWhiteSpace(record.Code)) result.Add(record);
            }
            return result;
        }

        /// <summary>
        /// Creates the folder when needed and overwrites any earlier file for the same account,
        /// then returns the path it wrote.
        /// </summary>
        public static string SaveVatMatrix(IEnumerable<WfirmaVatMatrixRow> matrix, string accountId)
        {
            string path = VatMatrixPath(accountId);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            WriteVatMatrixCsv(matrix, path);
            return path;
        }

        /// <summary>
        /// The OSS edition ignores accountId and reads the CSV embedded in the assembly, where a
        /// missing or empty resource is an error. Otherwise a missing file for the account is not
        /// an error and yields an empty list.
        /// </summary>
        public static List<WfirmaVatMatrixRow> LoadVatMatrix(string accountId)
        {
            if (OssEdition.Enabled)
            {
                using (Stream s = typeof(WfirmaApi).Assembly.GetManifestResourceStream("Miladex.WfirmaVatMatrix.csv"))
                {
                    if (s == null) throw new InvalidDataException("W tej wersji aplikacji brakuje wbudowanej matrycy VAT.");
                    // The reader honours a byte order mark if one is there, and otherwise reads
                    // UTF-8, matching the BOM-less UTF-8 that WriteVatMatrixCsv produces.
                    using (var reader = new StreamReader(s, Encoding.UTF8, true))
                    {
                        var matrixFromAsset = ReadVatMatrix(reader);
                        if (matrixFromAsset.Count == 0) throw new InvalidDataException("Wbudowana matryca VAT jest pusta.");
                        return matrixFromAsset;
                    }
                }
            }
            string path = VatMatrixPath(accountId);
            if (!File.Exists(path)) return new List<WfirmaVatMatrixRow>();
            using (var reader = new StreamReader(path, Encoding.UTF8, true)) return ReadVatMatrix(reader);
        }

        /// <summary>
        /// The first line is always discarded as the header, even if it holds data. Columns are
        /// read by position in the order WriteVatMatrixCsv writes them.
        /// </summary>
        private static List<WfirmaVatMatrixRow> ReadVatMatrix(TextReader reader)
        {
            var result = new List<WfirmaVatMatrixRow>();
            reader.ReadLine();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var fields = ParseSemicolonLine(line);
                // Lines with fewer than six fields, including blank lines, are skipped. Fields
                // past the sixth are ignored.
                if (fields.Length < 6) continue;
                result.Add(new WfirmaVatMatrixRow { CountryId = fields[0], CountryName = fields[1], CountryCode = fields[2], VatId = fields[3], VatCode = fields[4], Rate = fields[5] });
            }
            return result;
        }

        /// <summary>
        /// Posts the prepared invoice XML to invoices/add for the invoice's company. It returns the
        /// id wFirma assigned, the number it reported or else the prepared one, and the raw reply.
        /// </summary>
        public static WfirmaInvoiceSendResult SendInvoice(WfirmaPreparedInvoice invoice, string accessKey, string secretKey, string appKey)
        {
            ValidateCredentials(accessKey, secretKey, appKey);
            if (invoice == null || string.IsNullOrWhiteSpace(invoice.CompanyId) || string.IsNullOrWhiteSpace(invoice.RequestXml))
                throw new InvalidOperationException("Nieprawidłowo przygotowane dane faktury.");
            // In the OSS edition only invoices that OssEdition.IsInvoice accepts and that carry
            // the procedure "OSS" may be sent.
            if (OssEdition.Enabled && (invoice.Source == null || !OssEdition.IsInvoice(invoice.Source) || invoice.Procedure != "OSS"))
                throw new InvalidOperationException("Wysyłka jest dostępna wyłącznie dla faktur OSS z Fakturowni.");

            string url = InvoicesAddUrl + Uri.EscapeDataString(invoice.CompanyId.Trim());
            string responseXml = PostXml(url, invoice.RequestXml, accessKey, secretKey, appKey, "wysłać faktury „" + invoice.FullNumber + "” do wFirma");
            // invoiceWrite is true here, so the listed API error codes surface as
            // WfirmaWriteRejectedException rather than the general exception.
            var doc = LoadApiDocument(responseXml, true);
            var invoiceNode = doc.SelectSingleNode("//*[local-name()='invoices']/*[local-name()='invoice']");
            string invoiceId = FirstNonEmpty(ChildText(invoiceNode, "id"), AttributeText(invoiceNode, "id"));
            // A reply with status OK but no invoice id still counts as a failure.
            if (string.IsNullOrWhiteSpace(invoiceId))
                throw new InvalidOperationException("wFirma nie potwierdziła utworzenia dokumentu.");
            return new WfirmaInvoiceSendResult { InvoiceId = invoiceId, FullNumber = FirstNonEmpty(ChildText(invoiceNode, "fullnumber"), invoice.FullNumber), ResponseXml = responseXml };
        }

        /// <summary>
        /// Asks wFirma for invoices with the same full number in the invoice's company and reports
        /// whether one exists.
        /// </summary>
        public static WfirmaInvoiceLookupResult FindInvoiceByNumber(WfirmaPreparedInvoice invoice, string accessKey, string secretKey, string appKey)
        {
            ValidateCredentials(accessKey, secretKey, appKey);
            if (invoice == null || string.IsNullOrWhiteSpace(invoice.CompanyId) || string.IsNullOrWhiteSpace(invoice.FullNumber))
                throw new InvalidOperationException("Nie można sprawdzić duplikatu bez ID firmy i numeru faktury.");

            string request = BuildInvoiceFindRequest(invoice.FullNumber);
            string url = InvoicesFindUrl + Uri.EscapeDataString(invoice.CompanyId.Trim());
            string responseXml = PostXml(url, request, accessKey, secretKey, appKey, "sprawdzić duplikat faktury „" + invoice.FullNumber + "” w wFirma");
            return ParseInvoiceLookupXml(responseXml, invoice.FullNumber);
        }

        /// <summary>
        /// Built through XmlDocument, so a number containing characters such as '&lt;' or '&amp;'
        /// is escaped as text rather than breaking the request. A null number becomes an empty
        /// value. Results are ordered by descending Invoice.id, limited to 10, and return only id
        /// and fullnumber.
        /// </summary>
        internal static string BuildInvoiceFindRequest(string fullNumber)
        {
            var doc = new XmlDocument();
            var api = doc.CreateElement("api");
            doc.AppendChild(api);
            var invoices = AppendElement(doc, api, "invoices", null);
            var parameters = AppendElement(doc, invoices, "parameters", null);
            var order = AppendElement(doc, parameters, "order", null);
            AppendElement(doc, order, "desc", "Invoice.id");
            var fields = AppendElement(doc, parameters, "fields", null);
            AppendElement(doc, fields, "field", "Invoice.id");
            AppendElement(doc, fields, "field", "Invoice.fullnumber");
            var conditions = AppendElement(doc, parameters, "conditions", null);
            var condition = AppendElement(doc, conditions, "condition", null);
            AppendElement(doc, condition, "field", "fullnumber");
            AppendElement(doc, condition, "operator", "eq");
            AppendElement(doc, condition, "value", (fullNumber ?? "").Trim());
            AppendElement(doc, parameters, "page", "1");
            AppendElement(doc, parameters, "limit", "10");
            return doc.OuterXml;
        }

        /// <summary>
        /// The match is checked again locally, so a hit has to have the same trimmed number,
        /// ignoring case. For example, expected "FV 7/A" matches a returned "fv 7/A ". When nothing
        /// matches, Exists is false and FullNumber echoes the expected number.
        /// </summary>
        internal static WfirmaInvoiceLookupResult ParseInvoiceLookupXml(string xml, string expectedNumber)
        {
            var doc = LoadApiDocument(xml);
            // This path is absolute and not prefix-tolerant, so it needs an unprefixed api root.
            // Unlike LoadApiDocument, a missing status code is rejected here, because "" is
            // neither OK nor NO_CONTENT.
            string code = NodeText(doc.SelectSingleNode("/api/status/code"));
            if (!code.Equals("OK", StringComparison.OrdinalIgnoreCase) && !code.Equals("NO_CONTENT", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("wFirma nie potwierdziła sprawdzenia duplikatów.");
            var nodes = doc.SelectNodes("//*[local-name()='invoices']/*[local-name()='invoice']");
            foreach (XmlNode node in nodes)
            {
                string fullNumber = ChildText(node, "fullnumber");
                if (!string.Equals((fullNumber ?? "").Trim(), (expectedNumber ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                return new WfirmaInvoiceLookupResult { Exists = true, InvoiceId = FirstNonEmpty(ChildText(node, "id"), AttributeText(node, "id")), FullNumber = fullNumber };
            }
            return new WfirmaInvoiceLookupResult { Exists = false, FullNumber = expectedNumber ?? "" };
        }

        /// <summary>
        /// A null value leaves the element empty, while an empty string sets empty text. InnerText
        /// escapes markup characters.
        /// </summary>
        private static XmlElement AppendElement(XmlDocument document, XmlNode parent, string name, string value)
        {
            var element = document.CreateElement(name);
            if (value != null) element.InnerText = value;
            parent.AppendChild(element);
            return element;
        }

        internal static void WriteVatMatrixCsv(IEnumerable<WfirmaVatMatrixRow> matrix, string path)
        {
            // The header names Code twice, once for the country and once for the VAT code.
            // ReadVatMatrix skips this line and reads by position.
            var lines = new List<string> { "Country_ID;Name;Code;VAT_ID;Code;rate" };
            // A null matrix writes a file with only the header.
            foreach (var r in matrix ?? Enumerable.Empty<WfirmaVatMatrixRow>())
                lines.Add(CsvValue(r.CountryId) + ";" + CsvValue(r.CountryName) + ";" + CsvValue(r.CountryCode) + ";" + CsvValue(r.VatId) + ";" + CsvValue(r.VatCode) + ";" + CsvValue(r.Rate));
            File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
        }

        /// <summary>
        /// In the OSS edition the whole exchange goes to WfirmaOAuth.PostXml and the keys are
        /// unused. Otherwise the keys travel as the accessKey, secretKey and appKey headers. Each
        /// exchange, successful or failed, is handed to ApiExchangeLog before the method returns or
        /// throws. HttpWebRequest raises WebException for HTTP error statuses, so error handling
        /// happens in the catch block. Exceptions of other types propagate unchanged.
        /// </summary>
        private static string PostXml(string url, string xml, string accessKey, string secretKey, string appKey, string operation)
        {
            if (OssEdition.Enabled) return WfirmaOAuth.PostXml(url, xml, operation);
            // The |= adds TLS 1.2 to the process-wide setting without removing protocols already
            // enabled, and it affects every later request in the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            byte[] data = Encoding.UTF8.GetBytes(xml ?? "");
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Accept = "application/xml, text/xml";
            request.ContentType = "application/xml; charset=utf-8";
            request.ContentLength = data.Length;
            request.UserAgent = "Miladex-Konwerter/1.16.5";
            request.AllowAutoRedirect = false;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Trim assumes the keys are non-null, which ValidateCredentials has already enforced
            // outside the OSS edition.
            request.Headers["accessKey"] = accessKey.Trim();
            request.Headers["secretKey"] = secretKey.Trim();
            request.Headers["appKey"] = appKey.Trim();
            try
            {
                using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    string responseXml = reader.ReadToEnd();
                    ApiExchangeLog.Write(operation, url, xml, (int)response.StatusCode, responseXml, null);
                    return responseXml;
                }
            }
            catch (WebException ex)
            {
                // ex.Response is null when no HTTP answer came, for example on a timeout or a DNS
                // failure. The status then logs as null and the final message ends with a plain
                // period.
                var response = ex.Response as HttpWebResponse;
                string body = ReadResponseBody(response);
                string detail = ExtractErrorMessage(body);
                ApiExchangeLog.Write(operation, url, xml, response == null ? (int?)null : (int)response.StatusCode, body, ex.Message);
                // This check comes before the one for 401 and 403, so on invoices/add those
                // statuses raise WfirmaWriteRejectedException instead of the credential message.
                if (response != null && IsRejectedWrite(url, (int)response.StatusCode))
                    throw new WfirmaWriteRejectedException("wFirma odrzuciła zapis (HTTP " + (int)response.StatusCode + "). " + detail);
                if (response != null && (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden))
                    throw new InvalidOperationException("wFirma odrzuciła dane dostępowe. Sprawdź appKey, accessKey i secretKey.");
                // operation is phrased to follow "Nie udało się", and the extracted API message,
                // if any, is added after a blank line.
                throw new InvalidOperationException("Nie udało się " + operation + (response == null ? "." : " (kod HTTP " + (int)response.StatusCode + ").") + (string.IsNullOrWhiteSpace(detail) ? "" : "\r\n\r\n" + detail));
            }
        }
        /// <summary>
        /// An answer of 400, 401, 403, 422 or 429 to invoices/add is a refused write; the OAuth
        /// path of the OSS edition applies the same rule.
        /// </summary>
        internal static bool IsRejectedWrite(string url, int status)
        {
            // The prefix compares ordinally against the current InvoicesAddUrl, which the caller
            // extended only by the company id, so add requests match and find requests do not.
            return url.StartsWith(InvoicesAddUrl, StringComparison.Ordinal) && (status == 400 || status == 401 || status == 403 || status == 422 || status == 429);
        }
        private static void ValidateCredentials(string accessKey, string secretKey, string appKey)
        {
            // In the OSS edition the keys are not checked at all, and an active OAuth session is
            // required instead.
            if (OssEdition.Enabled) { if (WfirmaOAuth.Current == null || !WfirmaOAuth.Current.HasSession) throw new InvalidOperationException("Połącz konto wFirma przez OAuth w ustawieniach."); }
            else if (string.IsNullOrWhiteSpace(accessKey) || string.IsNullOrWhiteSpace(secretKey) || string.IsNullOrWhiteSpace(appKey)) throw new InvalidOperationException("Uzupełnij accessKey, secretKey i appKey w Ustawieniach.");
        }
        /// <summary>
        /// Rejects a blank reply and malformed XML, with DTDs prohibited and no resolver. It then
        /// reads the first status code anywhere in the document. A missing code passes, and any
        /// code other than OK or NO_CONTENT throws with the first error message found. When
        /// invoiceWrite is true, the listed codes, compared case-insensitively, throw
        /// WfirmaWriteRejectedException instead.
        /// </summary>
        private static XmlDocument LoadApiDocument(string xml, bool invoiceWrite = false)
        {
            if (string.IsNullOrWhiteSpace(xml)) throw new InvalidOperationException("wFirma zwróciła pustą odpowiedź.");
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            var xmlSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            try { using (var text = new StringReader(xml)) using (var reader = XmlReader.Create(text, xmlSettings)) doc.Load(reader); }
            catch (XmlException) { throw new InvalidOperationException("wFirma zwróciła odpowiedź w nieprawidłowym formacie XML."); }
            string code = NodeText(doc.SelectSingleNode("//*[local-name()='status']/*[local-name()='code']"));
            // Messages nested anywhere under errors are preferred, and a direct message child of
            // an error element is the fallback.
            string message = FirstNonEmpty(NodeText(doc.SelectSingleNode("//*[local-name()='errors']//*[local-name()='message']")), NodeText(doc.SelectSingleNode("//*[local-name()='error']/*[local-name()='message']")));
            if (!string.IsNullOrWhiteSpace(code) && !code.Equals("OK", StringComparison.OrdinalIgnoreCase) && !code.Equals("NO_CONTENT", StringComparison.OrdinalIgnoreCase))
            {
                string apiMessage = "wFirma zwróciła błąd " + code + (string.IsNullOrWhiteSpace(message) ? "." : ": " + message);
                if (invoiceWrite && new[] { "ERROR", "INPUT ERROR", "AUTH", "ACCESS DENIED", "DENIED_SCOPE_REQUESTED", "COMPANY ID REQUIRED", "ACTION NOT FOUND", "TOTAL REQUESTS LIMIT EXCEEDED" }.Contains(code, StringComparer.OrdinalIgnoreCase))
                    throw new WfirmaWriteRejectedException(apiMessage);
                throw new InvalidOperationException(apiMessage);
            }
            return doc;
        }
        /// <summary>
        /// Returns the trimmed text of the first direct child with that local name, or "" when
        /// parent or child is missing, so callers never get null.
        /// </summary>
        private static string ChildText(XmlNode parent, string name) { if (parent == null) return ""; XmlNode n = parent.SelectSingleNode("./*[local-name()='" + name + "']"); return NodeText(n); }
        private static string NodeText(XmlNode node) { return node == null ? "" : (node.InnerText ?? "").Trim(); }
        private static string AttributeText(XmlNode node, string name) { if (node == null || node.Attributes == null || node.Attributes[name] == null) return ""; return (node.Attributes[name].Value ?? "").Trim(); }
        /// <summary>
        /// Only "1", "true" and "yes" count as true, the last two ignoring case. Anything else,
        /// including "", is false. The value comes from ChildText and is therefore never null.
        /// </summary>
        private static bool IsTrue(string value) { return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Whitespace-only values are skipped. When every value is blank the result is "", never
        /// null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values) { return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? ""; }
        /// <summary>
        /// A value is quoted only when it holds a semicolon, quote or line break, and inner quotes
        /// are doubled. For example, a;b becomes "a;b" and say "x" becomes "say ""x""".
        /// </summary>
        private static string CsvValue(string value) { string v = value ?? ""; if (v.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0) return "\"" + v.Replace("\"", "\"\"") + "\""; return v; }
        private static string ReadErrorResponse(HttpWebResponse response) { return ExtractErrorMessage(ReadResponseBody(response)); }
        /// <summary>
        /// Any failure while reading the error stream yields "", so error reporting never throws
        /// from here.
        /// </summary>
        private static string ReadResponseBody(HttpWebResponse response) { if (response == null) return ""; try { using (var stream = response.GetResponseStream()) using (var reader = new StreamReader(stream, Encoding.UTF8, true)) return reader.ReadToEnd(); } catch { return ""; } }
        /// <summary>
        /// Returns the first API error message in a failed response body, or "" when the body is
        /// blank or not XML.
        /// </summary>
        private static string ExtractErrorMessage(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return "";
            try
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(body);
                return FirstNonEmpty(NodeText(doc.SelectSingleNode("//*[local-name()='errors']//*[local-name()='message']")), NodeText(doc.SelectSingleNode("//*[local-name()='error']/*[local-name()='message']")));
            }
            catch { return ""; }
        }
        /// <summary>
        /// Every character outside letters, digits, '_' and '-' becomes '_'. For example, "12 34/5"
        /// gives wfirma_vat_matrix_12_34_5.csv. A blank account falls back to "konto", so all blank
        /// ids share one file.
        /// </summary>
        private static string VatMatrixPath(string accountId)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KonwerterEppCsv");
            string safeAccount = Regex.Replace((accountId ?? "").Trim(), @"[^A-Za-z0-9_-]", "_");
            if (string.IsNullOrWhiteSpace(safeAccount)) safeAccount = "konto";
            return Path.Combine(dir, "wfirma_vat_matrix_" + safeAccount + ".csv");
        }
        /// <summary>
        /// Splits one CSV line on semicolons outside quotes, the reverse of CsvValue.
        /// </summary>
        private static string[] ParseSemicolonLine(string line)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < (line ?? "").Length; i++)
            {
                char c = line[i];
                // Inside quotes a doubled quote yields one literal quote and skips the second. Any
                // other quote toggles quoting, including one in the middle of a field.
                if (c == '"') { if (quoted && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; } else quoted = !quoted; }
                else if (c == ';' && !quoted) { parts.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
            // The last field is always added, so "a;" gives two fields, "a" and "", and an empty
            // line gives one empty field.
            parts.Add(current.ToString());
            return parts.ToArray();
        }
    }
}
