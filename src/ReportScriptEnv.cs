using System;
using System.Linq;

namespace JournalWork
{
    /// <summary>Загрузка сборки Microsoft.CSharp для скриптов отчётов FastReport.</summary>
    public static class ReportScriptEnv
    {
        /// <summary>Явно загружает поддержку C#-отчётов. Возвращает её путь.</summary>
        public static string EnsureLoaded()
        {
            // Touching a type from the assembly forces the runtime to load it before report
            // scripts compile.
            return typeof(Microsoft.CSharp.RuntimeBinder.RuntimeBinderException).Assembly.Location;
        }

        /// <summary>Поддержка C# уже в памяти.</summary>
        public static bool IsLoaded()
        {
            // Matches by simple assembly name only, ignoring version and case.
            return AppDomain.CurrentDomain.GetAssemblies().Any(a =>
                string.Equals(a.GetName().Name, "Microsoft.CSharp", StringComparison.OrdinalIgnoreCase));
        }
    }
}
