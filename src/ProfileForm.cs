/*
 * Two dialogs that edit one shared Settings object. ProfileForm sets the avatar and the nickname:
 * the avatar is either a photo or one of the Profile.Colors backgrounds. Choosing a color dot or a
 * photo changes Settings at once, while the nickname and color index are written only when the
 * save button is pressed. RecentForm copies s.rooms into a parallel list so that each ListBox
 * index points to a RoomEntry, and the caller reads OpenRoom after the dialog returns OK. Each
 * form builds its controls in the constructor and then places them with LayoutAll.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace milaVik
{
    // 프로필 — 배경색을 고르거나 사진을 넣습니다
    sealed class ProfileForm : Form
    {
        readonly Settings _s;
        TextBox _nick;
        PictureBox _preview;
        Button _photoBtn;
        Label _colorTitle;
        Label[] _nums;
        Button[] _dots;
        Label _nickLabel;
        Button _save, _close;
        /// <summary>
        /// Index into Profile.Colors for the chosen background. It starts from the saved
        /// avatarColor and is written back to Settings by the color dots and by save.
        /// </summary>
        int _color;

        public ProfileForm(Settings s)
        {
            _s = s; _color = s.avatarColor;
            Text = "내 프로필";
            AppIcon.Apply(this);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Ui.BG;
            Font = Ui.Font(9f, false);

            _preview = new PictureBox();
            _preview.Size = new Size(88, 88);
            _preview.SizeMode = PictureBoxSizeMode.Zoom;
            _preview.BackColor = Ui.BG;
            Controls.Add(_preview);

            _photoBtn = Ui.SmallBold("사진 고르기");
            _photoBtn.Click += delegate { PickPhoto(); };
            Controls.Add(_photoBtn);

            _colorTitle = Ui.Label("또는 기본 배경색", 9f, Ui.SUB, false);
            Controls.Add(_colorTitle);

            _dots = new Button[Profile.Colors.Length];
            _nums = new Label[Profile.Colors.Length];
            for (int i = 0; i < Profile.Colors.Length; i++)
            {
                // Copy of the loop variable, so each dot's click handler captures its own index
                // instead of the final value of i.
                int idx = i;
                Button d = new Button();
                d.Size = new Size(34, 34);
                d.BackColor = Profile.Colors[i];
                d.FlatStyle = FlatStyle.Flat;
                d.FlatAppearance.BorderSize = 2;
                // The dot for the current color gets a TEXT-colored border as a selection ring. No
                // dot is marked while a photo is in use; RefreshDots applies the same rule after
                // each change.
                d.FlatAppearance.BorderColor = i == _color && !_s.UsesPhoto() ? Ui.TEXT : Ui.BG;
                d.Cursor = Cursors.Hand;
                // A color click switches Settings to color mode in memory and clears avatarId. It
                // reaches disk only through a later Save, such as the save button or a photo pick.
                d.Click += delegate { _color = idx; _s.avatarMode = "color"; _s.avatarColor = idx; _s.avatarId = ""; RefreshPreview(); RefreshDots(); };
                Controls.Add(d);
                _dots[i] = d;

                Label n = Ui.Label("기본 " + (i + 1), 8f, Ui.SUB, false);
                n.AutoSize = false;
                n.TextAlign = ContentAlignment.MiddleCenter;
                n.Size = new Size(44, 16);
                Controls.Add(n);
                _nums[i] = n;
            }

            _nickLabel = Ui.Label("대화방에서 보일 이름", 9f, Ui.SUB, true);
            Controls.Add(_nickLabel);
            _nick = Ui.Field("내 닉네임");
            _nick.Text = s.nick;
            _nick.ForeColor = Ui.TEXT;
            Controls.Add(_nick);

            _save = Ui.Primary("저장");
            _save.Click += delegate
            {
                // Only the nickname and color index are stored here. A photo chosen earlier was
                // already saved by PickPhoto.
                _s.nick = TextBoxExt.RealText(_nick).Trim();
                _s.avatarColor = _color;
                _s.Save();
                DialogResult = DialogResult.OK; Close();
            };
            Controls.Add(_save);

            _close = Ui.Small("닫기");
            // Gives the close button the primary button's height so the two line up on one row.
            _close.Height = _save.Height;
            _close.Click += delegate { Close(); };
            Controls.Add(_close);

            LayoutAll();
            RefreshPreview();
        }

        void RefreshDots()
        {
            for (int i = 0; i < _dots.Length; i++) _dots[i].FlatAppearance.BorderColor = i == _color && !_s.UsesPhoto() ? Ui.TEXT : Ui.BG;
        }

        void LayoutAll()
        {
            // The client width is fixed. Controls are centered on cx or inset by pad, and the
            // running y sets the final ClientSize height.
            int W = 440;
            int cx = W / 2;
            int pad = 26;
            int y = 16;
            _preview.Location = new Point(cx - _preview.Width / 2, y);
            y = _preview.Bottom + 8;
            _photoBtn.Location = new Point(cx - _photoBtn.Width / 2, y);
            y = _photoBtn.Bottom + 14;
            _colorTitle.Location = new Point(pad, y);
            y = _colorTitle.Bottom + 8;

            // Dots are 34 px wide with a 10 px gap, so step is 44 and rowW drops the last gap. For
            // example, six colors give rowW 254 and sx (440-254)/2 = 93.
            int step = _dots[0].Width + 10;
            int rowW = step * _dots.Length - 10;
            int sx = (W - rowW) / 2;
            for (int i = 0; i < _dots.Length; i++)
            {
                _dots[i].Location = new Point(sx + i * step, y);
                // Labels are 44 px wide, 10 more than a dot, so shifting each label left by 5
                // centers it under its dot.
                _nums[i].Location = new Point(sx + i * step - 5, y + _dots[i].Height + 3);
            }
            y = _nums[0].Bottom + 12;
            _nickLabel.Location = new Point(pad, y);
            y = _nickLabel.Bottom + 6;
            _nick.SetBounds(pad, y, W - pad * 2, _nick.PreferredHeight);
            y = _nick.Bottom + 16;
            // Close is right-aligned pad from the edge, and save sits 8 px to its left on the same
            // row.
            _close.Location = new Point(W - pad - _close.Width, y);
            _save.Location = new Point(_close.Left - 8 - _save.Width, y);
            y = _save.Bottom + 16;
            ClientSize = new Size(W, y);
        }

        void RefreshPreview()
        {
            // A photo is drawn only in photo mode with a stored path that exists. Otherwise, and
            // also when loading throws, a circle in the chosen color with the nickname's initial
            // is shown.
            if (_s.UsesPhoto() && _s.avatarPath.Length > 0 && System.IO.File.Exists(_s.avatarPath))
            {
                try
                {
                    // The file is copied into a new Bitmap and the loaded Image is disposed, so
                    // GDI+ no longer holds the file open once the preview is set.
                    using (Image src = Image.FromFile(_s.avatarPath))
                        _preview.Image = Avatars.Circle(new Bitmap(src), "", 88);
                }
                catch (Exception) { _preview.Image = Avatars.Circle(Profile.Colors[_color], Profile.Initial(TextBoxExt.RealText(_nick)), 88); }
            }
            else _preview.Image = Avatars.Circle(Profile.Colors[_color], Profile.Initial(TextBoxExt.RealText(_nick)), 88);
        }

        /// <summary>
        /// Copies the chosen picture, center-cropped and scaled, to avatar.jpg. It then switches
        /// Settings to photo mode and saves at once. Any exception while loading, drawing, writing
        /// or saving is shown in a warning box.
        /// </summary>
        void PickPhoto()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "프로필 사진 고르기";
                dlg.Filter = "사진 (*.jpg;*.jpeg;*.png;*.bmp;*.gif)|*.jpg;*.jpeg;*.png;*.bmp;*.gif|모든 파일 (*.*)|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The photo is kept beside the settings file, creating that folder if needed.
                    // Each pick overwrites the same avatar.jpg.
                    string dir = System.IO.Path.GetDirectoryName(Settings.FilePath);
                    if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                    string to = System.IO.Path.Combine(dir, "avatar.jpg");
                    using (Image src = Image.FromFile(dlg.FileName))
                    {
                        // 가운데를 정사각형으로 잘라 192×192 로 줄입니다
                        int side = Math.Min(src.Width, src.Height);
                        using (Bitmap b = new Bitmap(192, 192))
                        {
                            using (Graphics g = Graphics.FromImage(b))
                            {
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                // The source rectangle is the centered square. For example, a
                                // 400×300 image gives side 300 and origin (50, 0), so the middle
                                // 300×300 area is scaled down to 192×192.
                                g.DrawImage(src, new Rectangle(0, 0, 192, 192), new Rectangle((src.Width - side) / 2, (src.Height - side) / 2, side, side), GraphicsUnit.Pixel);
                            }
                            b.Save(to, System.Drawing.Imaging.ImageFormat.Jpeg);
                        }
                    }
                    // Settings now point to the copy rather than the picked file, so moving or
                    // deleting the original does not affect the avatar.
                    _s.avatarPath = to;
                    _s.avatarMode = "photo";
                    _s.avatarId = "";
                    _s.Save();
                    RefreshPreview();
                    // Clears the selection ring from the color dots now that a photo is in use.
                    RefreshDots();
                    MessageBox.Show(this, "프로필 사진을 넣었습니다. 방에 들어가면 함께 보입니다.", "내 프로필", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { MessageBox.Show(this, "사진을 읽지 못했습니다 — " + ex.Message, "내 프로필", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }
    }

    // 최근에 들어갔던 방들 — 목록에서 고르기만 하면 됩니다
    sealed class RecentForm : Form
    {
        readonly Settings _s;
        ListBox _box;
        Button _open, _forget, _clear, _close;
        /// <summary>
        /// Mirrors s.rooms in display order so ListBox index k is _list[k]. When there are no
        /// rooms, the box shows a hint row with no entry here, and the checks against _list.Count
        /// reject it.
        /// </summary>
        readonly List<RoomEntry> _list = new List<RoomEntry>();
        /// <summary>
        /// Set only by Open, just before the dialog closes with OK; otherwise it stays null.
        /// </summary>
        public RoomEntry OpenRoom;

        public RecentForm(Settings s)
        {
            _s = s;
            Text = "최근 방";
            AppIcon.Apply(this);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 400);
            MinimumSize = new Size(420, 320);
            BackColor = Ui.BG;
            Font = Ui.Font(9f, false);

            _box = new ListBox();
            _box.Font = Ui.Font(10f, false);
            _box.DoubleClick += delegate { Open(); };
            Controls.Add(_box);

            _open = Ui.Primary("들어가기"); _open.Click += delegate { Open(); }; Controls.Add(_open);
            _forget = Ui.Small("이 방 지우기");
            _forget.Click += delegate
            {
                int k = _box.SelectedIndex;
                if (k < 0 || k >= _list.Count) return;
                RoomEntry r = _list[k];
                if (MessageBox.Show(this, r.id + " 을(를) 최근 목록에서 지울까요?\r\n대화방 자체는 그대로 남습니다.", "최근 방", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The entry is removed by id and saved, then the list and box are rebuilt together
                // so their indices stay in step.
                _s.Forget(r.id); _s.Save(); Reload();
            };
            Controls.Add(_forget);
            _clear = Ui.Small("모두 지우기");
            _clear.Click += delegate
            {
                if (MessageBox.Show(this, "저장된 최근 방과 비밀번호를 지웁니다.\r\n대화방은 서버에 그대로 있습니다.", "최근 방", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                _s.rooms.Clear(); _s.Save(); Reload();
            };
            Controls.Add(_clear);
            _close = Ui.Small("닫기"); _close.Click += delegate { Close(); }; Controls.Add(_close);

            // Layout reruns on every resize, so the list fills the window while the buttons stay
            // on the bottom row.
            Resize += delegate { LayoutAll(); };
            LayoutAll(); Reload();
        }

        void LayoutAll()
        {
            int w = ClientSize.Width, h = ClientSize.Height, pad = 16;
            int y = pad;
            int rowH = Math.Max(44, _open.Height);              // 손가락으로 누를 수 있는 크기
            // The list takes whatever height is left above the button row. At the starting 460×400
            // size with rowH 44, that is 400-32-44-12 = 312. The floor of 80 keeps the list
            // visible when the window is small.
            int boxH = h - pad * 2 - rowH - 12;
            if (boxH < 80) boxH = 80;
            _box.SetBounds(pad, y, w - pad * 2, boxH);
            y = _box.Bottom + 12;
            // All four buttons share rowH so the bottom row is even.
            _open.Height = rowH; _forget.Height = rowH; _clear.Height = rowH; _close.Height = rowH;
            int x = pad;
            _open.Location = new Point(x, y); x = _open.Right + 8;
            _forget.Location = new Point(x, y); x = _forget.Right + 8;
            _clear.Location = new Point(x, y);
            _close.Location = new Point(w - pad - _close.Width, y);
        }

        void Reload()
        {
            _box.Items.Clear(); _list.Clear();
            foreach (RoomEntry r in _s.rooms)
            {
                _list.Add(r);
                // Each row shows the room id, the nickname and whether a password is stored for
                // it.
                _box.Items.Add(r.id + "   ·   " + r.nick + (r.HasPass() ? "   ·   비밀번호 저장됨" : "   ·   비밀번호 직접 입력"));
            }
            // Hint row for an empty list; it has no matching entry in _list.
            if (_box.Items.Count == 0) _box.Items.Add("아직 들어간 방이 없습니다. 방 이름·비밀번호로 들어가면 여기에 쌓입니다.");
        }

        void Open()
        {
            int k = _box.SelectedIndex;
            // Same index guard as the forget button, so the hint row or no selection opens
            // nothing.
            if (k < 0 || k >= _list.Count) return;
            OpenRoom = _list[k];
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
