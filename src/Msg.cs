using System;
using System.Collections.Generic;

namespace milaVik
{
    // 메시지 한 건을 코드에서 다루는 모습입니다.
    // 서버가 돌려주는 JSON 을 이 객체로 읽고, 채팅창은 이 객체로 풍선을 그립니다.
    internal sealed class Msg
    {
        public string id = "";
        public string cid = "";          // 보낸 사람의 기기 — 풍선 방향을 정합니다.
        public string kind = "text";     // text | file | drive
        public string text = "";
        public string nick = "";
        public string av = "";           // 작은 프로필 사진
        public long ts = Now();
        public FileInfo file;

        // ── 내가 보낸 것 ──
        public string localPath = "";    // 보낸 파일의 로컬 경로
        public int progress = -1;        // 업로드 진행률 %, 끝나면 -1
        public string progressNote = ""; // 진행 안내 글
        public bool pending;             // 지금 보내는 중
        public bool failed;              // 보내지 못함

        // ── 받은 것 ───────────────────
        public string savedPath = "";    // 내려 받아 저장한 로컬 경로
        public int downProgress = -1;    // 내려 받는 진행률 %

        // ── 드라이브 카드 (kind = "drive") ──
        public bool driveOk;             // 카드를 읽었습니다.
        public string driveName = "";    // 파일명
        public string driveSizeText = ""; // "12.3 MB"
        public string driveUrl = "";     // 받기 링크

        // 보낸 건지 받은 건지 기기 기준으로 정합니다. 계정이 없으니 기기 ID 입니다.
        public bool mine;

        public bool HasFile() { return file != null && file.id != null && file.id.Length > 0; }

        // 서버 한 건을 메시지로 읽습니다.
        public static Msg From(Dictionary<string, object> m, string myCid)
        {
            // Returns null for a missing object and also for one without an id, so callers must
            // handle null.
            if (m == null) return null;
            Msg x = new Msg();
            x.id = Json.Str(m, "id", "");
            x.cid = Json.Str(m, "cid", "");
            x.kind = Json.Str(m, "kind", "text");
            x.text = Json.Str(m, "text", "");
            x.nick = Json.Str(m, "nick", "");
            x.av = Json.Str(m, "av", "");
            // A missing timestamp falls back to the time of reading.
            x.ts = Json.Long(m, "ts", Now());

            object fo = Json.Get(m, "file");
            if (fo is Dictionary<string, object>)
            {
                Dictionary<string, object> fm = (Dictionary<string, object>)fo;
                FileInfo f = new FileInfo();
                f.id = Json.Str(fm, "id", "");
                f.name = Json.Str(fm, "name", "file");
                f.size = Json.Long(fm, "size", 0);
                f.mime = Json.Str(fm, "mime", "");
                f.sha256 = Json.Str(fm, "sha256", "");
                x.file = f;
                // A file object always forces the file kind, whatever "kind" the server sent.
                x.kind = "file";
            }

            // text 에 든 드라이브 카드 한 줄을 풀이합니다.
            if (x.file == null)
            {
                DrivePlan.Card dc = DrivePlan.ParseCard(x.text);
                if (dc.ok)
                {
                    x.kind = "drive";
                    x.driveOk = true;
                    x.driveName = dc.name;
                    x.driveSizeText = dc.sizeText;
                    x.driveUrl = dc.url;
                }
            }

            // An empty device id never counts as a match, so a blank cid on both sides is not
            // treated as our own message.
            x.mine = myCid != null && myCid.Length > 0 && myCid == x.cid;
            x.pending = false;
            if (x.id.Length == 0) return null;
            return x;
        }

        // 보내는 글 풍선 (서버에 아직 올라가지 않았으니 id 는 임시로 만듭니다.)
        public static Msg Out(string text, string nick)
        {
            Msg x = new Msg();
            // Local ids take 12 hex characters of a new GUID behind a "local-" prefix, which marks
            // a bubble that has no server id yet.
            x.id = "local-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            x.kind = "text";
            x.text = text == null ? "" : text;
            x.nick = nick;
            x.mine = true;
            x.pending = true;
            return x;
        }

        // 내가 고른 사진이나 파일을 먼저 보일 풍선 하나 만듭니다.
        public static Msg OutFile(string name, long size, string mime, string localPath, string nick)
        {
            Msg x = new Msg();
            x.id = "local-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            x.kind = "file";
            x.nick = nick;
            x.mine = true;
            x.pending = true;
            x.localPath = localPath == null ? "" : localPath;
            x.file = new FileInfo();
            x.file.name = name;
            x.file.size = size;
            x.file.mime = mime == null ? "" : mime;
            // Progress starts at 0 so the upload bar shows. A value of -1 means no progress to
            // show.
            x.progress = 0;
            return x;
        }

        // 내가 고른 드라이브 파일 풍선 하나 만듭니다.
        public static Msg OutDrive(string name, long size, string nick)
        {
            Msg x = new Msg();
            x.id = "local-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            x.kind = "drive";
            x.nick = nick;
            x.mine = true;
            x.pending = true;
            x.progress = 0;
            x.driveOk = true;
            x.driveName = name;
            x.driveSizeText = Fmt.Size(size);
            return x;
        }

        public static long Now()
        {
            // This is milliseconds since the Unix epoch in UTC. Field initialisers use it to stamp
            // new messages with their creation time.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        public sealed class FileInfo
        {
            public string id = "";
            public string name = "";
            public long size;
            public string mime = "";
            public string sha256 = "";
        }
    }
}
