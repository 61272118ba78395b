using System;
using System.Threading;
using System.Windows.Forms;
using milaVik;
using Xunit;

namespace milaVik.Tests
{
    // 대화방 창: 중계 서버 대역에 붙어, 다른 사람이 보낸 글을 말풍선으로 그린다.
    public class ChatFormTests
    {
        [Fact]
        public void MessageFromAnotherClientShowsAsBubble()
        {
            using (RelayServer relay = new RelayServer())
            {
                string url = relay.Url;
                // 상대가 먼저 들어와 있다가, 창이 들어온 것을 보면(2명) 말한다.
                ChatClient other = new ChatClient(url, "room1234", "pass1234", "상대");
                other.PresenceChanged += (count, names) => { if (count == 2) other.Say("안녕하세요 반가워요"); };
                other.Start();
                bool seen = false;
                Thread ui = new Thread(() =>
                {
                    Settings s = new Settings();
                    s.server = url;
                    ChatForm f = new ChatForm(s, "room1234", "pass1234", "나");
                    System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 200 };
                    int ticks = 0;
                    t.Tick += (a, b) =>
                    {
                        seen = Has(f, "안녕하세요 반가워요");
                        if (seen || ++ticks > 100) { t.Stop(); f.Close(); }
                    };
                    t.Start();
                    Application.Run(f);
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                ui.Join();
                other.Close();
                Assert.True(seen);
            }
        }

        static bool Has(Control c, string text)
        {
            if (c is Label && c.Text == text) return true;
            foreach (Control k in c.Controls) if (Has(k, text)) return true;
            return false;
        }
    }
}
