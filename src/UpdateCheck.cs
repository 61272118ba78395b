using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace milaVik
{
    // 지금 쓰는 서버에 새 판이 있는지 묻습니다 (GET <서버>/update/windows)
    internal static class UpdateCheck
    {
        /// <summary>
        /// 백그라운드 스레드에서 묻고 그 스레드에서 부릅니다: (새 판, null) · (null, null) 최신 · (null, 까닭) 못 물음.
        /// </summary>
        public static void CheckAsync(Action<AppUpdate, string> cb)
        {
            Thread t = new Thread(delegate()
            {
                string error;
                AppUpdate u = Check(Settings.Load().server, out error);
                cb(u, error);
            });
            t.IsBackground = true;
            t.Start();
        }

        static AppUpdate Check(string server, out string error)
        {
            error = null;
            server = server.Trim().TrimEnd('/');

            string body;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(server + "/update/windows");
                req.Timeout = 10000;
                req.ReadWriteTimeout = 10000;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                {
                    body = r.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                WebException we = ex as WebException;
                HttpWebResponse res = we == null ? null : we.Response as HttpWebResponse;
                if (res != null) { error = "서버가 " + (int)res.StatusCode + " 로 답했습니다"; res.Close(); }
                else error = "서버에 닿지 못했습니다";
                return null;
            }

            AppUpdate u = AppUpdate.From(Json.ParseObject(body));
            if (u == null) { error = "서버의 답을 읽지 못했습니다"; return null; }
            return u.code > Bundle.VersionCode ? u : null;
        }
    }
}
