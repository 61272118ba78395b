/*
 * Runs a chat and file-exchange window with one paired Bluetooth device over a single BtLink. The
 * user either waits for a connection or picks a bonded device. Link state changes and arriving
 * frames can come from outside the UI thread, so BeginInvokeSafe moves them onto it. There,
 * ApplyState updates the header and the setup card, and HandleFrame routes each frame by its type.
 * Text goes out as one Msg frame. A file goes out on a background thread as a File header,
 * numbered Part frames and a Fend, and its row waits in _sending until the peer's fok. All history
 * lives in _msgs, so Rebuild can redraw it after the theme changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace milaVik
{
    // 블루투스 오프라인 창 — 인터넷(Wi-Fi·데이터) 없이 블루투스로만 글과 파일을 주고받는다.
    // 한쪽은 [이 기기에서 기다리기], 다른 쪽은 [기기 고르기]로 페어링된 기기에 붙는다.
    // 글은 말풍선, 20MB 이하 파일은 조각으로 실어 보내고 받은 쪽이 온전히 합쳐 저장한다.
    internal sealed class BluetoothForm : Form
    {
        /// <summary>
        /// Supplies the fallback nickname, the dark flag and the last save folder; it is saved
        /// after a theme toggle and after a successful file save.
        /// </summary>
        private readonly Settings _s;
        /// <summary>
        /// The only link this window uses; OnFormClosing closes it, so closing the window always
        /// drops the connection.
        /// </summary>
        private readonly BtLink _link = new BtLink();
        /// <summary>
        /// Every text and file row in arrival order. RenderAll rebuilds the visible list from this,
        /// because Rebuild throws away the row controls themselves.
        /// </summary>
        private readonly List<Row> _msgs = new List<Row>();
        /// <summary>
        /// Read by AddRow to decide whether a new row scrolls the list to its end; it starts true.
        /// </summary>
        private bool _atBottom = true;
        private string _nick = "";

        private Panel _header;
        private Label _title;
        private Label _status;

        private RoundPanel _setup;
        private Label _setupTitle;
        private Label _setupDesc;
        private Button _btnListen;
        private Button _btnPick;

        private Panel _scroll;
        private FlowLayoutPanel _flow;

        private Panel _inputBar;
        private TextBox _input;
        private Button _send;
        private Button _btnFile;

        /// <summary>
        /// Receive state for the one file currently arriving, or null when none. It is paired with
        /// _incomingRow, and both are cleared together when a transfer finishes, fails or is
        /// cancelled.
        /// </summary>
        private BtFile.In _incoming;
        private Row _incomingRow;
        private readonly Dictionary<string, Row> _sending = new Dictionary<string, Row>();   // 상대 확인(fok)을 기다리는 보낸 파일, id 별로

        public BluetoothForm(Settings s, string nick)
        {
            _s = s;
            // Nickname fallback chain: the trimmed argument, else the saved nickname, else "나".
            // For example, a null argument with an empty saved nick ends as "나".
            _nick = nick == null ? "" : nick.Trim();
            if (_nick.Length == 0) _nick = _s.nick;
            if (_nick.Length == 0) _nick = "나";

            Text = "milaVik — 블루투스 오프라인";
            AppIcon.Apply(this);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 680);
            MinimumSize = new Size(480, 480);
            BackColor = Ui.BG;
            Font = Ui.Font(9f, false);
            // Controls must exist before the link events are hooked, because the callbacks touch
            // them. LayoutAreas then sizes everything to the client area set above.
            BuildUi();
            WireLink();
            LayoutAreas();
        }

        // ---- 화면 만들기 ----

        private void BuildUi()
        {
            // 머리글
            _header = new Panel();
            // The header is a fixed 66 px strip; LayoutAreas reapplies this width on every resize.
            _header.SetBounds(0, 0, ClientSize.Width, 66);
            _header.BackColor = Ui.HEADER_A;
            Controls.Add(_header);

            _title = Ui.Label("블루투스 오프라인", 12f, Ui.ON_HEADER, true);
            _title.Location = new Point(14, 10);
            _header.Controls.Add(_title);

            _status = Ui.Label("준비 중…", 8.5f, Ui.ON_HEADER_SUB, false);
            _status.Location = new Point(14, 32);
            _header.Controls.Add(_status);

            var menu = new RoundButton();
            menu.Name = "menuBtn";
            menu.Text = "메뉴";
            menu.Fill = Ui.HEADER_A;
            menu.Hover = Ui.HEADER_B;
            menu.ForeColor = Ui.ON_HEADER;
            menu.BorderColor = Ui.HEADER_B;
            menu.Font = Ui.Font(8.5f, true);
            menu.Size = new Size(52, 34);
            Ui.FitButton(menu, 24);
            menu.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The 62 px from the right edge is the 52 px button plus a 10 px margin; the right
            // anchor keeps it there as the window widens.
            menu.Location = new Point(ClientSize.Width - 62, 16);
            menu.Click += (a, b) => ShowMenu(menu);
            _header.Controls.Add(menu);

            // 준비 안내 (아직 붙지 않았을 때만 보인다)
            _setup = new RoundPanel();
            _setup.Fill = Ui.CARD;
            _setup.Border = Ui.CARD_LINE;
            _setup.Radius = 14;
            _setup.BackColor = Ui.BG;
            Controls.Add(_setup);

            _setupTitle = Ui.Label("인터넷 없이 대화하기", 11f, Ui.TEXT, true);
            _setupTitle.Location = new Point(16, 12);
            _setup.Controls.Add(_setupTitle);

            _setupDesc = Ui.Label(
                "두 기기를 블루투스로 먼저 페어링해 두세요.\r\n" +
                "한쪽은 [이 기기에서 기다리기], 다른 쪽은 [기기 고르기]를 누르면 붙습니다.\r\n" +
                "약 10m 안에서 되고, 인터넷·데이터는 쓰지 않습니다.", 8.5f, Ui.SUB, false);
            // AutoSize is off because LayoutAreas sets this label's height from the measured
            // height of its wrapped text at the card's inner width.
            _setupDesc.AutoSize = false;
            _setupDesc.Location = new Point(16, 36);
            _setup.Controls.Add(_setupDesc);

            _btnListen = Ui.Primary("이 기기에서 기다리기");
            _btnListen.Height = 34;
            _btnListen.Click += (a, b) => StartListening();
            _setup.Controls.Add(_btnListen);

            _btnPick = Ui.SmallBold("기기 고르기");
            _btnPick.Height = 34;
            _btnPick.Click += (a, b) => PickDevice();
            _setup.Controls.Add(_btnPick);

            // 글 목록
            _scroll = new Panel();
            _scroll.AutoScroll = true;
            _scroll.BackColor = Ui.BG;
            // Keeps every row wrapper as wide as the list whenever the scroll panel changes size.
            _scroll.Resize += (a, b) => OnListResize();
            Controls.Add(_scroll);

            _flow = new FlowLayoutPanel();
            _flow.FlowDirection = FlowDirection.TopDown;
            _flow.WrapContents = false;
            // The flow panel grows with its rows and is docked to the top of the auto-scrolling
            // panel, so the outer panel provides the scrollbar.
            _flow.AutoSize = true;
            _flow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flow.BackColor = Ui.BG;
            _flow.Dock = DockStyle.Top;
            _scroll.Controls.Add(_flow);

            // 입력줄
            _inputBar = new Panel();
            _inputBar.Height = 58;
            _inputBar.BackColor = Ui.CARD;
            Controls.Add(_inputBar);

            // 파일 보내기 (20MB 이하, 조각으로 실어 보낸다 — 인터넷 없이)
            _btnFile = Ui.SmallBold("파일");
            _btnFile.Name = "fileBtn";
            _btnFile.Size = new Size(48, 38);
            _btnFile.Location = new Point(8, 10);
            _btnFile.Click += (a, b) => PickFiles();
            _inputBar.Controls.Add(_btnFile);

            _input = new TextBox();
            _input.Multiline = true;
            _input.Font = Ui.Font(10f, false);
            _input.BorderStyle = BorderStyle.FixedSingle;
            _input.BackColor = Ui.FIELD;
            _input.ForeColor = Ui.TEXT;
            _input.Location = new Point(62, 10);
            _input.Height = 38;
            _input.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _input.KeyDown += InputKeyDown;
            _inputBar.Controls.Add(_input);

            _send = Ui.Primary("전송");
            _send.Name = "sendBtn";
            _send.Size = new Size(76, 38);
            _send.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _send.Location = new Point(ClientSize.Width - 88, 10);
            _send.Click += (a, b) => SendText();
            _inputBar.Controls.Add(_send);

            // Every window resize reruns the manual layout below, since the body areas are placed
            // by hand rather than docked.
            Resize += (a, b) => LayoutAreas();
        }

        private void LayoutAreas()
        {
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            // A minimized window reports a zero client size, so layout is skipped rather than
            // computing negative bounds.
            if (w <= 0 || h <= 0) return;
            // Returns quietly if the header has not been built yet.
            if (_header == null) return;

            _header.SetBounds(0, 0, w, 66);

            int topOfBody = 74;
            // 150 is only a starting value; when the card is shown, its real height is recomputed
            // below from the wrapped description.
            int setupH = _setup.Visible ? 150 : 0;
            if (_setup.Visible)
            {
                _setup.SetBounds(12, topOfBody, w - 24, setupH);
                int inner = _setup.Width - 32;
                _setupDesc.SetBounds(16, 36, inner, Ui.TextHeight(_setupDesc.Text, _setupDesc.Font, inner) + 2);
                int by = _setupDesc.Bottom + 10;
                // Each button takes half of the card's inner width with a floor. At a 760 px
                // client, the card is 736 px wide, so Listen is (736-44)/2 = 346 px and Pick
                // starts at 16+346+12 = 374 px and is 334 px wide.
                _btnListen.SetBounds(16, by, Math.Max(160, (_setup.Width - 44) / 2), 34);
                _btnPick.SetBounds(_btnListen.Right + 12, by, Math.Max(110, (_setup.Width - 44) / 2 - 12), 34);
                // The card ends 14 px below the buttons, whose top sits 10 px below the
                // description, so the card's height follows the text's line count.
                setupH = by + 34 + 14;
                _setup.Height = setupH;
            }

            // The list starts under the header gap, plus the card and an 8 px gap when the card is
            // visible. With the card hidden and a 680 px client, listTop is 74 and listH is
            // 680-74-58 = 548.
            int listTop = topOfBody + setupH + (_setup.Visible ? 8 : 0);
            int inputH = 58;
            int listH = h - listTop - inputH;
            // Keeps the list at least 80 px tall on very short windows.
            if (listH < 80) listH = 80;

            _scroll.SetBounds(0, listTop, w, listH);
            _inputBar.SetBounds(0, h - inputH, w, inputH);

            if (_btnFile != null) { _btnFile.SetBounds(8, 10, 48, 38); }
            // The input fills the space between the 62 px file area and the send button. At 760 px
            // it is 760-62-96 = 602 px wide, with a 120 px floor.
            if (_input != null) _input.SetBounds(62, 10, Math.Max(120, w - 62 - 96), 38);
            // The send button is found by its Name and moved so that it stays 88 px from the right
            // edge.
            var send = _inputBar.Controls.Find("sendBtn", false);
            if (send.Length > 0) send[0].Location = new Point(w - 88, 10);
        }

        private void WireLink()
        {
            _link.StateChanged += (state, note) =>
            {
                // BtLink may raise these events off the UI thread; both handlers queue the work
                // onto the form's thread before touching any control.
                BeginInvokeSafe(new MethodInvoker(() => ApplyState(state, note)));
            };
            _link.FrameArrived += (f) =>
            {
                BeginInvokeSafe(new MethodInvoker(() => HandleFrame(f)));
            };
        }

        private void BeginInvokeSafe(MethodInvoker a)
        {
            // After the window closes or before its handle exists, queued work is dropped instead
            // of throwing.
            if (IsDisposed || !IsHandleCreated) return;
            // A handle destroyed between the check and the call can still throw, so the exception
            // is swallowed.
            try { if (InvokeRequired) BeginInvoke(a); else a(); }
            catch (Exception) { }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            LayoutAreas();
            // An empty local adapter name is treated as Bluetooth being off or absent, and the
            // status is shown in the warning colour.
            string local = BtLink.LocalName();
            SetStatus(local.Length > 0 ? "이 PC: " + local + " — 기다리기 또는 기기 고르기" : "블루투스가 꺼져 있거나 없습니다 — Windows 설정에서 켜 주세요.", local.Length == 0);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            try { _link.Close(); } catch (Exception) { }
        }

        // ---- 연결 ----

        private void StartListening()
        {
            // The outcome is not returned; it arrives later through StateChanged and ApplyState.
            _link.Listen();
        }

        private void PickDevice()
        {
            var devs = _link.Bonded();
            // With no bonded devices, the user is only told how to pair, and no menu is shown.
            if (devs.Count == 0)
            {
                MessageBox.Show(this,
                    "페어링된 기기가 없습니다.\r\n\r\n" +
                    "Windows 설정 › Bluetooth 및 장치 › 장치 추가 로 먼저 페어링해 주세요.\r\n" +
                    "폰에서는 설정 › 블루투스 에서 이 PC 를 페어링합니다.\r\n" +
                    "그 뒤 다시 [기기 고르기]를 눌러 주세요.",
                    "블루투스 기기", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var cm = new ContextMenuStrip();
            cm.Font = Ui.Font(9f, false);
            cm.BackColor = Ui.CARD;
            cm.ForeColor = Ui.TEXT;
            for (int i = 0; i < devs.Count; i++)
            {
                // A fresh local on each pass, so each menu item's lambda connects to its own
                // device.
                var d = devs[i];
                cm.Items.Add(d.Label(), null, (a, b) => _link.Connect(d.raw, d.name));
            }
            // 닫히면 버린다 — 누를 때마다 새로 만든다. 누른 일을 마친 뒤에 버리도록 미룬다.
            cm.Closed += (a, b) => BeginInvoke(new MethodInvoker(cm.Dispose));
            // The menu opens directly below the Pick button.
            cm.Show(_btnPick, new Point(0, _btnPick.Height));
        }

        private void ApplyState(string state, string note)
        {
            string msg = note == null ? "" : note;
            // When the link opens, the setup card hides and a Hi frame announces this side's
            // nickname and app version, which the peer turns into a "joined" row.
            if (state == BtLink.SOpen)
            {
                SetStatus(msg.Length > 0 ? msg : "연결됨", false);
                ShowSetup(false);
                _link.Send(BtFrame.Hi(_nick, Bundle.AppVersion));
                return;
            }
            if (state == BtLink.SListening)
            {
                SetStatus(msg.Length > 0 ? msg : "접속을 기다리는 중…", false);
                ShowSetup(true);
                if (_setupTitle != null) _setupTitle.Text = "접속을 기다리는 중…";
                return;
            }
            if (state == BtLink.SConnecting)
            {
                SetStatus(msg.Length > 0 ? msg : "붙는 중…", false);
                ShowSetup(true);
                return;
            }
            // For the off and no-adapter states, the link's note is shown as-is in the warning
            // colour.
            if (state == BtLink.SOff || state == BtLink.SNo)
            {
                SetStatus(msg, true);
                ShowSetup(true);
                return;
            }
            // closed
            SetStatus(msg.Length > 0 ? msg : "끊겼습니다", true);
            // Any state not matched above is treated as closed. The setup card returns and its
            // title is reset from the "waiting" text.
            ShowSetup(true);
            if (_setupTitle != null) _setupTitle.Text = "인터넷 없이 대화하기";
        }

        private void ShowSetup(bool show)
        {
            if (_setup == null) return;
            _setup.Visible = show;
            LayoutAreas();
        }

        private void SetStatus(string text, bool warn)
        {
            if (_status == null) return;
            _status.Text = text;
            // The warning colour is matched by its exact ARGB value in Rebuild to restore the warn
            // flag, so both places must use the same colour.
            _status.ForeColor = warn ? Color.FromArgb(255, 193, 193) : Ui.ON_HEADER_SUB;
        }

        // ---- 도착한 것 ----

        private void HandleFrame(BtFrame f)
        {
            if (f == null) return;
            if (f.type == BtFrame.THi)
            {
                // A Hi frame with a blank nickname adds nothing.
                if (f.nick != null && f.nick.Trim().Length > 0)
                {
                    SetStatus(f.nick.Trim() + " 과 연결됨", false);
                    AddRow(new Row { mine = false, nick = "", text = f.nick.Trim() + " 님이 들어왔습니다.", ts = Msg.Now() });
                }
                return;
            }
            if (f.type == BtFrame.TMsg)
            {
                // The sender's timestamp is kept unless it is zero or negative, in which case the
                // local time is used.
                AddRow(new Row { mine = false, nick = f.nick, text = f.text, ts = f.ts > 0 ? f.ts : Msg.Now() });
                return;
            }
            if (f.type == BtFrame.TFile)
            {
                ReceiveBegin(f);
                return;
            }
            if (f.type == BtFrame.TPart)
            {
                ReceivePart(f);
                return;
            }
            if (f.type == BtFrame.TFend)
            {
                ReceiveEnd(f);
                return;
            }
            if (f.type == BtFrame.TFok)
            {
                // A fok for an id that is not waiting for confirmation is ignored.
                Row sent;
                // _sending is also written by SendFile on its background thread, hence the lock.
                // The entry is taken out here so that a fok is handled once.
                lock (_sending) { if (_sending.TryGetValue(f.id, out sent)) _sending.Remove(f.id); }
                if (sent != null)
                {
                    // Setting progress to -1 makes FileState show the final size and note instead
                    // of a percentage.
                    sent.done = f.ok;
                    sent.progress = -1;
                    sent.note = f.ok ? "" : (f.err.Length > 0 ? "받는 쪽에서 실패: " + f.err : "실패");
                    UpdateFileRow(sent);
                    if (!f.ok) MessageBox.Show(this, "상대가 파일을 받지 못했습니다.\r\n" + f.err, "블루투스 파일", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }
            if (f.type == BtFrame.TFcancel)
            {
                // A cancel is acted on only when it names the file currently being received.
                if (_incoming != null && _incoming.id == f.id)
                {
                    _incoming.Cancel(f.why);
                    if (_incomingRow != null) { _incomingRow.progress = -1; _incomingRow.note = "받기 취소"; UpdateFileRow(_incomingRow); }
                    _incoming = null;
                    _incomingRow = null;
                }
                return;
            }
        }

        // ---- 파일 ----

        private void PickFiles()
        {
            // The link is checked before the dialog opens, so no files are chosen while nothing is
            // connected.
            if (!_link.IsOpen)
            {
                MessageBox.Show(this, "아직 연결되지 않았습니다.\r\n[이 기기에서 기다리기] 또는 [기기 고르기]를 먼저 눌러 주세요.", "블루투스 파일", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "블루투스로 보낼 파일 (20MB까지)";
                dlg.Multiselect = true;
                dlg.Filter = "모든 파일 (*.*)|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string[] files = dlg.FileNames;
                // Sending runs on a background thread so the window stays responsive. The chosen
                // files go one after another, because each SendFile returns only after its last
                // part is sent.
                new System.Threading.Thread(() =>
                {
                    for (int i = 0; i < files.Length; i++) SendFile(files[i]);
                })
                { IsBackground = true, Name = "dwbt-bt-sendfile" }.Start();
            }
        }

        private void SendFile(string path)
        {
            // A path that no longer exists, or whose size cannot be read, is skipped without a
            // message.
            if (path == null || !File.Exists(path)) return;
            long size;
            try { size = new FileInfo(path).Length; } catch (Exception) { return; }
            // Files over BtFile's limit are refused before any frame is sent, and the user is
            // shown both the limit and the file's size.
            if (BtFile.TooBig(size))
            {
                ShowBox("블루투스로는 " + BtFile.SizeText(BtFile.MAX_BYTES) + "까지 보낼 수 있습니다 (" + BtFile.SizeText(size) + ").\r\n큰 파일은 인터넷 대화방에서 보내 주세요.");
                return;
            }
            if (!_link.IsOpen) { ShowBox("연결이 끊겨 파일을 보내지 못했습니다."); return; }

            string name = Path.GetFileName(path);
            // The id comes from the current time and is echoed back by the peer in its fok, cancel
            // and part frames.
            string id = "f" + Msg.Now().ToString();
            // The hash travels in both the header and the Fend, so the receiving side can check
            // the assembled file against it.
            string sha = BtFile.Sha256(path);
            var row = Row.File(true, _nick, name, size, Msg.Now());
            row.path = path;
            row.progress = 0;
            // A fok is matched by this id, so each file sent keeps its row until its own fok comes,
            // even when the next file has already started.
            lock (_sending) { _sending[id] = row; }
            // The row is created on this background thread, but it is added to the list on the UI
            // thread.
            BeginInvokeSafe(new MethodInvoker(() => { AddRow(row); UpdateFileRow(row); }));

            if (!_link.Send(BtFrame.File(id, _nick, name, size, sha, Msg.Now())))
            {
                FailSend(id, row);
                return;
            }
            // The number of chunks comes from the size; chunk i is read from disk and sent Base64
            // encoded as Part i.
            int total = BtFile.Parts(size);
            try
            {
                for (int i = 0; i < total; i++)
                {
                    byte[] chunk = BtFile.ReadChunk(path, i);
                    if (!_link.Send(BtFrame.Part(id, i, BtFile.B64(chunk))))
                    {
                        FailSend(id, row);
                        return;
                    }
                    // Progress is pushed only on every fourth chunk and on the last one. For 10
                    // chunks, updates happen at i = 0, 4, 8, 9, showing 10%, 50%, 90% and 100%.
                    if (i % 4 == 0 || i == total - 1)
                    {
                        row.progress = (int)Math.Min(100, Math.Round((i + 1) * 100.0 / total));
                        BeginInvokeSafe(new MethodInvoker(() => UpdateFileRow(row)));
                    }
                    // Waits 3 ms between chunks before sending the next one.
                    System.Threading.Thread.Sleep(3);
                }
                // After the last part, the Fend carries the size and hash. The row then shows a
                // waiting note until the peer's fok arrives in HandleFrame.
                _link.Send(BtFrame.Fend(id, size, sha));
                row.progress = -1;
                row.note = "상대 확인 기다리는 중";
                BeginInvokeSafe(new MethodInvoker(() => UpdateFileRow(row)));
            }
            catch (Exception) { FailSend(id, row); }
        }

        /// <summary>
        /// Called from the background send thread, so all UI work is queued. Removing the id means
        /// a late fok for this file is ignored.
        /// </summary>
        private void FailSend(string id, Row row)
        {
            row.progress = -1;
            row.note = "보내지 못했습니다";
            lock (_sending) { _sending.Remove(id); }
            BeginInvokeSafe(new MethodInvoker(() => { UpdateFileRow(row); ShowBox("파일을 보내지 못했습니다 — 연결을 확인해 주세요."); }));
        }

        private void ReceiveBegin(BtFrame f)
        {
            // Only one incoming transfer exists at a time. A new file header abandons the one in
            // progress, and its row and sender are told so.
            if (_incoming != null)
            {
                // The abandoned transfer is cancelled locally, and its sender receives a failed
                // fok for the old id.
                _incoming.Cancel("새 파일이 와서 그만 받습니다");
                _link.Send(BtFrame.Fok(_incoming.id, false, "새 파일이 와서 그만 받습니다"));
                if (_incomingRow != null) { _incomingRow.progress = -1; _incomingRow.note = "받지 못했습니다"; UpdateFileRow(_incomingRow); }
            }
            _incoming = new BtFile.In();
            // Incoming files are assembled under a milaVik_bt folder in the temp directory; the
            // user copies them out later with SaveRow.
            string dir = Path.Combine(Path.GetTempPath(), "milaVik_bt");
            // If Begin refuses the header, the sender is told at once with a failed fok carrying
            // the reason, and no row is added.
            if (!_incoming.Begin(dir, f.id, f.name, f.size, f.sha))
            {
                ShowBox("파일을 받을 수 없습니다: " + _incoming.error);
                _link.Send(BtFrame.Fok(f.id, false, _incoming.error));
                _incoming = null;
                return;
            }
            // The row uses the name from the receive state, which may differ from the name in the
            // header.
            _incomingRow = Row.File(false, f.nick, _incoming.name, f.size, f.ts > 0 ? f.ts : Msg.Now());
            _incomingRow.path = _incoming.file;
            _incomingRow.progress = 0;
            AddRow(_incomingRow);
        }

        private void ReceivePart(BtFrame f)
        {
            // Parts for any other id, or arriving with no transfer open, are dropped.
            if (_incoming == null || _incoming.id != f.id) return;
            // A part that Part rejects ends the whole transfer: it is cancelled, the row is
            // marked, the sender gets a failed fok, and the user is shown the reason.
            if (!_incoming.Part(f.seq, f.data))
            {
                string why = _incoming.error;
                _incoming.Cancel(why);
                if (_incomingRow != null) { _incomingRow.progress = -1; _incomingRow.note = "받지 못했습니다"; UpdateFileRow(_incomingRow); }
                _link.Send(BtFrame.Fok(f.id, false, why));
                _incoming = null;
                _incomingRow = null;
                ShowBox("파일을 받지 못했습니다: " + why);
                return;
            }
            if (_incomingRow != null) { _incomingRow.progress = _incoming.Percent(); UpdateFileRow(_incomingRow); }
        }

        private void ReceiveEnd(BtFrame f)
        {
            // A Fend that matches no open transfer is still answered, with a failed fok, so the
            // sender is not left waiting.
            if (_incoming == null || _incoming.id != f.id)
            {
                _link.Send(BtFrame.Fok(f.id, false, "받는 중이 아니었습니다"));
                return;
            }
            // Finish returns an empty string on success and a reason otherwise. That one value
            // drives the fok, the row state and the message shown.
            string why = _incoming.Finish();
            _link.Send(BtFrame.Fok(f.id, why.Length == 0, why));
            if (_incomingRow != null) { _incomingRow.progress = -1; _incomingRow.done = why.Length == 0; _incomingRow.note = why.Length == 0 ? "" : why; UpdateFileRow(_incomingRow); }
            _incoming = null;
            _incomingRow = null;
            ShowBox(why.Length == 0 ? "파일을 받았습니다. 말풍선을 누르면 [다른 이름으로 저장]으로 폴더를 고를 수 있습니다." : "받은 파일이 온전하지 않습니다: " + why);
        }

        private void ShowBox(string message)
        {
            // Goes through BeginInvokeSafe, so it can be called from the send thread.
            BeginInvokeSafe(new MethodInvoker(() => MessageBox.Show(this, message, "블루투스 파일", MessageBoxButtons.OK, MessageBoxIcon.Information)));
        }

        /// <summary>
        /// Builds a row's status text. A finished row shows its size plus "보냄" or "눌러서 저장". An
        /// active row shows, for example, "받는 중 40% · size". Otherwise it shows the size, followed
        /// by the note if there is one.
        /// </summary>
        private string FileState(Row r)
        {
            string size = BtFile.SizeText(r.size);
            if (r.done) return size + (r.mine ? " · 보냄" : " · 눌러서 저장");
            if (r.progress >= 0) return (r.mine ? "보내는 중 " : "받는 중 ") + r.progress + "% · " + size;
            return size + (r.note.Length > 0 ? " · " + r.note : "");
        }

        private void UpdateFileRow(Row r)
        {
            // Rows without a built view have no label yet; their state appears when the view is
            // created.
            if (r == null || r.stateLabel == null) return;
            r.stateLabel.Text = FileState(r);
        }

        private void SaveRow(Row r)
        {
            // Only finished rows whose temp copy still exists can be saved.
            if (r == null || !r.done || r.path == null || r.path.Length == 0 || !File.Exists(r.path)) return;
            string safe = BtFile.SafeName(r.name);
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = "받은 파일 저장";
                dlg.FileName = safe;
                dlg.Filter = "모든 파일 (*.*)|*.*";
                try
                {
                    string start = _s.lastSaveDir;
                    // Without a usable remembered folder, the dialog starts in the Downloads
                    // folder under the user profile, if that folder exists.
                    if (start == null || start.Length == 0 || !Directory.Exists(start)) start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    if (Directory.Exists(start)) dlg.InitialDirectory = start;
                }
                catch (Exception) { }
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Copies the temp file to the chosen path with overwrite on, since
                    // SaveFileDialog has already asked about replacing an existing file.
                    File.Copy(r.path, dlg.FileName, true);
                    // The folder is remembered for next time; a failure to save settings does not
                    // affect the copied file.
                    try { _s.lastSaveDir = Path.GetDirectoryName(dlg.FileName); _s.Save(); } catch (Exception) { }
                    MessageBox.Show(this, "저장했습니다.\r\n" + dlg.FileName, "블루투스 파일", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, "저장하지 못했습니다 — " + e.Message, "블루투스 파일", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        // ---- 보내기 ----

        private void InputKeyDown(object sender, KeyEventArgs e)
        {
            // Enter sends, while Shift+Enter falls through and adds a new line in the multiline
            // box.
            if (e.KeyCode == Keys.Return && !e.Shift)
            {
                e.SuppressKeyPress = true;
                SendText();
            }
        }

        private void SendText()
        {
            if (_input == null) return;
            string text = _input.Text;
            // Whitespace-only input is ignored, but non-blank text is sent exactly as typed,
            // without trimming.
            if (text == null || text.Trim().Length == 0) return;
            if (!_link.IsOpen)
            {
                MessageBox.Show(this, "아직 연결되지 않았습니다.\r\n[이 기기에서 기다리기] 또는 [기기 고르기]를 먼저 눌러 주세요.", "블루투스",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string id = "m" + Msg.Now().ToString();
            if (!_link.Send(BtFrame.Msg(id, _nick, text, Msg.Now())))
            {
                MessageBox.Show(this, "보내지 못했습니다 — 연결을 확인해 주세요.", "블루투스", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The box is cleared only after Send succeeds, so text that failed to send stays for
            // another try.
            _input.Text = "";
            AddRow(new Row { mine = true, nick = _nick, text = text, ts = Msg.Now() });
        }

        // ---- 글 목록 ----

        private int ListWidth()
        {
            // Leaves 20 px for the vertical scrollbar and never drops below 260 px.
            int w = _scroll.ClientSize.Width - 20;
            return w < 260 ? 260 : w;
        }

        private void RenderAll()
        {
            if (_flow == null) return;
            _flow.SuspendLayout();
            // Each old row control is removed and disposed before the rows are rebuilt from _msgs.
            while (_flow.Controls.Count > 0)
            {
                Control c = _flow.Controls[0];
                _flow.Controls.RemoveAt(0);
                c.Dispose();
            }
            for (int i = 0; i < _msgs.Count; i++) AddRowView(_msgs[i]);
            _flow.ResumeLayout();
        }

        private void AddRow(Row r)
        {
            _msgs.Add(r);
            AddRowView(r);
            if (_atBottom) ScrollToBottom();
        }

        private void AddRowView(Row m)
        {
            if (_flow == null) return;
            int listW = ListWidth();
            var wrap = new Panel();
            wrap.Width = listW;
            wrap.BackColor = Ui.BG;

            if (m.file) { AddFileView(m, listW); return; }

            // A text bubble is at most 72% of the list width, with a 160 px floor. For a 740 px
            // list, that is 532 px, leaving 512 px for the text.
            int max = (int)(listW * 0.72f);
            if (max < 160) max = 160;

            var bubble = new RoundPanel();
            bubble.Fill = m.mine ? Ui.MINE : Ui.OTHER;
            bubble.Border = m.mine ? Color.Transparent : Ui.LINE;
            bubble.Radius = 14;
            bubble.Padding = new Padding(10, 7, 10, 7);

            int inner = max - 20;
            var txt = Ui.Label(m.text, 10f, m.mine ? Ui.ON_MINE : Ui.TEXT, false);
            txt.AutoSize = false;
            txt.UseMnemonic = false;
            // Measured 4 px narrower than the label, so the wrapped height does not clip the last
            // line.
            int th = Ui.TextHeight(m.text, txt.Font, inner - 4);
            txt.SetBounds(0, 0, inner, th);
            bubble.Controls.Add(txt);
            bubble.Width = inner + 20;
            bubble.Height = th + 14;

            int nickOff = 0;
            if (!m.mine && m.nick != null && m.nick.Length > 0)
            {
                Label nl = Ui.Label(m.nick, 8.5f, Ui.SUB, false);
                nl.Location = new Point(4, 0);
                wrap.Controls.Add(nl);
                nickOff = 18;
            }

            // Own bubbles are right-aligned inside the row, and the peer's bubbles sit 4 px from
            // the left.
            int x = m.mine ? Math.Max(0, listW - bubble.Width - 4) : 4;
            bubble.Location = new Point(x, nickOff);
            wrap.Controls.Add(bubble);

            Label tl = Ui.Label(Fmt.Time(m.ts), 8f, Ui.SUB, false);
            // The time label sits 2 px under the bubble; for own rows, it starts 84 px in from the
            // bubble's right edge.
            tl.Location = new Point(m.mine ? Math.Max(4, x + bubble.Width - 84) : x + 4, bubble.Bottom + 2);
            wrap.Controls.Add(tl);

            wrap.Height = bubble.Bottom + 22;
            _flow.Controls.Add(wrap);
        }

        private void AddFileView(Row m, int listW)
        {
            if (_flow == null) return;
            var wrap = new Panel();
            wrap.Width = listW;
            wrap.BackColor = Ui.BG;

            int nickOff = 0;
            if (!m.mine && m.nick != null && m.nick.Length > 0)
            {
                Label nl = Ui.Label(m.nick, 8.5f, Ui.SUB, false);
                nl.Location = new Point(4, 0);
                wrap.Controls.Add(nl);
                nickOff = 18;
            }

            // A file card is 78% of the list width, capped at 300 px with a 190 px floor. A 740 px
            // list gives 300, and the minimum 260 px list gives 202.
            int card = Math.Min((int)(listW * 0.78f), 300);
            if (card < 190) card = 190;
            var box = new RoundPanel();
            box.Fill = m.mine ? Ui.MINE : Ui.OTHER;
            box.Border = m.mine ? Color.Transparent : Ui.LINE;
            box.Radius = 14;
            box.Size = new Size(card, 46);
            if (!m.mine) box.Cursor = Cursors.Hand;

            Label icon = Ui.Label("📄", 12f, m.mine ? Ui.ON_MINE : Ui.BLUE, false);
            icon.AutoSize = false;
            icon.TextAlign = ContentAlignment.MiddleCenter;
            icon.SetBounds(6, 6, 30, 34);
            box.Controls.Add(icon);

            Label title = Ui.Label(m.name, 9.5f, m.mine ? Ui.ON_MINE : Ui.TEXT, true);
            title.AutoSize = false;
            title.AutoEllipsis = true;
            title.SetBounds(40, 5, card - 50, 18);
            box.Controls.Add(title);

            // The label is stored on the row so UpdateFileRow can change its text later; after a
            // redraw, it points at the new label.
            m.stateLabel = Ui.Label(FileState(m), 8f, m.mine ? Ui.ON_MINE : Ui.SUB, false);
            m.stateLabel.AutoSize = false;
            m.stateLabel.AutoEllipsis = true;
            m.stateLabel.SetBounds(40, 24, card - 50, 16);
            box.Controls.Add(m.stateLabel);

            if (!m.mine)
            {
                // Only received rows get click handlers, and a click saves the file only once the
                // row is done and has a path.
                EventHandler open = (a, b) => { if (m.done && m.path != null && m.path.Length > 0) SaveRow(m); };
                box.Click += open;
                icon.Click += open;
                title.Click += open;
                m.stateLabel.Click += open;
            }

            int x = m.mine ? Math.Max(0, listW - box.Width - 4) : 4;
            box.Location = new Point(x, nickOff);
            wrap.Controls.Add(box);

            Label tl = Ui.Label(Fmt.Time(m.ts), 8f, Ui.SUB, false);
            tl.Location = new Point(m.mine ? Math.Max(4, x + box.Width - 84) : x + 4, box.Bottom + 2);
            wrap.Controls.Add(tl);

            wrap.Height = box.Bottom + 22;
            _flow.Controls.Add(wrap);
        }

        private void OnListResize()
        {
            int listW = ListWidth();
            // Resets each row wrapper's width to the current list width.
            for (int i = 0; i < _flow.Controls.Count; i++) _flow.Controls[i].Width = listW;
        }

        private void ScrollToBottom()
        {
            // Scrolls to the flow panel's full height.
            try { if (_scroll != null) _scroll.AutoScrollPosition = new Point(0, Math.Max(0, _flow.Height)); }
            catch (Exception) { }
        }

        /// <summary>
        /// One list entry, either a text message or a file, and the shared state between a transfer
        /// and its on-screen card.
        /// </summary>
        private sealed class Row
        {
            public bool mine;
            public string nick = "";
            public string text = "";
            public long ts;
            public bool file;
            public string path = "";
            public string name = "";
            public long size;
            /// <summary>
            /// -1 means no percentage is shown; 0 to 100 is shown while a file is moving.
            /// </summary>
            public int progress = -1;
            public string note = "";
            public bool done;
            public Label stateLabel;
            public static Row File(bool mine, string nick, string name, long size, long ts)
            {
                return new Row { mine = mine, nick = nick == null ? "" : nick, file = true, name = name == null ? "파일" : name, size = size, ts = ts };
            }
        }

        // ---- 메뉴 ----

        private void ShowMenu(Control anchor)
        {
            var menu = new ContextMenuStrip();
            menu.Font = Ui.Font(9f, false);
            menu.BackColor = Ui.CARD;
            menu.ForeColor = Ui.TEXT;
            menu.Items.Add("이 기기에서 기다리기", null, (a, b) => StartListening());
            menu.Items.Add("기기 고르기 (페어링된 기기)", null, (a, b) => PickDevice());
            menu.Items.Add(Theme.Dark ? "밝은 화면으로" : "다크 모드로", null, (a, b) => ToggleDark());
            menu.Items.Add("연결 끊기", null, (a, b) =>
            {
                _link.Close();
                ApplyState(BtLink.SClosed, "연결을 끊었습니다.");
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("설명 보기", null, (a, b) => ShowHelp());
            menu.Closed += (a, b) => BeginInvoke(new MethodInvoker(menu.Dispose));
            // The menu opens below the anchor and shifted 160 px to the left.
            menu.Show(anchor, new Point(-160, anchor.Height));
        }

        private void ShowHelp()
        {
            MessageBox.Show(this,
                "· 인터넷(Wi-Fi·데이터) 없이 블루투스로만 대화합니다. 약 10m 안.\r\n" +
                "· 두 기기를 먼저 블루투스에서 페어링해 주세요.\r\n" +
                "· 한쪽은 [이 기기에서 기다리기], 다른 쪽은 [기기 고르기]로 붙입니다.\r\n" +
                "· PC↔폰, PC↔PC 모두 됩니다 (같은 약속 · 표준 SPP UUID).\r\n" +
                "· 글자와 파일(한 개 20MB까지)을 주고받습니다. [파일]로 고르고, 받은 파일은 말풍선을 눌러 저장합니다.\r\n" +
                "· 창을 닫으면 연결이 끊깁니다.",
                "블루투스 오프라인 설명", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ---- 다크 모드 ----

        private void ToggleDark()
        {
            // Toggle returns the new theme state, which is saved before the controls are rebuilt
            // in the new colours.
            bool next = Theme.Toggle();
            _s.dark = next;
            _s.Save();
            Rebuild();
        }

        /// <summary>
        /// The children are rebuilt so the new theme colours apply. _msgs survives, and RenderAll
        /// redraws the history once the layout has sized the list.
        /// </summary>
        private void Rebuild()
        {
            // 글줄과 연결 상태는 다시 만든 뒤에도 그대로 둡니다.
            string status = _status == null ? "" : _status.Text;
            // The warn flag is recovered by comparing the status colour with the warning colour
            // set in SetStatus.
            bool warn = _status != null && _status.ForeColor.ToArgb() == Color.FromArgb(255, 193, 193).ToArgb();
            SuspendLayout();
            // All child controls are disposed and their fields cleared, so BuildUi starts from
            // nothing.
            DisposeChildren();
            _header = null;
            _setup = null;
            _scroll = null;
            _flow = null;
            _inputBar = null;
            _input = null;
            _status = null;
            BuildUi();
            BackColor = Ui.BG;
            SetStatus(status, warn);
            // The setup card is shown again only while the link is not open.
            _setup.Visible = !_link.IsOpen;
            LayoutAreas();
            // LayoutAreas runs first, so ListWidth reads the new scroll panel's width when the
            // rows are recreated.
            RenderAll();
            ResumeLayout();
        }

        private void DisposeChildren()
        {
            // Walks the collection from the end, so each removal does not shift the next index to
            // visit.
            for (int i = Controls.Count - 1; i >= 0; i--)
            {
                Control c = Controls[i];
                Controls.RemoveAt(i);
                try { c.Dispose(); } catch (Exception) { }
            }
        }
    }
}
