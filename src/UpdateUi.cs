/*
 * Runs the update flow for a form. It checks in the background, moves the answer onto the UI
 * thread and asks the user. On Yes it downloads with a progress dialog, then offers to swap the
 * running executable and exit. manual decides whether "up to date" and errors are reported, and
 * whether a version can be skipped. announced is a one-element array holding the last code
 * announced, read by AutoUpdatePlan.Announce and updated here.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace milaVik
{
    // 새 판이 있는지 묻고, 받고, 바꿔서 다시 엽니다 (.exe 한 개)
    // manual=true (설정 창의 버튼): 결과를 꼭 알려줍니다 / false (자동): 새 판이 있을 때만
    static class UpdateUi
    {
        /// <summary>
        /// announced is an array so a code written to announced[0] is seen by the caller and by
        /// later calls that share it.
        /// </summary>
        public static void CheckAndShow(Form owner, Settings s, bool manual, int[] announced)
        {
            if (manual) owner.Cursor = Cursors.WaitCursor;

            UpdateCheck.CheckAsync(delegate(AppUpdate u, string error)
            {
                // A result that arrives after the form has closed, or before it has a handle, is
                // dropped, because BeginInvoke needs a live handle.
                if (owner.IsDisposed || !owner.IsHandleCreated) return;
                // Everything below runs on the form's UI thread through BeginInvoke, since the
                // check callback may come from another thread.
                owner.BeginInvoke((MethodInvoker)delegate
                {
                    // The cursor is reset every time, even on automatic checks where it was never
                    // changed.
                    owner.Cursor = Cursors.Default;

                    if (u != null)
                    {
                        if (manual || AutoUpdatePlan.Announce(u.code, Bundle.VersionCode, s.skipVersion, announced[0]))
                        {
                            announced[0] = u.code;   // 올린 새 판을 다시 켜도 묻지 않도록
                            AskUpdate(owner, s, u, manual);
                        }
                    }
                    else if (manual)
                    {
                        if (string.IsNullOrEmpty(error)) MessageBox.Show(owner, "지금이 최신 판입니다. (" + Bundle.AppVersion + ")", "업데이트 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        else MessageBox.Show(owner, "확인하지 못했습니다 — " + error, "업데이트 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    // AutoUpdatePlan.ShouldRecord decides from the outcome and error whether
                    // lastCheck is stamped and saved.
                    if (AutoUpdatePlan.ShouldRecord(u != null, error)) { s.lastCheck = Msg.Now(); s.Save(); }
                });
            });
        }

        static void AskUpdate(Form owner, Settings s, AppUpdate u, bool manual)
        {
            string summary = u.ShortNotes().Length > 0 ? u.ShortNotes() : "새 버전이 나왔습니다.";
            string text = summary + "\r\n\r\n지금 버전 " + Bundle.AppVersion +
                "\r\n\r\n[예] 지금 업데이트   [아니오] 나중에" + (manual ? "" : "   [취소] 다시 보지 않기");

            // Manual checks offer Yes/No. Automatic checks add Cancel, which stores skipVersion.
            DialogResult r = MessageBox.Show(owner, text, "새 버전 v" + u.Title(), manual ? MessageBoxButtons.YesNo : MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Yes) Download(owner, s, u);
            else if (r == DialogResult.Cancel && !manual) { s.skipVersion = u.code; s.Save(); }
        }

        static void Download(Form owner, Settings s, AppUpdate u)
        {
            // A modeless progress window is opened with Show, so the owner keeps running while the
            // download proceeds.
            Form dlg = new Form();
            AppIcon.Apply(dlg);
            dlg.Text = "새 버전을 받는 중";
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.ClientSize = new Size(360, 110);
            dlg.MaximizeBox = false;
            dlg.MinimizeBox = false;
            dlg.Font = Ui.Font(9f, false);
            dlg.BackColor = Ui.BG;

            Label l = Ui.Label("받는 중…", 9f, Ui.TEXT, false);
            l.Location = new Point(18, 14);
            dlg.Controls.Add(l);

            ProgressBar bar = new ProgressBar();
            bar.Location = new Point(18, 44);
            bar.Size = new Size(320, 20);
            bar.Maximum = 100;
            dlg.Controls.Add(bar);

            Label pct = Ui.Label("0%", 8.5f, Ui.SUB, false);
            pct.Location = new Point(18, 70);
            dlg.Controls.Add(pct);

            dlg.Show(owner);

            // The first callback reports progress and the second reports the result. Both return
            // if the dialog is already disposed and marshal through its BeginInvoke.
            UpdateDownloader.DownloadAsync(u, delegate(int percent, long done, long total)
            {
                if (dlg.IsDisposed) return;
                dlg.BeginInvoke((MethodInvoker)delegate
                {
                    // The percent is clamped to 0–100 because ProgressBar.Value throws outside
                    // 0..Maximum.
                    bar.Value = Math.Max(0, Math.Min(100, percent));
                    pct.Text = percent + "% · " + Fmt.Size(done) + " / " + Fmt.Size(total);
                });
            }, delegate(AppUpdate got, string error)
            {
                if (dlg.IsDisposed) return;
                dlg.BeginInvoke((MethodInvoker)delegate
                {
                    dlg.Close();
                    if (got == null) { MessageBox.Show(owner, "받지 못했습니다 — " + error, "업데이트", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                    string exe = Application.ExecutablePath;
                    // The restart offer appears only when CanReplace accepts the executable path.
                    // On No, or when the swap does not start, the code falls through to the manual
                    // instructions.
                    if (UpdateDownloader.CanReplace(exe) && MessageBox.Show(owner, "다 받았습니다. 지금 바꿔서 다시 시작할까요?\r\n(창이 잠깐 닫혔다가 새 판으로 열립니다)", "업데이트", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // The app exits only if the swap was started. Otherwise it falls through
                        // to the manual instructions.
                        // Mono 에서 설정 창 안의 Application.Exit 는 그 창의 고리만 끝내므로, 옛 프로세스는 Environment.Exit 로 끝냅니다.
                        if (UpdateDownloader.ApplyAndRestart(got.url, exe)) { Application.Exit(); Environment.Exit(0); }
                    }
                    // Shows got.url as the location of the downloaded file, so it can be copied in
                    // by hand.
                    MessageBox.Show(owner, "받은 파일:\r\n" + got.url + "\r\n\r\n이 폴더에 있는 milaVik.exe 를 바꿔 넣으면 새 판이 됩니다.", "업데이트", MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            });
        }
    }
}
