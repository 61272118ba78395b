/*
 * Runs chat-client tests against a relay server process. RelayServer starts the built relay.dll
 * once per test class on a free loopback port with a 1 MB file limit, then waits until its health
 * check passes. Each test wraps ChatClient instances in Peer objects, which turn every client
 * event into a text line in a locked log. Peer.Wait takes the first line with a given prefix and
 * drops it and everything older, so tests check events in the order they arrive. The tests cover
 * URL building, messages, deletion, profiles, presence, rejoining after the server is stopped, and
 * file and avatar transfer through HttpFile and Avatars.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace milaVik.Tests
{
    /// <summary>빌드된 중계 서버 대역(stubs/relay)을 빈 포트에 띄우고 끝에 끈다.</summary>
    public sealed class RelayServer : IDisposable
    {
        public readonly string Url;
        private readonly string _dll;
        private Process _p;

        public RelayServer()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            _dll = Path.Combine(dir, "stubs", "relay", "bin", "Debug", "net10.0", "relay.dll");
            // Binding port 0 lets the OS pick a free loopback port; the listener is stopped at
            // once so the relay can take that port through --urls.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Start();
        }

        public void Start()
        {
            // --max-file-mb 1 sets the limit that FilesAndAvatarsGoUpAndComeBack goes over with
            // its 1,100,000-byte upload.
            _p = Process.Start(new ProcessStartInfo("dotnet", "\"" + _dll + "\" --urls " + Url + " --max-file-mb 1") { UseShellExecute = false });
            int ms;
            // Polls until Health returns an empty string, at most 150 tries 200 ms apart (about 30
            // seconds); after that Start returns without failing, and the first Peer.Wait shows
            // the problem.
            for (int i = 0; i < 150 && HttpFile.Health(Url, out ms) != ""; i++) Thread.Sleep(200);
        }

        public void Stop()
        {
            // Stop is public so a test can take the server down mid-test and later call Start
            // again on the same Url; Dispose only kills a process that is still running.
            _p.Kill();
            _p.WaitForExit(10000);
        }

        public void Dispose()
        {
            if (!_p.HasExited) Stop();
        }
    }

    /// <summary>ChatClient 하나와 그 소식들을 적어 둔 줄.</summary>
    internal sealed class Peer : IDisposable
    {
        public readonly ChatClient C;
        /// <summary>
        /// Written from the client's event callbacks and read by the test thread, so every access
        /// holds lock (_log).
        /// </summary>
        private readonly List<string> _log = new List<string>();

        public Peer(string server, string room, string pass, string nick)
        {
            C = new ChatClient(server, room, pass, nick);
            C.StateChanged += (s, n) => Add("state " + s + " " + n);
            // The message id is always the last word, so tests take it with Split(' ').Last(); for
            // a file message the text part is followed directly by the file name.
            C.MessageArrived += m => Add("msg " + m.kind + " " + m.text + (m.file != null ? m.file.name : "") + " " + m.mine + " " + m.id);
            C.Deleted += id => Add("del " + id);
            C.PresenceChanged += (n, names) => Add("presence " + n + " " + names);
            C.ProfileChanged += (cid, av, nick2) => Add("prof " + av + " " + nick2);
            C.ServerError += e => Add("error " + e);
            C.SignalChanged += (rtt, bad) => Add("signal " + (bad ? "bad" : "good") + " " + rtt);
            // 대화방 창(OnWelcome)처럼 지난 글을 Msg.From 으로 읽는다.
            C.Welcomed += w => Add("welcome " + string.Join(" | ", ((List<object>)Json.Get(w, "history")).Select(o => Msg.From((Dictionary<string, object>)o, C.MyCid)).Select(m => m.text + " " + m.mine + " " + m.id)));
            C.Start();
        }

        private void Add(string s) { lock (_log) _log.Add(s); }

        /// <summary>prefix 로 시작하는 소식을 기다려 꺼낸다.</summary>
        public string Wait(string prefix, int ms = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                lock (_log)
                {
                    // Searches from the oldest line. On a match, that line and all older ones are
                    // removed, so a later Wait never sees events from before it: with [state open,
                    // presence 2, msg], Wait("presence") returns the presence line and leaves only
                    // msg.
                    int i = _log.FindIndex(x => x.StartsWith(prefix, StringComparison.Ordinal));
                    if (i >= 0) { string s = _log[i]; _log.RemoveRange(0, i + 1); return s; }
                }
                Thread.Sleep(50);
            }
            // On timeout, the lines still left are put into the exception message to show what did
            // arrive.
            lock (_log) throw new Exception("'" + prefix + "' 을 못 받음; 받은 것: " + string.Join(" | ", _log));
        }

        public void Dispose() { C.Close(); }
    }

    public class RelayTests : IClassFixture<RelayServer>
    {
        private readonly RelayServer _srv;

        public RelayTests(RelayServer srv) { _srv = srv; }

        [Fact]
        public void WsUrlKeepsBasePathAndEscapes()
        {
            // The https base becomes wss, the base path keeps one slash before ws, and room, pass
            // and nick are percent-escaped: the space as %20 and the nick as its UTF-8 bytes.
            Assert.Equal("wss://h.example/base/ws?room=a%20b&pass=p%26q&nick=%EB%82%98&av=c1",
                Protocol.WsUrl("https://h.example/base/", "a b", "p&q", "나", "c1"));
        }

        [Fact]
        public void TwoClientsTalkDeleteAndChangeProfile()
        {
            using (var a = new Peer(_srv.Url, "room-talk", "pass1", "가을"))
            {
                a.Wait("state open");
                using (var b = new Peer(_srv.Url, "room-talk", "pass1", "보라"))
                {
                    b.Wait("state open");
                    // Presence lines give the count and then the names joined by a comma and
                    // space, so this waits until both have joined.
                    a.Wait("presence 2 가을, 보라");
                    Assert.True(a.C.Say("안녕"));
                    // The trailing space in the prefix makes the match end just before the id,
                    // which is then split off the returned line.
                    string mine = a.Wait("msg text 안녕 True ");
                    b.Wait("msg text 안녕 False ");
                    string id = mine.Split(' ').Last();

                    // Delete returns true even when the server refuses, so the refusal shows only
                    // as an error event.
                    Assert.True(b.C.Delete(id));
                    b.Wait("error ");                               // 남의 글은 못 지운다
                    Assert.True(a.C.Delete(id));
                    a.Wait("del " + id);
                    b.Wait("del " + id);

                    b.C.SetAvatar("c3");
                    a.Wait("prof c3 보라");
                    Assert.True(b.C.Say("남긴 글"));
                    b.Wait("msg text 남긴 글 True");
                }
                // Leaving the inner using closes b, and a is told the room is back to one person.
                a.Wait("presence 1 가을");
                // 다시 들어온 사람은 지난 자기 글을 제 것으로 보고 지울 수 있다.
                using (var b = new Peer(_srv.Url, "room-talk", "pass1", "보라"))
                {
                    string w = b.Wait("welcome ");
                    string id = w.Split(' ').Last();
                    // The rejoined client must see its earlier message as its own (mine True),
                    // which is why it is allowed to delete it.
                    Assert.Equal("welcome 남긴 글 True " + id, w);
                    Assert.True(b.C.Delete(id));
                    a.Wait("del " + id);
                }
                using (var c = new Peer(_srv.Url, "room-talk", "wrong", "도둑"))
                {
                    // A wrong password ends in an auth_error state that carries the server's
                    // message.
                    Assert.Equal("state auth_error 비밀번호가 맞지 않습니다.", c.Wait("state auth_error"));
                }
            }
        }

        [Fact]
        public void PingGetsPongAndDroppedServerIsRejoined()
        {
            using (var a = new Peer(_srv.Url, "room-drop", "pass1", "가을"))
            {
                a.Wait("state open");
                a.Wait("signal good ");                             // 5초마다 핑 → 퐁
                _srv.Stop();
                a.Wait("state closed");
                // 다시 붙기를 기다리는 중에 Close 가 Interrupt 로 깨워도 그 대기(Pause)는 예외 없이 끝난다.
                Thread.CurrentThread.Interrupt();
                typeof(ChatClient).GetMethod("Pause", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new ChatClient(_srv.Url, "room-drop", "pass1", "보라"), new object[] { 5000L });
                int ms;
                // While the relay is down, Health returns an error message instead of an empty
                // string.
                Assert.StartsWith("서버에 닿지 못했습니다", HttpFile.Health(_srv.Url, out ms));
                _srv.Start();
                // Longer than the default 20 seconds, because the client has to notice the server
                // is back and rejoin.
                a.Wait("state open", 40000);
                Assert.True(a.C.Say("다시"));
                a.Wait("msg text 다시 True");
            }
        }

        [Fact]
        public void FilesAndAvatarsGoUpAndComeBack()
        {
            using (var a = new Peer(_srv.Url, "room-file", "pass1", "가을"))
            using (var b = new Peer(_srv.Url, "room-file", "pass1", "보라"))
            {
                a.Wait("state open");
                b.Wait("state open");
                string dir = Path.Combine(Path.GetTempPath(), "relaytest-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                try
                {
                    byte[] data = new byte[300000];
                    // A fixed seed gives the same 300,000 bytes on every run.
                    new Random(7).NextBytes(data);
                    string up = Path.Combine(dir, "사진.bin");
                    File.WriteAllBytes(up, data);
                    string err;
                    int last = -1;
                    var f = HttpFile.Upload(_srv.Url, a.C.Token, up, p => last = p, out err);
                    Assert.True(f != null, err);
                    // The progress callback must end at 100.
                    Assert.Equal(100, last);
                    using (var sha = SHA256.Create())
                        Assert.Equal(BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(), Json.Str(f, "sha256", ""));

                    Assert.True(a.C.SayFile(Json.Str(f, "id", ""), ""));
                    b.Wait("msg file 사진.bin False");

                    // 받기에 실패해도 덮어쓰려던 파일은 그대로 남는다.
                    string keep = Path.Combine(dir, "keep.bin");
                    File.WriteAllBytes(keep, data);
                    Assert.False(HttpFile.Download(_srv.Url, b.C.Token, "no-such-id", keep, null, out err));
                    Assert.Equal("받지 못했습니다 — 서버에 없는 파일입니다.", err);
                    Assert.Equal(data, File.ReadAllBytes(keep));

                    string down = Path.Combine(dir, "down.bin");
                    // A trailing slash on the server URL must still give a correct download path.
                    Assert.True(HttpFile.Download(_srv.Url + "/", b.C.Token, Json.Str(f, "id", ""), down, null, out err), err);
                    Assert.Equal(data, File.ReadAllBytes(down));

                    File.WriteAllBytes(up, new byte[1100000]);          // 서버 한도 1MB 를 넘는다
                    Assert.Null(HttpFile.Upload(_srv.Url, a.C.Token, up, null, out err));
                    Assert.Equal("파일이 서버가 받는 크기보다 큽니다.", err);

                    File.WriteAllBytes(up, data);
                    // An upload with a token the server did not issue must be refused with an
                    // error message.
                    Assert.Null(HttpFile.Upload(_srv.Url, "no-token", up, null, out err));
                    Assert.Contains("허락", err);
                    string av = HttpFile.UploadAvatar(_srv.Url, a.C.Token, up, out err);
                    Assert.True(av != null, err);
                    // Avatar ids are fetched with an "a" prefix, and the uploaded bytes come back
                    // unchanged even when they are not an image.
                    Assert.Equal(data, HttpFile.GetBytes(HttpFile.AvatarUrl(_srv.Url, b.C.Token, "a" + av)));

                    // 상대의 사진은 받는 동안 색 원이었다가, 받은 뒤에는 사진이 된다.
                    string pic = Path.Combine(dir, "me.png");
                    using (var bmp = new System.Drawing.Bitmap(8, 8)) bmp.Save(pic, System.Drawing.Imaging.ImageFormat.Png);
                    string pid = HttpFile.UploadAvatar(_srv.Url, a.C.Token, pic, out err);
                    var avatars = new Avatars { Server = _srv.Url, Token = b.C.Token };
                    var loaded = new ManualResetEventSlim();
                    avatars.Loaded = () => loaded.Set();
                    var first = avatars.Get("a" + pid, "가을", 28);
                    Assert.True(loaded.Wait(10000));
                    Assert.NotSame(first, avatars.Get("a" + pid, "가을", 28));
                }
                finally { Directory.Delete(dir, true); }
            }
        }
    }
}
