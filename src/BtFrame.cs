/*
 * Defines the line protocol: every message is one JSON object carrying "app", "p" (protocol) and
 * "t" (type) plus fields for its type, and ends with '\n'. The static builders turn arguments into
 * such lines, replacing null strings with empty ones and, for files, cleaning names and
 * lowercasing digests. On the receiving side, Reader cuts an incoming byte stream into lines and
 * Parse turns each line into a BtFrame. Parse drops lines from other apps, lines with no type, and
 * lines with a newer protocol number; fields a frame does not carry keep empty or zero defaults.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace milaVik
{
    // 한 줄이 틀 하나인 JSON 약속. 줄은 '\n'으로 끝난다.
    internal sealed class BtFrame
    {
        /// <summary>
        /// The service class id that BtNative.SppGuid parses for the Bluetooth socket.
        /// </summary>
        public const string Uuid = "00001101-0000-1000-8000-00805F9B34FB"; // 표준 SPP
        public const string Service = "milaVik";                       // app 칸 — 다른 앱의 줄은 버린다
        /// <summary>
        /// Parse rejects frames whose "p" is higher than this; lower or missing values are
        /// accepted.
        /// </summary>
        public const int Proto = 1;
        /// <summary>
        /// Line limit in UTF-8 bytes, not counting '\n' or '\r', enforced by Reader.
        /// </summary>
        public const int MaxLine = 64 * 1024;

        // 종류
        public const string THi = "hi";
        /// <summary>
        /// These type values go in the "t" key and come back in the type field.
        /// </summary>
        public const string TMsg = "msg";
        public const string TBye = "bye";
        public const string TFile = "file";        // 보낼 파일 하나 (id·이름·크기·검사값)
        public const string TPart = "part";        // 조각 하나 (id·조각 번호·base64)
        public const string TFend = "fend";        // 끝 (id·총 크기·파일 검사값) —
                                                   // 받는 쪽이 이어 붙인 것과 맞춰 본다
        public const string TFok = "fok";          // 받아 붙인 결과 (id·가늠·이유)
        public const string TFcancel = "fcancel";  // 지우기 — 보낸 쪽이 그만두었다

        /// <summary>
        /// Filled by Parse from same-named keys, except proto from "p", type from "t" and version
        /// from "v"; a missing key leaves "" or 0.
        /// </summary>
        public long size;
        public int seq;
        public bool ok;
        public long ts;
        public int proto;
        public string type = "";
        public string nick = "";
        public string text = "";
        public string id = "";
        public string why = "";
        public string name = "";
        public string sha = "";
        public string data = "";
        public string err = "";
        public string app = "";
        public string version = "";

        // ── 만드는 쪽 ──────────────────────────────

        public static string Hi(string nick, string version)
        {
            // Handshake line carrying the sender's nick and version under "nick" and "v".
            Dictionary<string, object> d = Json.NewObj();
            d["app"] = Service;
            d["p"] = Proto;
            d["t"] = THi;
            d["nick"] = nick == null ? "" : nick;
            d["v"] = version == null ? "" : version;
            return Json.Stringify(d) + "\n";
        }

        /// <summary>
        /// A chat line; the text is passed through Clip before it is sent.
        /// </summary>
        public static string Msg(string id, string nick, string text, long ts)
        {
            Dictionary<string, object> d = Json.NewObj();
            d["app"] = Service;
            d["p"] = Proto;
            d["t"] = TMsg;
            d["id"] = id == null ? "" : id;
            d["nick"] = nick == null ? "" : nick;
            d["text"] = Clip(text);
            // A timestamp of zero or less is replaced with the current time, so each message
            // carries one.
            d["ts"] = ts > 0 ? ts : NowMs();
            return Json.Stringify(d) + "\n";
        }

        /// 유닉스 시각(밀리초, UTC).
        public static long NowMs()
        {
            // Milliseconds since the Unix epoch, taken from UTC so every peer counts the same way.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// 본문을 8000글자로 자르고 줄바꿈·탭 밖의 제어 문자를 뗀다.
        public static string Clip(string text)
        {
            string s = text == null ? "" : text;
            // The 8000 limit counts UTF-16 characters and is applied before control characters are
            // removed.
            if (s.Length > 8000) s = s.Substring(0, 8000);

            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Newline, carriage return and tab fall through to Append; every other character
                // below a space is dropped.
                if (c == '\n' || c == '\r' || c == '\t') { }
                else if (c < ' ') continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sent when leaving, with an optional reason that may be empty.
        /// </summary>
        public static string Bye(string why)
        {
            Dictionary<string, object> d = Json.NewObj();
            d["app"] = Service;
            d["p"] = Proto;
            d["t"] = TBye;
            d["why"] = why == null ? "" : why;
            return Json.Stringify(d) + "\n";
        }

        // 파일 나르기 — 한 줄에 조각 하나가 담긴다.

        public static string File(string id, string nick, string name, long size, string sha, long ts)
        {
            // Announces a file before its pieces; the name is cleaned here as well as by the
            // receiver, and the digest is lowercased but not checked.
            Dictionary<string, object> d = Json.NewObj();
            d["app"] = Service;
            d["p"] = Proto;
            d["t"] = TFile;
            d["id"] = id == null ? "" : id;
            d["nick"] = nick == null ? "" : nick;
            d["name"] = BtFile.SafeName(name);
            d["size"] = size;
            d["sha"] = sha == null ? "" : sha.ToLowerInvariant();
            d["ts"] = ts > 0 ? ts : NowMs();
            return Json.Stringify(d) + "\n";
        }

        /// <summary>
        /// One base64 piece; seq starts at 0 to match In.nextSeq, and a full 16384-byte piece
        /// becomes 21848 characters, well under MaxLine.
        /// </summary>
        public static string Part(string id, int seq, string data)
        {
            Dictionary<string, object> d = Json.NewObj();
            d["app"] = Service;
            d["p"] = Proto;
            d["t"] = TPart;
            d["id"] = id == null ? "" : id;
            d["seq"] = seq;
            d["data"] = data == null ? "" : data;
            return Json.Stringify(d) + "\n";
        }

        /// <summary>
        /// Closes a file transfer with its total size and whole-file digest, which the receiver can
        /// check against what it appended.
        /// </summary>
        public static string Fend(string id, long size, string sha)
        {
            Dictionary<string, object> d = Json.NewObj();
            d["app"] = Service;
            d["p"] = Proto;
            d["t"] = TFend;
            d["id"] = id == null ? "" : id;
            d["size"] = size;
            d["sha"] = sha == null ? "" : sha.ToLowerInvariant();
            return Json.Stringify(d) + "\n";
        }

        /// <summary>
        /// The receiver's answer for a file: whether it was accepted and, if not, the reason, such
        /// as the text returned by In.Finish.
        /// </summary>
        public static string Fok(string id, bool ok, string err)
        {
            Dictionary<string, object> d = Json.NewObj();
            d["app"] = Service;
            d["p"] = Proto;
            d["t"] = TFok;
            d["id"] = id == null ? "" : id;
            d["ok"] = ok;
            d["err"] = err == null ? "" : err;
            return Json.Stringify(d) + "\n";
        }

        /// 멈추기 — 보낸 쪽이 그만둔다는 말이다.
        public static string Fcancel(string id, string why)
        {
            // Tells the receiver the sender has stopped this file id, with an optional reason.
            Dictionary<string, object> d = Json.NewObj();
            d["app"] = Service;
            d["p"] = Proto;
            d["t"] = TFcancel;
            d["id"] = id == null ? "" : id;
            d["why"] = why == null ? "" : why;
            return Json.Stringify(d) + "\n";
        }

        // ── 받는 쪽: 줄 → 틀 ──────────────────────

        private BtFrame() { }

        /// 줄 하나를 틀로 — 알아볼 수 없으면 null. 틀린 줄은 조용히 버린다.
        public static BtFrame Parse(string line)
        {
            if (line == null) return null;
            string t = line.Trim();
            // A quick reject before JSON parsing: only lines that start with '{' after trimming
            // are tried.
            if (t.Length < 2 || t[0] != '{') return null;
            // Malformed JSON yields null here and the line is dropped without error.
            Dictionary<string, object> d = Json.ParseObject(t);
            if (d == null) return null;
            string app = Json.Str(d, "app", "");
            // Frames from another app are dropped before any other field is read.
            if (app != Service) return null;
            BtFrame f = new BtFrame();
            f.app = app;
            // Every key is read with a default, so a frame lacking a key still parses, with "" or
            // 0 in that field.
            f.proto = Json.Int(d, "p", 0);
            f.type = Json.Str(d, "t", "");
            f.nick = Json.Str(d, "nick", "");
            f.text = Json.Str(d, "text", "");
            f.id = Json.Str(d, "id", "");
            f.why = Json.Str(d, "why", "");
            f.name = Json.Str(d, "name", "");
            f.size = Json.Long(d, "size", 0);
            f.sha = Json.Str(d, "sha", "");
            f.seq = Json.Int(d, "seq", 0);
            f.data = Json.Str(d, "data", "");
            f.ok = Json.Bool(d, "ok", false);
            f.err = Json.Str(d, "err", "");
            f.version = Json.Str(d, "v", "");
            f.ts = Json.Long(d, "ts", 0);
            // A frame without a type cannot be dispatched, so it is dropped.
            if (f.type.Length == 0) return null;
            // With Proto at 1, a frame with "p" of 2 is dropped, while 0 or 1 is kept.
            if (f.proto > Proto) return null;
            return f;
        }

        /// 받은 바이트를 줄로 끊어 틀로 바꾼다. `MaxLine`을 넘는 줄은 끝까지 버린다.
        internal sealed class Reader
        {
            /// <summary>
            /// Count of bytes of the current unfinished line held in _buf; it carries over between
            /// Feed calls.
            /// </summary>
            private int _len;
            /// <summary>
            /// True once the current line has passed MaxLine; its remaining bytes are skipped until
            /// the next '\n'.
            /// </summary>
            private bool _dropped;
            /// <summary>
            /// Starts at 4096 bytes and doubles as needed, never beyond MaxLine.
            /// </summary>
            private byte[] _buf = new byte[4096];

            /// <summary>
            /// Discards any partial line and any pending skip, so the next byte starts a new line.
            /// </summary>
            public void Reset()
            {
                _len = 0;
                _dropped = false;
            }

            /// <summary>
            /// Returns the frames completed by these bytes, in order; a trailing partial line waits
            /// for later calls.
            /// </summary>
            public List<BtFrame> Feed(byte[] data, int count)
            {
                List<BtFrame> frames = new List<BtFrame>();
                if (data == null || count <= 0) return frames;
                for (int i = 0; i < count; i++)
                {
                    byte b = data[i];
                    // An empty line, or the end of a skipped line, yields nothing but still resets
                    // the state.
                    if (b == (byte)'\n')
                    {
                        if (!_dropped && _len > 0)
                        {
                            // Decoding waits for the whole line, so a multibyte UTF-8 character
                            // split across Feed calls is decoded intact.
                            BtFrame f = Parse(Encoding.UTF8.GetString(_buf, 0, _len));
                            if (f != null) frames.Add(f);
                        }
                        _len = 0;
                        _dropped = false;
                    }
                    else if (b != (byte)'\r' && !_dropped)
                    {
                        // When a line already holds 65536 bytes and another arrives, the line is
                        // thrown away instead of growing.
                        if (_len >= MaxLine)
                        {
                            _dropped = true;
                            _len = 0;
                        }
                        else
                        {
                            if (_len == _buf.Length)
                            {
                                // The buffer grows 4096, 8192 and so on up to 65536; since _len
                                // stays below MaxLine here, that size always has room.
                                int grow = Math.Min(_buf.Length * 2, MaxLine);
                                byte[] bigger = new byte[grow];
                                Array.Copy(_buf, 0, bigger, 0, _len);
                                _buf = bigger;
                            }
                            _buf[_len++] = b;
                        }
                    }
                }
                return frames;
            }
        }
    }
}
