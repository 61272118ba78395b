namespace milaVik
{
    // 방에 들어가기 전의 검사. 방 이름과 비밀번호는 4자리 이상, 닉네임은 꼭 있어야 합니다.
    internal static class JoinPlan
    {
        public const int MIN = 4;

        /// <summary>방 이름을 앞뒤 빈칸 없이 씁니다.</summary>
        public static string RoomId(string text)
        {
            return text == null ? "" : text.Trim();
        }

        public static bool TooShortRoom(string room) { return room != null && room.Length > 0 && room.Length < MIN; }

        public static bool TooShortPass(string pass) { return pass != null && pass.Trim().Length > 0 && pass.Length < MIN; }

        /// <summary>글자·숫자·'-'·'_'·'.'·빈칸 밖의 글자가 있는가.</summary>
        public static bool BadRoomChars(string room)
        {
            if (room == null) return false;
            foreach (char c in room)
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' || c == ' ') continue;
                return true;
            }
            return false;
        }

        /// <summary>첫 문제를 한 줄로. 문제가 없으면 빈 값.</summary>
        public static string Problem(string room, string pass, string nick)
        {
            if (room == null || room.Length == 0) return "방 이름을 넣어 주세요.";
            if (TooShortRoom(room)) return "방 이름은 최소 " + MIN + "자리 이상이어야 합니다.";
            if (BadRoomChars(room)) return "방 이름에는 글자·숫자와 - _ . 만 쓸 수 있습니다.";
            if (pass == null || pass.Trim().Length == 0) return "비밀번호를 넣어 주세요.";
            if (TooShortPass(pass)) return "비밀번호는 최소 " + MIN + "자리 이상이어야 합니다.";
            if (nick == null || nick.Trim().Length == 0) return "닉네임을 넣어 주세요.";
            return "";
        }
    }
}
