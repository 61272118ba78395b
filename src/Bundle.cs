namespace milaVik
{
    // 이 판의 이름과 번호 — 판을 올릴 때 둘 다 올립니다
    static class Bundle
    {
        // 사람에게 보이는 판
        public const string AppVersion = "1.0.5";

        // 업데이트 번호 — 서버의 code 가 이보다 크면 새 판입니다
        public const int VersionCode = 6;
    }
}
