/*
 * Runs one chat room window. Events from the ChatClient arrive on background threads and go
 * through BeginInvokeSafe to the UI thread. There they update _msgs and the row panels in _flow,
 * which stay in step index by index. Outgoing text and files are added at once as pending bubbles.
 * When the server echoes my own message back, that echo replaces the matching pending entry in
 * place. Uploads and downloads run on worker threads and report progress by redrawing only their
 * own row. The client starts in OnShown, and OnFormClosing closes it and removes the network
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace milaVik
{
    // 대화방 창 — 중계 서버로 글과 파일을 주고받는다.
    // 머리글(방 이름·상태·사람), 말풍선 목록, 입력줄([파일]·[전송])로 되어 있다.
    // 큰 파일은 구글 드라이브에 올리고 받기 링크 카드를 보낸다.
    internal sealed class ChatForm : Form
    {
        private readonly Settings _s;
        private readonly string _nick;
        private readonly ChatClient _client;
        /// <summary>
        /// Whenever an avatar image finishes loading, every row is rebuilt so the new picture
        /// appears.
        /// </summary>
        private readonly Avatars _avatars = new Avatars();
        /// <summary>
        /// The messages in the order shown. _flow holds exactly one row panel per entry, at the
        /// same index, so one row can be redrawn or removed by its index.
        /// </summary>
        private readonly List<Msg> _msgs = new List<Msg>();
        /// <summary>
        /// Text for the header status line; ApplyState replaces it with the note, or with the bare
        /// state name when there is no note.
        /// </summary>
        private string _stateNote = "연결하는 중…";
        /// <summary>
        /// Stays empty until a signal reading arrives for the current connection; ApplyState clears
        /// it on every transition to "open".
        /// </summary>
        private string _signalNote = "";
        /// <summary>
        /// True only while the last state was exactly "open"; it controls the warning colour and
        /// whether the signal note is shown.
        /// </summary>
        private bool _open;
        /// <summary>
        /// Set while a profile photo upload is in flight, so a reconnect's welcome does not start a
        /// second one.
        /// </summary>
        private bool _avatarUploading;

        private Panel _header;
        private Label _title;
        private Label _people;
        private Label _status;
        private Panel _scroll;
        private FlowLayoutPanel _flow;
        private Panel _inputBar;
        private TextBox _input;
        private Button _send;
        private Button _btnFile;

        public ChatForm(Settings s, string room, string pass, string nick)
        {
            _s = s;
            _nick = nick;
            Text = "milaVik — " + room;
            AppIcon.Apply(this);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(760, 680);
            MinimumSize = new Size(480, 480);
            BackColor = Ui.BG;
            Font = Ui.Font(9f, false);
            BuildUi(room);
            LayoutAreas();

            // The client is created after the controls exist. Events that fire before the window
            // handle exists are dropped by BeginInvokeSafe, which is why Start waits for OnShown.
            _client = new ChatClient(_s.server, room, pass, nick);
            // 사진을 올려 둔 프로필이면 그 사진, 아니면 고른 색.
            _client.SetAvatar(_s.UsesPhoto() && !string.IsNullOrEmpty(_s.avatarId) ? "a" + _s.avatarId : "c" + _s.avatarColor);
            _avatars.Loaded = () => BeginInvokeSafe(RenderAll);
            // 이벤트는 백그라운드 스레드에서 오니 모두 UI 스레드로 넘긴다.
            _client.StateChanged += (state, note) => BeginInvokeSafe(() => ApplyState(state, note));
            // MyCid is read on the event thread as the welcome arrives, before the hop, so
            // OnWelcome marks history with the id that belongs to this connection.
            _client.Welcomed += w => { string cid = _client.MyCid; BeginInvokeSafe(() => OnWelcome(w, cid)); };
            _client.MessageArrived += m => BeginInvokeSafe(() => OnMessage(m));
            // An unknown id gives -1 and is ignored; RemoveAt drops the entry from both _msgs and
            // _flow so they stay aligned.
            _client.Deleted += id => BeginInvokeSafe(() => { int i = IndexOf(id); if (i >= 0) RemoveAt(i); });
            _client.PresenceChanged += (count, names) => BeginInvokeSafe(() => _people.Text = count + "명 · " + names);
            _client.ProfileChanged += (cid, av, nk) => BeginInvokeSafe(() => OnProfile(cid, av, nk));
            _client.SignalChanged += (rtt, unstable) => BeginInvokeSafe(() =>
            {
                _signalNote = unstable ? "연결이 불안정합니다" : SignalPlan.Text(rtt);
                ShowStatus();
            });
            _client.ServerError += msg => BeginInvokeSafe(() => MessageBox.Show(this, msg, "대화방", MessageBoxButtons.OK, MessageBoxIcon.Warning));
            NetworkChange.NetworkAvailabilityChanged += OnNetwork;
        }

        // ---- 화면 만들기 ----

        private void BuildUi(string room)
        {
            _header = new Panel();
            _header.BackColor = Ui.HEADER_A;
            Controls.Add(_header);

            _title = Ui.Label(room, 12f, Ui.ON_HEADER, true);
            _title.Location = new Point(14, 10);
            _header.Controls.Add(_title);

            _people = Ui.Label("", 8.5f, Ui.ON_HEADER_SUB, false);
            _header.Controls.Add(_people);

            _status = Ui.Label(_stateNote, 8.5f, Ui.ON_HEADER_SUB, false);
            _status.Location = new Point(14, 38);
            _header.Controls.Add(_status);

            _scroll = new Panel();
            _scroll.AutoScroll = true;
            _scroll.BackColor = Ui.BG;
            // Every row is resized to the new list width. My bubbles are anchored right, so they
            // follow the edge.
            _scroll.Resize += (a, b) => { foreach (Control c in _flow.Controls) c.Width = ListWidth(); };
            Controls.Add(_scroll);

            _flow = new FlowLayoutPanel();
            _flow.FlowDirection = FlowDirection.TopDown;
            _flow.WrapContents = false;
            _flow.AutoSize = true;
            _flow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flow.BackColor = Ui.BG;
            _flow.Dock = DockStyle.Top;
            _scroll.Controls.Add(_flow);

            _inputBar = new Panel();
            _inputBar.BackColor = Ui.CARD;
            Controls.Add(_inputBar);

            _btnFile = Ui.SmallBold("파일");
            _btnFile.Click += (a, b) => PickFile();
            _inputBar.Controls.Add(_btnFile);

            _input = new TextBox();
            _input.Multiline = true;
            _input.Font = Ui.Font(10f, false);
            _input.BorderStyle = BorderStyle.FixedSingle;
            _input.BackColor = Ui.FIELD;
            _input.ForeColor = Ui.TEXT;
            _input.KeyDown += (a, e) =>
            {
                // Enter 는 보내기, Shift+Enter 는 줄바꿈.
                if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; SendText(); }
            };
            _inputBar.Controls.Add(_input);

            _send = Ui.Primary("전송");
            _send.Click += (a, b) => SendText();
            _inputBar.Controls.Add(_send);

            Resize += (a, b) => LayoutAreas();
        }

        private void LayoutAreas()
        {
            // Fixed strips: header 66 px at the top, input bar 58 px at the bottom, and the scroll
            // area in between, never under 80 px. For a 760×680 client, the scroll area is 556 px
            // tall, the text box is 602 px wide, and Send starts at x = 672.
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            // A minimized window reports a zero-sized client area; laying out then would give
            // negative sizes.
            if (w <= 0 || h <= 0) return;
            _header.SetBounds(0, 0, w, 66);
            _people.Location = new Point(_title.Right + 10, 15);
            _scroll.SetBounds(0, 66, w, Math.Max(80, h - 66 - 58));
            _inputBar.SetBounds(0, h - 58, w, 58);
            _btnFile.SetBounds(8, 10, 48, 38);
            _input.SetBounds(62, 10, Math.Max(120, w - 62 - 96), 38);
            _send.SetBounds(w - 88, 10, 76, 38);
        }

        private void BeginInvokeSafe(MethodInvoker a)
        {
            // 창이 아직 없거나 이미 닫혔으면 버린다.
            if (IsDisposed || !IsHandleCreated) return;
            // On the UI thread the action runs at once. The catch drops failures such as the
            // handle being destroyed between the check and BeginInvoke.
            try { if (InvokeRequired) BeginInvoke(a); else a(); }
            catch (Exception) { }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // 창 손잡이가 생긴 뒤에 붙어야 첫 소식도 놓치지 않는다.
            _client.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            NetworkChange.NetworkAvailabilityChanged -= OnNetwork;
            // Exceptions from Close are ignored so the window can always close.
            try { _client.Close(); } catch (Exception) { }
        }

        private void OnNetwork(object sender, NetworkAvailabilityEventArgs e)
        {
            // 망이 돌아오면 기다리지 않고 곧장 다시 붙는다.
            if (e.IsAvailable) _client.RetryNow();
        }

        // ---- 서버 소식 ----

        private void ApplyState(string state, string note)
        {
            _open = state == "open";
            // 새 연결의 신호는 첫 퐁에서 다시 잰다.
            if (_open) _signalNote = "";
            _stateNote = string.IsNullOrEmpty(note) ? state : note;
            ShowStatus();
            // A rejected login closes the room after the message, so the user never sits in a room
            // they cannot use.
            if (state == "auth_error")
            {
                MessageBox.Show(this, _stateNote, "들어갈 수 없습니다", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
            }
        }

        private void ShowStatus()
        {
            // The line turns red while disconnected or when the signal note is the unstable text.
            // The signal part is appended only while open.
            bool warn = !_open || _signalNote == "연결이 불안정합니다";
            _status.Text = _open && _signalNote.Length > 0 ? _stateNote + " · " + _signalNote : _stateNote;
            _status.ForeColor = warn ? Color.FromArgb(255, 193, 193) : Ui.ON_HEADER_SUB;
        }

        /// <summary>
        /// History replaces the whole list on every welcome, including reconnects. Bubbles whose id
        /// starts with "local-" have not been confirmed by the server, so they are kept and placed
        /// after the history.
        /// </summary>
        private void OnWelcome(Dictionary<string, object> w, string myCid)
        {
            _avatars.Server = _client.Server;
            _avatars.Token = _client.Token;
            // 다시 붙었을 때 지난 기록이 두 번 그려지지 않게, 보내는 중인 내 풍선만 남기고 새로 그린다.
            List<Msg> local = _msgs.FindAll(x => x.id.StartsWith("local-"));
            _msgs.Clear();
            List<object> history = Json.Get(w, "history") as List<object>;
            if (history != null)
            {
                foreach (object o in history)
                {
                    Msg m = Msg.From(o as Dictionary<string, object>, myCid);
                    if (m != null) _msgs.Add(m);
                }
            }
            _msgs.AddRange(local);
            RenderAll();
            ScrollToBottom();
            // A photo profile with no uploaded id yet gets uploaded once the server and token are
            // known, since both come with the welcome.
            if (_s.UsesPhoto() && string.IsNullOrEmpty(_s.avatarId) && File.Exists(_s.avatarPath) && !_avatarUploading) UploadPhoto();
        }

        private void UploadPhoto()
        {
            _avatarUploading = true;
            // The server, token and path are copied on the UI thread so the worker does not read
            // shared fields.
            string server = _client.Server, token = _client.Token, path = _s.avatarPath;
            new Thread(() =>
            {
                string err;
                string id = HttpFile.UploadAvatar(server, token, path, out err);
                BeginInvokeSafe(() =>
                {
                    _avatarUploading = false;
                    // On failure the flag is cleared and nothing is stored, so a later welcome
                    // will try again.
                    if (id == null) return;
                    _s.avatarId = id;
                    _s.Save();
                    _client.SetAvatar("a" + id);
                });
            }) { IsBackground = true }.Start();
        }

        private void OnMessage(Msg m)
        {
            // A duplicate id, for example one already in history, is dropped.
            if (IndexOf(m.id) >= 0) return;
            if (m.mine)
            {
                // 돌아온 내 글은 같은 내용으로 기다리던 풍선 자리를 차지한다.
                for (int i = 0; i < _msgs.Count; i++)
                {
                    Msg x = _msgs[i];
                    if (!x.pending || x.kind != m.kind) continue;
                    bool same = m.kind == "file" ? x.file.name == m.file.name
                        : m.kind == "drive" ? x.driveName == m.driveName : x.text == m.text;
                    if (!same) continue;
                    _msgs[i] = m;
                    RedrawAt(i);
                    return;
                }
            }
            Add(m);
        }

        private void OnProfile(string cid, string av, string nick)
        {
            foreach (Msg m in _msgs)
            {
                if (m.cid != cid) continue;
                m.av = av;
                // The avatar is always replaced. The nick changes only when a non-empty one is
                // sent.
                if (nick.Length > 0) m.nick = nick;
            }
            RenderAll();
        }

        // ---- 보내기 ----

        private void SendText()
        {
            string text = _input.Text;
            // Input that is only whitespace is not sent and is left in the box.
            if (text == null || text.Trim().Length == 0) return;
            _input.Text = "";
            Msg m = Msg.Out(text, _nick);
            Add(m);
            // A false return from Say marks the bubble failed. For a text bubble the time line
            // then reads as not sent, whatever the reason string holds.
            if (!_client.Say(text)) Fail(m, "");
        }

        private void PickFile()
        {
            string path;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "보낼 파일";
                dlg.Filter = "모든 파일 (*.*)|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
            }
            string name = Path.GetFileName(path);
            long size;
            // If the size cannot be read, the pick is abandoned without a message.
            try { size = new FileInfo(path).Length; } catch (Exception) { return; }
            int max = _client.ServerMaxFileMB;
            // DrivePlan decides from the file size and the server's limit whether the file goes to
            // Drive or to the chat server.
            if (DrivePlan.UseDrive(size, max))
            {
                if (!DriveAuth.Connected(_s))
                {
                    MessageBox.Show(this, DrivePlan.LimitMB(max) + "MB가 넘는 파일은 구글 드라이브로 보냅니다.\r\n설정 › 구글 드라이브에서 먼저 [연결]해 주세요.",
                        "큰 파일", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Msg d = Msg.OutDrive(name, size, _nick);
                Add(d);
                Upload(d, () =>
                {
                    string err;
                    string link = DriveAuth.Upload(_s, path, p => Progress(d, p), out err);
                    // Returns the Drive error (or "" when there is none) if the upload failed, ""
                    // if the card message could not be sent, and null when both worked.
                    return link == null ? err ?? "" : _client.Say(DrivePlan.CardText(name, size, link)) ? null : "";
                });
                return;
            }
            Msg f = Msg.OutFile(name, size, "", path, _nick);
            Add(f);
            string server = _client.Server, token = _client.Token;
            Upload(f, () =>
            {
                string err;
                Dictionary<string, object> fo = HttpFile.Upload(server, token, path, p => Progress(f, p), out err);
                // The server's file id is announced with SayFile; a missing id becomes "". The
                // result follows the same null / reason convention as the Drive path.
                return fo == null ? err ?? "" : _client.SayFile(Json.Str(fo, "id", ""), "") ? null : "";
            });
        }

        /// <summary>
        /// Runs the send on a thread. It returns null when sent, else the reason ("" when none),
        /// and the bubble waits for its echo or shows that it failed.
        /// </summary>
        private void Upload(Msg m, Func<string> send)
        {
            new Thread(() =>
            {
                string err = send();
                BeginInvokeSafe(() =>
                {
                    // Progress goes back to -1 so the state line drops the percentage. On success
                    // the bubble stays pending until its echo replaces it in OnMessage.
                    m.progress = -1;
                    // If the bubble has left the list, IndexOf gives -1 and RedrawAt ignores it.
                    if (err == null) RedrawAt(_msgs.IndexOf(m)); else Fail(m, err);
                });
            }) { IsBackground = true }.Start();
        }

        private void Progress(Msg m, int p)
        {
            // This is called from the upload thread. A repeated percentage is skipped so the row
            // is rebuilt only when the number changes.
            if (m.progress == p) return;
            m.progress = p;
            BeginInvokeSafe(() => RedrawAt(_msgs.IndexOf(m)));
        }

        private void Fail(Msg m, string why)
        {
            m.pending = false;
            m.failed = true;
            // A null reason becomes "" so the state lines can test Length.
            m.progressNote = why == null ? "" : why;
            RedrawAt(_msgs.IndexOf(m));
        }

        // ---- 받은 것 누르기 ----

        private void ClickFile(Msg m)
        {
            // Once saved, a click opens the local file through the same opener used for links
            // instead of downloading again.
            if (m.savedPath.Length > 0 && File.Exists(m.savedPath))
            {
                DriveAuth.OpenBrowser(m.savedPath);
                return;
            }
            // A download in progress (downProgress 0 or more) ignores further clicks; -1 means
            // idle.
            if (m.downProgress >= 0) return;
            string to;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "받은 파일 저장";
                dlg.FileName = BtFile.SafeName(m.file.name);
                dlg.Filter = "모든 파일 (*.*)|*.*";
                try
                {
                    string start = _s.lastSaveDir;
                    // The dialog starts in the last save folder, or in the user's Downloads folder
                    // when that is unset or gone. If neither exists, the dialog default is used.
                    if (start == null || start.Length == 0 || !Directory.Exists(start)) start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    if (Directory.Exists(start)) dlg.InitialDirectory = start;
                }
                catch (Exception) { }
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                to = dlg.FileName;
            }
            m.downProgress = 0;
            RedrawAt(_msgs.IndexOf(m));
            string server = _client.Server, token = _client.Token;
            new Thread(() =>
            {
                string err;
                // The worker writes downProgress only when the percentage changes, then queues a
                // redraw of this row.
                bool ok = HttpFile.Download(server, token, m.file.id, to, p =>
                {
                    if (m.downProgress == p) return;
                    m.downProgress = p;
                    BeginInvokeSafe(() => RedrawAt(_msgs.IndexOf(m)));
                }, out err);
                BeginInvokeSafe(() =>
                {
                    // On success the path and folder are remembered and saved, so the next click
                    // opens the file and the next dialog starts in the same folder.
                    m.downProgress = -1;
                    if (ok)
                    {
                        m.savedPath = to;
                        _s.lastSaveDir = Path.GetDirectoryName(to);
                        _s.Save();
                    }
                    else MessageBox.Show(this, err, "파일", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    RedrawAt(_msgs.IndexOf(m));
                });
            }) { IsBackground = true }.Start();
        }

        // ---- 글 목록 ----

        private int IndexOf(string id)
        {
            return _msgs.FindIndex(x => x.id == id);
        }

        private int ListWidth()
        {
            // Rows are 20 px narrower than the scroll area, with a floor of 260 px. A 760 px area
            // gives 740.
            int w = _scroll.ClientSize.Width - 20;
            return w < 260 ? 260 : w;
        }

        /// <summary>
        /// _msgs and _flow both grow at the end, keeping the shared index.
        /// </summary>
        private void Add(Msg m)
        {
            _msgs.Add(m);
            _flow.Controls.Add(View(m));
            ScrollToBottom();
        }

        private void RemoveAt(int i)
        {
            _msgs.RemoveAt(i);
            Control c = _flow.Controls[i];
            _flow.Controls.RemoveAt(i);
            c.Dispose();
        }

        private void RedrawAt(int i)
        {
            // -1 means the message is no longer in the list.
            if (i < 0) return;
            Control old = _flow.Controls[i];
            Control v = View(_msgs[i]);
            // The new row is inserted at index i before the old one is removed, so every other row
            // keeps its index.
            _flow.Controls.Add(v);
            _flow.Controls.SetChildIndex(v, i);
            _flow.Controls.Remove(old);
            old.Dispose();
        }

        private void RenderAll()
        {
            // Layout is suspended so clearing and refilling many rows triggers only one layout
            // pass.
            _flow.SuspendLayout();
            while (_flow.Controls.Count > 0)
            {
                Control c = _flow.Controls[0];
                _flow.Controls.RemoveAt(0);
                c.Dispose();
            }
            foreach (Msg m in _msgs) _flow.Controls.Add(View(m));
            _flow.ResumeLayout();
        }

        /// <summary>
        /// One row: mine on the right, others on the left with avatar and name, the time under
        /// the bubble. A file or drive card adds a state line below its name.
        /// </summary>
        private Control View(Msg m)
        {
            // The bubble's text area is 72% of the row width, at least 160 px, minus 20 px of
            // padding. For a 740 px row that is 532 − 20 = 512 px.
            int listW = ListWidth();
            Panel wrap = new Panel();
            wrap.Width = listW;
            wrap.BackColor = Ui.BG;

            bool isFile = m.kind == "file" && m.file != null;
            bool isDrive = m.kind == "drive";
            string main = isFile ? "📄 " + m.file.name : isDrive ? "☁ " + m.driveName : m.text;
            string sub = isFile ? FileState(m) : isDrive ? DriveState(m) : "";
            Color fore = m.mine ? Ui.ON_MINE : Ui.TEXT;

            int inner = Math.Max(160, (int)(listW * 0.72f)) - 20;
            Label txt = Ui.Label(main, 10f, fore, isFile || isDrive);
            txt.AutoSize = false;
            txt.UseMnemonic = false;
            // The text width is the measured width plus 8, capped at the inner width. Cards with a
            // state line are at least 200 px wide so the status fits.
            int tw = Math.Min(inner, TextRenderer.MeasureText(main, txt.Font).Width + 8);
            if (sub.Length > 0) tw = Math.Min(inner, Math.Max(tw, 200));
            int th = Ui.TextHeight(main, txt.Font, tw - 4);
            txt.SetBounds(10, 7, tw, th);

            RoundPanel bubble = new RoundPanel();
            bubble.Fill = m.mine ? Ui.MINE : Ui.OTHER;
            bubble.Border = m.mine ? Color.Transparent : Ui.LINE;
            bubble.Radius = 14;
            bubble.Controls.Add(txt);
            // Bubble height is the text height plus 14, plus 18 when there is a state line; the
            // width is tw + 20.
            int bh = th + 14;
            if (sub.Length > 0)
            {
                Label sl = Ui.Label(sub, 8.5f, m.mine ? Ui.ON_MINE : Ui.SUB, false);
                sl.AutoSize = false;
                sl.AutoEllipsis = true;
                sl.SetBounds(10, th + 9, tw, 16);
                bubble.Controls.Add(sl);
                bh += 18;
            }
            bubble.Size = new Size(tw + 20, bh);

            int top = 0;
            // My bubbles sit at the right with a 4 px margin. Others start at x = 40 and 18 px
            // down, leaving room for the avatar and name.
            int x = Math.Max(0, listW - bubble.Width - 4);
            if (!m.mine)
            {
                PictureBox pic = new PictureBox();
                pic.Image = _avatars.Get(m.av, m.nick, 28);
                pic.SetBounds(4, 18, 28, 28);
                wrap.Controls.Add(pic);
                Label nl = Ui.Label(m.nick, 8.5f, Ui.SUB, false);
                nl.Location = new Point(40, 0);
                wrap.Controls.Add(nl);
                top = 18;
                x = 40;
            }
            bubble.Location = new Point(x, top);
            wrap.Controls.Add(bubble);

            // Only text bubbles show sending or failed on the time line; file and drive cards show
            // it in their state line.
            string note = m.failed && !isFile && !isDrive ? " · 보내지 못했습니다" : m.pending && !isFile && !isDrive ? " · 보내는 중" : "";
            Label tl = Ui.Label(Fmt.Time(m.ts) + note, 8f, m.failed ? Color.IndianRed : Ui.SUB, false);
            // For my bubbles the time is right-aligned to the bubble's edge, but never closer than
            // 4 px to the left side.
            tl.Location = new Point(m.mine ? Math.Max(4, bubble.Right - TextRenderer.MeasureText(tl.Text, tl.Font).Width) : x + 4, bubble.Bottom + 2);
            wrap.Controls.Add(tl);
            if (m.mine)
            {
                // 창이 넓어져도 내 풍선은 오른쪽에 붙어 있다.
                bubble.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                tl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            }
            // 22 px below the bubble holds the time label.
            wrap.Height = bubble.Bottom + 22;

            EventHandler click = null;
            // Received files with a server id download on click. Drive cards with a link open in
            // the browser, and this overrides the file case.
            if (isFile && !m.mine && m.file.id.Length > 0) click = (a, b) => ClickFile(m);
            if (isDrive && m.driveUrl.Length > 0) click = (a, b) => DriveAuth.OpenBrowser(m.driveUrl);
            ContextMenuStrip menu = null;
            // Only my messages with a server id can be deleted; "local-" bubbles have no server id
            // yet.
            if (m.mine && !m.id.StartsWith("local-"))
            {
                menu = new ContextMenuStrip();
                menu.Items.Add("삭제", null, (a, b) => _client.Delete(m.id));
            }
            Hook(bubble, click, menu);
            return wrap;
        }

        /// <summary>
        /// The handler and menu are attached to every nested control too, so clicking the text
        /// label works the same as clicking the bubble.
        /// </summary>
        private static void Hook(Control c, EventHandler click, ContextMenuStrip menu)
        {
            if (click != null) { c.Click += click; c.Cursor = Cursors.Hand; }
            if (menu != null) c.ContextMenuStrip = menu;
            foreach (Control k in c.Controls) Hook(k, click, menu);
        }

        /// <summary>
        /// For my files it shows the failure reason, the upload percentage or a sending note, or
        /// just the size. For others it shows the download percentage or a save/open hint.
        /// </summary>
        private static string FileState(Msg m)
        {
            string size = Fmt.Size(m.file.size);
            if (m.mine)
            {
                if (m.failed) return size + " · " + (m.progressNote.Length > 0 ? m.progressNote : "보내지 못했습니다");
                if (m.pending) return m.progress >= 0 ? "올리는 중 " + m.progress + "% · " + size : size + " · 보내는 중";
                return size;
            }
            if (m.downProgress >= 0) return "받는 중 " + m.downProgress + "% · " + size;
            return size + (m.savedPath.Length > 0 ? " · 눌러서 열기" : " · 눌러서 저장");
        }

        /// <summary>
        /// A card shows its failure reason, the upload percentage or a sending note, and otherwise
        /// the size with a click-to-open hint.
        /// </summary>
        private static string DriveState(Msg m)
        {
            if (m.failed) return m.driveSizeText + " · " + (m.progressNote.Length > 0 ? m.progressNote : "보내지 못했습니다");
            if (m.pending) return m.progress >= 0 ? "드라이브에 올리는 중 " + m.progress + "% · " + m.driveSizeText : m.driveSizeText + " · 보내는 중";
            return m.driveSizeText + " · 구글 드라이브 · 눌러서 열기";
        }

        private void ScrollToBottom()
        {
            // Scrolling to the flow's full height puts the newest row in view; errors from setting
            // the position are ignored.
            try { _scroll.AutoScrollPosition = new Point(0, Math.Max(0, _flow.Height)); }
            catch (Exception) { }
        }
    }
}
