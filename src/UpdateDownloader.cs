using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace milaVik
{
    // 새 판을 임시 폴더에 milaVik.exe 로 받고, 돌고 있는 exe 와 바꿔서 다시 엽니다
    internal static class UpdateDownloader
    {
        /// <summary>
        /// 백그라운드 스레드에서 받습니다. progress(퍼센트, 받은 바이트, 전체 바이트),
        /// done(url 이 받은 파일인 사본, null) 또는 (null, 까닭).
        /// </summary>
        public static void DownloadAsync(AppUpdate u, Action<int, long, long> progress, Action<AppUpdate, string> done)
        {
            Thread t = new Thread(delegate()
            {
                string error;
                string path = Download(u, progress, out error);
                done(path == null ? null : u.WithUrl(path), error);
            });
            t.IsBackground = true;
            t.Start();
        }

        static string Download(AppUpdate u, Action<int, long, long> progress, out string error)
        {
            error = null;
            string dir = Path.Combine(Path.GetTempPath(), "milaVik-update-" + u.code);
            string path = Path.Combine(dir, "milaVik.exe");
            try
            {
                Directory.CreateDirectory(dir);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u.url);
                req.Timeout = 15000;
                req.ReadWriteTimeout = 30000;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (Stream src = res.GetResponseStream())
                using (FileStream dst = new FileStream(path, FileMode.Create, FileAccess.Write))
                using (SHA256 sha = SHA256.Create())
                {
                    long total = Math.Max(0, res.ContentLength);
                    long got = 0;
                    int last = -1;
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        sha.TransformBlock(buf, 0, n, null, 0);
                        got += n;
                        // 퍼센트가 바뀔 때만 알립니다 (크기를 모르면 매번)
                        int p = total > 0 ? (int)(got * 100 / total) : 0;
                        if (p != last || total == 0) { last = p; progress(p, got, total); }
                    }
                    sha.TransformFinalBlock(buf, 0, 0);
                    if (total > 0 && got != total) error = "받다가 끊겼습니다";
                    else if (u.sha256.Length > 0 && !string.Equals(Hex(sha.Hash), u.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                        error = "받은 파일이 서버가 알려 준 것과 다릅니다 (sha256)";
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse res = ex.Response as HttpWebResponse;
                if (res != null) { error = "서버가 " + (int)res.StatusCode + " 로 답했습니다"; res.Close(); }
                else error = "서버에 닿지 못했습니다";
            }
            catch (Exception ex)
            {
                error = "받는 중에 문제가 생겼습니다 (" + ex.Message + ")";
            }

            if (error == null) return path;
            try { File.Delete(path); } catch (Exception) { }
            return null;
        }

        static string Hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>exe 가 있고 그 폴더에 쓸 수 있으면 true.</summary>
        public static bool CanReplace(string exe)
        {
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return false;
            string probe = Path.Combine(Path.GetDirectoryName(exe), ".milaVik-write-" + Guid.NewGuid().ToString("N"));
            try
            {
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>돌고 있는 exe 를 .old 로 비키고 새 것을 넣어 엽니다. 한 단계라도 실패하면 옛 것을 되돌리고 false.</summary>
        public static bool ApplyAndRestart(string file, string exe)
        {
            string old = exe + ".old";
            try
            {
                if (File.Exists(old)) File.Delete(old);   // 지난 업데이트에서 남은 것
                File.Move(exe, old);                      // 도는 중인 exe 도 이름은 바꿀 수 있습니다
            }
            catch (Exception)
            {
                return false;
            }

            try
            {
                File.Copy(file, exe);
                // Mono 도 .exe 를 알아보고 mono 로 띄웁니다
                Process.Start(exe);
                return true;
            }
            catch (Exception)
            {
                try
                {
                    if (File.Exists(exe)) File.Delete(exe);
                    File.Move(old, exe);
                }
                catch (Exception) { }
                return false;
            }
        }
    }
}
