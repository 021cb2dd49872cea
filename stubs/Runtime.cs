// Plain stand-in for the engine's runner, expression, schema, version and plug-in parts that
// Program.cs calls: it reports the process's real figures and resolves assemblies from the
// executable's folder; it has no runtime flags, no MEF parts and no expression compiler.
namespace VTS2.Core.Runner
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// The engine's runner.
    /// </summary>
    public static class VtsRunner
    {
        /// <summary>
        /// The program name and version, the CLR version, the OS, machine and process id.
        /// </summary>
        public static string GetAppInfoStr(string a_programName)
        {
            using (var process = Process.GetCurrentProcess())
                return $"{a_programName} {VTS2.Base.VtsVersion.Get()}" + Environment.NewLine
                       + $"CLR {Environment.Version}, {Environment.OSVersion}, {(Environment.Is64BitProcess ? 64 : 32)}-bit" + Environment.NewLine
                       + $"Machine {Environment.MachineName}, PID {process.Id}";
        }

        /// <summary>
        /// Reads the runtime flags from the settings; the stand-in has none.
        /// </summary>
        public static void ConfigureFlagsFromSettings()
        {
        }
    }

    /// <summary>
    /// The engine's application services.
    /// </summary>
    public static class App
    {
        /// <summary>
        /// Composes the MEF parts: null, as there is nothing to compose.
        /// </summary>
        public static string InitMef()
        {
            return null;
        }
    }
}

namespace VTS2.Base.Expression
{
    /// <summary>
    /// Runs value expressions; the stand-in compiles none.
    /// </summary>
    public static class ValueExpressionRunner
    {
        public static bool AllowCompilationFallback { get; set; }
    }
}

namespace VTS2.Base.Data.SchemaRT
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Schema runtime.
    /// </summary>
    public class SchemaSpecF
    {
        /// <summary>
        /// The process's memory figures.
        /// </summary>
        public class Stats
        {
            public override string ToString()
            {
                using (var process = Process.GetCurrentProcess())
                    return $"GC heap {GC.GetTotalMemory(false) >> 20} MB, working set {process.WorkingSet64 >> 20} MB, "
                           + $"collections {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}";
            }
        }
    }
}

namespace VTS2.Base
{
    /// <summary>
    /// The runtime's version.
    /// </summary>
    public static class VtsVersion
    {
        public static string Get()
        {
            return typeof(VtsVersion).Assembly.GetName().Version.ToString();
        }
    }
}

namespace VTS2.Base.Utilities
{
    using System;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Loads plug-in assemblies.
    /// </summary>
    public class PluginLoader
    {
        public static PluginLoader Instance { get; } = new PluginLoader();

        /// <summary>
        /// Resolves a missing assembly from `folder/simple name.dll` under the executable's folder.
        /// </summary>
        public void SetupPluginsAndProbing(string a_folder)
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, a_folder);
            AppDomain.CurrentDomain.AssemblyResolve += (a_sender, a_args) =>
            {
                var file = Path.Combine(dir, new AssemblyName(a_args.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
        }
    }
}

namespace VTS2.Core.Utils
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Answers assembly requests with another version of the same assembly.
    /// </summary>
    public static class NugetPackagesAsmResolver
    {
        private static readonly ConcurrentDictionary<string, bool> Sm_seen = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Answers a request for an assembly with one of the same simple name that is loaded or lies
        /// in the executable's folder; with <paramref name="a_onlyNewer"/> only when it is not older
        /// than the one requested.
        /// </summary>
        public static void Start(bool a_onlyNewer)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (a_sender, a_args) =>
            {
                var wanted = new AssemblyName(a_args.Name);
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, wanted.Name + ".dll");
                var found = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == wanted.Name)
                            ?? (File.Exists(file) ? Assembly.LoadFrom(file) : null);
                if (found == null || a_onlyNewer && wanted.Version != null && found.GetName().Version < wanted.Version)
                    return null;
                Trace.WriteLine($"Assembly {a_args.Name} resolved as {found.FullName}");
                return found;
            };
        }

        /// <summary>
        /// true the first time the message is seen, false after.
        /// </summary>
        public static bool NonRepeatableException(string a_message)
        {
            return Sm_seen.TryAdd(a_message ?? "", true);
        }
    }
}
