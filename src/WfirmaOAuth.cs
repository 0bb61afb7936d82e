using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelnoRix;

namespace EppCsvConverter
{
    /// <summary>
    /// The OSS edition's wFirma connection. The licence server holds the OAuth session: it is
    /// started and ended there with the licence's id and service token, and every wFirma call
    /// passes through it.
    /// </summary>
    internal sealed class WfirmaOAuth
    {
        public static WfirmaOAuth Current { get; set; }
        private readonly ConverterLicense license;
        private string session = "";
        private string account = "";

        public WfirmaOAuth(ConverterLicense license) { this.license = license; }

        public bool HasSession { get { return session.Length > 0; } }

        public bool Connected(string accountId) { return HasSession && account == (accountId ?? "").Trim(); }

        /// <summary>
        /// Asks the licence server for a login address, lets the user confirm access in the
        /// browser and remembers the account once the server reports "connected".
        /// </summary>
        public async Task ConnectAsync(IWin32Window owner, string accountId)
        {
            string id = (accountId ?? "").Trim();
            if (!Regex.IsMatch(id, "^[0-9]{1,20}$")) throw new InvalidOperationException("Podaj numeryczne ID konta wFirma.");
            Dictionary<string, object> start = await Task.Run(() => Request("wfirma_oauth_start", new Dictionary<string, object> { { "company_id", id } }));
            string pending = LicenseProtocol.Str(start, "session");
            Uri browser;
            if (pending.Length == 0 || !Uri.TryCreate(LicenseProtocol.Str(start, "url"), UriKind.Absolute, out browser) || browser.Scheme != Uri.UriSchemeHttps)
                throw new LicenseException("Serwer licencji nie podał adresu logowania do wFirma.");
            Func<string> readStatus = () => LicenseProtocol.Str(Request("wfirma_oauth_status", new Dictionary<string, object> { { "session", pending } }), "state");
            using (var dialog = new WfirmaOAuthDialog(browser, readStatus))
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK) return;
            }
            session = pending;
            account = id;
        }

        /// <summary>
        /// The local session is dropped only after the licence server has ended it.
        /// </summary>
        public async Task DisconnectAsync()
        {
            if (!HasSession) return;
            string ending = session;
            await Task.Run(() => Request("wfirma_oauth_disconnect", new Dictionary<string, object> { { "session", ending } }));
            session = "";
            account = "";
        }

        /// <summary>
        /// Passes one wFirma call through the licence server and logs it like WfirmaApi does.
        /// </summary>
        public static string PostXml(string url, string xml, string operation)
        {
            WfirmaOAuth oauth = Current;
            if (oauth == null || !oauth.HasSession) throw new InvalidOperationException("Połącz konto wFirma przez OAuth w ustawieniach.");
            Dictionary<string, object> data;
            try { data = oauth.Request("wfirma_request", new Dictionary<string, object> { { "session", oauth.session }, { "url", url }, { "body", xml ?? "" } }); }
            catch (LicenseException ex)
            {
                ApiExchangeLog.Write(operation, url, xml, null, "", ex.Message);
                throw new InvalidOperationException("Nie udało się " + operation + ". " + ex.Message);
            }
            int status = LicenseProtocol.Int(data, "status");
            string response = LicenseProtocol.Str(data, "response");
            ApiExchangeLog.Write(operation, url, xml, status, response, status == 200 ? null : "HTTP " + status);
            if (status == 200) return response;
            // As in WfirmaApi.PostXml, a refused invoice write is told apart from other failures.
            if (WfirmaApi.IsRejectedWrite(url, status))
                throw new WfirmaWriteRejectedException("wFirma odrzuciła zapis (HTTP " + status + ").");
            if (status == 401 || status == 403) throw new InvalidOperationException("wFirma odrzuciła autoryzację OAuth. Połącz konto ponownie w ustawieniach.");
            throw new InvalidOperationException("Nie udało się " + operation + " (kod HTTP " + status + ").");
        }

        private Dictionary<string, object> Request(string action, Dictionary<string, object> fields)
        {
            fields["action"] = action;
            fields["license"] = license.Id;
            fields["token"] = license.ServiceToken;
            return LicenseProtocol.Request(LicenseProtocol.DefaultUrl, fields);
        }
    }
}
