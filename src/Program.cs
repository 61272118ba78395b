/*
 * Starts the desktop app: loads the saved settings, applies the saved light or dark theme, then
 * runs the login window until it closes.
 */
using System;
using System.Windows.Forms;

namespace milaVik
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // 저장된 테마로 첫 화면을 엽니다.
            Settings s = Settings.Load();
            Palette.Apply(s.dark);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LoginForm(s));
        }
    }
}
