/*
 * Talks to the relay server over HTTP: a health check that also times the round trip, streamed
 * file and profile-photo uploads, streamed file downloads, and building a photo URL. Both uploads
 * go through Post, which streams the file as the request body. Post and Download both move bytes
 * through Copy, which reports whole-number percent progress. Every failure is turned into one
 * short Korean reason by Reason. Base trims the server address before each path is appended, and
 * the token always travels in the query string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace milaVik
{
    /// <summary>중계 서버의 HTTP 쪽 — 상태 확인, 파일·사진 올리기와 받기.</summary>
    internal static class HttpFile
    {
        /// <summary>서버가 살아 있으면 "" 와 왕복 시간(ms), 아니면 짧은 까닭.</summary>
        public static string Health(string server, out int ms)
        {
            // ms is set before anything else, so the out value is defined on every return,
            // including the early missing-server return and the catch.
            ms = 0;
            if (string.IsNullOrEmpty(server)) return "서버 주소가 없습니다.";
            // The stopwatch starts before the request is created and is read only after the whole
            // body is read, so ms covers connecting, the response and the body.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Base(server) + "/health");
                // GetResponse gives up after 8000 ms. A slower server ends up in the catch and is
                // reported as unreachable.
                req.Timeout = 8000;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                {
                    string body = r.ReadToEnd().Trim();
                    ms = (int)sw.ElapsedMilliseconds;
                    // The body is trimmed, so "ok\n" also counts. Any other body still leaves ms
                    // filled in, but the server is not accepted.
                    if (body != "ok") return "서버의 대답이 올바르지 않습니다.";
                    return "";
                }
            }
            catch (Exception ex)
            {
                return Reason(ex, "서버에 닿지 못했습니다");
            }
        }

        /// <summary>주소의 내용을 통째로 받는다. 실패하면 null.</summary>
        public static byte[] GetBytes(string url)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    // The whole response is kept in memory. Any exception, including an HTTP error
                    // status, becomes null, so the caller gets no reason.
                    return wc.DownloadData(url);
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>"a&lt;id&gt;" 사진의 주소. 서버·토큰이 없거나 사진이 아니면 "".</summary>
        public static string AvatarUrl(string server, string token, string av)
        {
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(token)) return "";
            // Only the photo form "a" plus at least one character yields a URL. For example, "a42"
            // gives base + "/avatar/42?token=…", while a color mark such as "c3" gives "".
            if (av == null || av.Length < 2 || av[0] != 'a') return "";
            return Base(server) + "/avatar/" + Uri.EscapeDataString(av.Substring(1)) + "?token=" + Uri.EscapeDataString(token);
        }

        /// <summary>파일을 올린다. 서버의 파일 정보 {id,name,size,mime,sha256} 또는 null 과 까닭.</summary>
        public static Dictionary<string, object> Upload(string server, string token, string path, Action<int> progress, out string error)
        {
            // Only the file-name part of path is sent, and it is escaped. A null token is sent as
            // an empty token value.
            string url = Base(server) + "/files?name=" + Uri.EscapeDataString(Path.GetFileName(path)) + "&token=" + Uri.EscapeDataString(token ?? "");
            string body = Post(url, path, progress, out error);
            if (body == null) return null;
            Dictionary<string, object> o = Json.ParseObject(body);
            // A body that parses but has no non-empty id still counts as failure. This overwrites
            // the empty error that Post set.
            if (o == null || Json.Str(o, "id", "").Length == 0)
            {
                error = "서버의 대답이 올바르지 않습니다.";
                return null;
            }
            return o;
        }

        /// <summary>프로필 사진을 올린다. 사진 id 또는 null 과 까닭.</summary>
        public static string UploadAvatar(string server, string token, string path, out string error)
        {
            string body = Post(Base(server) + "/avatar?token=" + Uri.EscapeDataString(token ?? ""), path, null, out error);
            if (body == null) return null;
            // If the body is not a JSON object, ParseObject returns null and Json.Str falls back
            // to "", so this case reaches the error below.
            string id = Json.Str(Json.ParseObject(body), "id", "");
            if (id.Length > 0) return id;
            error = "서버의 대답이 올바르지 않습니다.";
            return null;
        }

        /// <summary>받은 파일을 toPath 에 내려 받는다. 진행률은 %.</summary>
        public static bool Download(string server, string token, string fileId, string toPath, Action<int> progress, out string error)
        {
            error = "";
            string url = Base(server) + "/files/" + Uri.EscapeDataString(fileId ?? "") + "?token=" + Uri.EscapeDataString(token ?? "");
            // wrote records whether FileMode.Create has already truncated or created toPath. The
            // catch can then tell apart a partly written file from a failure before any writing.
            bool wrote = false;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (Stream src = res.GetResponseStream())
                using (FileStream dst = new FileStream(toPath, FileMode.Create, FileAccess.Write))
                {
                    wrote = true;
                    // ContentLength is -1 when the server does not send a length. Copy then
                    // reports 0 until its closing 100.
                    Copy(src, dst, res.ContentLength, progress);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (wrote) try { File.Delete(toPath); } catch (Exception) { }   // 반쯤 받은 파일은 남기지 않는다 (쓰기 전의 실패면 있던 파일을 그대로 둔다)
                error = Reason(ex, "받지 못했습니다");
                return false;
            }
        }

        /// <summary>파일을 본문으로 흘려 보내고 대답 글을 돌려준다. 실패하면 null 과 까닭.</summary>
        private static string Post(string url, string path, Action<int> progress, out string error)
        {
            error = "";
            try
            {
                using (FileStream src = File.OpenRead(path))
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/octet-stream";
                    // Turning write buffering off requires the length to be known before the body
                    // is written. That is why it is set from the open file here.
                    req.ContentLength = src.Length;
                    req.AllowWriteStreamBuffering = false;            // 큰 파일도 메모리에 쌓지 않는다
                    using (Stream dst = req.GetRequestStream())
                    {
                        // The request stream is disposed before GetResponse, so the body is
                        // complete before the reply is awaited.
                        Copy(src, dst, src.Length, progress);
                    }
                    using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                    using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    {
                        return r.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                error = Reason(ex, "올리지 못했습니다");
                return null;
            }
        }

        /// <summary>
        /// Copies in 64 KB chunks and calls progress only when the whole percent changes. For
        /// example, with a total of 204800 bytes the reports are 32 at 65536 bytes, 64 at 131072,
        /// 96 at 196608 and 100 at the end.
        /// </summary>
        private static void Copy(Stream src, Stream dst, long total, Action<int> progress)
        {
            byte[] buf = new byte[65536];
            long done = 0;
            int last = -1;
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                dst.Write(buf, 0, n);
                done += n;
                int pct = total > 0 ? (int)(done * 100 / total) : 0;
                if (pct != last && progress != null) { last = pct; progress(pct); }
            }
            // Guarantees one final 100 when the total is unknown (pct stays 0) or the source is
            // empty. It does not repeat 100 if the loop already reported it.
            if (last != 100 && progress != null) progress(100);
        }

        /// <summary>실패의 짧은 까닭.</summary>
        private static string Reason(Exception ex, string what)
        {
            // Only a WebException that carries an HTTP response is mapped by status code.
            // Timeouts, name lookup failures and file errors return the what text plus the
            // exception message.
            WebException we = ex as WebException;
            HttpWebResponse res = we == null ? null : we.Response as HttpWebResponse;
            if (res == null) return what + " — " + ex.Message;
            int code = (int)res.StatusCode;
            // Only the status code is needed, so the error response is closed here to release its
            // connection.
            res.Close();
            // The 413 message stands alone, without the what prefix.
            if (code == 413) return "파일이 서버가 받는 크기보다 큽니다.";
            if (code == 401) return what + " — 연결이 끊겨 허락이 사라졌습니다. 다시 연결한 뒤 해 주세요.";
            if (code == 404) return what + " — 서버에 없는 파일입니다.";
            return what + " — 서버가 거절했습니다 (HTTP " + code + ").";
        }

        private static string Base(string server)
        {
            return (server ?? "").Trim().TrimEnd('/');
        }
    }
}
