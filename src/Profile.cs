using System.Drawing;
using System.Globalization;

namespace milaVik
{
    // 프로필 표식 — 기본 배경색 6가지("c0"…"c5")와 닉네임 첫 글자.
    internal static class Profile
    {
        public static readonly Color[] Colors = new Color[]
        {
            Color.FromArgb(0x2F, 0x6F, 0xE4),   // 파랑
            Color.FromArgb(0x17, 0xA8, 0x92),   // 민트
            Color.FromArgb(0xE5, 0x7A, 0x2E),   // 주황
            Color.FromArgb(0xD9, 0x4A, 0x7A),   // 분홍
            Color.FromArgb(0x7B, 0x5C, 0xD6),   // 보라
            Color.FromArgb(0x5B, 0x6B, 0x7F),   // 회색
        };

        /// <summary>"c0"…"c5" 이면 그 번호, 아니면 -1.</summary>
        public static int ColorIndex(string av)
        {
            if (av == null || av.Length != 2 || av[0] != 'c') return -1;
            int i = av[1] - '0';
            return i >= 0 && i < Colors.Length ? i : -1;
        }

        /// <summary>닉네임의 첫 글자. 비어 있으면 빈 값.</summary>
        public static string Initial(string nick)
        {
            string t = nick == null ? "" : nick.Trim();
            if (t.Length == 0) return "";
            return StringInfo.GetNextTextElement(t).ToUpperInvariant();
        }

        public static string Describe(bool usesPhoto, string nick)
        {
            if (usesPhoto) return "프로필 사진";
            string i = Initial(nick);
            return i.Length > 0 ? "기본 배경색 · '" + i + "'" : "기본 배경색";
        }
    }
}
