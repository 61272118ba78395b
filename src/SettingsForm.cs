/*
 * Builds a settings dialog that edits a shared Settings object in place and saves it after each
 * change. Each section is a card panel stacked in one vertical, scrolling FlowLayoutPanel column.
 * The constructor creates every card and control, then FitRows sizes the cards and positions their
 * children by hand. FitRows runs again on resizes and whenever a label's text changes height. The
 * _building flag keeps ApplyServer idle while the server combo is first filled. Adding or deleting
 * a server rewrites the list, refills the combo and reapplies the selection. Toggling the theme
 * saves the setting, closes the dialog and tells the owner through ThemeChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace milaVik
{
    // 설정 화면. 컨트롤을 위에서 아래로 쌓는 단일 열(FlowLayoutPanel)로 배치한다 — 창을 줄이거나
    // 글자 크기가 커져도 겹치거나 밀리지 않는다. 주 창의 컨트롤들은 건드리지 않고 상태만 넘겨받아 적용한다.
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// Every handler writes into this shared object and calls Save right away, so each change
        /// persists even though the dialog has no OK or cancel step.
        /// </summary>
        private readonly Settings _s;
        private readonly Form _owner;

        private FlowLayoutPanel _flow;
        private Label _driveState;
        private ComboBox _interval;
        private Label _intervalDetail;
        private Label _profileDesc;
        /// <summary>
        /// A one-element array is a reference, so whatever CheckAndShow writes into slot 0 is kept
        /// between clicks of the update button while this form lives.
        /// </summary>
        private int[] _announced = new int[1];

        // 주 창은 다크 모드가 바뀌면 자기 화면을 새로 그려야 한다.
        public bool ThemeChanged;

        public SettingsForm(Settings s, Form owner)
        {
            _s = s;
            _owner = owner;
            Text = "설정";
            AppIcon.Apply(this);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 640);
            MinimumSize = new Size(470, 500);
            BackColor = Ui.BG;
            Font = Ui.Font(9f);

            _flow = new FlowLayoutPanel();
            _flow.Dock = DockStyle.Fill;
            _flow.FlowDirection = FlowDirection.TopDown;
            // No wrapping keeps every card in a single column; AutoScroll below handles cards that
            // are taller than the window.
            _flow.WrapContents = false;
            _flow.AutoScroll = true;
            _flow.Padding = new Padding(16);
            _flow.BackColor = Ui.BG;
            Controls.Add(_flow);

            // ---- 화면 (다크 모드) ----------------------------------------------------
            _rowTheme = Row();
            _titleTheme = Title(_rowTheme, "화면");
            _themeState = Ui.Label(Theme.Dark ? "다크 모드 (어두운 화면)을 쓰는 중입니다." : "밝은 화면을 쓰는 중입니다.",
                8.5f, Ui.SUB);
            _themeState.AutoSize = false;
            _rowTheme.Controls.Add(_themeState);
            _btnTheme = Ui.SmallBold(Theme.Dark ? "밝은 화면으로" : "다크 모드로");
            _btnTheme.Click += delegate { ToggleTheme(); };
            _rowTheme.Controls.Add(_btnTheme);

            // ---- 중계 서버 -------------------------------------------------------------
            _rowServer = Row();
            _titleServer = Title(_rowServer, "서버 목록");
            _subServer = Sub(_rowServer, "쓸 중계 서버를 고르세요. 다른 서버는 [서버 추가]로 주소를 넣으면 목록에 남습니다.");
            _server = new ComboBox();
            _server.DropDownStyle = ComboBoxStyle.DropDownList;
            _server.Font = Ui.Font(9f);
            // This also fires when FillServers sets SelectedIndex during construction, which is
            // why ApplyServer checks _building first.
            _server.SelectedIndexChanged += delegate { ApplyServer(); };
            _rowServer.Controls.Add(_server);
            // At this point _btnDel and _serverUrl do not exist yet, so the ApplyServer call
            // triggered here must return early on _building. Without that guard it would
            // dereference null controls.
            FillServers(_s.server);

            _btnAdd = Ui.Small("서버 추가");
            _btnAdd.Click += delegate { AddServer(); };
            _rowServer.Controls.Add(_btnAdd);
            _btnDel = Ui.Small("삭제");
            _btnDel.Click += delegate { DeleteServer(); };
            _rowServer.Controls.Add(_btnDel);
            _btnCheck = Ui.Small("서버 확인");
            _btnCheck.Click += delegate
            {
                // This checks the server currently applied in settings, not a value typed
                // anywhere. Health returns error text, and an empty string means the server
                // answered, with the round-trip time in ms.
                var url = _s.server;
                int ms;
                var err = HttpFile.Health(url, out ms);
                MessageBox.Show(
                    this,
                    err.Length == 0
                        ? (ServerList.Display(url) + "\r\n\r\n서버가 살아 있습니다 · " + SignalPlan.Text(ms) + "\r\n바로 들어갈 수 있습니다.")
                        : err,
                    "서버 확인", MessageBoxButtons.OK,
                    err.Length == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            };
            _rowServer.Controls.Add(_btnCheck);
            _serverUrl = Ui.Label("", 8.5f, Ui.SUB);
            _serverUrl.AutoSize = false;
            _rowServer.Controls.Add(_serverUrl);

            // ---- 구글 드라이브 (500MB가 넘는 파일) ---------------------------------------
            _rowDrive = Row();
            _titleDrive = Title(_rowDrive, "구글 드라이브 (500MB가 넘는 파일)");
            _driveState = Ui.Label(DriveText(), 8.5f, Ui.SUB);
            _driveState.AutoSize = false;
            _rowDrive.Controls.Add(_driveState);
            _btnConnect = Ui.Small("연결");
            _btnConnect.Click += delegate { ConnectDrive(); };
            _rowDrive.Controls.Add(_btnConnect);
            _btnDisconnect = Ui.Small("연결 해제");
            _btnDisconnect.Click += delegate
            {
                DriveAuth.Disconnect(_s);
                _driveState.Text = DriveText();
            };
            _rowDrive.Controls.Add(_btnDisconnect);

            // ---- 내 프로필 -------------------------------------------------------------
            _rowProfile = Row();
            _titleProfile = Title(_rowProfile, "내 프로필");
            _profileDesc = Ui.Label(_s.nick + " · " + Profile.Describe(_s.UsesPhoto(), _s.nick), 8.5f, Ui.SUB);
            _profileDesc.AutoSize = false;
            _rowProfile.Controls.Add(_profileDesc);
            _btnEdit = Ui.Small("바꾸기");
            _btnEdit.Click += delegate
            {
                // ProfileForm edits _s directly. The description is rebuilt after the dialog
                // closes, whatever its result.
                using (var f = new ProfileForm(_s)) f.ShowDialog(this);
                _profileDesc.Text = _s.nick + " · " + Profile.Describe(_s.UsesPhoto(), _s.nick);
            };
            _rowProfile.Controls.Add(_btnEdit);

            // ---- 업데이트 --------------------------------------------------------------
            _rowUp = Row();
            _titleUp = Title(_rowUp, "업데이트");
            _cycleLabel = Ui.Label("확인 주기", 9f, Ui.TEXT, true);
            _rowUp.Controls.Add(_cycleLabel);
            _interval = new ComboBox();
            _interval.DropDownStyle = ComboBoxStyle.DropDownList;
            _interval.Font = Ui.Font(9f);
            for (int i = 0; i < AutoUpdatePlan.Labels.Length; i++) _interval.Items.Add(AutoUpdatePlan.Labels[i]);
            // The saved index must lie within the range of AutoUpdatePlan.Labels, or setting
            // SelectedIndex throws. The handler is attached after this line, so opening the form
            // does not trigger a save.
            _interval.SelectedIndex = _s.updateInterval;
            _interval.SelectedIndexChanged += delegate
            {
                // Each pick is stored and written to disk immediately, then the detail text below
                // follows the new index.
                _s.updateInterval = _interval.SelectedIndex;
                _s.Save();
                _intervalDetail.Text = AutoUpdatePlan.Detail(_interval.SelectedIndex);
            };
            _rowUp.Controls.Add(_interval);
            _intervalDetail = Ui.Label(AutoUpdatePlan.Detail(_s.updateInterval), 8.5f, Ui.SUB);
            _intervalDetail.AutoSize = false;
            _rowUp.Controls.Add(_intervalDetail);
            _notesTitle = Ui.Label("업데이트 내역", 9f, Ui.TEXT, true);
            _rowUp.Controls.Add(_notesTitle);
            _notesLabel = Ui.Label(Changelog.Now + "\r\n" + Changelog.Prev, 8.5f, Ui.SUB);
            _notesLabel.AutoSize = false;
            _rowUp.Controls.Add(_notesLabel);
            _btnUpd = Ui.Small("업데이트 확인");
            _btnUpd.Click += delegate { UpdateUi.CheckAndShow(this, _s, true, _announced); };
            _rowUp.Controls.Add(_btnUpd);

            // ---- 앱 정보 ---------------------------------------------------------------
            _rowAbout = Row();
            _titleAbout = Title(_rowAbout, "앱 정보");
            _verLabel = Ui.Label("milaVik v1.0.5 · 제작자 한가람 · 안드로이드 앱과 같은 중계 서버", 8.5f, Ui.SUB);
            _verLabel.AutoSize = false;
            _rowAbout.Controls.Add(_verLabel);
            _btnNotes = Ui.Small("업데이트 내역");
            _btnNotes.Click += delegate { Changelog.Show(this); };
            _rowAbout.Controls.Add(_btnNotes);

            // The close button sits directly in the flow column rather than in a card, so it
            // always follows the last card.
            _closeBtn = Ui.Small("닫기");
            _closeBtn.Height = 40;
            _closeBtn.Margin = new Padding(0, 4, 0, 16);
            _closeBtn.Click += delegate { Close(); };
            _flow.Controls.Add(_closeBtn);

            // Both the form and the panel are hooked so that any size change re-runs the manual
            // layout.
            Resize += delegate { FitRows(); };
            _flow.Resize += delegate { FitRows(); };
            FitRows();
            // Clearing the flag and then calling ApplyServer once fills the address line, sets the
            // delete button's state and saves the initial selection. ApplyServer ends with its own
            // FitRows call.
            _building = false;
            ApplyServer();
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this is already true while the
        /// constructor builds controls.
        /// </summary>
        private bool _building = true;

        // 열에 카드 한 장을 추가한다 (폭은 FitRows 때 맞춘다).
        private Panel Row()
        {
            // A card starts with zero size, and FitRows gives it its width and height.
            var p = new Panel();
            p.BackColor = Ui.BG;
            // 각 카드 아래 여백 — 하나의 세로 열에 붙여 놓을 때 다음 카드의 제목·도움말이 바로
            // 붙지 않도록 Padding 대신 Margin 으로 준다(컨트롤의 실제 크기는 그대로).
            p.Margin = new Padding(0, 0, 0, 10);
            _flow.Controls.Add(p);
            return p;
        }

        private static Label Title(Panel row, string text)
        {
            var l = Ui.Label(text, 10f, Ui.TEXT, true);
            row.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Help text is fixed-size rather than auto-sized, so FitRows can set its width to the card
        /// and measure its wrapped height.
        /// </summary>
        private static Label Sub(Panel row, string text)
        {
            var l = Ui.Label(text, 8.5f, Ui.SUB);
            l.AutoSize = false;
            row.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Each card is laid out top-down with a running y, and the card's height becomes the final
        /// y. The width comes from the flow's client width minus its 32 px of padding minus 8. For
        /// example, a 560 px client width gives 560 - 32 - 8 = 520 per card, and the result is
        /// never below 300.
        /// </summary>
        private void FitRows()
        {
            int w = _flow.ClientSize.Width - _flow.Padding.Horizontal - 8;
            if (w < 300) w = 300;
            _rowTheme.Width = w; _rowServer.Width = w; _rowDrive.Width = w;
            _rowProfile.Width = w; _rowUp.Width = w; _rowAbout.Width = w;

            // 보조 설명은 폭에 맞춰 높이를 다시 잰다 — 잘리지 않은 채 줄바꿈, 폭이 넓으면 한 줄.
            int y = 2;
            _titleTheme.Location = new Point(0, y); y = _titleTheme.Bottom + 4;
            // Height is measured for the current text at width w, so long text wraps instead of
            // being clipped. The extra 2 px guards against the last line being cut.
            _themeState.SetBounds(0, y, w, Ui.TextHeight(_themeState.Text, _themeState.Font, w) + 2);
            y = _themeState.Bottom + 8; _btnTheme.Location = new Point(0, y);
            y = _btnTheme.Bottom + 14;
            _rowTheme.Height = y;

            // ---- 서버 ---- (서버 목록 한 줄 + 별칭·주소 보조 한 줄)
            y = 2;
            _titleServer.Location = new Point(0, y); y = _titleServer.Bottom + 4;
            _subServer.SetBounds(0, y, w, Ui.TextHeight(_subServer.Text, _subServer.Font, w) + 2);
            y = _subServer.Bottom + 8;
            // 목록과 [서버 추가]·[삭제]·[서버 확인]을 한 줄에 둔다.
            int serverRowW = _btnCheck.Width + _btnAdd.Width + _btnDel.Width + 16;
            // The 16 in serverRowW plus this 8 equals the three 8 px gaps between the combo and
            // the buttons. For example, with 80 px buttons and w = 520, the combo gets 520 - 256 -
            // 8 = 256 px, and it never goes below 120 px.
            int serverCombo = Math.Max(120, w - serverRowW - 8);
            int rowH = Math.Max(_server.PreferredHeight, _btnCheck.Height);
            _server.SetBounds(0, y, serverCombo, _server.PreferredHeight);
            // The buttons are centred vertically on the taller of the combo and the check button.
            int by = y + (rowH - _btnCheck.Height) / 2;
            _btnAdd.Location = new Point(serverCombo + 8, by);
            _btnDel.Location = new Point(_btnAdd.Right + 8, by);
            _btnCheck.Location = new Point(_btnDel.Right + 8, by);
            y += rowH + 6;
            _serverUrl.SetBounds(0, y, w, Ui.TextHeight(_serverUrl.Text, _serverUrl.Font, w) + 2);
            y = _serverUrl.Bottom + 12;
            _rowServer.Height = y;

            // ---- 드라이브 ----
            y = 2;
            _titleDrive.Location = new Point(0, y); y = _titleDrive.Bottom + 4;
            // Math.Max keeps the drive label at least its current height, so it can grow but does
            // not shrink here.
            _driveState.SetBounds(0, y, w, Math.Max(_driveState.Height, Ui.TextHeight(_driveState.Text, _driveState.Font, w) + 2));
            y = _driveState.Bottom + 8;
            _btnConnect.Location = new Point(0, y);
            _btnDisconnect.Location = new Point(_btnConnect.Right + 8, y);
            y = Math.Max(_btnConnect.Bottom, _btnDisconnect.Bottom) + 14;
            _rowDrive.Height = y;

            // ---- 프로필 ----
            y = 2;
            _titleProfile.Location = new Point(0, y); y = _titleProfile.Bottom + 4;
            _profileDesc.SetBounds(0, y, w, Ui.TextHeight(_profileDesc.Text, _profileDesc.Font, w) + 2);
            y = _profileDesc.Bottom + 8; _btnEdit.Location = new Point(0, y);
            y = _btnEdit.Bottom + 14;
            _rowProfile.Height = y;

            // ---- 업데이트 ---- (라벨 행과 그 아래 설명 줄이 가로로 겹치지 않게 한다)
            y = 2;
            _titleUp.Location = new Point(0, y);
            y = _titleUp.Bottom + 6;
            // The label is offset 2 px down so its text lines up with the combo's text.
            _cycleLabel.Location = new Point(0, y + 2);
            // The combo is placed after the measured right edge of the label, so a larger font
            // pushes it right instead of overlapping.
            _interval.Location = new Point(_cycleLabel.Right + 10, y);
            y = Math.Max(_interval.Bottom, _cycleLabel.Bottom) + 4;
            _intervalDetail.AutoSize = false;
            _intervalDetail.SetBounds(0, y, w, Ui.TextHeight(_intervalDetail.Text, _intervalDetail.Font, w) + 2);
            y = _intervalDetail.Bottom + 12;   // 확인 주기 설명 ↔ 업데이트 내역 간격
            _notesTitle.Location = new Point(0, y); y = _notesTitle.Bottom + 4;
            _notesLabel.SetBounds(0, y, w, Ui.TextHeight(_notesLabel.Text, _notesLabel.Font, w) + 2);
            y = _notesLabel.Bottom + 8; _btnUpd.Location = new Point(0, y);
            y = _btnUpd.Bottom + 14;
            _rowUp.Height = y;

            // ---- 앱 정보 ----
            y = 2;
            _titleAbout.Location = new Point(0, y); y = _titleAbout.Bottom + 4;
            // Like the drive label, this label keeps at least its existing height.
            _verLabel.SetBounds(0, y, w, Math.Max(_verLabel.Height, Ui.TextHeight(_verLabel.Text, _verLabel.Font, w) + 2));
            y = _verLabel.Bottom + 8; _btnNotes.Location = new Point(0, y);
            y = _btnNotes.Bottom + 14;
            _rowAbout.Height = y;

            _closeBtn.Width = 120;
        }

        private Panel _rowServer, _rowDrive, _rowProfile, _rowUp, _rowAbout, _rowTheme;
        private Label _titleServer, _subServer, _titleDrive, _titleProfile, _titleUp,
            _cycleLabel, _notesTitle, _titleAbout, _verLabel, _notesLabel,
            _titleTheme, _themeState, _serverUrl;
        private ComboBox _server;
        private Button _btnCheck, _btnAdd, _btnDel;
        private Button _btnConnect, _btnDisconnect, _btnEdit, _btnUpd, _btnNotes, _closeBtn, _btnTheme;

        // ---- 서버 목록 ------------------------------------------------------------------

        private void FillServers(string pick)
        {
            // Merge's result replaces the stored list before anything is indexed. The combo items
            // are added in list order, so a combo index always matches an index in _s.servers.
            _s.servers = ServerList.Merge(_s.servers);
            _server.Items.Clear();
            foreach (var u in _s.servers) _server.Items.Add(ServerList.Display(u));
            var idx = ServerList.IndexOf(_s.servers, pick);
            // A pick that is missing from the list falls back to the first entry, so the combo
            // never stays unselected.
            if (idx < 0) idx = 0;
            _server.SelectedIndex = idx;
        }

        private void ApplyServer()
        {
            // The range check also covers the -1 index of an empty or cleared combo.
            if (_building) return;
            int idx = _server.SelectedIndex;
            if (idx < 0 || idx >= _s.servers.Count) return;
            _s.server = _s.servers[idx];
            _s.Save();
            var name = ServerList.Name(_s.server);
            // The optional name from ServerList.Name comes first, joined with " · ", and the raw
            // URL follows.
            _serverUrl.Text = (name.Length > 0 ? name + " · " : "") + _s.server;
            // Built-in servers cannot be removed, so the button is disabled for them. DeleteServer
            // checks again anyway.
            _btnDel.Enabled = !ServerList.IsBuiltin(_s.server);
            // The address text may have wrapped to a different number of lines, so the card
            // heights are recomputed.
            FitRows();
        }

        private void AddServer()
        {
            var url = AskUrl("");
            // An empty result means the dialog was cancelled, or the entry was blank or only
            // whitespace, since AskUrl trims it.
            if (url.Length == 0) return;
            if (!ServerList.Valid(url))
            {
                MessageBox.Show(this, "서버 주소 모양이 아닙니다.\r\n예: https://내서버.onrender.com", "서버 추가",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The normalized form is what gets stored and selected. FillServers then looks up that
            // same string, so the new entry is the one highlighted.
            var u = ServerList.Normalize(url);
            _s.servers = ServerList.Add(_s.servers, u);
            _s.server = u;
            _s.Save();
            FillServers(u);
            // The settings were already saved above. This call updates the address line, the
            // delete button and the layout for the new selection.
            ApplyServer();
        }

        private void DeleteServer()
        {
            int idx = _server.SelectedIndex;
            if (idx < 0 || idx >= _s.servers.Count) return;
            var u = _s.servers[idx];
            if (ServerList.IsBuiltin(u))
            {
                MessageBox.Show(this, "기본·백업 서버는 지울 수 없습니다.", "서버 목록",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, "목록에서 지울까요?\r\n" + u, "서버 목록",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _s.servers = ServerList.Remove(_s.servers, u);
            // If the removed entry was the active server, compared case-insensitively, the active
            // server falls back to ServerList.Default before saving.
            if (string.Equals(_s.server, u, StringComparison.OrdinalIgnoreCase)) _s.server = ServerList.Default;
            _s.Save();
            // Refilling with the current server reselects it. If it is no longer in the merged
            // list, the selection falls back to index 0.
            FillServers(_s.server);
            ApplyServer();
        }

        // 서버 주소 입력 대화상자 (빈 문자열 = 취소).
        private string AskUrl(string start)
        {
            using (var f = new Form())
            {
                f.Text = "서버 추가";
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ClientSize = new Size(430, 150);
                f.BackColor = Ui.BG;
                f.Font = Ui.Font(9f);
                AppIcon.Apply(f);
                var l = Ui.Label("중계 서버 주소를 넣어 주세요. (예: https://내서버.onrender.com)", 9f, Ui.SUB);
                l.SetBounds(16, 14, 398, 20);
                f.Controls.Add(l);
                // The text field's value is read back through TextBoxExt.RealText, not its Text
                // property, and then trimmed.
                var tb = Ui.Field("https://…");
                tb.Text = start ?? "";
                tb.SetBounds(16, 40, 398, tb.PreferredHeight);
                f.Controls.Add(tb);
                var ok = Ui.Primary("추가");
                ok.Size = new Size(110, 34);
                ok.Location = new Point(16, 96);
                ok.DialogResult = DialogResult.OK;
                f.Controls.Add(ok);
                var cancel = Ui.Small("취소");
                cancel.Size = new Size(90, 34);
                cancel.Location = new Point(136, 96);
                cancel.DialogResult = DialogResult.Cancel;
                f.Controls.Add(cancel);
                // Enter accepts and Escape cancels, and both close the modal dialog through the
                // DialogResult set on each button.
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                return f.ShowDialog(this) == DialogResult.OK ? TextBoxExt.RealText(tb).Trim() : "";
            }
        }

        // ---- 화면 · 드라이브 ------------------------------------------------------------

        // 다크 모드를 바꾸면 팔레트를 고치고, 메모리 설정을 파일로 저장하고, 설정 창을 닫는다 —
        // Ui.BG·Ui.TEXT 는 폼을 만들 때 읽는 값이라 켜져 있던 그 창은 고쳐지지 않는다. 주 창은
        // ThemeChanged 를 보고 자기 화면도 새로 그린다.
        private void ToggleTheme()
        {
            // Toggle returns the new state, which is copied into settings so the choice survives a
            // restart.
            bool dark = Theme.Toggle();
            _s.dark = dark;
            _s.Save();
            ThemeChanged = true;
            Close();
        }

        private string DriveText()
        {
            if (!DriveAuth.Connected(_s)) return "연결 안 됨 — 500MB가 넘는 파일을 보낼 때 한 번만 연결하면 됩니다.";
            // An empty or null email still shows plain "connected" rather than a dangling
            // separator.
            return (_s.driveEmail != null && _s.driveEmail.Length > 0) ? ("연결됨 · " + _s.driveEmail) : "연결됨";
        }

        private void ConnectDrive()
        {
            // This interim text stays until the callback reports a result.
            _driveState.Text = "브라우저에서 구글 로그인을 마쳐 주세요…";
            DriveAuth.Begin(_s, delegate(bool ok, string email, string error)
            {
                // The callback can arrive after the form has closed, and BeginInvoke on a disposed
                // form would throw, so it is skipped.
                if (IsDisposed) return;
                // BeginInvoke runs the update on the form's UI thread, whatever thread DriveAuth
                // calls back on.
                BeginInvoke(new MethodInvoker(delegate
                {
                    _driveState.Text = DriveText();
                    MessageBox.Show(this, ok ? (email.Length > 0 ? "구글 드라이브 연결됨 · " + email : "구글 드라이브 연결됨")
                        : (error.Length > 0 ? error : "연결하지 못했습니다."), "구글 드라이브",
                        MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    FitRows();   // 드라이브 상태 글이 바뀌면 카드 높이도 바뀐다
                }));
            });
        }
    }
}
