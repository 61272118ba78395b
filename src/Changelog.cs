using System.Windows.Forms;
namespace milaVik
{
    // 업데이트 내역 — 업데이트를 한 날마다 맨 위에 한 줄씩 보탭니다
    static class Changelog
    {
        // 지금 판
        public const string Now = "v1.0.5 — Cloudflare 기본 서버 · 블루투스 파일 전송 · 아이콘 통일 · 자동 업데이트 개선";

        // 바로 이전 판
        public const string Prev = "v1.0.4 — 파일 저장 위치 고르기 · 서버 목록·신호 세기 · 내 프로필 표시 수정";

        public static void Show(Form owner)
        {
            // Only the current and previous entries are shown, one per line. The version in the
            // title is typed separately from Now.
            MessageBox.Show(owner, Now + "\r\n" + Prev, "업데이트 내역 (v1.0.5)", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
