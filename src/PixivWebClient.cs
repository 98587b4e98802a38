/*
 * A WebClient for pixiv's iPhone pages: a timeout per request, cookies kept across requests (the
 * session of the login), a login before the first command when a pixiv id is given, and the
 * reader of the CSV those pages answer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace Twixplorer
{
    public class PixivWebClient : WebClient
    {
        private const string LoginUri = "http://iphone.pxv.jp/iphone/login.php";
        /// <summary>
        /// Matches one double-quoted field and allows doubled quotes inside it; group 1 is the text
        /// between the outer quotes.
        /// </summary>
        private static readonly Regex FieldPattern = new Regex("\"((?:[^\"]|\"\")*)\"", RegexOptions.Compiled);
        /// <summary>
        /// In milliseconds, applied to every request this client makes.
        /// </summary>
        private int timeout;
        private string userId;
        private string password;
        private bool loggedIn;
        /// <summary>
        /// Shared by all requests, so the session cookie set at login goes out with later commands.
        /// </summary>
        private CookieContainer cookies = new CookieContainer();

        public PixivWebClient(int timeout)
            : this(null, null, timeout)
        {
        }

        public PixivWebClient(string userId, string password, int timeout)
        {
            this.userId = userId;
            this.password = password;
            this.timeout = timeout;
        }

        /// <summary>
        /// WebClient asks this method for every request, so the timeout and the cookies apply to
        /// the login and to commands alike.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            request.Timeout = timeout;
            var httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
                httpRequest.CookieContainer = cookies;
            return request;
        }

        /// <summary>
        /// ログインしてからコマンドを送り、応答を返す（PHPSESSIDはCookieで送られる）
        /// </summary>
        public string SendCommand(string uri)
        {
            // Logs in at most once per client. loggedIn is set after the POST returns; if
            // UploadString throws, it stays false and the next command tries again.
            if (userId != null && !loggedIn)
            {
                Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                UploadString(LoginUri, "POST", string.Format("mode=login&pixiv_id={0}&pass={1}",
                    Uri.EscapeDataString(userId), Uri.EscapeDataString(password ?? "")));
                // Removed so later GET requests do not carry the form content type.
                Headers.Remove(HttpRequestHeader.ContentType);
                loggedIn = true;
            }
            return DownloadString(uri).Trim();
        }

        /// <summary>
        /// "a","b","" の行を読む（空行は飛ばす、""は"）
        /// </summary>
        public static IList<IList<string>> ConvertPixivCSV(string csv)
        {
            var rows = new List<IList<string>>();
            // A CRLF leaves an empty piece between its two characters, and the blank check skips
            // it.
            foreach (var line in csv.Split('\r', '\n'))
            {
                if (line.Trim() == string.Empty)
                    continue;
                var fields = new List<string>();
                // Text outside quotes is ignored: the line "a","b""c","" gives the fields a, b"c
                // and an empty string.
                foreach (Match match in FieldPattern.Matches(line))
                    fields.Add(match.Groups[1].Value.Replace("\"\"", "\""));
                rows.Add(fields);
            }
            return rows;
        }
    }
}
