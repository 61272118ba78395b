/*
 * Tests the Google Drive path: card text survives a round trip through ParseCard, UseDrive sends a
 * file to Drive only when it is larger than the relay limit, and a full sign-in and upload runs
 * against a local relay process serving /google, with the browser found through PATH. The third
 * test uses one Settings object s for sign-in, two uploads and disconnect, so those steps must run
 * in that order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace milaVik.Tests
{
    // 구글 드라이브: 카드 글, 보낼 길의 규칙, 대역 구글(stubs/relay 의 /google)과 대역 브라우저(stubs/browser)를 거친 연결·올리기.
    [Collection("settings")]
    public class DriveTests
    {
        [Fact]
        public void CardTextReadsBack()
        {
            string link = "https://drive.google.com/uc?export=download&id=abc";
            DrivePlan.Card c = DrivePlan.ParseCard(DrivePlan.CardText("보고서 (최종).zip", 734003200, link));
            Assert.True(c.ok);
            Assert.Equal("보고서 (최종).zip", c.name);
            Assert.Equal(Fmt.Size(734003200), c.sizeText);
            Assert.Equal(link, c.url);
            // Text without the card's shape, or null, must give ok false rather than throw.
            Assert.False(DrivePlan.ParseCard("안녕하세요\n반가워요 (1)\n" + link).ok);
            Assert.False(DrivePlan.ParseCard(null).ok);
        }

        [Fact]
        public void FilesOverTheRelayLimitGoToDrive()
        {
            // 500L << 20 is 524,288,000 bytes; a file of exactly that size stays on the relay and
            // one byte more goes to Drive, so the boundary is inclusive.
            Assert.False(DrivePlan.UseDrive(500L << 20, 0));       // 0 이면 500MB
            Assert.True(DrivePlan.UseDrive((500L << 20) + 1, 0));
            Assert.True(DrivePlan.UseDrive(2L << 20, 1));
        }

        [Fact]
        public void SignInAndUploadThroughTheStandIns()
        {
            // Climbs from the build output folder until a folder containing stubs is found.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            // DriveAuth 가 여는 브라우저는 대역 브라우저입니다.
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepending puts the stub browser ahead of any real one on PATH; the finally block
            // restores the old value.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "browser") + Path.PathSeparator + path);
            // Binding port 0 makes the OS pick a free port, and stopping the listener frees it for
            // the relay to take.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Process relay = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(root, "stubs/relay/bin/Debug/net10.0/relay.dll")
                + "\" --urls " + url + " --google-email test@example.com") { UseShellExecute = false });
            string file = Path.GetTempFileName();
            try
            {
                int ms;
                // Waits up to 150 × 200 ms = 30 s while Health returns anything other than an
                // empty string.
                for (int i = 0; i < 150 && HttpFile.Health(url, out ms) != ""; i++) Thread.Sleep(200);
                Settings s = new Settings();
                s.googleBase = url + "/google";
                bool ok = false;
                string email = null, error = null;
                ManualResetEvent done = new ManualResetEvent(false);
                // Begin reports through the callback, so the test blocks on done before checking
                // the results.
                DriveAuth.Begin(s, delegate(bool o, string e, string err) { ok = o; email = e; error = err; done.Set(); });
                Assert.True(done.WaitOne(30000));
                Assert.True(ok, error);
                Assert.Equal("test@example.com", email);
                // Settings.Load reads from disk, so this shows the email was saved under the
                // temporary XDG_CONFIG_HOME set by TestEnv.
                Assert.Equal("test@example.com", Settings.Load().driveEmail);

                byte[] data = new byte[300000];
                new Random(6).NextBytes(data);
                File.WriteAllBytes(file, data);
                // 토큰이 끝났고 refresh token 도 거절되면 다시 연결하라고 합니다.
                string refresh = s.driveRefresh;
                // An expiry of 1 makes the saved token count as expired, which forces a refresh.
                s.driveExpiry = 1;
                s.driveRefresh = "revoked";
                Assert.Null(DriveAuth.Upload(s, file, null, out error));
                Assert.Contains("다시 [연결]", error);

                // 끝난 토큰은 refresh token 으로 새로 받고 올립니다.
                s.driveToken = "expired";
                s.driveRefresh = refresh;
                // Starting at -1 means a final value of 100 can only come from the progress
                // callback.
                int last = -1;
                string link = DriveAuth.Upload(s, file, p => last = p, out error);
                Assert.True(link != null, error);
                Assert.Equal(100, last);
                // Downloading the returned link must give back the same 300,000 bytes that were
                // uploaded.
                Assert.Equal(data, new WebClient().DownloadData(link));

                DriveAuth.Disconnect(s);
                Assert.False(DriveAuth.Connected(Settings.Load()));
            }
            finally
            {
                relay.Kill();
                relay.WaitForExit(10000);
                Environment.SetEnvironmentVariable("PATH", path);
                File.Delete(file);
            }
        }
    }
}
