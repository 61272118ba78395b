using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace milaVik.Tests
{
    // BtLink 를 블루투스 대역(stubs/bluetooth, LD_LIBRARY_PATH 로 찾는다) 위에서 돌린다.
    // 두 라디오는 한 프로세스 안에서 환경 변수를 바꿔 가며 만든다 — 대역은 부를 때마다 읽는다.
    public class BtLinkTests
    {
        private const string AddrA = "00:11:22:33:44:55";
        private const string AddrB = "00:11:22:33:44:66";

        private static string Air()
        {
            string dir = Path.Combine(Path.GetTempPath(), "milaVik-air-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("BTSTUB_DIR", dir);
            return dir;
        }

        private static void Radio(string name, string addr)
        {
            Environment.SetEnvironmentVariable("BTSTUB_NAME", name);
            Environment.SetEnvironmentVariable("BTSTUB_ADDR", addr);
        }

        // 한 쪽 끝에서 본 상태와 틀을 모은다.
        private sealed class End
        {
            public readonly BtLink link = new BtLink();
            public readonly ConcurrentQueue<string> seen = new ConcurrentQueue<string>();
            private readonly BlockingCollection<string> _states = new BlockingCollection<string>();
            private readonly BlockingCollection<BtFrame> _frames = new BlockingCollection<BtFrame>();

            public End()
            {
                link.StateChanged += (s, note) => { seen.Enqueue(s); _states.Add(s); };
                link.FrameArrived += f => _frames.Add(f);
            }

            public void Wait(string state)
            {
                string s;
                while (_states.TryTake(out s, 10000)) if (s == state) return;
                throw new TimeoutException("상태 " + state + " 가 오지 않았습니다");
            }

            public BtFrame Next(string type)
            {
                BtFrame f;
                Assert.True(_frames.TryTake(out f, 10000), type + " 틀이 오지 않았습니다");
                Assert.Equal(type, f.type);
                return f;
            }
        }

        [Fact]
        public void TwoRadiosPairTalkAndCarryAFile()
        {
            Air();
            Radio("에이 PC", AddrA);
            End a = new End();
            Assert.Equal("에이 PC", BtLink.LocalName());
            a.link.Listen();
            a.Wait(BtLink.SListening);

            Radio("B", AddrB);
            End b = new End();
            Assert.Equal("B", BtLink.LocalName());
            var devs = b.link.Bonded();
            Assert.Single(devs);
            Assert.Equal("에이 PC", devs[0].name);
            Assert.Equal(AddrA, devs[0].address);
            Assert.True(devs[0].remembered);

            b.link.Connect(devs[0].raw, devs[0].name);
            a.Wait(BtLink.SOpen);
            b.Wait(BtLink.SOpen);
            Assert.True(a.link.Send(BtFrame.Hi("에이", "1.0.5")));
            Assert.Equal("에이", b.Next(BtFrame.THi).nick);
            Assert.True(b.link.Send(BtFrame.Msg("m1", "비", "안녕 👋", 0)));
            Assert.Equal("안녕 👋", a.Next(BtFrame.TMsg).text);

            // B 가 BluetoothForm.SendFile 처럼 보내고, A 가 ReceiveBegin/Part/End 처럼 받는다.
            byte[] data = new byte[40000];
            new Random(7).NextBytes(data);
            string src = Path.GetTempFileName();
            File.WriteAllBytes(src, data);
            string sha = BtFile.Sha256(src);
            Assert.True(b.link.Send(BtFrame.File("f1", "비", "사진.bin", data.Length, sha, 0)));
            for (int i = 0; i < BtFile.Parts(data.Length); i++)
                Assert.True(b.link.Send(BtFrame.Part("f1", i, BtFile.B64(BtFile.ReadChunk(src, i)))));
            Assert.True(b.link.Send(BtFrame.Fend("f1", data.Length, sha)));

            BtFrame offer = a.Next(BtFrame.TFile);
            BtFile.In rx = new BtFile.In();
            Assert.True(rx.Begin(Path.Combine(Path.GetTempPath(), "milaVik-bt-" + Guid.NewGuid().ToString("N")), offer.id, offer.name, offer.size, offer.sha));
            for (int i = 0; i < 3; i++)
            {
                BtFrame part = a.Next(BtFrame.TPart);
                Assert.True(rx.Part(part.seq, part.data));
            }
            a.Next(BtFrame.TFend);
            Assert.Equal("", rx.Finish());
            Assert.Equal(sha, BtFile.Sha256(rx.file));
            Assert.Equal(data, File.ReadAllBytes(rx.file));
            Assert.True(a.link.Send(BtFrame.Fok("f1", true, "")));
            Assert.True(b.Next(BtFrame.TFok).ok);

            b.link.Close();
            a.Wait(BtLink.SClosed);
            Until(() => !a.link.IsOpen);        // 알림은 소켓을 닫기 바로 앞에 온다
            a.link.Close();
        }

        [Fact]
        public void ConnectToARadioThatDoesNotListenEndsClosed()
        {
            Air();
            Radio("A", AddrA);
            new BtLink();                       // A 는 켜져 있지만 기다리지 않는다
            Radio("B", AddrB);
            End b = new End();
            var devs = b.link.Bonded();
            Assert.Single(devs);
            b.link.Connect(devs[0].raw, devs[0].name);
            b.Wait(BtLink.SClosed);
            Assert.False(b.link.IsOpen);
        }

        [Fact]
        public void ListenAgainAndSwitchSidesWithoutStaleClosedOrAdverts()
        {
            string air = Air();
            Radio("A", AddrA);
            End a = new End();
            a.link.Listen();
            a.Wait(BtLink.SListening);
            a.link.Listen();                    // 앞의 기다리기는 조용히 접힌다
            a.Wait(BtLink.SListening);
            Assert.DoesNotContain(BtLink.SClosed, a.seen);

            Radio("B", AddrB);
            End b = new End();
            b.link.Connect(BtNative.ParseAddress(AddrA), "A");
            a.Wait(BtLink.SOpen);
            b.Wait(BtLink.SOpen);
            Assert.Empty(Directory.GetFiles(air, "*.sdp"));     // 받고 나면 광고를 내린다

            // 연결된 채로 B 가 기다리기로 돌아서고, A 가 B 에 다시 붙는다.
            b.link.Listen();
            b.Wait(BtLink.SListening);
            a.Wait(BtLink.SClosed);
            Radio("A", AddrA);
            a.link.Connect(BtNative.ParseAddress(AddrB), "B");
            a.Wait(BtLink.SOpen);
            b.Wait(BtLink.SOpen);
            Assert.DoesNotContain(BtLink.SClosed, b.seen);
            Assert.True(b.link.IsOpen);
            a.link.Close();
            b.Wait(BtLink.SClosed);
            b.link.Close();
            Assert.Empty(Directory.GetFiles(air, "*.sdp"));
        }

        // 창이 여러 파일을 잇달아 보내고(PickFiles 의 보내기 스레드처럼), 상대의 확인이 뒤늦게 와도 줄마다 받는다.
        [Fact]
        public void WindowSendsTwoFilesInARowAndEachGetsItsConfirmation()
        {
            Air();
            Radio("A", AddrA);
            BluetoothForm f = null;
            ManualResetEventSlim shown = new ManualResetEventSlim();
            Thread ui = new Thread(() =>
            {
                f = new BluetoothForm(new Settings(), "에이");
                f.Shown += (x, e) => shown.Set();
                Application.Run(f);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;             // 시험이 실패해도 창 스레드가 시험 프로세스를 붙잡지 않게
            ui.Start();
            Assert.True(shown.Wait(10000));
            f.Invoke(new MethodInvoker(() => ((Button)Find(f, "이 기기에서 기다리기")).PerformClick()));
            Until(() => (bool)f.Invoke(new Func<bool>(() => Find(f, "접속을 기다리는 중…") != null)));

            Radio("B", AddrB);
            End b = new End();
            b.link.Connect(BtNative.ParseAddress(AddrA), "A");
            b.Wait(BtLink.SOpen);
            b.Next(BtFrame.THi);
            MethodInfo send = typeof(BluetoothForm).GetMethod("SendFile", BindingFlags.NonPublic | BindingFlags.Instance);
            string[] ids = new string[2];
            for (int k = 0; k < 2; k++)
            {
                string path = Path.GetTempFileName();
                File.WriteAllBytes(path, new byte[100 + k]);
                send.Invoke(f, new object[] { path });
                ids[k] = b.Next(BtFrame.TFile).id;
                b.Next(BtFrame.TPart);
                b.Next(BtFrame.TFend);
            }
            b.link.Send(BtFrame.Fok(ids[0], true, ""));
            b.link.Send(BtFrame.Fok(ids[1], true, ""));
            Until(() => (bool)f.Invoke(new Func<bool>(() => Find(f, "100B · 보냄") != null && Find(f, "101B · 보냄") != null)));
            f.Invoke(new MethodInvoker(f.Close));
            ui.Join();
            b.link.Close();
        }

        private static void Until(Func<bool> ok)
        {
            for (int i = 0; i < 100 && !ok(); i++) Thread.Sleep(100);
            Assert.True(ok());
        }

        private static Control Find(Control c, string text)
        {
            if (c.Text == text) return c;
            foreach (Control k in c.Controls) { Control hit = Find(k, text); if (hit != null) return hit; }
            return null;
        }
    }
}
