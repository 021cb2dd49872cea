namespace VTS_ServiceHost.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Xml.Linq;

    using Xunit;

    /// <summary>
    /// A copy of the build output in a temporary folder, with a configuration and packages of the
    /// test's own, in which the program is started as a user starts it.
    /// </summary>
    internal sealed class HostFolder : IDisposable
    {
        private readonly List<Process> m_started = new List<Process>();

        public HostFolder(Dictionary<string, string> a_appSettings, params string[] a_packages)
        {
            Dir = Path.Combine(Path.GetTempPath(), "vtsHost" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Dir, "Packages"));
            foreach (var file in new[] { "VTS_ServiceHost.exe", "Stubs.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Dir, file));
            WriteConfig(a_appSettings);
            // Each package is "file name=content".
            foreach (var package in a_packages)
                File.WriteAllText(Path.Combine(Dir, "Packages", package.Substring(0, package.IndexOf('='))), package.Substring(package.IndexOf('=') + 1));
        }

        public string Dir { get; }

        public string ConfigFile => Path.Combine(Dir, "VTS_ServiceHost.exe.config");

        public void WriteConfig(Dictionary<string, string> a_appSettings)
        {
            new XElement("configuration",
                new XElement("appSettings", a_appSettings.Select(kv => new XElement("add", new XAttribute("key", kv.Key), new XAttribute("value", kv.Value)))),
                new XElement("system.serviceModel", new XElement("services"))).Save(ConfigFile);
        }

        public string ReadLog(string a_name)
        {
            using (var reader = new StreamReader(new FileStream(Path.Combine(Dir, a_name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Runs the program to its end; gives its exit code and what it printed.
        /// </summary>
        public Tuple<int, string> Run(params string[] a_args)
        {
            var process = Launch("mono", "VTS_ServiceHost.exe " + string.Join(" ", a_args));
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            Assert.True(process.WaitForExit(60000), "The program did not end");
            return Tuple.Create(process.ExitCode, stdout.Result + stderr.Result);
        }

        /// <summary>
        /// Starts a program in the folder; the function gives what it has printed so far. The
        /// folder's disposal ends it if it still runs.
        /// </summary>
        public Tuple<Process, Func<string>> Start(string a_program, string a_args)
        {
            var output = new StringBuilder();
            var process = Launch(a_program, a_args);
            DataReceivedEventHandler collect = (a_sender, a_e) => { lock (output) output.AppendLine(a_e.Data); };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return Tuple.Create<Process, Func<string>>(process, () => { lock (output) return output.ToString(); });
        }

        private Process Launch(string a_program, string a_args)
        {
            var process = Process.Start(new ProcessStartInfo(a_program, a_args) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true });
            m_started.Add(process);
            return process;
        }

        /// <summary>
        /// Waits until <paramref name="a_read"/> holds <paramref name="a_text"/>.
        /// </summary>
        public static void WaitFor(Func<string> a_read, string a_text)
        {
            for (var i = 0; i < 300 && !a_read().Contains(a_text); i++)
                Thread.Sleep(200);
            Assert.Contains(a_text, a_read());
        }

        public void Dispose()
        {
            foreach (var process in m_started.Where(p => !p.HasExited))
                process.Kill();
            m_started.ForEach(p => p.WaitForExit(10000));
            Directory.Delete(Dir, true);
        }
    }
}
