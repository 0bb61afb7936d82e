/*
 * Plain data holders that carry invoices, returns and transfers between loading, checking, export
 * and API sending. Each Loaded type gathers the records from one source together with that
 * source's counts or format details. InvoiceRecord works out its net, VAT and gross totals and its
 * rate list from its VatBreakdown entries each time they are read, so changing the breakdown
 * updates them at once. ExportRecord and ApiExportBatch hold flat per-record values ready for
 * export.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EppCsvConverter
{
    internal sealed class FakturowniaCompany
    {
        public string Name = "";
        public string AccountName = "";
        public string Token = "";

        /// <summary>
        /// Copies all three string fields into a new object; strings cannot be changed in place, so
        /// later edits to either copy do not affect the other.
        /// </summary>
        public FakturowniaCompany Clone()
        {
            return new FakturowniaCompany { Name = Name, AccountName = AccountName, Token = Token };
        }

        /// <summary>
        /// Text conversion yields only Name, so AccountName and Token never appear where the object
        /// is shown as a string.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    internal sealed class LoadedFakturownia
    {
        public readonly List<InvoiceRecord> Invoices = new List<InvoiceRecord>();
        /// <summary>
        /// Ordinal case-insensitive sets merge codes that differ only in case and keep the first
        /// one added, so adding "pl" after "PL" leaves a single "PL".
        /// </summary>
        public readonly SortedSet<string> CountryCodes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly SortedSet<string> VatRates = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        public DateTime DateFrom;
        public DateTime DateTo;
        public int PageCount;
    }

    internal sealed class LoadedEpp
    {
        public readonly List<InvoiceRecord> Invoices = new List<InvoiceRecord>();
        public int CodePage;
        public string FormatVersion = "";
    }

    internal sealed class LoadedVtr
    {
        public readonly List<InvoiceRecord> Invoices = new List<InvoiceRecord>();
        public readonly List<VtrReturnRecord> Returns = new List<VtrReturnRecord>();
        public readonly List<VtrTransferRecord> Transfers = new List<VtrTransferRecord>();
        public int RawRecordCount;
        public int RawSaleCount;
        public int RawRefundCount;
        public int MatchedRefundCount;
    }

    internal sealed class InvoiceRecord
    {
        /// <summary>
        /// New records start selected, so every record is included until it is unchecked.
        /// </summary>
        public bool Selected = true;
        public string Type = "";
        public string TypeLabel = "";
        /// <summary>
        /// Falls back to Type only when TypeLabel is empty; a null TypeLabel would throw here
        /// because of the Length check.
        /// </summary>
        public string DisplayType { get { return TypeLabel.Length == 0 ? Type : TypeLabel; } }
        public string InvoiceNumber = "";
        public string TransactionEventId = "";
        public string SourceId = "";
        public string SourceParentId = "";
        public string SourceStatus = "";
        public string CorrectedInvoiceNumber = "";
        public DateTime? CorrectedInvoiceDate;
        public DateTime? IssueDate;
        public DateTime? SaleDate;
        public string KsefNumber = "";
        public string IssuePlace = "";
        public EppConverter.Party Seller = new EppConverter.Party();
        public EppConverter.Party Receiver = new EppConverter.Party();
        public string ReceiverFullName = "";
        public string DeliveryAddress = "";
        public string EppDepartureCountryCode = "";
        public string[] EppInfo;
        public string[] EppHeader;
        public string[] EppKsef;
        public string[] EppJpk;
        public string[] EppWsto;
        public bool EppOss;
        public bool FakturowniaOss;
        public string Currency = "";
        public decimal? ExchangeRate;
        /// <summary>
        /// The Net, Vat and Gross totals and the availability flags below are all derived from this
        /// list, with nothing cached.
        /// </summary>
        public readonly List<VatTotals> VatBreakdown = new List<VatTotals>();
        /// <summary>
        /// Sums are recomputed on every read; an empty breakdown gives 0.
        /// </summary>
        public decimal Net { get { return VatBreakdown.Sum(v => v.Net); } }
        public decimal Vat { get { return VatBreakdown.Sum(v => v.Vat); } }
        public decimal Gross { get { return VatBreakdown.Sum(v => v.Gross); } }
        /// <summary>
        /// All returns true for an empty list, so a record with no breakdown reports its amounts as
        /// available, with zero totals.
        /// </summary>
        public bool NetAvailable { get { return VatBreakdown.All(v => v.NetAvailable); } }
        public bool VatAvailable { get { return VatBreakdown.All(v => v.VatAvailable); } }
        public bool GrossAvailable { get { return VatBreakdown.All(v => v.GrossAvailable); } }
        /// <summary>
        /// Rates are strings, so descending order is by text and not by number: "8" and "23" give
        /// "8, 23". A null Rate joins as an empty entry.
        /// </summary>
        public string VatRates { get { return string.Join(", ", VatBreakdown.OrderByDescending(v => v.Rate).Select(v => v.Rate).ToArray()); } }
        public int ValidationState;
        public string ValidationMessage = "";
        public int ApiSendState;
        public string ApiSendMessage = "";
        public string WfirmaInvoiceId = "";
        /// <summary>
        /// Maps ApiSendState 1, 2 and 3 to the Polish words for sent, error and duplicate; 0 and
        /// any other value give an empty label.
        /// </summary>
        public string ApiStatusLabel
        {
            get
            {
                if (ApiSendState == 1) return "Wysłano";
                if (ApiSendState == 2) return "Błąd";
                if (ApiSendState == 3) return "Duplikat";
                return "";
            }
        }
    }

    internal sealed class ExportRecord
    {
        public string DocumentType = "";
        public string InvoiceNumber = "";
        public string TransactionEventId = "";
        public string CorrectedInvoiceNumber = "";
        public DateTime? CorrectedInvoiceDate;
        public DateTime? IssueDate;
        public DateTime? SaleDate;
        public string KsefNumber = "";
        public string IssuePlace = "";
        public string SellerName = "";
        public string SellerNip = "";
        public string ReceiverName = "";
        public string ReceiverNip = "";
        public string ReceiverCity = "";
        public string ReceiverPostalCode = "";
        public string ReceiverStreet = "";
        public string ReceiverCountry = "";
        public string ReceiverCountryCode = "";
        public decimal Net;
        public decimal Vat;
        public decimal Gross;
        /// <summary>
        /// Amounts count as available unless something clears these flags, matching the defaults in
        /// VatTotals.
        /// </summary>
        public bool NetAvailable = true;
        public bool VatAvailable = true;
        public bool GrossAvailable = true;
        public string VatRate = "";
        public string Currency = "";
        public decimal? ExchangeRate;
    }

    internal sealed class VtrReturnRecord
    {
        public bool Selected = true;
        public string TransactionEventId = "";
        public string OriginalInvoiceNumber = "";
        public string ActivityTransactionId = "";
        public string Sku = "";
        public string Asin = "";
        public string Description = "";
        public DateTime? Date;
        public decimal Quantity;
        public string FromCity = "";
        public string FromCountry = "";
        public string FromPostalCode = "";
        public string ToCity = "";
        public string ToCountry = "";
        public string ToPostalCode = "";
        /// <summary>
        /// FormatLocation takes city, postal code, then country, which is not the order in which
        /// the fields are declared.
        /// </summary>
        public string FromLocation { get { return VtrConverter.FormatLocation(FromCity, FromPostalCode, FromCountry); } }
        public string ToLocation { get { return VtrConverter.FormatLocation(ToCity, ToPostalCode, ToCountry); } }
    }

    internal sealed class VtrTransferRecord
    {
        public bool Selected = true;
        public string TransactionEventId = "";
        public string Sku = "";
        public string Asin = "";
        public DateTime? DepartDate;
        public DateTime? ArrivalDate;
        public decimal Quantity;
        public string FromCity = "";
        public string FromCountry = "";
        public string FromPostalCode = "";
        public string ToCity = "";
        public string ToCountry = "";
        public string ToPostalCode = "";
        /// <summary>
        /// Built the same way as the return locations, from the departure and arrival fields
        /// through the same formatter.
        /// </summary>
        public string FromLocation { get { return VtrConverter.FormatLocation(FromCity, FromPostalCode, FromCountry); } }
        public string ToLocation { get { return VtrConverter.FormatLocation(ToCity, ToPostalCode, ToCountry); } }
    }

    internal sealed class ApiExportBatch
    {
        public string SchemaVersion = "1.0";
        public string SourceFormatVersion = "";
        /// <summary>
        /// Set when the batch is constructed, in UTC, and not when it is written or sent.
        /// </summary>
        public DateTime CreatedUtc = DateTime.UtcNow;
        public readonly List<ExportRecord> Records = new List<ExportRecord>();
    }

    internal sealed class EppDocument
    {
        /// <summary>
        /// Stays null until assigned; Content starts as an empty list of rows.
        /// </summary>
        public string[] Header;
        public readonly List<string[]> Content = new List<string[]>();
    }

    internal sealed class VatTotals
    {
        /// <summary>
        /// Rate has no initializer, so it is null until set, unlike the string fields of the other
        /// types, which start empty.
        /// </summary>
        public string Rate;
        public decimal Net;
        public decimal Vat;
        public decimal Gross;
        public bool NetAvailable = true;
        public bool VatAvailable = true;
        public bool GrossAvailable = true;
        /// <summary>
        /// Only the flags are stored here; whatever sets them is responsible for their meaning.
        /// </summary>
        public bool AutoAssigned;
        public bool AmountsAutoAssigned;
    }
}
