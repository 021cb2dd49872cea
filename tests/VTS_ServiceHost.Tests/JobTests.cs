/*
 * Runs each of the host program's command-line jobs under Mono in a fresh HostFolder and checks
 * exit codes, printed text, service records and log files. Each test builds its appSettings with
 * Settings and writes its own packages into the folder's Packages directory. Jobs that end by
 * themselves go through Run. Daemon and mono-service runs go through Start; the test reads their
 * growing output, and the folder's disposal kills them if they still run. Log files are read with
 * shared access, so a running program may still hold them open.
 */
namespace VTS_ServiceHost.Tests
{
    using System.Collections.Generic;
    using System.IO;

    using Xunit;

    /// <summary>
    /// Each job of the program, started under Mono as a user starts it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// HostFolder splits this at the first '=', giving a file a.transform whose content names
        /// service Svc.A; the tests expect it listed as [SRV OK].
        /// </summary>
        private const string SERVICE_PACKAGE = "a.transform=<package service=\"Svc.A\" />";
        private const string LICENCE_REFUSAL = "License disallows starting the application";

        /// <summary>
        /// Pairs are read as key, value in turn and a later key overwrites an earlier one,
        /// PackagesPath included; Settings("LogSuffix", "X") gives PackagesPath=Packages and
        /// LogSuffix=X. An odd count throws on a_pairs[i + 1].
        /// </summary>
        private static Dictionary<string, string> Settings(params string[] a_pairs)
        {
            var settings = new Dictionary<string, string> { { "PackagesPath", "Packages" } };
            for (int i = 0; i < a_pairs.Length; i += 2)
                settings[a_pairs[i]] = a_pairs[i + 1];
            return settings;
        }

        /// <summary>
        /// All four spellings must exit 0 with the usage text and list no package candidates, so no
        /// package is scanned.
        /// </summary>
        [Theory]
        [InlineData("--help")]
        [InlineData("-?")]
        [InlineData("-h")]
        [InlineData("--helpAlternative")]
        public void Help_PrintsUsageAndHostsNothing(string a_arg)
        {
            using (var host = new HostFolder(Settings(), SERVICE_PACKAGE))
            {
                var run = host.Run(a_arg);
                Assert.Equal(0, run.Item1);
                Assert.Contains("Usage: VTS_ServiceHost.exe [-i|--installService]", run.Item2);
                Assert.Contains("--ServicesToStart <value>", run.Item2);
                Assert.DoesNotContain("service package candidates", run.Item2);
            }
        }

        /// <summary>
        /// The record is the stub service helper's file, so installing twice fails because the
        /// record exists, and uninstalling deletes it.
        /// </summary>
        [Fact]
        public void InstallThenUninstall_RecordsAndRemovesTheService()
        {
            using (var host = new HostFolder(Settings("serviceName", "Svc1"), SERVICE_PACKAGE))
            {
                var record = Path.Combine(host.Dir, "installed-services", "Svc1.service");
                Assert.Contains("Service installed [name: Svc1, display name: VTS Service host (Svc1)]", host.Run("-i").Item2);
                // The record's Path line holds the executable's path, which lies under the
                // temporary folder.
                Assert.Contains(host.Dir, File.ReadAllText(record));
                Assert.NotEqual(0, host.Run("--installService").Item1);
                Assert.Contains("Service uninstalled: Svc1", host.Run("-u").Item2);
                Assert.False(File.Exists(record));

                // A configuration without serviceName must be refused before any record is
                // written.
                host.WriteConfig(Settings());
                Assert.Contains("No option 'serviceName' in configuration file", host.Run("-i").Item2);
                Assert.False(File.Exists(record));
            }
        }

        /// <summary>
        /// d.txt is left out by its extension, leaving three candidates: a has a service, b has
        /// none, and c is unclosed XML. The run ends with 1 because the licence refuses.
        /// </summary>
        [Fact]
        public void TestRun_ListsEachCandidateThenTheLicenceRefuses()
        {
            using (var host = new HostFolder(Settings(), SERVICE_PACKAGE, "b.transform=<package />", "c.transform=<package", "d.txt=<package service=\"Svc.D\" />"))
            {
                var run = host.Run("--test", "--noWait");
                Assert.Equal(1, run.Item1);
                Assert.Contains("1/3\t[SRV OK]\t/a.transform", run.Item2);
                Assert.Contains("2/3\t[NonSRV]\t/b.transform", run.Item2);
                Assert.Contains("3/3: /c.transform\tSystem.Xml.XmlException", run.Item2);
                Assert.DoesNotContain("d.txt", run.Item2);
                Assert.Contains("Succesfully loaded 1/3", run.Item2);
                Assert.Contains("VersionServer NOT registered", run.Item2);
                Assert.Contains(LICENCE_REFUSAL, host.ReadLog("VTS_ServiceHost_.log"));
                // Each package gets its own log named after the package file, here
                // VTS_ServiceHost_a.log.
                Assert.Contains("Svc.A", host.ReadLog("VTS_ServiceHost_a.log"));
            }
        }

        /// <summary>
        /// The main log is named VTS_ServiceHost + LogSuffix + "_.log" inside LogDir. With package
        /// logs off, it is the only file there.
        /// </summary>
        [Fact]
        public void LogSettings_NameTheMainLogAndTurnPackageLogsOff()
        {
            using (var host = new HostFolder(Settings("LogSuffix", "X", "ServicePackagesLogToFiles", "false", "LogDir", "logs"), SERVICE_PACKAGE))
            {
                host.Run("--test", "--noWait");
                Assert.Matches(@"\d\d:\d\d:\d\d\.\d{3}\t900\t1/1\t\[SRV OK\]", host.ReadLog("logs/VTS_ServiceHostX_.log"));
                Assert.Single(Directory.GetFiles(Path.Combine(host.Dir, "logs")));
            }
        }

        /// <summary>
        /// Polling in WaitFor lasts at most 300 × 200 ms = 60 s before the final Assert.Contains
        /// fails.
        /// </summary>
        [Fact]
        public void Daemon_WaitsForTermination()
        {
            using (var host = new HostFolder(Settings(), SERVICE_PACKAGE))
            {
                // script gives the daemon a terminal, where Mono turns Ctrl-C into CancelKeyPress (not
                // on a "dumb" one). exec keeps the shell from ending on the Ctrl-C itself.
                var daemon = host.Start("env", "SHELL=/bin/sh TERM=xterm script -qec \"exec mono VTS_ServiceHost.exe --daemon --noHelp --noWait\" /dev/null");
                HostFolder.WaitFor(daemon.Item2, "Non user-interactive mode, waiting for termination.");
                Assert.Contains("Entering deamon mode.", daemon.Item2());
                Assert.Contains(LICENCE_REFUSAL, daemon.Item2());
                Assert.False(daemon.Item1.HasExited);

                // Ctrl-C stops the host and flushes the logs before the program ends.
                daemon.Item1.StandardInput.Write("\u0003");
                // Flush sends the Ctrl-C byte to the terminal now; without it the byte may stay
                // buffered and the daemon would never stop.
                daemon.Item1.StandardInput.Flush();
                Assert.True(daemon.Item1.WaitForExit(60000));
                // After the licence refusal, the Ctrl-C ends the daemon with exit code 1.
                Assert.Equal(1, daemon.Item1.ExitCode);
                Assert.Contains("ABORTING - user request.", host.ReadLog("VTS_ServiceHost_.log"));
            }
        }

        /// <summary>
        /// The daemon is not stopped here; the folder's disposal kills it after the log shows the
        /// changed file.
        /// </summary>
        [Fact]
        public void ConfigurationChange_IsNoticedWhileTheDaemonRuns()
        {
            using (var host = new HostFolder(Settings(), SERVICE_PACKAGE))
            {
                var daemon = host.Start("mono", "VTS_ServiceHost.exe -d --noHelp");
                HostFolder.WaitFor(daemon.Item2, "waiting for termination");
                // Rewriting the watched config file while the daemon waits must produce the change
                // line naming that file.
                host.WriteConfig(Settings("LogSuffix", "Y"));
                HostFolder.WaitFor(() => host.ReadLog("VTS_ServiceHost_.log"), "* Configuration changed: " + host.ConfigFile);
            }
        }

        /// <summary>
        /// --no-daemon keeps mono-service in the foreground so the test can wait for it. The lock
        /// file lies in the temporary folder and is deleted with it. Both package-log settings must
        /// reach the licence refusal.
        /// </summary>
        [Theory]
        [InlineData("true")]
        [InlineData("false")]
        public void ServiceMode_UnderMonoService_EndsWithTheLicenceRefusal(string a_packageLogs)
        {
            using (var host = new HostFolder(Settings("ServicePackagesLogToFiles", a_packageLogs), SERVICE_PACKAGE))
            {
                var service = host.Start("mono-service", "--no-daemon -l:" + Path.Combine(host.Dir, "svc.lock") + " VTS_ServiceHost.exe");
                Assert.True(service.Item1.WaitForExit(60000));
                Assert.Equal(1, service.Item1.ExitCode);
                var log = host.ReadLog("VTS_ServiceHost_.log");
                Assert.Contains("Running as Windows service", log);
                Assert.Contains("1/1\t[SRV OK]\t/a.transform", log);
                Assert.Contains(LICENCE_REFUSAL, log);
            }
        }

        [Fact]
        public void ServiceMode_StartsWhenTheFirstLogCannotBeWritten()
        {
            using (var host = new HostFolder(Settings("LogDir", "logs"), SERVICE_PACKAGE))
            {
                // Before Init the main log is opened in the exe folder; a folder in its place makes
                // that first message fail.
                Directory.CreateDirectory(Path.Combine(host.Dir, "VTS_ServiceHost_.log"));
                var service = host.Start("mono-service", "--no-daemon -l:" + Path.Combine(host.Dir, "svc.lock") + " VTS_ServiceHost.exe");
                Assert.True(service.Item1.WaitForExit(60000));
                // Once the first message fails, the refusal must still land in the log under
                // LogDir.
                Assert.Contains(LICENCE_REFUSAL, host.ReadLog("logs/VTS_ServiceHost_.log"));
            }
        }

        [Fact]
        public void UnknownArgument_EndsWithMinusOne()
        {
            using (var host = new HostFolder(Settings(), SERVICE_PACKAGE))
            {
                var run = host.Run("--test", "--bogus");
                // The program's -1 is seen as 255 because a Unix exit status keeps only its low 8
                // bits.
                Assert.Equal(255, run.Item1);
                Assert.Contains("Program invoked with unknown parameters: bogus", run.Item2);
            }
        }

        [Fact]
        public void MissingPackagesPath_IsReported()
        {
            // An empty dictionary leaves out PackagesPath, which Settings would otherwise add.
            using (var host = new HostFolder(new Dictionary<string, string>(), SERVICE_PACKAGE))
            {
                var run = host.Run("--test", "--noWait");
                Assert.NotEqual(0, run.Item1);
                Assert.Contains("I need an appSettings key 'PackagesPath'", run.Item2);
            }
        }

        /// <summary>
        /// Both packages name Svc.A, so one loads and the other is refused as already served.
        /// Nothing is hosted unless IgnoreInvalidPackages is true; ParallelStartup leaves that
        /// outcome unchanged.
        /// </summary>
        [Theory]
        [InlineData("false", "false", true)]
        [InlineData("true", "false", false)]
        [InlineData("false", "true", true)]
        public void InvalidPackage_UnloadsAllUnlessIgnored(string a_ignoreInvalid, string a_parallel, bool a_noneHosted)
        {
            using (var host = new HostFolder(Settings("IgnoreInvalidPackages", a_ignoreInvalid, "ParallelStartup", a_parallel), SERVICE_PACKAGE, "a2.transform=<p service=\"Svc.A\" />"))
            {
                var run = host.Run("--test", "--noWait");
                Assert.Contains("Succesfully loaded 1/2", run.Item2);
                Assert.Contains("is already served by", run.Item2);
                Assert.Equal(a_noneHosted, run.Item2.Contains("Some packages could not be loaded. No packages will be hosted"));
            }
        }

        /// <summary>
        /// An empty regex and .*transform$ both allow pre-filtering by the transform type, so
        /// b.transform.txt is never a candidate. The regex b\.transform matches b.transform and
        /// b.transform.txt but not a.transform, so those two become the candidates.
        /// </summary>
        [Theory]
        [InlineData("", true, "2/2\t[NonSRV]\t/b.transform")]
        [InlineData(".*transform$", true, "2/2\t[NonSRV]\t/b.transform")]
        [InlineData(@"b\.transform", false, "2/2\t[NonSRV]\t/b.transform.txt")]
        public void PackagesFilterRegex_SelectsCandidates(string a_regex, bool a_preFiltered, string a_lastCandidate)
        {
            using (var host = new HostFolder(Settings("PackagesFilterRegex", a_regex), SERVICE_PACKAGE, "b.transform=<package />", "b.transform.txt=<package />"))
            {
                var run = host.Run("--test", "--noWait");
                Assert.Equal(a_preFiltered, run.Item2.Contains("pre-filtered by types: transform"));
                // The appended NewLine stops "/b.transform" from matching as the start of
                // "/b.transform.txt".
                Assert.Contains(a_lastCandidate + System.Environment.NewLine, run.Item2);
            }
        }
    }
}
