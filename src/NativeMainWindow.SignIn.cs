// NativeMainWindow.SignIn: the server's addresses, the sign-in endpoint's requests and replies, and the guest invitation's window.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;

namespace MeshCentralRouter
{
    sealed partial class NativeMainWindow : Window
    {
        // The lowest server version (major, minor, patch, fourth part) that offers SMS sign-in;
        // personnel-code sign-in needs 10.0.1 (RefreshLoginCapabilities).
        private const int AlmetiaMinMajor = 10, AlmetiaMinMinor = 0, AlmetiaMinPatch = 0, AlmetiaMinBuild = 0;

        // The account name under which the SMS sign-in asks the server to send a code; the mobile
        // number itself travels as "reason".
        private const string SmsAccountName = "sms";

        // Set while a sign-in or invitation request runs, so a second click is ignored.
        private bool busy;

        // The password that the server gave for the SMS sign-in (ExistingPassword) and the one held
        // for the registration step (storedPassword).
        private string existingPassword = "";
        private SecureString storedPassword = new SecureString();

        // The auth cookie of a new account, kept from the SMS code until the registration is done.
        private string registrationAuth;

        private HttpClient http;

        private string ExistingPassword
        {
            get { return existingPassword; }
            set { existingPassword = value ?? ""; }
        }

        // The active server's address without a trailing slash ("" when a local server is not set).
        private string ServerUrl
        {
            get { return (CurrentServerUrl() ?? "").Trim().TrimEnd('/'); }
        }

        // The server's base address for HTTP requests, ending in "/".
        private Uri GetHttpBase()
        {
            Uri server;
            if (!Uri.TryCreate(ServerUrl + "/", UriKind.Absolute, out server) || (server.Scheme != Uri.UriSchemeHttp && server.Scheme != Uri.UriSchemeHttps))
                throw new InvalidOperationException(T("آدرس سرور تنظیم نشده یا معتبر نیست.", "The server address is not set or not valid."));
            return server;
        }

        // The control channel of the active server: <server>/control.ashx over ws (http) or wss (https).
        private void PrepareServerUri()
        {
            UriBuilder control = new UriBuilder(new Uri(GetHttpBase(), "control.ashx"));
            control.Scheme = control.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
            controlUri = control.Uri;
        }

        // Points the program at the server now chosen in the settings.
        private void ApplyActiveServerToEnvironment()
        {
            PrepareServerUri();
        }

        // The server's domain, the path under which it is served ("" at the root).
        private string LoginDomain
        {
            get { return GetHttpBase().AbsolutePath.Trim('/'); }
        }

        // GET requests to the server, with an untrusted certificate accepted only for a trusted local server.
        private HttpClient Http
        {
            get
            {
                if (http == null)
                {
                    var handler = new HttpClientHandler();
                    handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                        errors == SslPolicyErrors.None || ShouldTrustInvalidLocalCertificate(request.RequestUri);
                    http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
                    http.DefaultRequestHeaders.Add("X-Almetia-Client", "windows");
                    http.DefaultRequestHeaders.Add("X-Almetia-Version", AppVersion);
                }
                return http;
            }
        }

        // Posts a form to the sign-in endpoint (the server's base address) with the session
        // cookies and returns the reply text, also when the server answers with an error status.
        private string Post(string form)
        {
            if (cookies == null) cookies = new CookieContainer();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(GetHttpBase());
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Accept = "application/json";
            request.CookieContainer = cookies;
            ApplyClientHeaders(request);
            ApplyLocalCertificatePolicy(request);
            byte[] body = Encoding.UTF8.GetBytes(form);
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            try
            {
                using (WebResponse response = request.GetResponse()) return ReadReply(response);
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (ex.Response) return ReadReply(ex.Response);
            }
        }

        private static string ReadReply(WebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }

        // A sign-in request made of form fields ("name=value"), joined in order.
        private string Login(params string[] fields)
        {
            return Post(string.Join("&", fields));
        }

        // Posts a form (text or fields) and returns the JSON reply.
        private Task<Dictionary<string, object>> JsonAsync(string form)
        {
            return Task.Run<Dictionary<string, object>>(() => Unwrap(Post(form)));
        }

        private Task<Dictionary<string, object>> JsonAsync(Dictionary<string, object> fields)
        {
            var form = new StringBuilder();
            foreach (KeyValuePair<string, object> field in fields)
                form.Append(form.Length > 0 ? "&" : "").Append(Uri.EscapeDataString(field.Key)).Append('=').Append(Uri.EscapeDataString(Convert.ToString(field.Value, CultureInfo.InvariantCulture) ?? ""));
            return JsonAsync(form.ToString());
        }

        // A JSON object (or its text) from the server; its "error", or a "result" other than "ok", is thrown.
        // A value it does not carry reads as null (PrimaryClick: a missing "min" counts as 0).
        private ReplyData Unwrap(object reply)
        {
            Dictionary<string, object> data = reply as Dictionary<string, object> ?? ReplyObject(reply as string);
            if (data == null) throw new InvalidOperationException(T("پاسخ سرور معتبر نیست.", "The server reply is not valid."));
            string error = ReplyText(data, "error");
            if (string.IsNullOrEmpty(error) && data.ContainsKey("result") && ReplyText(data, "result") != "ok") error = ReplyText(data, "result");
            if (!string.IsNullOrEmpty(error)) throw new InvalidOperationException(error);
            return new ReplyData(data);
        }

        private sealed class ReplyData : Dictionary<string, object>
        {
            public ReplyData(IDictionary<string, object> data) : base(data) { }

            public new object this[string name]
            {
                get { object value; return TryGetValue(name, out value) ? value : null; }
                set { base[name] = value; }
            }
        }

        // The first of the named values that the reply carries; a reply with none of them is an error.
        private string Require(Dictionary<string, object> data, params string[] names)
        {
            foreach (string name in names)
            {
                string value = ReplyText(data, name);
                if (!string.IsNullOrEmpty(value)) return value;
            }
            throw new InvalidOperationException(T("پاسخ سرور ناقص است: ", "The server reply is missing: ") + names[0]);
        }

        private string Require(string reply, params string[] names)
        {
            return Require(Unwrap(reply), names);
        }

        private static string ExtractAuthCookie(string reply)
        {
            string cookie = ReplyText(ReplyObject(reply), "authcookie");
            return string.IsNullOrEmpty(cookie) ? null : cookie;
        }

        private static int ExtractLoginMode(string reply) { return ReplyNumber(reply, "loginmode"); }

        private static int ExtractLoginError(string reply) { return ReplyNumber(reply, "loginerror"); }

        private static int ExtractInviteError(string reply) { return ReplyNumber(reply, "inviteerror"); }

        private static string ExtractPassword(string reply) { return ReplyText(ReplyObject(reply), "password"); }

        // The reply's JSON object, or null when the text is not one.
        private static Dictionary<string, object> ReplyObject(string reply)
        {
            try { return new JavaScriptSerializer().DeserializeObject(reply ?? "") as Dictionary<string, object>; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        private static string ReplyText(Dictionary<string, object> data, string name)
        {
            object value;
            return data != null && data.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }

        // A number of the reply (0 when it is missing or not a number).
        private static int ReplyNumber(string reply, string name)
        {
            int number;
            return int.TryParse(ReplyText(ReplyObject(reply), name), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
        }

        // A value of a deserialized JSON object as invariant text, such as the server version.
        private static string JsonValueText(object json, string name)
        {
            return ReplyText(json as Dictionary<string, object>, name);
        }

        // Persian (U+06F0..) and Arabic-Indic (U+0660..) digits become ASCII digits.
        internal static string NormalizeDigits(string text)
        {
            var result = new StringBuilder(text ?? "");
            for (int i = 0; i < result.Length; i++)
            {
                if (result[i] >= '\u06F0' && result[i] <= '\u06F9') result[i] = (char)('0' + result[i] - '\u06F0');
                else if (result[i] >= '\u0660' && result[i] <= '\u0669') result[i] = (char)('0' + result[i] - '\u0660');
            }
            return result.ToString();
        }

        // A mobile number or personnel code as typed, with ASCII digits and without spaces or dashes.
        private static string NormalizeIdentifier(string text)
        {
            return System.Text.RegularExpressions.Regex.Replace(NormalizeDigits(text).Trim(), "[\\s\\-]", "");
        }

        // The digits of a device ID or one-time code, without the separators typed with them.
        private static string NormalizeCode(string text)
        {
            return RemoteAccessDeviceId.SafeNormalize(text);
        }

        // Keeps the name entered at registration as the account's name until the server's user
        // information carries one (LoggedDisplayName).
        private void RememberRegisteredName()
        {
            registeredDisplayName = firstNameBox.Text.Trim() + " " + lastNameBox.Text.Trim();
        }

        // After the SMS code (stage 1): a new account (login mode 2, with its cookie) goes on to the
        // registration, and a request for the authenticator code (mode 4, no cookie) to that code.
        // Returns true when the stage changed.
        private bool ContinueSmsSignIn(string reply)
        {
            if (authStage != 1 || ExtractLoginError(reply) != 0) return false;
            string cookie = ExtractAuthCookie(reply);
            int mode = ExtractLoginMode(reply);
            if (mode == 2 && cookie != null) { registrationAuth = cookie; authStage = 3; }
            else if (mode == 4 && cookie == null) authStage = 2;
            else return false;
            tokenBox.Clear();
            ShowLogin();
            return true;
        }

        // The fields of the guest invitation's token request: this client's invitation id.
        private string CloudOptions()
        {
            return "&clientid=" + Uri.EscapeDataString(inviteClientId ?? "");
        }

        // The invitation's session cookies held for the server, as a field of the token request.
        private string CloudInviteCookies()
        {
            string held = cookies == null ? "" : cookies.GetCookieHeader(GetHttpBase());
            return held.Length == 0 ? "" : "&cookies=" + Uri.EscapeDataString(held);
        }

        // Opens the invited device in the guest window, with the token as the page's auth value.
        private async Task ConnectRelay(string url, string token, string nodeName, DateTime expires)
        {
            UriBuilder address = new UriBuilder(url);
            string query = address.Query.TrimStart('?');
            address.Query = (query.Length > 0 ? query + "&" : "") + "auth=" + Uri.EscapeDataString(token);
            if (!await NativeProgram.EnsureWebView2RuntimeAsync(this)) return;
            NativeGuestWindow guest = new NativeGuestWindow(address.Uri, inviteClientId, nodeName, expires, persian, !useCloudServer && trustInvalidLocalCertificate, true);
            ShowConnectionWindow(guest);
        }
    }
}
