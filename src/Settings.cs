/*
 * Keeps this user's settings in one JSON file under the roaming application-data folder. Load
 * starts from the field defaults, copies over each key that is found, and then pulls the update
 * interval, color index and server back into range. Save writes every field under the same key
 * names that Load reads. Remember and Forget maintain the recent-room list, with the newest room
 * first and each id listed once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace milaVik
{
    // 이 PC 에 남기는 설정입니다. JSON 파일 하나(사용자 폴더의 milaVik/settings.json)에 둡니다.
    internal sealed class Settings
    {
        public string nick = "";
        public bool savePass;
        public List<RoomEntry> rooms = new List<RoomEntry>();   // 최근 방, 맨 앞이 가장 최근

        // 내 프로필
        public string avatarMode = "color";   // color | photo
        public int avatarColor;               // Profile.Colors 의 번호
        public string avatarPath = "";        // 고른 사진 (avatar.jpg)
        public string avatarId = "";          // 서버에 올린 사진 번호

        public bool dark;

        // 업데이트
        public int updateInterval;            // AutoUpdatePlan.PRESET_*
        public long lastCheck;
        public int skipVersion;

        // 중계 서버
        public string server = ServerList.Default;
        /// <summary>
        /// This is the user's own list as stored. Load keeps only its string entries.
        /// </summary>
        public List<string> servers = new List<string>();

        // 구글 드라이브
        public string driveEmail = "";
        public string driveToken = "";
        public string driveRefresh = "";
        public long driveExpiry;
        public string googleBase = "";        // 비어 있으면 구글의 진짜 주소

        public string lastSaveDir = "";

        public static string FilePath
        {
            // The path is built on each access: the roaming application-data folder, then milaVik,
            // then settings.json.
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "milaVik"), "settings.json"); }
        }

        public bool UsesPhoto() { return avatarMode == "photo"; }

        /// <summary>파일이 없거나 깨졌으면 기본값입니다.</summary>
        public static Settings Load()
        {
            Settings s = new Settings();
            Dictionary<string, object> d = null;
            // Read and parse errors are swallowed. A missing file, broken JSON or a non-object top
            // value leaves d null, so every field keeps its default.
            try { if (File.Exists(FilePath)) d = Json.ParseObject(File.ReadAllText(FilePath, Encoding.UTF8)); }
            catch (Exception) { }
            if (d != null)
            {
                s.nick = Json.Str(d, "nick", "");
                s.savePass = Json.Bool(d, "savePass", false);
                // Entries that are not objects are skipped, and entries with an empty id are
                // dropped.
                List<object> rs = Json.Get(d, "rooms") as List<object>;
                if (rs != null)
                {
                    foreach (object o in rs)
                    {
                        Dictionary<string, object> r = o as Dictionary<string, object>;
                        if (r == null) continue;
                        RoomEntry e = new RoomEntry();
                        e.id = Json.Str(r, "id", "");
                        e.nick = Json.Str(r, "nick", "");
                        e.pass = Json.Str(r, "pass", "");
                        if (e.id.Length > 0) s.rooms.Add(e);
                    }
                }
                // Each key is read on its own. A missing or wrongly typed key falls back to its
                // default without affecting the others.
                s.avatarMode = Json.Str(d, "avatarMode", "color");
                s.avatarColor = Json.Int(d, "avatarColor", 0);
                s.avatarPath = Json.Str(d, "avatarPath", "");
                s.avatarId = Json.Str(d, "avatarId", "");
                s.dark = Json.Bool(d, "dark", false);
                s.updateInterval = Json.Int(d, "updateInterval", 0);
                s.lastCheck = Json.Long(d, "lastCheck", 0);
                s.skipVersion = Json.Int(d, "skipVersion", 0);
                // An empty stored server is kept here and replaced by the range checks below.
                s.server = Json.Str(d, "server", ServerList.Default);
                List<object> sv = Json.Get(d, "servers") as List<object>;
                if (sv != null) foreach (object o in sv) if (o is string) s.servers.Add((string)o);
                s.driveEmail = Json.Str(d, "driveEmail", "");
                s.driveToken = Json.Str(d, "driveToken", "");
                s.driveRefresh = Json.Str(d, "driveRefresh", "");
                s.driveExpiry = Json.Long(d, "driveExpiry", 0);
                s.googleBase = Json.Str(d, "googleBase", "");
                s.lastSaveDir = Json.Str(d, "lastSaveDir", "");
            }
            // 창들이 이 값으로 배열을 찾으니 범위 안으로 들입니다.
            s.updateInterval = AutoUpdatePlan.Normalize(s.updateInterval);
            // A color index outside Profile.Colors falls back to 0. For example, 9 gives 0 with
            // six colors.
            if (s.avatarColor < 0 || s.avatarColor >= Profile.Colors.Length) s.avatarColor = 0;
            // A blank or whitespace-only server falls back to the default address.
            if (s.server.Trim().Length == 0) s.server = ServerList.Default;
            return s;
        }

        public void Save()
        {
            // The key names here must match the ones Load reads, or the value will come back as
            // its default.
            Dictionary<string, object> d = Json.NewObj();
            d["nick"] = nick;
            d["savePass"] = savePass;
            List<object> rs = new List<object>();
            foreach (RoomEntry e in rooms)
            {
                Dictionary<string, object> r = Json.NewObj();
                r["id"] = e.id;
                r["nick"] = e.nick;
                r["pass"] = e.pass;
                rs.Add(r);
            }
            d["rooms"] = rs;
            d["avatarMode"] = avatarMode;
            d["avatarColor"] = avatarColor;
            d["avatarPath"] = avatarPath;
            d["avatarId"] = avatarId;
            d["dark"] = dark;
            d["updateInterval"] = updateInterval;
            d["lastCheck"] = lastCheck;
            d["skipVersion"] = skipVersion;
            d["server"] = server;
            // The List<string> is written as a JSON array through Json's IEnumerable branch.
            d["servers"] = servers;
            d["driveEmail"] = driveEmail;
            d["driveToken"] = driveToken;
            d["driveRefresh"] = driveRefresh;
            d["driveExpiry"] = driveExpiry;
            d["googleBase"] = googleBase;
            d["lastSaveDir"] = lastSaveDir;
            string path = FilePath;
            // CreateDirectory does nothing if the folder already exists. Errors from creating the
            // folder or writing the file are not caught here and reach the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(path, Json.Stringify(d), new UTF8Encoding(false));
        }

        public RoomEntry FindRoom(string id)
        {
            // The id is compared exactly, with case, and the first match wins.
            foreach (RoomEntry e in rooms) if (e.id == id) return e;
            return null;
        }

        /// <summary>들어간 방을 맨 앞에 둡니다. 한 방은 한 줄만 남깁니다.</summary>
        public void Remember(string id, string nick, string pass)
        {
            // Removing first keeps each id once and moves it to the front. For example, [A, B, C]
            // with Remember(C) becomes [C, A, B].
            Forget(id);
            RoomEntry e = new RoomEntry();
            e.id = id;
            e.nick = nick == null ? "" : nick;
            e.pass = pass == null ? "" : pass;
            rooms.Insert(0, e);
        }

        public void Forget(string id)
        {
            // Removes every entry with this id.
            rooms.RemoveAll(delegate(RoomEntry e) { return e.id == id; });
        }
    }

    // 최근 방 한 줄
    internal sealed class RoomEntry
    {
        public string id = "";
        public string nick = "";
        public string pass = "";

        public bool HasPass() { return pass != null && pass.Length > 0; }
    }
}
