/*
 * Builds the login screen as four rounded cards (profile, recent rooms, join form, info and
 * update) inside one auto-scrolling panel, and lays them out again from the panel width on every
 * resize. Saved Settings fill the fields and the profile card. Join checks the input through
 * JoinPlan, records the room in Settings, opens a ChatForm and hides this form until that chat
 * closes. A theme change disposes every control and runs BuildUi again, carrying typed text over,
 * which is why BuildUi reassigns every control field. The first Shown event grows the window to
 * fit the content when the screen allows, then starts the automatic update check.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace milaVik
{
    // 첫 화면 입니다.
    internal sealed class LoginForm : Form
    {
        /// <summary>
        /// Settings shared with the profile, recent, settings, Bluetooth and chat windows; this
        /// form writes nick, savePass, dark and the room list into it and saves.
        /// </summary>
        readonly Settings _s;
        Panel _scroll;

        // 카드
        RoundPanel _profileCard;
        RoundPanel _recentCard;
        RoundPanel _joinCard;
        RoundPanel _infoCard;

        // 위쪽 머리글
        Label _title;
        Label _sub;
        RoundButton _gear;
        RoundButton _theme;
        RoundButton _bt;

        // 내 프로필
        PictureBox _avatarBox;
        Label _profileName;
        Label _profileSub;
        RoundButton _profileEdit;

        // 최근 방
        Label _recentLabel;
        Label _recentHint;

        // 들어가기
        Label _roomLabel, _passLabel, _rule, _nickLabel;
        TextBox _room, _pass, _nick;
        CheckBox _savePass;
        RoundButton _join;
        Label _tip;

        // 정보 / 업데이트
        Label _info;
        RoundButton _upd;
        RoundButton _notes;
        /// <summary>
        /// Fires once per arming: its Tick stops it before calling AutoCheck, so only ScheduleAuto
        /// starts it again.
        /// </summary>
        System.Windows.Forms.Timer _autoTimer;

        // 화면이 필요로 하는 높이 — 스크롤 없이 담을 때 창을 넓힐 기준입니다.
        int _needHeight;
        /// <summary>
        /// Set by the first GrowToFit call, so the window is grown at most once, even when that
        /// attempt ends up changing nothing.
        /// </summary>
        bool _grown;

        /// <summary>
        /// Loads the saved settings and passes them to the main constructor.
        /// </summary>
        public LoginForm() : this(Settings.Load()) { }

        /// <summary>
        /// Order matters: BuildUi must create the controls before RefreshProfile, RefreshRecent and
        /// LayoutCards read or move them. The timer is created but not started; OnShown starts it
        /// through ScheduleAuto.
        /// </summary>
        public LoginForm(Settings s)
        {
            _s = s;
            this.Text = "milaVik v1.0.5 — 제작자 솔바람";
            AppIcon.Apply(this);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(400, 680);
            MinimumSize = new Size(376, 560);
            BackColor = Ui.BG;
            Font = Ui.Font(9f, false);

            BuildUi();
            RefreshProfile();
            RefreshRecent();
            // An explicit first layout, because the Resize handler is attached only after this.
            LayoutCards(null, null);

            this.Resize += LayoutCards;

            _autoTimer = new System.Windows.Forms.Timer();
            // Placeholder only; ScheduleAuto overwrites the interval before every start.
            _autoTimer.Interval = 60000;
            _autoTimer.Tick += delegate { _autoTimer.Stop(); AutoCheck(); };
        }

        /// <summary>
        /// Field initialisers run before the constructor body, so this is ready when the
        /// constructor calls RefreshProfile.
        /// </summary>
        readonly Avatars _avatars = new Avatars();
        /// <summary>
        /// One-element array passed to both the button-driven and the timer-driven
        /// UpdateUi.CheckAndShow calls, so both share the same mutable slot.
        /// </summary>
        readonly int[] _announced = new int[1];

        /// <summary>
        /// Creates every control and attaches it to _scroll or to a card, but sets no final
        /// positions; LayoutCards does that. It runs from the constructor and from Rebuild, and
        /// each call makes new controls, so the old ones must be disposed first. At the end it
        /// copies the saved nickname and the savePass flag into the form.
        /// </summary>
        void BuildUi()
        {
            // Docked to fill with AutoScroll, so a scrollbar appears whenever the cards are taller
            // than the window and GrowToFit did not enlarge it.
            _scroll = new Panel();
            _scroll.Dock = DockStyle.Fill;
            _scroll.AutoScroll = true;
            _scroll.BackColor = Ui.BG;
            Controls.Add(_scroll);

            // ── 머리글 ──────────────────────────────────────
            _title = Ui.Label("milaVik", 22f, Ui.TEXT, true);
            _title.Name = "title";
            _scroll.Controls.Add(_title);

            _sub = Ui.Label("방 이름과 비밀번호만으로 들어가는 대화방", 10f, Ui.SUB, false);
            _sub.Name = "sub";
            _scroll.Controls.Add(_sub);

            _theme = new RoundButton();
            // The label is chosen from Theme.Dark at build time, so it only changes when Rebuild
            // builds the button again.
            _theme.Text = Theme.Dark ? "밝게" : "다크";
            _theme.Fill = Ui.CARD;
            _theme.Hover = Ui.FIELD;
            _theme.BorderColor = Ui.LINE;
            _theme.ForeColor = Ui.BLUE;
            _theme.Font = Ui.Font(9f, true);
            _theme.Size = new Size(62, 34);
            _theme.Name = "theme";
            _theme.Click += delegate { ToggleDark(); };
            _scroll.Controls.Add(_theme);

            _gear = new RoundButton();
            _gear.Text = "설정";
            _gear.Fill = Ui.CARD;
            _gear.Hover = Ui.FIELD;
            _gear.BorderColor = Ui.LINE;
            _gear.ForeColor = Ui.BLUE;
            _gear.Font = Ui.Font(9.5f, true);
            _gear.Size = new Size(84, 34);
            _gear.Name = "gear";
            _gear.Click += delegate { OpenSettings(); };
            _scroll.Controls.Add(_gear);

            // ── 1. 내 프로필 ─────────────────────────────────
            _profileCard = NewCard(78);

            _avatarBox = new PictureBox();
            _avatarBox.Size = new Size(56, 56);
            _avatarBox.SizeMode = PictureBoxSizeMode.Zoom;
            _avatarBox.BackColor = Color.Transparent;
            _avatarBox.Cursor = Cursors.Hand;
            _avatarBox.Click += delegate { OpenProfile(); };
            _profileCard.Controls.Add(_avatarBox);

            _profileName = Ui.Label("", 11.5f, Ui.TEXT, true);
            _profileName.AutoSize = false;
            _profileName.AutoEllipsis = true;
            _profileName.UseMnemonic = false;
            _profileCard.Controls.Add(_profileName);

            _profileSub = Ui.Label("", 9f, Ui.SUB, false);
            _profileSub.AutoSize = false;
            _profileSub.AutoEllipsis = true;
            _profileSub.UseMnemonic = false;
            _profileCard.Controls.Add(_profileSub);

            _profileEdit = new RoundButton();
            _profileEdit.Text = "바꾸기";
            _profileEdit.Fill = Ui.FIELD;
            _profileEdit.Hover = Ui.LINE;
            _profileEdit.BorderColor = Ui.LINE;
            _profileEdit.ForeColor = Ui.BLUE;
            _profileEdit.Font = Ui.Font(9f, true);
            _profileEdit.Size = new Size(76, 30);
            _profileEdit.Name = "profileEdit";
            _profileEdit.Click += delegate { OpenProfile(); };
            _profileCard.Controls.Add(_profileEdit);

            // ── 2. 최근 방 ───────────────────────────────────
            _recentCard = NewCard(50);
            // A child label takes the clicks over its own area, so each label below gets the same
            // handler as the card.
            _recentCard.Cursor = Cursors.Hand;

            _recentLabel = Ui.Label("최근 방 (0개)  ›", 11f, Ui.TEXT, true);
            _recentCard.Controls.Add(_recentLabel);

            // 카드 전체가 눌려야 합니다.
            _recentCard.Click += delegate { OpenRecent(); };
            _recentLabel.Click += delegate { OpenRecent(); };

            _recentHint = Ui.Label("누르면 목록 창이 열립니다", 8.5f, Ui.SUB, false);
            _recentHint.Click += delegate { OpenRecent(); };
            _recentCard.Controls.Add(_recentHint);

            // ── 3. 들어가기 ──────────────────────────────────
            _joinCard = NewCard(360);

            _roomLabel = Ui.Label("방 이름", 9f, Ui.SUB, true);
            _joinCard.Controls.Add(_roomLabel);

            _room = Ui.Field("가족방, our-team 처럼 알아보기 쉬운 이름");
            _joinCard.Controls.Add(_room);

            _passLabel = Ui.Label("비밀번호", 9f, Ui.SUB, true);
            _joinCard.Controls.Add(_passLabel);

            _pass = Ui.Field("");
            // Shows the password masked.
            _pass.UseSystemPasswordChar = true;
            _joinCard.Controls.Add(_pass);

            // AutoSize is turned off so LayoutJoin can size the label to its wrapped text height.
            _rule = Ui.Label("· 방 이름과 비밀번호는 최소 4자리 이상 입력해야 합니다.", 9f, Ui.BLUE, true);
            _rule.AutoSize = false;
            _joinCard.Controls.Add(_rule);

            _nickLabel = Ui.Label("내 닉네임", 9f, Ui.SUB, true);
            _joinCard.Controls.Add(_nickLabel);

            _nick = Ui.Field("대화방에서 보일 이름");
            _joinCard.Controls.Add(_nick);

            _savePass = new CheckBox();
            _savePass.Text = "이 PC에 비밀번호 저장 (다음에 한 번에 들어가기)";
            _savePass.Font = Ui.Font(9f, false);
            _savePass.ForeColor = Ui.SUB;
            _savePass.BackColor = Color.Transparent;
            _savePass.AutoSize = true;
            _joinCard.Controls.Add(_savePass);

            _join = new RoundButton();
            _join.Text = "대화방 들어가기";
            _join.Size = new Size(200, 44);
            // false selects the strict check in Join; only the recent-rooms path passes true.
            _join.Click += delegate { Join(false); };
            _joinCard.Controls.Add(_join);

            // 블루투스는 인터넷 없이 쓰는 길입니다.
            _bt = new RoundButton();
            _bt.Text = "블루투스 오프라인";
            _bt.Fill = Ui.FIELD;
            _bt.Hover = Ui.LINE;
            _bt.BorderColor = Ui.LINE;
            _bt.ForeColor = Ui.MINT;
            _bt.Font = Ui.Font(9f, true);
            _bt.Size = new Size(150, 40);
            _bt.Name = "bt";
            _bt.Click += delegate { OpenBluetooth(); };
            _joinCard.Controls.Add(_bt);

            _tip = Ui.Label("· 방 이름과 비밀번호가 같아야 같은 방입니다.\r\n· 처음 쓰는 방은 그 비밀번호로 새로 만들어집니다.\r\n· 전화번호·회원가입은 없습니다.", 8.5f, Ui.SUB, false);
            _tip.AutoSize = false;
            _joinCard.Controls.Add(_tip);

            // ── 4. 정보 / 업데이트 ───────────────────────────
            _infoCard = NewCard(88);

            _info = Ui.Label("milaVik v1.0.5 · 제작자 솔바람", 9.5f, Ui.TEXT, true);
            _infoCard.Controls.Add(_info);

            _upd = new RoundButton();
            _upd.Text = "업데이트 확인";
            _upd.Fill = Ui.FIELD;
            _upd.Hover = Ui.LINE;
            _upd.BorderColor = Ui.LINE;
            _upd.ForeColor = Ui.BLUE;
            _upd.Font = Ui.Font(9f, true);
            _upd.Size = new Size(112, 30);
            // The true flag separates this button press from the timer-driven call in AutoCheck,
            // which passes false.
            _upd.Click += delegate { UpdateUi.CheckAndShow(this, _s, true, _announced); };
            _infoCard.Controls.Add(_upd);

            _notes = new RoundButton();
            _notes.Text = "업데이트 내역";
            _notes.Fill = Ui.FIELD;
            _notes.Hover = Ui.LINE;
            _notes.BorderColor = Ui.LINE;
            _notes.ForeColor = Ui.BLUE;
            _notes.Font = Ui.Font(9f, true);
            _notes.Size = new Size(112, 30);
            _notes.Click += delegate { Changelog.Show(this); };
            _infoCard.Controls.Add(_notes);

            _nick.Text = _s.nick;
            _nick.ForeColor = Ui.TEXT;
            // 비밀번호 기억 체크 상태를 복원합니다.
            _savePass.Checked = _s.savePass;
        }

        /// <summary>
        /// Adds the card straight to _scroll, so _scroll must exist first. The height given here is
        /// replaced by LayoutCards.
        /// </summary>
        RoundPanel NewCard(int height)
        {
            RoundPanel p = new RoundPanel();
            p.Height = height;
            p.Border = Ui.CARD_LINE;
            _scroll.Controls.Add(p);
            return p;
        }

        // ── 배치 ────────────────────────────────────────────
        // 창 폭에 맞춰 카드를 다시 놓습니다.
        void LayoutCards(object sender, EventArgs e)
        {
            // Returns while the controls do not exist, for example between the field reset and
            // BuildUi inside Rebuild.
            if (_scroll == null || _title == null) return;

            // With a panel width of 400, cardW is 368, left is 16 and inner is 328. At 1000 the
            // width is capped at 520 and left is 240. At 310, cardW is raised to 300, left becomes
            // 5 and is pushed up to 12, and cardW drops to 286.
            int sw = _scroll.ClientSize.Width;
            int cardW = sw - 32;           // 좌우 여백 16px
            if (cardW > 520) cardW = 520;
            if (cardW < 300) cardW = 300;
            int left = (sw - cardW) / 2;
            if (left < 12) { left = 12; cardW = Math.Max(240, sw - 24); }
            int inner = cardW - 40;        // 카드 안 여백

            // ── 머리글 ─────────────────────────────
            _title.Font = Ui.Font(cardW < 440 ? 16f : 22f, true);
            _title.AutoSize = false;
            _title.AutoEllipsis = true;

            // 설정·테마 버튼을 오른쪽 끝에 붙이고 제목은 그 왼쪽까지만 씁니다.
            // 이렇게 해야 글이 버튼 밑으로 숨지 않습니다.
            Ui.FitButton(_gear, 30);
            // Button positions are set before the title, because the title width is measured from
            // the theme button's left edge: the width runs up to 6px short of that edge and is
            // never less than 60.
            _gear.Location = new Point(left + cardW - _gear.Width, 14);
            Ui.FitButton(_theme, 24);
            _theme.Location = new Point(_gear.Left - _theme.Width - 8, 16);

            _title.SetBounds(left, 14, Math.Max(60, _theme.Left - left - 6), 30);
            // Placed below whichever is lower, the title or the theme button, so the subtitle
            // never overlaps either.
            _sub.Location = new Point(left + 2, Math.Max(_title.Bottom + 2, _theme.Bottom + 6));

            // Cards start at y 86 at least, even if the header ends higher.
            int y = Math.Max(86, _sub.Bottom + 10);

            // ── 프로필 카드 ─────────────────────────
            Place(_profileCard, left, y, cardW, 78);
            // With the card height of 78, the avatar is 56px square and vertically centred; it
            // never drops below 40.
            int avSize = _profileCard.Height - 22;
            if (avSize < 40) avSize = 40;
            _avatarBox.Size = new Size(avSize, avSize);
            _avatarBox.Location = new Point(18, (_profileCard.Height - avSize) / 2);

            Ui.FitButton(_profileEdit, 26);
            // Coordinates inside a card are relative to the card, so the edit button sits 16px in
            // from the card's right edge.
            _profileEdit.Location = new Point(cardW - _profileEdit.Width - 16,
                (_profileCard.Height - _profileEdit.Height) / 2);

            int tx = _avatarBox.Right + 14;
            // The text column runs from 14px past the avatar to 8px before the edit button, and is
            // never narrower than 60px.
            int tw = Math.Max(60, _profileEdit.Left - tx - 8);
            int nameH = Math.Max(18, _profileName.Font.Height + 4);
            _profileName.SetBounds(tx, 12, tw, nameH);
            _profileSub.SetBounds(tx, _profileName.Bottom + 2, tw, Math.Max(16, _profileSub.Font.Height + 2));

            y = _profileCard.Bottom + 8;

            // ── 최근 방 카드 ─────────────────────────
            Place(_recentCard, left, y, cardW, 50);
            _recentLabel.Location = new Point(20, (_recentCard.Height - _recentLabel.Height) / 2);
            _recentHint.Location = new Point(_recentLabel.Right + 14, _recentLabel.Top + 2);
            // The hint is hidden rather than clipped when it would reach within 12px of the card's
            // right edge.
            _recentHint.Visible = _recentLabel.Right + 14 + _recentHint.Width <= cardW - 12;

            y = _recentCard.Bottom + 8;

            // ── 들어가기 카드 ─────────────────────────
            int jh = LayoutJoin(inner);
            Place(_joinCard, left, y, cardW, jh);
            y = _joinCard.Bottom + 10;

            // ── 정보 카드 ─────────────────────────
            int ih = LayoutInfo(inner);
            // _needHeight is in _scroll coordinates: the bottom of the last card plus a 16px
            // margin. GrowToFit compares it with the panel's client height.
            Place(_infoCard, left, y, cardW, ih);

            // 스크롤 없이 담으려면 창을 이만큼 높여야 합니다.
            _needHeight = _infoCard.Bottom + 16;
        }

        /// <summary>
        /// Stacks the join controls top to bottom from y 14 at x 20, each one placed from the
        /// previous control's Bottom. Fields are inner wide, which leaves a 20px margin on each
        /// side because inner is cardW minus 40. It returns the final y, including a 12px bottom
        /// margin, as the card height.
        /// </summary>
        int LayoutJoin(int inner)
        {
            int x = 20;
            int y = 14;

            _roomLabel.Location = new Point(x, y);
            y = _roomLabel.Bottom + 4;
            _room.SetBounds(x, y, inner, _room.PreferredHeight);
            y = _room.Bottom + 10;

            _passLabel.Location = new Point(x, y);
            y = _passLabel.Bottom + 4;
            _pass.SetBounds(x, y, inner, _pass.PreferredHeight);
            y = _pass.Bottom + 8;

            // The height is measured with Ui.TextHeight at the label width, so wrapped lines fit
            // in a narrow window.
            _rule.SetBounds(x + 2, y, inner - 2, Ui.TextHeight(_rule.Text, _rule.Font, inner - 2) + 2);
            y = _rule.Bottom + 8;

            _nickLabel.Location = new Point(x, y);
            y = _nickLabel.Bottom + 4;
            _nick.SetBounds(x, y, inner, _nick.PreferredHeight);
            y = _nick.Bottom + 10;

            _savePass.Location = new Point(x, y);
            // 체크 상자가 잘리지 않도록 높이를 맞춥니다.
            int savePassH = _savePass.PreferredSize.Height;
            // Only ever raises the height, never lowers it.
            if (savePassH > _savePass.Height) _savePass.Height = savePassH;
            y = _savePass.Bottom + 12;

            Ui.FitButton(_join, 44);
            // FitButton may return a narrower button, so the minimum widths of 200 and 150 are
            // applied afterwards.
            if (_join.Width < 200) _join.Width = 200;
            _join.Location = new Point(x, y);
            y = _join.Bottom + 8;

            Ui.FitButton(_bt, 34);
            if (_bt.Width < 150) _bt.Width = 150;
            _bt.Location = new Point(x, y);
            y = _bt.Bottom + 12;

            _tip.SetBounds(x, y, inner, Ui.TextHeight(_tip.Text, _tip.Font, inner) + 2);
            y = _tip.Bottom + 12;

            return y;
        }

        /// <summary>
        /// Places the version label and then the two buttons side by side under it, and returns the
        /// bottom of the buttons plus 14px as the card height.
        /// </summary>
        int LayoutInfo(int inner)
        {
            _info.Location = new Point(20, 14);

            int y = _info.Bottom + 10;
            Ui.FitButton(_upd, 30);
            Ui.FitButton(_notes, 30);
            _upd.Location = new Point(20, y);
            _notes.Location = new Point(_upd.Right + 8, y);

            y += _upd.Height + 14;
            return y;
        }

        /// <summary>
        /// A null control is skipped, so a card not yet built does not throw.
        /// </summary>
        static void Place(Control c, int x, int y, int w, int h)
        {
            if (c == null) return;
            c.Location = new Point(x, y);
            c.Size = new Size(w, h);
        }

        // ── 내용 갱신 ────────────────────────────────────────
        void RefreshProfile()
        {
            // The photo is used only when the settings ask for one, the path is not empty and the
            // file exists. Otherwise a coloured circle with the nickname's initial is drawn.
            if (_s.UsesPhoto() && _s.avatarPath.Length > 0 && File.Exists(_s.avatarPath))
                _avatarBox.Image = _avatars.FromFile(_s.avatarPath, 56);
            else
                _avatarBox.Image = Avatars.Circle(Profile.Colors[_s.avatarColor], Profile.Initial(_s.nick), 56);
            _profileName.Text = _s.nick.Length > 0 ? _s.nick : "이름 없음";
            _profileSub.Text = _s.UsesPhoto() && _s.avatarPath.Length > 0
                ? "프로필 사진 · 방에 들어가면 함께 보입니다"
                : "기본 배경색 " + (_s.avatarColor + 1) + "번 · 사진으로도 바꿀 수 있어요";
        }

        void RefreshRecent()
        {
            int n = _s.rooms.Count;
            // The label shows the number of rooms saved in the settings.
            _recentLabel.Text = n == 0 ? "최근 방 (없음)  ›" : "최근 방 (" + n + "개)  ›";
        }

        void OpenProfile()
        {
            // The profile dialog edits _s directly, so the card is refreshed after it closes
            // whatever the result.
            using (ProfileForm f = new ProfileForm(_s)) { f.ShowDialog(this); }
            RefreshProfile();
        }

        void OpenRecent()
        {
            using (RecentForm f = new RecentForm(_s))
            {
                // f.OpenRoom is read while the dialog object still exists, before it is disposed.
                // Join(true) lets rooms from the recent list through the relaxed check.
                f.ShowDialog(this);
                // 눌러서 고른 방을 입력창에 채우고 바로 들어갑니다.
                if (f.OpenRoom != null)
                {
                    FillFrom(f.OpenRoom);
                    Join(true);
                }
            }
            // Runs even when no room was picked, since the dialog works on the same settings list.
            RefreshRecent();
        }

        void FillFrom(RoomEntry r)
        {
            // 자리표시 글자(회색)까지 진짜 글자로 들어가지 않도록 먼저 걷어 냅니다.
            TextBoxExt.ClearHint(_room);
            _room.Text = r.id;
            // The nickname field is overwritten only when the entry has a nickname; otherwise the
            // typed one stays.
            if (r.nick != null && r.nick.Length > 0)
            {
                TextBoxExt.ClearHint(_nick);
                _nick.Text = r.nick;
            }
            if (r.HasPass()) _pass.Text = r.pass;
            else _pass.Text = "";
            // When the entry has no saved password, the empty password box gets the focus.
            if (!r.HasPass()) _pass.Focus();
        }

        // 밝은 테마와 다크 테마를 바꿉니다. 저장해 두고 다시 그립니다.
        void ToggleDark()
        {
            // Theme.Toggle returns the new state. It is saved so the next start uses it. Rebuild
            // is needed because the controls copied their colours when they were built.
            bool dark = Theme.Toggle();
            _s.dark = dark;
            _s.Save();
            Rebuild();
        }

        // 화면을 새로 만들어 밝은 테마·다크 테마로 바꿉니다.
        // 칸에 적어 둔 글과 체크 상태는 지우지 않고 다시 올립니다.
        void Rebuild()
        {
            // RealText 로 자리표시 글자를 걷어 냅니다.
            string room = _room == null ? "" : TextBoxExt.RealText(_room);
            // The password field was built with an empty hint, so its Text is read as it is.
            string pass = _pass == null ? "" : _pass.Text;
            string nick = _nick == null ? "" : TextBoxExt.RealText(_nick);
            bool savePass = _savePass == null ? _s.savePass : _savePass.Checked;

            // Suspends layout while the whole tree is removed and created again.
            SuspendLayout();
            // 컨트롤을 지운 뒤 참조를 비워, 남은 코드가 없는 컨트롤에 닿지 않게 합니다.
            DisposeChildren();
            _scroll = null; _profileCard = null; _recentCard = null; _joinCard = null; _infoCard = null;
            _title = null; _sub = null; _gear = null; _theme = null; _bt = null;
            _avatarBox = null; _profileName = null; _profileSub = null; _profileEdit = null;
            _recentLabel = null; _recentHint = null;
            _roomLabel = null; _room = null; _passLabel = null; _pass = null; _rule = null; _nickLabel = null; _nick = null; _savePass = null; _join = null; _tip = null;
            _info = null; _upd = null; _notes = null;

            BuildUi();
            // Assigned after BuildUi, so the captured values replace the saved nickname and
            // savePass flag that BuildUi puts in.
            _room.Text = room; _pass.Text = pass; _nick.Text = nick; _savePass.Checked = savePass;
            // Ui.BG has changed with the theme; the form's own background was set only in the
            // constructor.
            this.BackColor = Ui.BG;
            RefreshProfile();
            RefreshRecent();
            // 배치를 다시 켠 뒤에 놓아야 채워진 판이 창 폭을 받습니다.
            ResumeLayout();
            LayoutCards(null, null);
        }

        void OpenBluetooth()
        {
            // The trimmed nickname from the field is used; when it is empty, the saved one is used
            // instead.
            string nick = _nick == null ? _s.nick : TextBoxExt.RealText(_nick).Trim();
            if (nick.Length == 0) nick = _s.nick;
            using (BluetoothForm f = new BluetoothForm(_s, nick)) { f.ShowDialog(this); }
        }

        // 설정 창에서 테마를 바꾸면 화면을 다시 만듭니다.
        // 칸에 적어 둔 글과 체크 상태는 지우지 않고 다시 올립니다. (Rebuild 가 그렇게 합니다.)
        void OpenSettings()
        {
            // When the theme changed, Rebuild already refreshes the profile, the recent count and
            // the layout, so that branch returns early. Both branches call ScheduleAuto because
            // the update interval may have changed in the dialog.
            bool themeChanged = false;
            using (SettingsForm f = new SettingsForm(_s, this))
            {
                f.ShowDialog(this);
                themeChanged = f.ThemeChanged;
            }
            if (themeChanged)
            {
                Rebuild();
                ScheduleAuto();
                return;
            }
            RefreshProfile();
            RefreshRecent();
            LayoutCards(null, null);
            ScheduleAuto();              // 껐다 켠 자동 확인을 다시 세웁니다.
        }

        void Join(bool fromRecent)
        {
            // The room name is normalised by JoinPlan.RoomId. The password is used untrimmed and
            // the nickname is trimmed.
            string room = JoinPlan.RoomId(TextBoxExt.RealText(_room));
            string pass = _pass.Text;
            // RealText 로 자리표시 글자를 걷어 냅니다.
            string nick = TextBoxExt.RealText(_nick).Trim();

            // 최근 방에서 누른 기존 방은 예전에 만든 짧은 이름·비밀번호로도 들어가게 합니다.
            string problem = JoinPlan.Problem(room, pass, nick);
            // A problem is waived only when fromRecent is set, the room name or the password is
            // short, and the saved entry for the room has a password. A short room picked from the
            // recent list with a stored password therefore goes in, while the same name typed by
            // hand gets the message. Otherwise the message is shown and the focus goes to the
            // first bad field, checked in the order room, password, nickname.
            if (problem.Length > 0)
            {
                // A room picked from the recent list may have a name or password shorter than the
                // current minimum. It is still let in when the saved entry for that room holds a
                // password and a nickname is given.
                bool legacyRecent = fromRecent
                    && (JoinPlan.TooShortRoom(room) || JoinPlan.TooShortPass(pass));
                RoomEntry known = _s.FindRoom(room);
                if (!legacyRecent || known == null || !known.HasPass())
                {
                    string msg = problem;
                    if (JoinPlan.TooShortRoom(room) || JoinPlan.TooShortPass(pass))
                        msg += "\r\n\r\n예전에 만든 짧은 이름의 방은 [최근 방]에서 들어갈 수 있습니다.";
                    MessageBox.Show(this, msg, "확인해 주세요", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // 어디가 문제인지 짚어 줍니다.
                    if (room.Length == 0 || JoinPlan.TooShortRoom(room) || JoinPlan.BadRoomChars(room)) { _room.Focus(); return; }
                    if (pass.Trim().Length == 0 || JoinPlan.TooShortPass(pass)) { _pass.Focus(); return; }
                    _nick.Focus();
                    return;
                }
                // 짧은 이름·비밀번호만 봐 주고, 닉네임은 그대로 봅니다.
                if (nick.Length == 0)
                {
                    MessageBox.Show(this, "닉네임을 넣어 주세요.", "확인해 주세요", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    _nick.Focus();
                    return;
                }
            }

            // The nickname is cut to 20 characters before it is saved and sent to the chat.
            if (nick.Length > 20) nick = nick.Substring(0, 20);
            _s.nick = nick;
            _s.savePass = _savePass.Checked;
            // The password is stored with the room only when the box is checked; otherwise an
            // empty string is stored.
            _s.Remember(room, nick, _savePass.Checked ? pass : "");
            _s.Save();
            RefreshRecent();
            RefreshProfile();

            // The chat is owned by this form, and the login form is hidden rather than closed. On
            // close, the form is shown again and rereads the shared settings, which the chat also
            // holds.
            ChatForm chat = new ChatForm(_s, room, pass, nick);
            chat.Show(this);
            Hide();
            chat.FormClosed += delegate
            {
                Show();
                RefreshRecent();
                RefreshProfile();
            };
        }

        /// <summary>
        /// Stops the timer first, so a disabled mode leaves it stopped. An enabled mode checks at
        /// once, then arms the one-shot timer for the gap.
        /// </summary>
        void ScheduleAuto()
        {
            _autoTimer.Stop();
            var mode = _s.updateInterval;
            if (!AutoUpdatePlan.Enabled(mode)) return;

            AutoCheck();

            long gap = AutoUpdatePlan.GapMs(mode);
            if (gap > 0)
            {
                // Timer.Interval is an int, so a gap above int.MaxValue milliseconds, about 24.8
                // days, is cut to that value.
                _autoTimer.Interval = gap > int.MaxValue ? int.MaxValue : (int)gap;
                _autoTimer.Start();
            }
        }

        /// <summary>
        /// A periodic mode checks only when AutoUpdatePlan.Due says enough time has passed since
        /// lastCheck, using Msg.Now, which is UTC milliseconds since 1970. Other enabled modes
        /// always check.
        /// </summary>
        void AutoCheck()
        {
            var mode = _s.updateInterval;
            if (!AutoUpdatePlan.Enabled(mode)) return;

            // 주기 확인은 지난 확인 시각을 봅니다.
            if (AutoUpdatePlan.Periodic(mode) && !AutoUpdatePlan.Due(_s.lastCheck, Msg.Now(), mode))
                return;

            UpdateUi.CheckAndShow(this, _s, false, _announced);
        }

        /// <summary>
        /// Example: need 760 and panel height 650 on a 1040px work area. The limit maxH is 950, so
        /// grow is 760 − 650 + 6 = 116. The new window height must stay within 1000, that is 40
        /// below the work area, or nothing changes.
        /// </summary>
        void GrowToFit()
        {
            if (_grown || _needHeight <= 0) return;
            _grown = true;
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            int maxH = wa.Height - 90;
            int need = _needHeight;
            int current = _scroll.ClientSize.Height;
            if (need <= current + 2) return;            // 이미 다 보입니다.
            if (need > maxH) return;                     // 화면을 넘으면 스크롤을 씁니다.
            int grow = need - current + 6;
            Size ns = Size;
            ns.Height += grow;
            if (ns.Height > wa.Height - 40) return;
            Size = ns;
        }

        /// <summary>
        /// Lays out, grows, then lays out again: a larger window can remove the scrollbar and so
        /// change the panel's client width. The first update check runs here, once the form is on
        /// screen.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            LayoutCards(null, null);
            GrowToFit();
            LayoutCards(null, null);

            // 열자마자 업데이트를 확인합니다.
            ScheduleAuto();
        }

        // 화면을 새로 만들 때 이전 컨트롤을 정리합니다.
        void DisposeChildren()
        {
            // Walks backwards so RemoveAt does not shift controls not yet visited. Dispose errors
            // are swallowed so the teardown always finishes.
            for (int i = Controls.Count - 1; i >= 0; i--)
            {
                Control c = Controls[i];
                Controls.RemoveAt(i);
                try { c.Dispose(); } catch (Exception) { }
            }
        }
    }
}
