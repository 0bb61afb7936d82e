/*
 * Keeps a per-user license record and talks to a license server over HTTPS JSON POSTs.
 * LicenseProtocol sends requests and reads the loosely typed dictionaries that come back.
 * ConverterLicense keeps two states: "local", stored in a DPAPI-protected file and rewritten after
 * every change, and "status", the server's last answer held in memory. A paid operation runs
 * ConfirmCost, then Begin (reserve), then RecordProgress and Complete (settle). The phase saved
 * before each server call lets Recover finish or drop an operation after a crash. Period licenses
 * can work offline through an RSA-signed lease that Refresh stores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace PelnoRix {
    internal sealed class LicenseException : InvalidOperationException {
        /// <summary>
        /// True when the server could not be reached or sent an unreadable or 5xx reply. Callers
        /// use it to fall back to an offline lease or keep a pending reservation, instead of
        /// treating it as a refusal.
        /// </summary>
        public readonly bool ConnectionFailure;
        public LicenseException(string message, bool connectionFailure = false) : base(message) { ConnectionFailure = connectionFailure; }
    }
    internal static class LicenseProtocol {
        public const string DefaultUrl = "https://license-server.example/app_konwerter/licencje/api.php";
        public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static Dictionary<string, object> Request(string url, Dictionary<string, object> fields) {
            // Only absolute https URLs with no user info and no fragment are accepted. Redirects
            // are also disabled below, so the request cannot be sent to another host.
            Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0) throw new LicenseException("Podaj poprawny adres HTTPS serwera licencji.");
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; byte[] body = Encoding.UTF8.GetBytes(Json().Serialize(fields)); var req=(HttpWebRequest)WebRequest.Create(uri); req.Method="POST"; req.ContentType="application/json; charset=utf-8"; req.Accept="application/json"; req.AllowAutoRedirect=false; req.Timeout=8000; req.ReadWriteTimeout=8000; req.ContentLength=body.Length;
            HttpWebResponse response=null;
            try { using(Stream stream=req.GetRequestStream()) stream.Write(body,0,body.Length); using(response=(HttpWebResponse)req.GetResponse()) return Decode(response); }
            catch(WebException e){ response=e.Response as HttpWebResponse; try { if(response!=null){ if((int)response.StatusCode>=500) throw new LicenseException("Serwer licencji jest niedostępny (HTTP "+(int)response.StatusCode+").",true); return Decode(response); } } finally { if(response!=null) response.Close(); } bool connection=e.Status==WebExceptionStatus.Timeout||e.Status==WebExceptionStatus.ConnectFailure||e.Status==WebExceptionStatus.NameResolutionFailure||e.Status==WebExceptionStatus.ReceiveFailure||e.Status==WebExceptionStatus.SendFailure||e.Status==WebExceptionStatus.ConnectionClosed; throw new LicenseException("Nie udało się połączyć z serwerem licencji: "+e.Status+".",connection); }
        }
        private static Dictionary<string, object> Decode(HttpWebResponse response) {
            Dictionary<string, object> data;
            // The body is read in 16K-char chunks, and reading stops once the text passes the same
            // 24,000,000 limit that Json() sets.
            try { using(Stream stream=response.GetResponseStream()) using(var reader=new StreamReader(stream,Encoding.UTF8)){ var chunk=new char[16384]; var text=new StringBuilder(); int n; while((n=reader.Read(chunk,0,chunk.Length))>0){ text.Append(chunk,0,n); if(text.Length>24000000) throw new InvalidDataException(); } data=Json().Deserialize<Dictionary<string,object>>(text.ToString()); } }
            catch(Exception e) { if(!(e is IOException || e is ArgumentException || e is InvalidOperationException)) throw; throw new LicenseException("Serwer licencji zwrócił nieprawidłową odpowiedź (HTTP "+(int)response.StatusCode+").",true); }
            // A reply counts as success only if "ok" is the JSON boolean true. A refusal carries
            // the server's "error" text and is not a connection failure.
            if(data==null||!Bool(data,"ok")) throw new LicenseException(data==null?"Pusta odpowiedź serwera licencji.":Str(data,"error"));
            if(response.StatusCode!=HttpStatusCode.OK) throw new LicenseException("Nieoczekiwany status serwera licencji.");
            return data;
        }
        public static JavaScriptSerializer Json(){ return new JavaScriptSerializer(){MaxJsonLength=24000000}; }
        /// <summary>
        /// A null row or a missing key gives "", so Int and Long get 0 and callers see no null.
        /// </summary>
        public static string Str(Dictionary<string,object> row,string key){ object value; return row!=null&&row.TryGetValue(key,out value)?Convert.ToString(value,CultureInfo.InvariantCulture):""; }
        public static int Int(Dictionary<string,object> row,string key){ int value; return int.TryParse(Str(row,key),out value)?value:0; }
        public static long Long(Dictionary<string,object> row,string key){ long value; return long.TryParse(Str(row,key),out value)?value:0; }
        /// <summary>
        /// Only a real boolean true counts, so a string such as "true" gives false.
        /// </summary>
        public static bool Bool(Dictionary<string,object> row,string key){ object value; return row!=null&&row.TryGetValue(key,out value)&&value is bool&&(bool)value; }
        /// <summary>
        /// Gives null when the key is missing or the value is not an object. The row itself must
        /// not be null.
        /// </summary>
        public static Dictionary<string,object> Row(Dictionary<string,object> row,string key){ object value; return row.TryGetValue(key,out value)?value as Dictionary<string,object>:null; }
        public static IEnumerable<Dictionary<string,object>> Rows(Dictionary<string,object> row,string key){ object value; if(!row.TryGetValue(key,out value) || !(value is System.Collections.IEnumerable)) yield break; foreach(object item in (System.Collections.IEnumerable)value) if(item is Dictionary<string,object>) yield return (Dictionary<string,object>)item; }
        /// <summary>
        /// 32 random bytes become 64 lowercase hex characters, the token format that Reload checks
        /// for.
        /// </summary>
        public static string Secret(){ byte[] b=new byte[32]; using(RandomNumberGenerator r=RandomNumberGenerator.Create())r.GetBytes(b); return Hex(b); }
        public static string Hash(string value){ using(SHA256 h=SHA256.Create())return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(value))); }
        private static string Hex(byte[] value){ return BitConverter.ToString(value).Replace("-","").ToLowerInvariant(); }
    }
    internal sealed class ConverterLicense {
        /// <summary>
        /// The record sits under the user's local application data. A ".lock" file and a ".tmp"
        /// file next to it are used by Lock and Save.
        /// </summary>
        private readonly string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"KonwerterEppCsv","licencja.dat");
        private Dictionary<string,object> local=new Dictionary<string,object>(), status;
        public readonly string LoadError;
        public string Id { get { return LicenseProtocol.Str(local,"license"); } }
        public string Nip { get { return LicenseProtocol.Str(local,"nip"); } }
        public string CompanyName { get { return LicenseProtocol.Str(local,"office"); } }
        public bool Registered { get { return LicenseProtocol.Bool(local,"registered"); } }
        internal string ServiceToken { get { return LicenseProtocol.Str(local,"token"); } }
        internal string PendingOperation { get { return LicenseProtocol.Str(local,"operation"); } }
        public bool IsPeriod { get { return LicenseProtocol.Str(status,"kind")=="period"; } }
        public int RecordedPositions { get { return LicenseProtocol.Int(local,"used"); } }
        public ConverterLicense() { try { Reload(); } catch { LoadError="Nie można odczytać lokalnej licencji. Skontaktuj się z administratorem."; } }
        /// <summary>
        /// A missing file leaves an empty record, meaning nothing is registered. A file that can't
        /// be decrypted by this Windows user, or that has a malformed id or token, throws, and the
        /// constructor turns that into LoadError.
        /// </summary>
        private void Reload(){ if(!File.Exists(path))return; byte[] pack=System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path),null,System.Security.Cryptography.DataProtectionScope.CurrentUser); local=LicenseProtocol.Json().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(pack)); if(local==null || !System.Text.RegularExpressions.Regex.IsMatch(Id,"^[A-Z0-9]{10}$") || !System.Text.RegularExpressions.Regex.IsMatch(LicenseProtocol.Str(local,"token"),"^[a-f0-9]{64}$")) throw new InvalidDataException(); }
        /// <summary>
        /// Holds the lock file open with no sharing, so a second window fails at once instead of
        /// waiting. The record is reloaded after the lock is taken so changes saved by another
        /// window are seen. The caller must dispose the result to release the lock.
        /// </summary>
        public IDisposable Lock(){ if(!string.IsNullOrEmpty(LoadError)) throw new LicenseException(LoadError); Directory.CreateDirectory(Path.GetDirectoryName(path)); FileStream stream; try{stream=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){throw new LicenseException("Inne okno konwertera korzysta z licencji. Spróbuj ponownie po zakończeniu operacji.");} try{Reload();return stream;}catch{stream.Dispose();throw new LicenseException("Nie można odczytać lokalnej licencji.");} }
        /// <summary>
        /// Writes to a temp file first and then replaces or moves it into place, so an interrupted
        /// write leaves the old record whole.
        /// </summary>
        private void Save(){ Directory.CreateDirectory(Path.GetDirectoryName(path)); string temp=path+".tmp"; byte[] pack=System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(LicenseProtocol.Json().Serialize(local)),null,System.Security.Cryptography.DataProtectionScope.CurrentUser); File.WriteAllBytes(temp,pack); if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path); }
        /// <summary>
        /// Drops a leading "PL", whitespace and dashes after trimming and upper-casing. For
        /// example, " pl 123-456-78-90" becomes "1234567890".
        /// </summary>
        public static string NormalizeNip(string nip){ return System.Text.RegularExpressions.Regex.Replace((nip??"").Trim().ToUpperInvariant(),"^PL|[\\s-]",""); }
        /// <summary>
        /// This is the NIP check digit: the first nine digits are weighted and summed, and the sum
        /// mod 11 must equal the tenth digit. A remainder of 10 can never match, so such numbers
        /// are rejected.
        /// </summary>
        public static bool ValidNip(string nip){ if(!System.Text.RegularExpressions.Regex.IsMatch(nip,@"^[0-9]{10}$") || nip=="0000000000")return false; int[] w={6,5,7,2,3,4,5,6,7}; int sum=0; for(int i=0;i<w.Length;i++) sum+=(nip[i]-'0')*w[i]; return sum%11==nip[9]-'0'; }
        /// <summary>
        /// b&amp;31 picks one of the 32 characters, so each of the 10 random bytes maps evenly.
        /// Every character is an upper-case letter or digit, as Reload's pattern requires.
        /// </summary>
        private static string NewNumber(){ byte[] raw=new byte[10]; using(RandomNumberGenerator rng=RandomNumberGenerator.Create())rng.GetBytes(raw); const string chars="ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; StringBuilder value=new StringBuilder(); foreach(byte b in raw) value.Append(chars[b&31]); return value.ToString(); }
        /// <summary>
        /// The number and token are generated and saved before the server is called, so a failed
        /// attempt is retried later with the same identity. A saved request can't be reused for
        /// another NIP. "registered" is set only after the server accepts.
        /// </summary>
        public void Register(string nip,string name){ if(!ValidNip(nip) || string.IsNullOrWhiteSpace(name))throw new LicenseException("Podaj nazwę firmy i prawidłowy NIP."); if(Id.Length==0){ local["license"]=NewNumber(); local["token"]=LicenseProtocol.Secret(); local["nip"]=nip; local["office"]=name.Trim(); Save(); } else if(Nip!=nip) throw new LicenseException("Zapisane zgłoszenie dotyczy innego NIP-u. Skontaktuj się z administratorem."); Dictionary<string,object> data=Request("register",new Dictionary<string,object>{{"nip",Nip},{"office",CompanyName}}); status=LicenseProtocol.Row(data,"license"); local["registered"]=true; Save(); }
        private Dictionary<string,object> Request(string action){ return Request(action,null); }
        /// <summary>
        /// The action, license id and token are always written last, so they overwrite any keys of
        /// the same name in fields.
        /// </summary>
        private Dictionary<string,object> Request(string action,Dictionary<string,object> fields){ fields=fields??new Dictionary<string,object>(); fields["action"]=action; fields["license"]=Id; fields["token"]=LicenseProtocol.Str(local,"token"); return LicenseProtocol.Request(LicenseProtocol.DefaultUrl,fields); }
        /// <summary>
        /// For an active license, the text shows the expiry of a period license (Unix seconds in
        /// local time) or the credit balance of a credit license. Any license the server marks
        /// inactive shows as expired. With no server status, a valid signed lease is still reported
        /// as an offline period license.
        /// </summary>
        public string Summary(){ if(Id.Length==0)return "Brak rejestracji."; if(!Registered)return "Numer licencji: "+Id+"\r\nNIP: "+Nip+"\r\nZgłoszenie czeka na wysłanie."; string state=LicenseProtocol.Str(status,"status"); string text; switch(state){ case "pending":text="Oczekuje na zatwierdzenie";break; case "suspended":text="Zawieszona";break; case "rejected":text="Odrzucona";break; case "active":text=IsPeriod?"Ważna do "+LicenseProtocol.Epoch.AddSeconds(LicenseProtocol.Long(status,"expires")).ToLocalTime().ToString("dd.MM.yyyy HH:mm"):"Dostępne kredyty: "+LicenseProtocol.Int(status,"available").ToString("N0"); if(!LicenseProtocol.Bool(status,"active"))text="Wygasła"; text=LicenseProtocol.Str(status,"package")+" — "+text; break; default:text=UsableLease()?"Potwierdzona licencja okresowa (offline)":"Status oczekuje na odświeżenie";break; } return "Numer licencji: "+Id+"\r\nNIP: "+Nip+"\r\n"+text; }
        /// <summary>
        /// The old lease is dropped before anything else, so only an active period license gets a
        /// new one. The server key is pinned on first use. If it later changes, the record is saved
        /// without a lease and an exception is thrown, which also stops offline use.
        /// </summary>
        public void Refresh(){ if(!Registered) throw new LicenseException("Najpierw zgłoś licencję w menu „Pomoc → Licencja”."); Dictionary<string,object> data=Request("status"); status=LicenseProtocol.Row(data,"license"); if(status==null || LicenseProtocol.Str(status,"id")!=Id || LicenseProtocol.Str(status,"nip")!=Nip) throw new LicenseException("Serwer zwrócił dane innej licencji."); local.Remove("lease"); local.Remove("signature"); if(LicenseProtocol.Bool(status,"active") && IsPeriod){ string mod=LicenseProtocol.Str(data,"modulus"),exp=LicenseProtocol.Str(data,"exponent"); string oldMod=LicenseProtocol.Str(local,"modulus"); if(oldMod.Length>0 && (oldMod!=mod || LicenseProtocol.Str(local,"exponent")!=exp)){Save();throw new LicenseException("Zmienił się klucz podpisu serwera. Skontaktuj się z administratorem.");} local["modulus"]=mod;local["exponent"]=exp;local["lease"]=LicenseProtocol.Str(data,"lease");local["signature"]=LicenseProtocol.Str(data,"signature");local["checked"]=(long)(DateTime.UtcNow-LicenseProtocol.Epoch).TotalSeconds;} Save(); }
        /// <summary>
        /// The lease must carry a valid SHA-256 RSA signature under the stored key and name this id
        /// and NIP. "now" must be before "until", and no more than 300 seconds behind "issued" or
        /// "checked". For example, checked=1000 with a clock showing 600 fails, because 900 &lt;
        /// 1000. Any parse or crypto error gives false.
        /// </summary>
        private bool UsableLease(){ try{byte[] payload=Convert.FromBase64String(LicenseProtocol.Str(local,"lease")),sig=Convert.FromBase64String(LicenseProtocol.Str(local,"signature")); using(RSACryptoServiceProvider k=new RSACryptoServiceProvider()){k.PersistKeyInCsp=false;k.ImportParameters(new RSAParameters{Modulus=Convert.FromBase64String(LicenseProtocol.Str(local,"modulus")),Exponent=Convert.FromBase64String(LicenseProtocol.Str(local,"exponent"))}); if(!k.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),sig))return false;} Dictionary<string,object> lease=LicenseProtocol.Json().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payload)); long now=(long)(DateTime.UtcNow-LicenseProtocol.Epoch).TotalSeconds; return LicenseProtocol.Str(lease,"id")==Id && LicenseProtocol.Str(lease,"nip")==Nip && now<LicenseProtocol.Long(lease,"until") && now+300>=LicenseProtocol.Long(lease,"issued") && now+300>=LicenseProtocol.Long(local,"checked"); }catch{return false;} }
        /// <summary>
        /// A leftover operation is resolved first. If the server can't be reached but the lease is
        /// valid, status is cleared, which later tells Begin to work offline. An API run costs 10
        /// per unit and a file run 1, computed as long. For example, 25 API units cost 250, and
        /// with a balance of 100 the lowest balance after is 0 and a note is added. Only file runs
        /// are refused for too few credits.
        /// </summary>
        public string ConfirmCost(string kind,int units){ if(units<0)throw new LicenseException("Nieprawidłowa liczba pozycji."); Recover(); try{ Refresh(); } catch(LicenseException e){ if(!e.ConnectionFailure || !UsableLease())throw; status=null; RememberOfflineUse(); return "Licencja okresowa (offline). Koszt: 0 kredytów."; } if(!LicenseProtocol.Bool(status,"active"))throw new LicenseException("Wymagana aktywna licencja.\r\n"+Summary()); if(IsPeriod){ if(!UsableLease()) throw new LicenseException("Nie udało się potwierdzić podpisu licencji okresowej."); return "Licencja okresowa. Koszt: 0 kredytów."; } long cost=(long)units*(kind=="api"?10:1); int balance=LicenseProtocol.Int(status,"available"); if(kind=="file" && balance<cost) throw new LicenseException("Potrzebujesz "+cost+" kredytów. Dostępne saldo: "+balance+"."); string after=kind=="api"?"Najniższe saldo po operacji: ":"Saldo po operacji: "; return (kind=="api"?"Szacowany maksymalny koszt: ":"Koszt: ")+cost.ToString("N0")+" kredytów.\r\nSaldo teraz: "+balance.ToString("N0")+". "+after+Math.Max(0,balance-cost).ToString("N0")+(kind=="api" && balance<cost?" (wysyłka zatrzyma się po wyczerpaniu salda).":"."); }
        /// <summary>
        /// "checked" only moves forward, raising the floor that UsableLease compares the clock
        /// against.
        /// </summary>
        private void RememberOfflineUse(){ long now=(long)(DateTime.UtcNow-LicenseProtocol.Epoch).TotalSeconds; local["checked"]=Math.Max(now,LicenseProtocol.Long(local,"checked")); Save(); }
        /// <summary>
        /// Period licenses, and offline mode after ConfirmCost, need only a valid lease and reserve
        /// nothing. "starting" is saved before Reserve so a crash can be cleaned up later. On a
        /// refusal Recover clears it right away. On a connection failure it stays for the next
        /// Recover. Success moves the phase to "uncertain".
        /// </summary>
        public void Begin(string kind,int units,string reference){ if(IsPeriod || (status==null && UsableLease())){ if(!UsableLease()) throw new LicenseException("Licencja okresowa wygasła lub wymaga odświeżenia."); return; } if(units==0)return; if(LicenseProtocol.Str(local,"operation").Length>0)throw new LicenseException("Poprzednia operacja czeka na rozliczenie."); local["operation"]=Guid.NewGuid().ToString("N"); local["operation_kind"]=kind; local["units"]=units; local["reference"]=reference??""; local["used"]=0; local["phase"]="starting"; Save(); try { Reserve(); } catch(LicenseException e){ if(!e.ConnectionFailure)Recover(); throw; } local["phase"]="uncertain"; Save(); }
        private void Reserve(){ Request("reserve",new Dictionary<string,object>{{"operation",LicenseProtocol.Str(local,"operation")},{"kind",LicenseProtocol.Str(local,"operation_kind")},{"units",LicenseProtocol.Int(local,"units")},{"reference",LicenseProtocol.Str(local,"reference")}}); }
        /// <summary>
        /// "finish" and the count are saved before Settle, so if Settle fails, Recover settles the
        /// same amount later.
        /// </summary>
        public void Complete(int used){ if(LicenseProtocol.Str(local,"operation").Length==0)return; local["used"]=used; local["phase"]="finish"; Save(); Settle(); }
        public void RecordProgress(int used){ if(LicenseProtocol.Str(local,"operation").Length==0)return; local["used"]=used; Save(); }
        /// <summary>
        /// If the server no longer holds the reservation, the local record is dropped. Otherwise
        /// "finish" is settled with the saved count, and "starting" is settled with 0 use.
        /// "uncertain" means work may have been done, so it throws with the last recorded count for
        /// a manual check.
        /// </summary>
        public void Recover(){ string operation=LicenseProtocol.Str(local,"operation"); if(operation.Length==0)return; string phase=LicenseProtocol.Str(local,"phase"); Dictionary<string,object> data=Request("operation",new Dictionary<string,object>{{"operation",operation}}); Dictionary<string,object> row=LicenseProtocol.Row(data,"operation"); if(row==null || LicenseProtocol.Str(row,"state")!="reserved"){ ClearOperation(); return; } if(phase=="finish")Settle(); else if(phase=="starting")Complete(0); else throw new LicenseException("Rezerwacja "+operation+" wymaga sprawdzenia w Masterze. Lokalnie potwierdzone pozycje: "+LicenseProtocol.Int(local,"used")+"."); }
        private void Settle(){ Request("settle",new Dictionary<string,object>{{"operation",LicenseProtocol.Str(local,"operation")},{"used",LicenseProtocol.Int(local,"used")}}); ClearOperation(); }
        /// <summary>
        /// "used" is removed as well, so RecordedPositions returns 0 once no operation is open.
        /// </summary>
        private void ClearOperation(){ foreach(string k in new[]{"operation","operation_kind","units","reference","phase","used"})local.Remove(k); Save(); }
    }
}
