using System.Collections.Generic;

namespace milaVik
{
    // 서버가 알려 준 새 판 하나 (/update/windows 의 {code, version, notes, url, sha256})
    internal sealed class AppUpdate
    {
        public int code;
        public string version = "";
        public string notes = "";
        public string url = "";
        public string sha256 = "";

        // 메시지 상자에 넣을 만큼만
        const int NOTES_MAX = 300;

        /// <summary>매니페스트를 읽습니다. code 나 url 이 없으면 null.</summary>
        public static AppUpdate From(Dictionary<string, object> d)
        {
            if (d == null) return null;
            AppUpdate u = new AppUpdate();
            u.code = Json.Int(d, "code", 0);
            u.version = Json.Str(d, "version", "");
            u.notes = Json.Str(d, "notes", "");
            u.url = Json.Str(d, "url", "");
            u.sha256 = Json.Str(d, "sha256", "");
            if (u.code <= 0 || u.url.Length == 0) return null;
            return u;
        }

        public string Title()
        {
            return version.Length > 0 ? version : code.ToString();
        }

        public string ShortNotes()
        {
            string t = notes.Trim();
            return t.Length > NOTES_MAX ? t.Substring(0, NOTES_MAX).TrimEnd() + "…" : t;
        }

        /// <summary>url 만 바꾼 사본 (받은 파일의 자리).</summary>
        public AppUpdate WithUrl(string newUrl)
        {
            AppUpdate c = (AppUpdate)MemberwiseClone();
            c.url = newUrl;
            return c;
        }
    }
}
