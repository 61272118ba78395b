using System;

namespace milaVik {
    /// <summary>새 버전을 살피는 때를 고르는 순한 손입니다. 쓰레드도 화면도 없이 돌려 볼 수 있게 두었습니다.</summary>
    internal static class AutoUpdatePlan {
        public const int PRESET_ON_START = 0;
        public const int PRESET_1H = 1;
        public const int PRESET_6H = 2;
        public const int PRESET_24H = 3;
        public const int PRESET_OFF = 4;

        private const long MINUTE = 60 * 1000L;
        private const long HOUR = 60 * MINUTE;

        /// <summary>화면에 보일 이름. 인덱스 순서대로 PRESET_* 입니다.</summary>
        public static readonly string[] Labels = new string[] {
            "앱을 열 때만", "1시간마다", "6시간마다", "하루 1번", "확인 안 함" };

        /// <summary>고른 것의 한 줄 풀이.</summary>
        public static readonly string[] Details = new string[] {
            "앱을 열 때 한 번만 새 버전을 살핍니다. (기본)", "1시간마다 새 버전을 살핍니다.",
            "6시간마다 새 버전을 살핍니다.", "하루에 한 번만 새 버전을 살핍니다.", "자동으로 확인하지 않습니다. [업데이트 확인]을 누를 때만 봅니다." };

        public static int Normalize(int preset) {
            // Stored or stale out-of-range values fall back to checking on start, so indexing
            // Labels and Details never throws.
            if (preset < 0 || preset >= Labels.Length) return PRESET_ON_START;
            return preset;
        }

        public static string Label(int preset) { return Labels[Normalize(preset)]; }

        public static string Detail(int preset) { return Details[Normalize(preset)]; }

        /// <summary>"확인 안 함" 아니면 일합니다.</summary>
        public static bool Enabled(int preset) { return Normalize(preset) != PRESET_OFF; }

        /// <summary>주기 간격(밀리초). 앱을 열 때 경우·확인 안 함이면 0.</summary>
        public static long GapMs(int preset) {
            switch (Normalize(preset)) {
                case PRESET_1H: return HOUR;
                case PRESET_6H: return 6 * HOUR;
                case PRESET_24H: return 24 * HOUR;
                default: return 0;
            }
        }

        /// <summary>주기를 따라 되풀이해 살피는가.</summary>
        public static bool Periodic(int preset) { return GapMs(preset) > 0; }

        /// <summary>지금 제때 살펴야 하나. lastCheckMs 가 0 이면 한 번도 살핀 적 없는 것입니다.</summary>
        public static bool Due(long lastCheckMs, long nowMs, int preset) {
            // Off is never due, even if no check was ever recorded.
            if (!Enabled(preset)) return false;

            long gap = GapMs(preset);
            // A zero or negative time means never checked, so every enabled preset is due,
            // including on-start, whose gap is 0.
            if (lastCheckMs <= 0) return true;
            if (nowMs < lastCheckMs) return true;    // 시계가 물러나면 그냥 살핍니다.
            // On-start has no period, so once a check is recorded it is not due again by time
            // alone.
            if (gap <= 0) return false;
            // Example: on the 6h preset, last check at 1,000 and now at 21,601,000 differ by
            // exactly 21,600,000, which is due.
            return nowMs - lastCheckMs >= gap;
        }

        /// <summary>이 코드로 띄울까. 현재보다 높아야 하고, 건너뛴 것·띄웠던 것은 피합니다.</summary>
        public static bool Announce(int code, int currentCode, int skipCode, int announcedCode) {
            if (code <= 0) return false;
            // Codes not newer than the installed version are never announced.
            if (code <= currentCode) return false;
            if (skipCode > 0 && skipCode == code) return false;
            // Example: with 12 already shown, finding 12 again returns false and finding 13
            // returns true.
            return code > announcedCode;
        }

        /// <summary>이 살핌을 살핀 때로 적어 둘까. 찾았거나 오류가 없으면 적고, 오류가 있으면 적지 않습니다.</summary>
        public static bool ShouldRecord(bool found, string error) {
            // A failed check leaves the time unrecorded, so Due still measures from the last good
            // check and retries sooner.
            if (found) return true;
            return error == null || error.Trim().Length == 0;
        }
    }
}
