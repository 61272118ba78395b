using System;
using System.Globalization;

namespace milaVik
{
    // 크기와 시각을 사람이 읽는 글로 바꿉니다.
    internal static class Fmt
    {
        /// <summary>1536 → "1.5 KB", 12.3MB → "12.3 MB".</summary>
        public static string Size(long bytes)
        {
            if (bytes < 1024) return Math.Max(0, bytes) + " B";
            string[] units = { "KB", "MB", "GB", "TB" };
            double v = bytes / 1024.0;
            int u = 0;
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return v.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[u];
        }

        /// <summary>유닉스 시각(밀리초)을 이 PC 시각으로 — "오후 3:04".</summary>
        public static string Time(long ms)
        {
            DateTime t = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms).ToLocalTime();
            return (t.Hour < 12 ? "오전 " : "오후 ") + (t.Hour % 12 == 0 ? 12 : t.Hour % 12) + ":" + t.Minute.ToString("00");
        }
    }

    // 왕복 시간(ms)을 신호 세기 글로 바꿉니다.
    internal static class SignalPlan
    {
        public const int MAX = 60000;

        /// <summary>0 아래는 0, 1분 위는 1분으로 자릅니다.</summary>
        public static int Clean(int ms)
        {
            if (ms < 0) return 0;
            return ms > MAX ? MAX : ms;
        }

        public static string Text(int ms)
        {
            ms = Clean(ms);
            if (ms == 0) return "신호를 재는 중";
            string w = ms < 150 ? "아주 좋음" : ms < 400 ? "좋음" : ms < 1000 ? "보통" : "약함";
            return "신호 " + w + " (" + ms + "ms)";
        }
    }
}
