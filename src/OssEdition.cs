using System;
using System.Collections.Generic;
using System.Linq;
using PelnoRix;

namespace EppCsvConverter
{
    /// <summary>
    /// The OSS edition is chosen at build time: dotnet build -p:Edition=Oss defines OSS_EDITION.
    /// </summary>
    internal static class OssEdition
    {
#if OSS_EDITION
        public static readonly bool Enabled = true;
#else
        public static readonly bool Enabled = false;
#endif

        /// <summary>
        /// Returns the one BR client whose NIP equals the seller NIP that every invoice shares;
        /// several seller NIPs, a missing one, or no or several matching clients give null.
        /// </summary>
        public static WfirmaCompanyRecord MatchCompany(IEnumerable<InvoiceRecord> invoices, IEnumerable<WfirmaCompanyRecord> companies)
        {
            var sellers = (invoices ?? Enumerable.Empty<InvoiceRecord>()).Select(i => ConverterLicense.NormalizeNip(i.Seller.Nip)).Distinct().ToList();
            if (sellers.Count != 1 || sellers[0].Length == 0) return null;
            var matches = (companies ?? Enumerable.Empty<WfirmaCompanyRecord>()).Where(c => ConverterLicense.NormalizeNip(c.Nip) == sellers[0]).ToList();
            return matches.Count == 1 ? matches[0] : null;
        }

        /// <summary>
        /// An OSS document downloaded from Fakturownia that may be sent; proformas never are.
        /// </summary>
        public static bool IsInvoice(InvoiceRecord invoice)
        {
            return invoice != null && invoice.FakturowniaOss && !string.Equals(invoice.Type, "PF", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// One evidence entry for wFirma's vat_moss_detail. Source 0 describes it with the delivery
    /// address, 1 leaves the description empty and 2 uses the fixed Text.
    /// </summary>
    internal sealed class OssEvidence
    {
        public readonly string Code;
        public readonly int Source;
        public readonly string Text;

        public OssEvidence(string code, int source, string text) { Code = code ?? ""; Source = source; Text = text ?? ""; }

        public string Resolve(InvoiceRecord invoice)
        {
            if (Source == 0) return string.IsNullOrWhiteSpace(invoice.DeliveryAddress) ? invoice.Receiver.FormatPostalAddress() : invoice.DeliveryAddress.Trim();
            return Source == 2 ? Text.Trim() : "";
        }

        /// <summary>
        /// Two entries with distinct, non-empty codes and a known source are required; source 2
        /// also needs its text.
        /// </summary>
        public static void Validate(OssEvidence[] evidence)
        {
            if (evidence == null || evidence.Length != 2 || evidence.Any(e => e == null)) throw new InvalidOperationException("Ustaw dwa dowody OSS w menu „Ustawienia → Dowody OSS”.");
            foreach (OssEvidence entry in evidence)
            {
                if (string.IsNullOrWhiteSpace(entry.Code)) throw new InvalidOperationException("Podaj kod każdego z dwóch dowodów OSS w menu „Ustawienia → Dowody OSS”.");
                if (entry.Source < 0 || entry.Source > 2) throw new InvalidOperationException("Dowód OSS „" + entry.Code.Trim() + "” ma nieznane źródło opisu.");
                if (entry.Source == 2 && string.IsNullOrWhiteSpace(entry.Text)) throw new InvalidOperationException("Wpisz stały opis dowodu OSS „" + entry.Code.Trim() + "”.");
            }
            if (string.Equals(evidence[0].Code.Trim(), evidence[1].Code.Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Dowody OSS muszą mieć różne kody.");
        }
    }
}
