/*
 * Connects a Google account through the OAuth desktop flow and uploads large files to Google
 * Drive. Begin runs SignIn on a worker thread. SignIn listens on a loopback port, opens the
 * browser, waits up to WAIT_MS for the redirect that carries the code, exchanges the code for
 * tokens, reads the account's email and saves everything in Settings. Upload refreshes the access
 * token when it is near expiry, opens a resumable session, PUTs the file, grants anyone read
 * access and returns a download link. All requests go through Send, which returns null with a
 * message on failure, and all addresses go through At.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace milaVik
{
    // 구글 드라이브 연결과 큰 파일 올리기.
    // 연결은 데스크톱 프로그램의 OAuth 입니다: 브라우저에서 로그인하면 구글이 이 PC 의 루프백 주소로
    // code 를 돌려주고, 그 code 를 토큰으로 바꿉니다.
    // 구글의 주소는 그대로 두고, 설정의 googleBase 가 있으면 앞부분(https://호스트)만 그 주소로 바꿉니다.
    internal static class DriveAuth
    {
        private const string AUTH = "https://accounts.google.com/o/oauth2/v2/auth";
        private const string TOKEN = "https://oauth2.googleapis.com/token";
        private const string USERINFO = "https://www.googleapis.com/oauth2/v3/userinfo";
        private const string UPLOAD = "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable";
        private const string FILES = "https://www.googleapis.com/drive/v3/files/";
        private const string LINK = "https://drive.google.com/uc?export=download&id=";
        private const string SCOPE = "https://www.googleapis.com/auth/drive.file email";

        // 구글 클라우드 콘솔에서 받는 "데스크톱 앱" 클라이언트 id 의 자리표시입니다.
        // 데스크톱 앱의 client secret 은 프로그램에 들어 있어 비밀이 아닙니다. 받으면 CLIENT_SECRET 에 넣습니다(지금은 비어 있음).
        private const string CLIENT_ID = "milavik-desktop.apps.googleusercontent.com";
        private const string CLIENT_SECRET = "";

        /// <summary>
        /// Three minutes, in milliseconds.
        /// </summary>
        private const int WAIT_MS = 3 * 60 * 1000;   // 브라우저 로그인을 기다리는 시간
        private const string FORM = "application/x-www-form-urlencoded";
        private const string JSON = "application/json; charset=UTF-8";

        public static bool Connected(Settings s)
        {
            // Having either token counts as connected.
            return !string.IsNullOrEmpty(s.driveRefresh) || !string.IsNullOrEmpty(s.driveToken);
        }

        /// <summary>
        /// Clears every stored Drive value and saves, so Connected returns false afterwards.
        /// </summary>
        public static void Disconnect(Settings s)
        {
            s.driveToken = "";
            s.driveRefresh = "";
            s.driveExpiry = 0;
            s.driveEmail = "";
            s.Save();
        }

        /// <summary>브라우저로 구글 로그인을 받아 토큰과 메일을 저장합니다. cb 는 일하는 스레드에서 불립니다.</summary>
        public static void Begin(Settings s, Action<bool, string, string> cb)
        {
            Thread t = new Thread(delegate()
            {
                string email = "", error = "";
                bool ok;
                // Any exception becomes a failure message, so cb still runs once with a result.
                try { ok = SignIn(s, out email, out error); }
                catch (Exception ex) { ok = false; error = "구글 로그인 중 문제가 생겼습니다 — " + ex.Message; }
                cb(ok, email ?? "", ok ? "" : error ?? "");
            });
            t.IsBackground = true;
            t.Start();
        }

        private static bool SignIn(Settings s, out string email, out string error)
        {
            email = "";
            // The port is one the OS just reported as free; the listener below binds to it for the
            // redirect.
            string redirect = "http://127.0.0.1:" + FreePort() + "/";
            // A random value sent with the request and checked on the way back, so a stray request
            // to the port is not accepted.
            string state = Guid.NewGuid().ToString("N");
            string code;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(redirect);
            listener.Start();
            try
            {
                string url = At(s, AUTH) + "?client_id=" + Esc(CLIENT_ID) + "&redirect_uri=" + Esc(redirect)
                    + "&response_type=code&scope=" + Esc(SCOPE) + "&access_type=offline&prompt=consent&state=" + state;
                if (!OpenBrowser(url)) { error = "브라우저를 열지 못했습니다."; return false; }

                // Only the first request to the listener is handled; whatever it carries decides
                // the outcome.
                IAsyncResult ar = listener.BeginGetContext(null, null);
                if (!ar.AsyncWaitHandle.WaitOne(WAIT_MS)) { error = "3분 안에 로그인을 마치지 않아 그만두었습니다."; return false; }
                HttpListenerContext ctx = listener.EndGetContext(ar);
                code = ctx.Request.QueryString["code"];
                // state 가 다르면 이 PC 가 시작한 로그인이 아닙니다.
                bool good = ctx.Request.QueryString["state"] == state && !string.IsNullOrEmpty(code);
                // The browser gets an answer page before the result is acted on, so the user sees
                // the outcome either way.
                Answer(ctx.Response, good ? "구글 드라이브를 연결했습니다. 이 창을 닫고 milaVik 으로 돌아가세요."
                    : "구글 드라이브를 연결하지 못했습니다. milaVik 에서 다시 해 주세요.");
                if (!good)
                {
                    error = ctx.Request.QueryString["error"] == "access_denied" ? "구글 로그인에서 허락하지 않았습니다." : "구글 로그인의 대답이 올바르지 않습니다.";
                    return false;
                }
            }
            finally { listener.Close(); }

            // The token request repeats the same redirect address used in the authorization
            // request, as OAuth requires.
            string body = Send("POST", At(s, TOKEN), null, FORM, Text("grant_type=authorization_code&code=" + Esc(code)
                + "&redirect_uri=" + Esc(redirect) + Client()), null, out _, out error);
            if (body == null) return false;
            Dictionary<string, object> tok = Json.ParseObject(body);
            // The new access token is used at once to read the account's email. Tokens are stored
            // only after that call succeeds.
            string me = Send("GET", At(s, USERINFO), Json.Str(tok, "access_token", ""), null, null, null, out _, out error);
            if (me == null) return false;
            email = Json.Str(Json.ParseObject(me), "email", "");
            Keep(s, tok);
            s.driveEmail = email;
            s.Save();
            return true;
        }

        /// <summary>파일을 드라이브에 올려 링크를 가진 누구나 읽게 하고, 받기 링크를 돌려줍니다. 실패하면 null 과 까닭.</summary>
        public static string Upload(Settings s, string path, Action<int> progress, out string error)
        {
            if (!Connected(s)) { error = "구글 드라이브가 연결되어 있지 않습니다. 설정에서 [연결]해 주세요."; return null; }
            // 토큰이 끝났거나 1분 안에 끝나면 refresh token 으로 새로 받습니다.
            if (Msg.Now() > s.driveExpiry - 60000)
            {
                string body = Send("POST", At(s, TOKEN), null, FORM, Text("grant_type=refresh_token&refresh_token=" + Esc(s.driveRefresh) + Client()),
                    null, out _, out error);
                Dictionary<string, object> tok = Json.ParseObject(body);
                if (Json.Str(tok, "access_token", "").Length == 0)
                {
                    error = "구글 드라이브 허락이 끝났습니다. 설정에서 다시 [연결]해 주세요.";
                    return null;
                }
                Keep(s, tok);
                s.Save();
            }

            // 1) 올릴 자리를 엽니다. 대답의 Location 이 파일을 보낼 주소입니다.
            Dictionary<string, object> meta = Json.NewObj();
            meta["name"] = Path.GetFileName(path);
            string location;
            // A resumable session is opened with just the file name; the upload address comes back
            // in the Location header.
            if (Send("POST", At(s, UPLOAD), s.driveToken, JSON, Text(Json.Stringify(meta)), null, out location, out error) == null) return null;
            if (location.Length == 0) { error = "구글 드라이브가 올릴 자리를 주지 않았습니다."; return null; }

            // 2) 파일을 보냅니다.
            FileStream src;
            try { src = File.OpenRead(path); }
            catch (Exception ex) { error = "파일을 열지 못했습니다 — " + ex.Message; return null; }
            string answer;
            // The file stream is closed after the PUT whether or not it succeeded; Copy reports
            // percentages through progress.
            using (src) answer = Send("PUT", location, s.driveToken, "application/octet-stream", src, progress, out _, out error);
            if (answer == null) return null;
            string id = Json.Str(Json.ParseObject(answer), "id", "");
            if (id.Length == 0) { error = "구글 드라이브의 대답이 올바르지 않습니다."; return null; }

            // 3) 링크를 가진 누구나 읽을 수 있게 나눕니다.
            Dictionary<string, object> perm = Json.NewObj();
            perm["role"] = "reader";
            perm["type"] = "anyone";
            // A failure here returns null even though the file is already on Drive.
            if (Send("POST", At(s, FILES + Esc(id) + "/permissions"), s.driveToken, JSON, Text(Json.Stringify(perm)), null, out _, out error) == null) return null;
            // The link goes through At as well, so a configured base host applies to it too.
            return At(s, LINK + Esc(id));
        }

        /// <summary>기본 브라우저로 주소를 엽니다. 모노의 Process.Start(url) 는 리눅스에서 xdg-open 을 찾고도 실패하니 직접 부릅니다.</summary>
        internal static bool OpenBrowser(string url)
        {
            try
            {
                // On Unix, xdg-open is run directly with the address in quotes and no shell.
                // Elsewhere the address is handed to the shell to open. ChatForm also passes local
                // file paths here.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    ProcessStartInfo p = new ProcessStartInfo("xdg-open", "\"" + url + "\"");
                    p.UseShellExecute = false;
                    Process.Start(p);
                }
                else Process.Start(url);
                return true;
            }
            catch (Exception) { return false; }
        }

        // 토큰 대답을 설정에 담습니다. refresh_token 은 처음에만 오기도 하니 없으면 있던 것을 둡니다.
        private static void Keep(Settings s, Dictionary<string, object> tok)
        {
            s.driveToken = Json.Str(tok, "access_token", "");
            string refresh = Json.Str(tok, "refresh_token", "");
            if (refresh.Length > 0) s.driveRefresh = refresh;
            // expires_in is in seconds and defaults to 3600. For example, 3599 gives an expiry
            // 3,599,000 ms from now.
            s.driveExpiry = Msg.Now() + Json.Long(tok, "expires_in", 3600) * 1000;
        }

        // 요청 하나를 보내고 대답 글과 Location 머리를 돌려줍니다. 실패하면 null 과 까닭.
        private static string Send(string method, string url, string token, string type, Stream body, Action<int> progress,
            out string location, out string error)
        {
            location = "";
            error = "";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                if (token != null) req.Headers["Authorization"] = "Bearer " + token;
                if (body != null)
                {
                    req.ContentType = type;
                    // The length is set up front and buffering is turned off, so the body streams
                    // straight to the network.
                    req.ContentLength = body.Length;
                    req.AllowWriteStreamBuffering = false;   // 큰 파일도 메모리에 쌓지 않습니다
                    using (Stream dst = req.GetRequestStream()) Copy(body, dst, progress);
                }
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                {
                    // Location is "" when the header is missing.
                    location = res.Headers["Location"] ?? "";
                    return r.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                WebException we = ex as WebException;
                HttpWebResponse res = we == null ? null : we.Response as HttpWebResponse;
                // With no HTTP response, the message gives the exception text. With an error
                // response, it gives the status code, and the response is closed.
                if (res == null) error = "구글 서버에 닿지 못했습니다 — " + ex.Message;
                else
                {
                    error = "구글 서버가 거절했습니다 (HTTP " + (int)res.StatusCode + ").";
                    res.Close();
                }
                return null;
            }
        }

        private static void Copy(Stream src, Stream dst, Action<int> progress)
        {
            // Copies in 64 KiB chunks. For a 10 MB file each chunk is about 0.6%, so progress
            // fires only when the whole-number percentage changes. An empty source reports 100.
            byte[] buf = new byte[65536];
            long total = src.Length, done = 0;
            int last = -1, n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                dst.Write(buf, 0, n);
                done += n;
                int pct = total > 0 ? (int)(done * 100 / total) : 100;
                if (pct != last && progress != null) { last = pct; progress(pct); }
            }
        }

        // 로그인을 마친 브라우저에 보일 짧은 쪽.
        private static void Answer(HttpListenerResponse res, string text)
        {
            // Writes a fixed-length page and closes the response, which finishes the browser's
            // request.
            byte[] b = Encoding.UTF8.GetBytes("<!doctype html><meta charset=\"utf-8\"><title>milaVik</title><p>" + text + "</p>");
            res.ContentType = "text/html; charset=utf-8";
            res.ContentLength64 = b.Length;
            res.OutputStream.Write(b, 0, b.Length);
            res.Close();
        }

        // 구글 주소의 앞부분(https://호스트)을 googleBase 로 바꿉니다. 비어 있으면 진짜 주소 그대로입니다.
        private static string At(Settings s, string real)
        {
            string b = (s.googleBase ?? "").Trim().TrimEnd('/');
            if (b.Length == 0) return real;
            return b + real.Substring(real.IndexOf('/', "https://".Length));
        }

        private static string Client()
        {
            return "&client_id=" + Esc(CLIENT_ID) + "&client_secret=" + Esc(CLIENT_SECRET);
        }

        private static Stream Text(string s)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(s));
        }

        private static string Esc(string s)
        {
            return Uri.EscapeDataString(s ?? "");
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port, which is read back and released for
            // the HttpListener to bind.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
