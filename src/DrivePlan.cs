using System;

namespace milaVik
{
    // 구글 드라이브로 보낸 파일의 카드 글과, 어떤 파일을 드라이브로 보낼지 정하는 규칙입니다.
    // 카드는 보통 글로 방에 올라가니 휴대폰 앱에서도 그대로 읽힙니다.
    internal static class DrivePlan
    {
        private const string HEAD = "📁 구글 드라이브 파일";

        // 중계 서버가 한도를 알려 주지 않으면 500MB 입니다.
        private const int DEFAULT_MB = 500;

        internal sealed class Card
        {
            public bool ok;
            public string name = "", sizeText = "", url = "";
        }

        /// <summary>"📁 구글 드라이브 파일\n이름 (12.3 MB)\n링크"</summary>
        public static string CardText(string name, long size, string url)
        {
            return HEAD + "\n" + name + " (" + Fmt.Size(size) + ")\n" + url;
        }

        /// <summary>CardText 가 만든 글을 되읽습니다. 다른 글이면 ok 가 false 입니다.</summary>
        public static Card ParseCard(string text)
        {
            Card c = new Card();
            if (text == null) return c;
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines.Length != 3 || lines[0] != HEAD) return c;

            // 이름에 괄호가 있어도 되도록 마지막 " (" 에서 나눕니다.
            string mid = lines[1];
            int open = mid.LastIndexOf(" (", StringComparison.Ordinal);
            if (open <= 0 || !mid.EndsWith(")", StringComparison.Ordinal)) return c;
            string url = lines[2].Trim();
            if (!url.StartsWith("https://", StringComparison.Ordinal) && !url.StartsWith("http://", StringComparison.Ordinal)) return c;

            c.name = mid.Substring(0, open);
            c.sizeText = mid.Substring(open + 2, mid.Length - open - 3);
            c.url = url;
            c.ok = c.sizeText.Length > 0;
            return c;
        }

        public static int LimitMB(int serverMaxFileMB)
        {
            return serverMaxFileMB > 0 ? serverMaxFileMB : DEFAULT_MB;
        }

        /// <summary>중계 서버 한도를 넘는 파일은 드라이브로 보냅니다.</summary>
        public static bool UseDrive(long size, int serverMaxFileMB)
        {
            return size > LimitMB(serverMaxFileMB) * 1024L * 1024L;
        }
    }
}
