using System;
using System.IO;

// 시험들은 한 줄로 돕니다 — BtLinkTests 가 환경 변수로 라디오를 바꾸는 동안
// 다른 스레드가 환경(DISPLAY, PATH 등)을 읽으면 엇갈립니다.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace milaVik.Tests
{
    // 시험은 사용자의 진짜 설정을 건드리지 않습니다 — 설정 폴더를 임시 폴더로 돌립니다.
    internal static class TestEnv
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            string dir = Path.Combine(Path.GetTempPath(), "milaVik-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }
    }
}
