using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace milaVik {
    // 앱 표식(milaVik.ico)을 한 번만 불러 두고 폼마다 같은 것을 답니다.
    //  - 들어 있는 표식을 못 찾으면 실행 파일에 박힌 표식으로 갈아탑니다.
    internal static class AppIcon {
        /// <summary>
        /// Looked up in the assembly's manifest resources by this exact name, so it must match the
        /// embedded resource name.
        /// </summary>
        private const string Resource = "milaVik.ico";

        private static Icon _value;
        private static bool _tried;

        /// <summary>표식. 손에 잡히지 않으면 실행 파일에 들어 있는 표식으로 갈아탑니다.</summary>
        public static Icon Value {
            get {
                // The lookup runs once, and a null result is kept too, so a missing icon is not
                // searched for again on every form.
                if (!_tried) {
                    _tried = true;
                    _value = Load();
                }
                return _value;
            }
        }

        private static Icon Load() {
            try {
                using (Stream s = typeof(AppIcon).Assembly.GetManifestResourceStream(Resource)) {
                    if (s != null) return new Icon(s);
                }
            } catch (Exception) {
                // 갈아탈 길을 찾아봅니다.
            }
            // Reached when the resource is absent or unreadable.
            try {
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>폼 하나에 표식을 답니다. 손에 잡히지 않으면 그대로 둡니다.</summary>
        public static void Apply(Form f) {
            if (f == null) return;
            Icon ic = Value;
            if (ic != null) f.Icon = ic;
        }
    }
}
