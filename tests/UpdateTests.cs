/*
 * Tests the app update steps against a local HttpListener that serves the current _manifest text
 * for /update/windows and the fixed _exe bytes for any other path. Checking reads the server
 * address from saved settings, so the class runs in the settings collection with the other tests
 * that write that file. Wait turns each callback-style async call into a blocking result with a
 * 20-second limit. Downloads are checked against the manifest's SHA-256, and applying swaps a
 * generated executable into place and confirms that it ran.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using milaVik;
using Xunit;

namespace milaVik.Tests
{
    // 업데이트: 확인 · 받기(sha256) · 바꿔 넣기. 설정 파일을 쓰는 시험끼리는 한 줄로 돕니다.
    [Collection("settings")]
    public class UpdateTests : IDisposable
    {
        readonly string _tmp = Path.Combine(Path.GetTempPath(), "upd-" + Guid.NewGuid().ToString("N"));
        readonly HttpListener _http = new HttpListener();
        readonly string _base;
        /// <summary>
        /// Read on the serving thread for each request, so a test can change it between checks.
        /// </summary>
        string _manifest = "";
        readonly byte[] _exe = Encoding.UTF8.GetBytes("new exe bytes");

        public UpdateTests()
        {
            Directory.CreateDirectory(_tmp);
            // Borrows a free port from the OS and releases it so the HttpListener prefix can use
            // it.
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            _base = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            _http.Prefixes.Add(_base + "/");
            _http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    // GetContext throws once the listener is stopped, and the empty catch then
                    // ends this thread quietly.
                    HttpListenerContext c = _http.GetContext();
                    // Every path except the manifest path gets the exe bytes, so the manifest's
                    // /milaVik.exe url is served too.
                    byte[] b = c.Request.Url.AbsolutePath == "/update/windows" ? Encoding.UTF8.GetBytes(_manifest) : _exe;
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            if (_http.IsListening) _http.Stop();
            try { Directory.Delete(_tmp, true); } catch (Exception) { }
        }

        string Manifest(int code, string sha)
        {
            // The version text is 1.0.(code − 1): for code 7 it is 1.0.6, the value Title() is
            // expected to return.
            return "{\"code\":" + code + ",\"version\":\"1.0." + (code - 1) + "\",\"notes\":\"고침\",\"url\":\"" + _base + "/milaVik.exe\",\"sha256\":\"" + sha + "\"}";
        }

        static T Wait<T>(Action<Action<T>> start)
        {
            T got = default(T);
            ManualResetEvent ev = new ManualResetEvent(false);
            // The callback stores the value and then signals; the assert fails if no callback
            // arrives within 20 seconds.
            start(delegate(T v) { got = v; ev.Set(); });
            Assert.True(ev.WaitOne(20000));
            return got;
        }

        Tuple<AppUpdate, string> Check()
        {
            return Wait<Tuple<AppUpdate, string>>(r => UpdateCheck.CheckAsync((u, e) => r(Tuple.Create(u, e))));
        }

        [Fact]
        public void CheckFindsNewerCodeOnTheSavedServer()
        {
            Settings s = Settings.Load();
            s.server = _base;
            s.Save();

            // A manifest code above the running Bundle.VersionCode must be reported as an update
            // with no error.
            _manifest = Manifest(7, "");
            Tuple<AppUpdate, string> r = Check();
            Assert.Null(r.Item2);
            Assert.Equal(7, r.Item1.code);
            Assert.Equal("1.0.6", r.Item1.Title());

            // An equal code must give neither an update nor an error.
            _manifest = Manifest(Bundle.VersionCode, "");
            r = Check();
            Assert.Null(r.Item1);
            Assert.Null(r.Item2);

            // With the listener stopped, the check must give no update and a non-empty error.
            _http.Stop();
            r = Check();
            Assert.Null(r.Item1);
            Assert.False(string.IsNullOrEmpty(r.Item2));
        }

        [Fact]
        public void DownloadChecksSha256()
        {
            string sha;
            // The hash is left as uppercase hex, so the downloader has to accept that case.
            using (SHA256 h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(_exe)).Replace("-", "");
            AppUpdate u = AppUpdate.From(Json.ParseObject(Manifest(70, sha)));
            int last = -1;
            Tuple<AppUpdate, string> r = Wait<Tuple<AppUpdate, string>>(k => UpdateDownloader.DownloadAsync(u, (p, d, t) => last = p, (g, e) => k(Tuple.Create(g, e))));
            Assert.Null(r.Item2);
            // On success, the returned update's url is the local path of the downloaded file,
            // named milaVik.exe, in a folder the test then removes.
            Assert.Equal("milaVik.exe", Path.GetFileName(r.Item1.url));
            Assert.Equal(_exe, File.ReadAllBytes(r.Item1.url));
            Assert.Equal(100, last);
            Directory.Delete(Path.GetDirectoryName(r.Item1.url), true);

            // A hash that does not match the served bytes must fail the download and leave no
            // milaVik.exe in the update folder for code 71.
            u = AppUpdate.From(Json.ParseObject(Manifest(71, new string('0', 64))));
            r = Wait<Tuple<AppUpdate, string>>(k => UpdateDownloader.DownloadAsync(u, (p, d, t) => { }, (g, e) => k(Tuple.Create(g, e))));
            Assert.Null(r.Item1);
            Assert.False(string.IsNullOrEmpty(r.Item2));
            Assert.False(File.Exists(Path.Combine(Path.Combine(Path.GetTempPath(), "milaVik-update-71"), "milaVik.exe")));
        }

        [Fact]
        public void ApplyReplacesAndStartsTheNewExe()
        {
            string exe = Path.Combine(_tmp, "app", "milaVik.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.WriteAllText(exe, "old");
            string neu = Path.Combine(_tmp, "milaVik.exe");
            // 새 exe: 제 폴더에 "ran" 을 남긴다. (CodeDom 은 Mono 에서 컴파일러의 끝을 가끔 놓쳐 멈추니 바로 짓는다.)
            AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("milaVik"), AssemblyBuilderAccess.Save, _tmp);
            TypeBuilder tb = ab.DefineDynamicModule("milaVik", "milaVik.exe").DefineType("P");
            MethodBuilder main = tb.DefineMethod("Main", MethodAttributes.Static | MethodAttributes.Public, typeof(void), Type.EmptyTypes);
            ILGenerator il = main.GetILGenerator();
            // The emitted Main writes "1" to a file named ran in its own base directory, which
            // shows that the replaced exe was started.
            il.Emit(OpCodes.Call, typeof(AppDomain).GetProperty("CurrentDomain").GetGetMethod());
            il.Emit(OpCodes.Callvirt, typeof(AppDomain).GetProperty("BaseDirectory").GetGetMethod());
            il.Emit(OpCodes.Ldstr, "ran");
            il.Emit(OpCodes.Call, typeof(string).GetMethod("Concat", new[] { typeof(string), typeof(string) }));
            il.Emit(OpCodes.Ldstr, "1");
            il.Emit(OpCodes.Call, typeof(File).GetMethod("WriteAllText", new[] { typeof(string), typeof(string) }));
            il.Emit(OpCodes.Ret);
            tb.CreateType();
            ab.SetEntryPoint(main);
            ab.Save("milaVik.exe");

            Assert.True(UpdateDownloader.CanReplace(exe));
            // ApplyAndRestart must put the new bytes at exe, keep the old file as exe.old and
            // start the new one; the loop below waits up to about 10 seconds for ran.
            Assert.True(UpdateDownloader.ApplyAndRestart(neu, exe));
            Assert.Equal(File.ReadAllBytes(neu), File.ReadAllBytes(exe));
            Assert.Equal("old", File.ReadAllText(exe + ".old"));
            string ran = Path.Combine(Path.GetDirectoryName(exe), "ran");
            for (int i = 0; i < 100 && !File.Exists(ran); i++) Thread.Sleep(100);
            Assert.True(File.Exists(ran));

            // 새 파일이 없으면 실패하고 옛 exe 가 제자리로 돌아옵니다
            File.WriteAllText(exe, "old");
            Assert.False(UpdateDownloader.ApplyAndRestart(Path.Combine(_tmp, "none.exe"), exe));
            Assert.Equal("old", File.ReadAllText(exe));
        }
    }
}
