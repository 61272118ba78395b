using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace milaVik.Tests
{
    [Collection("settings")]
    public class CoreTests
    {
        [Fact]
        public void JsonReadsAndWritesNestedValues()
        {
            var d = Json.ParseObject("{\"a\":[1,2.5,\"x\\n\\u00e9\"],\"b\":true,\"c\":null,\"n\":-7}");
            Assert.Equal(-7, Json.Int(d, "n", 0));
            Assert.Equal("{\"a\":[1,2.5,\"x\\né\"],\"b\":true,\"c\":null,\"n\":-7}", Json.Stringify(d));
            Assert.Null(Json.ParseObject("{\"a\":1"));
            Assert.Null(Json.ParseObject("[1]"));
        }

        [Fact]
        public void SettingsSaveLoadAndRecentRooms()
        {
            var s = new Settings();
            s.Remember("room-one", "나", "pass1");
            s.Remember("room-two", "나", "");
            s.Remember("room-one", "너", "pass2");
            Assert.Equal(new[] { "room-one", "room-two" }, s.rooms.Select(r => r.id));
            Assert.True(s.FindRoom("room-one").HasPass());
            Assert.False(s.FindRoom("room-two").HasPass());
            s.Forget("room-two");
            s.nick = "솔";
            s.dark = true;
            s.updateInterval = 9;   // 범위를 벗어난 값
            s.avatarColor = 6;
            s.Save();

            var back = Settings.Load();
            Assert.Equal("솔", back.nick);
            Assert.True(back.dark);
            Assert.Equal("너", back.rooms.Single().nick);
            Assert.Equal(0, back.updateInterval);
            Assert.Equal(0, back.avatarColor);

            File.WriteAllText(Settings.FilePath, "{broken");
            Assert.Equal(ServerList.Default, Settings.Load().server);
        }

        [Theory]
        [InlineData("", "pass", "나", "방 이름을")]
        [InlineData("abc", "pass", "나", "방 이름은 최소")]
        [InlineData("ab/cd", "pass", "나", "방 이름에는")]
        [InlineData("abcd", " ", "나", "비밀번호를")]
        [InlineData("abcd", "abc", "나", "비밀번호는 최소")]
        [InlineData("abcd", "abcd", " ", "닉네임을")]
        [InlineData("우리 가족방", "abcd", "나", "")]
        public void JoinPlanNamesTheFirstProblem(string room, string pass, string nick, string start)
        {
            string p = JoinPlan.Problem(JoinPlan.RoomId(room), pass, nick);
            if (start.Length == 0) Assert.Equal("", p);
            else Assert.StartsWith(start, p);
        }

        [Fact]
        public void ServerListKeepsBuiltinsAndRefusesBadAddresses()
        {
            var list = ServerList.Merge(new List<string> { "http://127.0.0.1:5080/", ServerList.Default });
            Assert.Equal(new[] { ServerList.Default, ServerList.Backup, "http://127.0.0.1:5080" }, list);
            Assert.Equal(list, ServerList.Remove(list, ServerList.Default));
            Assert.Equal(2, ServerList.Remove(list, "HTTP://127.0.0.1:5080").Count);
            Assert.False(ServerList.Valid("relay-server"));
            Assert.False(ServerList.Valid("ftp://example.org"));
            Assert.True(ServerList.Valid(" https://내서버.onrender.com/ "));
        }

        [Fact]
        public void HintIsNeverRealText()
        {
            TextBox tb = Ui.Field("방 이름");
            Assert.Equal("", TextBoxExt.RealText(tb));
            TextBoxExt.ClearHint(tb);
            tb.Text = "방 이름";   // 사람이 같은 글을 치면 진짜 글입니다
            Assert.Equal("방 이름", TextBoxExt.RealText(tb));
        }

        [Fact]
        public void LoginThemeSwitchKeepsTypingAndIsSaved()
        {
            Palette.Apply(false);
            var s = new Settings();
            using (var f = new LoginForm(s))
            {
                f.Show();
                var boxes = All<TextBox>(f);
                TextBoxExt.ClearHint(boxes[0]);
                boxes[0].Text = "우리방1";
                int cardW = All<RoundPanel>(f).Max(p => p.Width);
                All<RoundButton>(f).First(b => b.Name == "theme").PerformClick();
                Assert.Equal(cardW, All<RoundPanel>(f).Max(p => p.Width));
                Assert.True(Theme.Dark);
                Assert.Equal("우리방1", TextBoxExt.RealText(All<TextBox>(f)[0]));
                Assert.Equal("밝게", All<RoundButton>(f).First(b => b.Name == "theme").Text);
                Assert.True(Settings.Load().dark);
                f.Close();
            }
            Palette.Apply(false);
        }

        [Fact]
        public void ProfileColourAndNickAreSavedAndShownOnLoginCard()
        {
            Palette.Apply(false);
            var s = new Settings();
            using (var f = new LoginForm(s))
            {
                f.Show();
                // [바꾸기]가 연 프로필 창에서 색을 고르고 이름을 쓴 뒤 [저장]을 누릅니다.
                var t = new Timer { Interval = 100 };
                t.Tick += (a, b) =>
                {
                    var p = Application.OpenForms.OfType<ProfileForm>().FirstOrDefault();
                    if (p == null) return;
                    t.Stop();
                    All<Button>(p).First(d => d.BackColor == Profile.Colors[3]).PerformClick();
                    TextBox nick = All<TextBox>(p).Single();
                    TextBoxExt.ClearHint(nick);
                    nick.Text = "하늘";
                    All<Button>(p).First(d => d.Text == "저장").PerformClick();
                };
                t.Start();
                All<RoundButton>(f).First(b => b.Name == "profileEdit").PerformClick();
                var back = Settings.Load();
                Assert.Equal("하늘", back.nick);
                Assert.Equal(3, back.avatarColor);
                var labels = All<Label>(f).Select(l => l.Text).ToList();
                Assert.Contains("하늘", labels);
                Assert.Contains(labels, l => l.StartsWith("기본 배경색 4번"));
                f.Close();
            }
        }

        static List<T> All<T>(Control c) where T : Control
        {
            var r = new List<T>();
            foreach (Control k in c.Controls)
            {
                if (k is T) r.Add((T)k);
                r.AddRange(All<T>(k));
            }
            return r;
        }
    }
}
