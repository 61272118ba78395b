/*
 * Sends files as base64 pieces of at most 16 KiB, one piece per line, and rebuilds them on the
 * receiving side. The sending side uses Parts, ReadChunk, B64 and Sha256(path) to cut a file into
 * numbered pieces and compute its whole-file digest. The receiving side uses one In per incoming
 * file and calls Begin, then Part for each piece in order, then Finish or Cancel. In appends each
 * decoded piece to a timestamped file and feeds the same bytes to a running SHA-256, so Finish can
 * check the announced digest without reading the file again. The first error is kept in In.error,
 * and later Part and Finish calls report it until Begin runs again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace milaVik
{
    // 파일 나르기 — 쪼개기, 붙이기, 검사값.
    //
    // 한 번에 밀어 넣지 않는다. `CHUNK`만큼씩 한 줄에 조각 하나를 보내고,
    // 받는 쪽은 `In`이 조각을 순서대로 파일에 이어 쓰며 검사값을 같이 건다.
    internal static class BtFile
    {
        /// 조각 하나의 원자료 크기. base64로 커지고 한 줄로 보낸다.
        public const int CHUNK = 16 * 1024;

        /// 받을 수 있는 파일의 상한.
        public const long MAX_BYTES = 20L * 1024 * 1024;

        /// 파일 이름은 경로가 아니다 — 이 글자 수까지만 받고, 경로는 뗀다.
        public const int MAX_NAME = 120;

        /// hex SHA-256의 글자 수.
        public const int SHA_HEX = 64;

        /// <summary>
        /// Cancel uses this as the reason when it is given a null or empty one.
        /// </summary>
        public const string CANCELED = "받기를 그만두었습니다";

        /// <summary>
        /// TooBig and OkSize are exact opposites: a negative size counts as too big, and exactly
        /// MAX_BYTES is allowed.
        /// </summary>
        public static bool TooBig(long size) { return size < 0 || size > MAX_BYTES; }
        public static bool OkSize(long size) { return size >= 0 && size <= MAX_BYTES; }

        /// <summary>
        /// Number of pieces needed to send a file of this size, using ceiling division by CHUNK.
        /// </summary>
        public static int Parts(long size)
        {
            // An empty file still counts as one piece; ReadChunk returns an empty array for it,
            // which goes out as empty data.
            if (size <= 0) return 1;
            // Example: 40000 bytes gives (40000 + 16383) / 16384 = 3 pieces of 16384, 16384 and
            // 7232 bytes.
            long n = (size + CHUNK - 1) / CHUNK;
            return (int)n;
        }

        /// 쓸 수 있는 이름. 경로, 제어 문자, 파일 체계가 꺼리는 글자를 뗀다.
        /// 비우지는 않는다.
        public static string SafeName(string name)
        {
            // A null name becomes empty here, and later falls back to the placeholder name.
            string s = name == null ? "" : name.Trim();
            // Only the part after the last '/' or '\' is kept, so "a/b\..\c.txt" becomes "c.txt".
            int i = Math.Max(s.LastIndexOf('/'), s.LastIndexOf('\\'));
            if (i >= 0) s = s.Substring(i + 1);
            StringBuilder clean = new StringBuilder(s.Length);
            // The 120-character cap counts only kept characters, so a longer input is cut after
            // filtering, not before.
            for (int k = 0; k < s.Length && clean.Length < MAX_NAME; k++)
            {
                char c = s[k];
                // Drops control characters below 0x20, including tab and newline.
                if (c < 0x20) continue;
                if (c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>'
                    || c == '|' || c == '{' || c == '}') continue;
                clean.Append(c);
            }
            // Trimming again removes spaces that were exposed once path parts or forbidden
            // characters were removed.
            s = clean.ToString().Trim();
            // ".."나 "."만 남으면 파일 체계에서 다른 뜻이 된다.
            if (s.Length == 0 || s == "." || s == "..") s = "파일";
            return s;
        }

        /// <summary>
        /// Uses binary units with one decimal and the invariant culture, so 1536 gives "1.5KB" and
        /// MAX_BYTES gives "20.0MB"; a negative size falls into the first branch, as in "-5B".
        /// </summary>
        public static string SizeText(long size)
        {
            if (size < 1024) return size.ToString() + "B";
            double k = size / 1024.0;
            if (k < 1024) return k.ToString("0.0", CultureInfo.InvariantCulture) + "KB";
            return (k / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + "MB";
        }

        /// 파일의 `seq`번째 조각.
        public static byte[] ReadChunk(string path, int seq)
        {
            // A null path or a negative seq gives an empty array, not an exception.
            if (path == null || seq < 0) return new byte[0];
            // The file is opened again on every call and shared for reading, so other readers are
            // not blocked between pieces.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Multiplies as long so a large seq cannot overflow int before the end-of-file
                // check.
                long offset = (long)seq * CHUNK;
                // An offset at or past the end gives an empty array, which is how a caller sees
                // there are no more pieces.
                if (offset >= fs.Length) return new byte[0];
                int want = (int)Math.Min(CHUNK, fs.Length - offset);
                byte[] b = new byte[want];
                fs.Seek(offset, SeekOrigin.Begin);
                int got = 0;
                // Read may return fewer bytes than asked, so it loops until the piece is full or
                // the stream ends.
                while (got < want)
                {
                    int more = fs.Read(b, got, want - got);
                    if (more <= 0) break;
                    got += more;
                }
                // If the file shrank after Length was read, only the bytes actually read are
                // returned, in a new shorter array.
                if (got == want) return b;
                byte[] shorter = new byte[got];
                Array.Copy(b, 0, shorter, 0, got);
                return shorter;
            }
        }

        // ── 주고받을 줄 모양 ──────────────────────

        public static string B64(byte[] data)
        {
            // Empty input maps to "", and Unb64 maps "" back to an empty array, so an empty piece
            // round-trips.
            if (data == null || data.Length == 0) return "";
            return Convert.ToBase64String(data);
        }

        public static byte[] Unb64(string s)
        {
            // A null or empty string gives an empty array, while bad base64 gives null; In.Part
            // treats only null as an error.
            if (s == null || s.Length == 0) return new byte[0];
            try { return Convert.FromBase64String(s); }
            catch (Exception) { return null; }    // 호출하는 쪽이 알아본다.
        }

        /// <summary>
        /// Null data is hashed as if it were empty, and the result is lowercase hex.
        /// </summary>
        public static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(data == null ? new byte[0] : data));
        }

        public static string Sha256(string path)
        {
            // A missing or unreadable file gives "", which is also what IsSha rejects, so callers
            // can tell failure from a digest.
            if (path == null || !File.Exists(path)) return "";
            // 파일을 통째로 올리지 않고 흐름으로 읽는다.
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    return Hex(sha.ComputeHash(fs));
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Accepts upper- or lowercase hex; In.Begin lowercases the value before calling this.
        /// </summary>
        public static bool IsSha(string s)
        {
            if (s == null || s.Length != SHA_HEX) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte SHA-256 becomes the 64 characters
        /// SHA_HEX expects.
        /// </summary>
        private static string Hex(byte[] h)
        {
            StringBuilder sb = new StringBuilder(h.Length * 2);
            for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        // ─────────────────────────────────────────────────
        // 받는 쪽 조각 — 상대에 하나, 파일이 끝나면 저장하고 버린다.
        // ─────────────────────────────────────────────────

        /// 들어오는 파일 하나.
        internal sealed class In
        {
            /// <summary>
            /// These public fields show the transfer's progress; Begin resets them, and Part moves
            /// received and nextSeq only after a successful write.
            /// </summary>
            public string id = "";
            public string name = "";
            public long size;
            public string sha = "";
            public long received;           // 지금까지 이어 붙인 바이트 수
            public string file = "";        // 이어 붙이는 곳 — 끝나면 저장된 곳이 된다.
            public int nextSeq;             // 다음에 와야 할 조각 번호 (순서를 지킨다)
            public string error = "";       // 받는 중에 걸린 첫 이유

            /// <summary>
            /// Null before Begin succeeds and after Finish, Cancel or a failed open; Part refuses
            /// to write while it is null.
            /// </summary>
            private FileStream _out;
            private HashAlgorithm _md;      // 조각을 붙이는 동안 같이 건다 — 끝에 다시 읽지 않는다.

            /// 받는 게 진행 중인가 — 열지 못했으면 `error`가 이유다.
            public bool IsOpen { get { return _out != null && error.Length == 0; } }

            /// 게이지 칸으로 가는 퍼센트 0~100.
            public int Percent()
            {
                // With a zero size the gauge can only read 0 or 100.
                if (size <= 0) return received > 0 ? 100 : 0;
                // Example: 8192 of 20480 bytes gives 8192 * 100 / 20480 = 40; the clamp keeps odd
                // values within 0 to 100.
                long p = received * 100 / size;
                return (int)Math.Max(0, Math.Min(100, p));
            }

            /// `dir`에 `name` 크기 `size` 검사값 `sha`로 받기를 연다 — 조각은 `Part`.
            public bool Begin(string dir, string id, string name, long size, string sha)
            {
                // Closes any stream still open from an earlier transfer, so one In can be reused.
                CloseQuietly();
                this.id = id == null ? "" : id;
                // The name is cleaned again here, so a peer cannot put path parts into the save
                // path.
                this.name = BtFile.SafeName(name);
                this.size = size;
                // An empty digest means no content check in Finish; a non-empty one must pass
                // IsSha.
                this.sha = sha == null ? "" : sha.Trim().ToLowerInvariant();
                received = 0;
                nextSeq = 0;
                error = "";
                file = "";
                // Checks run before anything touches the disk, so a rejected Begin creates no file
                // and leaves file empty.
                if (this.id.Length == 0) { error = "파일 번호가 없습니다"; return false; }
                if (!BtFile.OkSize(size)) { error = "파일이 너무 큽니다 (" + BtFile.SizeText(size) + " · 최대 " + BtFile.SizeText(BtFile.MAX_BYTES) + ")"; return false; }
                if (this.sha.Length > 0 && !BtFile.IsSha(this.sha)) { error = "검사값이 이상합니다"; return false; }

                try
                {
                    // With a null or empty dir, Path.Combine gets "" and the file lands in the
                    // current directory.
                    if (dir != null && dir.Length > 0 && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // A millisecond timestamp prefix such as "yyyyMMddHHmmssfff-report.pdf" keeps
                    // repeated names from landing on the same path.
                    string path = Path.Combine(dir == null ? "" : dir,
                        DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "-" + this.name);
                    // The path is stored before the stream opens, and Cancel deletes it only if it
                    // exists, so a failed open leaves nothing behind.
                    this.file = path;
                    _out = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                    _md = SHA256.Create();
                    return true;
                }
                catch (Exception e) { error = "저장할 곳을 열지 못했습니다: " + e.Message; CloseQuietly(); return false; }
            }

            /// `seq`번째 조각 — 순서를 어기면 그 파일을 버리고 그만 받는다.
            public bool Part(int seq, string data)
            {
                // Refuses pieces once an error is recorded or before a successful Begin.
                if (error.Length > 0 || _out == null) return false;
                // An out-of-order piece is a permanent error for this file; nothing resyncs, and
                // only Finish or Cancel will close it.
                if (seq != nextSeq) { error = "조각 순서가 어긋났습니다 (" + seq + " ≠ " + nextSeq + ")"; return false; }
                byte[] bytes = BtFile.Unb64(data);
                // Empty data decodes to zero bytes and is accepted as an empty piece; only invalid
                // base64 fails here.
                if (bytes == null) { error = "조각을 풀지 못했습니다"; return false; }
                // Checked before writing so the file never grows past the announced size; with
                // size 20000, a second 16384-byte piece gives 32768 and is refused.
                if (received + bytes.Length > size) { error = "파일 크기를 넘는 조각이 왔습니다"; return false; }
                try
                {
                    _out.Write(bytes, 0, bytes.Length);
                    // A null output buffer only updates the running hash; the digest is read in
                    // Finish.
                    _md.TransformBlock(bytes, 0, bytes.Length, null, 0);
                    // Counters move only after both the write and the hash update succeed, so a
                    // failed piece is not counted.
                    received += bytes.Length;
                    nextSeq++;
                    return true;
                }
                catch (Exception e) { error = "쓰지 못했습니다: " + e.Message; return false; }
            }

            /// <summary>
            /// Returns "" on success, or a reason otherwise; the file stays at `file` either way,
            /// since only Cancel deletes it.
            /// </summary>
            public string Finish()
            {
                // Calling Finish without a successful Begin is reported as its own error.
                if (_out == null && error.Length == 0) error = "받는 중이 아닙니다";
                string digest = "";
                if (_md != null)
                {
                    // Ends the hash; if that throws, digest stays "" and cannot match an announced
                    // digest.
                    try { _md.TransformFinalBlock(new byte[0], 0, 0); digest = Hex(_md.Hash); } catch (Exception) { }
                }
                // The stream is closed before the checks, so the file is complete on disk whatever
                // the result.
                CloseQuietly();
                // The first recorded error wins, then a size mismatch, then a digest mismatch
                // compared without regard to case.
                if (error.Length > 0) return error;
                if (received != size) return "받은 크기가 다릅니다 (" + received + " ≠ " + size + ")";
                if (sha.Length > 0 && !string.Equals(sha, digest, StringComparison.OrdinalIgnoreCase)) return "내용이 조금 다릅니다(검사값 불일치)";
                return "";
            }

            public void Cancel(string why)
            {
                // Keeps the first error, so a cancel after a failure does not hide the original
                // reason.
                if (error.Length == 0) error = why == null || why.Length == 0 ? CANCELED : why;
                CloseQuietly();
                // Removes the partial or finished file; failures to delete are ignored.
                if (file != null && file.Length > 0) { try { if (File.Exists(file)) File.Delete(file); } catch (Exception) { } }
            }

            private void CloseQuietly()
            {
                if (_out != null)
                {
                    // Flush and Close are tried separately and their errors ignored, and clearing
                    // _out makes repeat calls do nothing.
                    try { _out.Flush(); } catch (Exception) { }
                    try { _out.Close(); } catch (Exception) { }
                    _out = null;
                }
            }
        }
    }
}
