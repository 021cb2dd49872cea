/*
 * Hosts WCF services whose implementations come from service packages found under a configured
 * packages directory. It runs as a Windows service, as a console daemon or as a one-shot test run.
 * Main strips debugging switches and calls Run. Run either hands control to ServiceBase.Run, which
 * leads to OnStart, or runs Init, StartServiceHost, a wait loop and StopServiceHost itself. Init
 * must come before StartServiceHost: it opens the loggers and builds m_serviceHelper through
 * InitPackages, and StartServiceHost attaches hosts to that helper. Failure reasons are passed
 * back through Environment.ExitCode as codes 1 to 6.
 */
namespace VTS_ServiceHost
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.ServiceModel;
    using System.ServiceModel.Configuration;
    using System.ServiceProcess;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    using BaseLib;
    using BaseLib.Diagnostics;
    using BaseLib.IO.VFS;
    using BaseLib.Licensing;
    using BaseLib.OS;
    using BaseLib.Threads;

    using Microsoft.Win32;

    using Vision.Log;

    using VSoft.Framework.Environment.Configuration;
    using VSoft.VersionServer;

    using VTS2.Base;
    using VTS2.Base.Data;
    using VTS2.Base.Utilities;
    using VTS2.Core;
    using VTS2.Core.Blocks;
    using VTS2.Core.Blocks.Service;
    using VTS2.Core.Runner;
    using VTS2.Core.Utils;
    using VTS2.Core.Utils.ServiceModel;
    using VTS2.Profiles.VersionServer.Common;

    /// <summary>
    /// Holds the shared state for one process: the current service helper, the loggers keyed by log
    /// source, the parsed arguments and the exit event used by the console wait loop.
    /// </summary>
    internal class Program : ServiceBase
    {
        #region Const declarations

        /// <summary>
        /// Short option names registered in SetupArgumentsParser; each is bound to the handler that
        /// installs or uninstalls the service.
        /// </summary>
        private const string INSTALL_SERVICE_ARGUMENT = "i";
        private const string UNINSTALL_SERVICE_ARGUMENT = "u";
        /// <summary>
        /// appSettings keys read by InstallAsService and UninstallService; without serviceName
        /// neither action does anything.
        /// </summary>
        public const string SERVICE_NAME_APP_SETTING = "serviceName";
        public const string DISPLAY_NAME_APP_SETTING = "displayName";

        /// <summary>
        /// Replaced by a new instance on every InitPackages call, so after a file-watchdog restart
        /// all attached hosts and package descriptors belong to the new helper.
        /// </summary>
        private VtsServiceHostHelper m_serviceHelper;
        /// <summary>
        /// Main checks and strips these switches before the remaining arguments reach
        /// ArgumentsParser.
        /// </summary>
        private const string PARAM_WAIT_AT_START = "--waitAtStart";
        private const string PARAM_DEBUGME = "--debugMe";
        private const string PARAM_WAIT_AT_START20 = "--waitAtStart20";

        #endregion

        #region Fields and properties

        /// <summary>
        /// Keyed by log source, with "" for the main log. The Lazy wrapper lets concurrent GetOrAdd
        /// calls agree on one stored entry, so each source's log file is opened once.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<ILog>> m_loggers = new ConcurrentDictionary<string, Lazy<ILog>>();
        private VTSLogger m_mainLog;
        /// <summary>
        /// Used only when writing to the chosen logger throws. In console mode it is the main log;
        /// as a service it writes to the service's event log.
        /// </summary>
        private ILog m_lastResortLogger;
        private string m_logDir;
        /// <summary>
        /// True when standard input is a real stream, which is not the case under the service
        /// control manager. It turns on console echo and the assembly-resolve report.
        /// </summary>
        private bool m_bLogToConsoleToo;

        /// <summary>
        /// Absolute packages directory, set in Init and reused by InitPackages on every restart.
        /// </summary>
        private Uri m_packagesDir;

        // ReSharper disable once InconsistentNaming  - ALREADY_USED
        private static string Sm_programName;

        /// <summary>
        /// _args keeps the raw arguments for the ASCII and unknown-option checks. _servicesToStart,
        /// when set from the command line, overrides the ServicesToStart appSetting.
        /// </summary>
        private ArgumentsParser _argumentsParser;
        private string[] _args;
        private string[] _servicesToStart;
        /// <summary>
        /// Set by Ctrl-C or by a system shutdown; the console wait loop in Run polls it every
        /// second.
        /// </summary>
        private readonly ManualResetEvent _mreExit = new ManualResetEvent(false);

        /// <summary>
        /// Each access reads appSettings again, so a missing or unreadable value gives false every
        /// time.
        /// </summary>
        private static bool IgnoreInvalidPackages => su.read.ReadBool(ConfigurationManager.AppSettings["IgnoreInvalidPackages"], false);
        private static bool ParallelStartup => su.read.ReadBool(ConfigurationManager.AppSettings["ParallelStartup"], false);
        private static bool IgnoreUnpublishedOperations => su.read.ReadBool(ConfigurationManager.AppSettings["IgnoreUnpublishedOperations"], false);

        /// <summary>
        /// Null when the appSetting is absent; StartServiceHost then falls through to
        /// FilterServicesToStart with no filter.
        /// </summary>
        private static string[] ServicesToStart => ParseServicesToStart(ConfigurationManager.AppSettings["ServicesToStart"]);

        /// <summary>
        /// Splits on spaces, commas and semicolons and trims each entry. For example "0,
        /// Orders;Billing" is split into "0", "", "Orders" and "Billing" before NonDefaultOrWs
        /// filters the list. A null setting returns null.
        /// </summary>
        private static string[] ParseServicesToStart(string a_config)
        {
            return a_config?.Split(' ', ',', ';').Select(a => a.Trim()).NonDefaultOrWs().ToArray();
        }

        // File filter used by file watchdog - to get notifications only about *your* packages.
        private static Regex FileFilter => new Regex(ConfigurationManager.AppSettings["PackagesFilterRegex"] ?? "", RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);

        /// <summary>
        /// File watchdog allows to restart the service if *any* file or directory in services folder changes.
        /// Please note the services will be restarted when the first change is detected. This might cause interruptions when multiple
        /// packages are still being copied - every time the service is restarted a full (sub)tree is rescanned so new packages may be included. 
        /// </summary>
        private static int FileWatchdogDelay => su.read.ReadInt(ConfigurationManager.AppSettings["FileWatchdogDelay"], 0) * 1000;

        /// <summary>
        /// Regularly logs runner statistics of service hosts. Please note regular logging may prevent service package hot-swapping.
        /// </summary>
        private static decimal RunnerLogIntervalH => su.read.ReadDecimal(ConfigurationManager.AppSettings["RunnerLogIntervalH"], 0);

        #endregion

        #region Public methods

        /// <summary>
        /// Each debugging switch is removed from args once handled, so later argument checks do not
        /// treat it as unknown.
        /// </summary>
        private static void Main(string[] args)
        {
            // The process object is used only for its name and PID in the prompts and is disposed
            // before the host starts.
            using (var proc = System.Diagnostics.Process.GetCurrentProcess())
            {
                // Blocks until ENTER is pressed, which gives time to attach a debugger to the
                // printed PID.
                if (args.Contains(PARAM_WAIT_AT_START))
                {
                    args = args.Where(a => a != PARAM_WAIT_AT_START).ToArray();
                    Console.WriteLine($"{proc.ProcessName} PID={proc.Id}, Hit ENTER to begin...");
                    Console.ReadLine();
                }

                // Waits a fixed 20000 ms instead of waiting for input; useful when no one can
                // press ENTER, such as under a service start.
                if (args.Contains(PARAM_WAIT_AT_START20))
                {
                    args = args.Where(a => a != PARAM_WAIT_AT_START20).ToArray();
                    Console.WriteLine($"{proc.ProcessName} PID={proc.Id}, Waiting 20sec to begin...");
                    Thread.Sleep(20000);
                }

                // Breaks into a debugger that is already attached, or asks the system to launch
                // one.
                if (args.Contains(PARAM_DEBUGME))
                {
                    args = args.Where(a => a != PARAM_DEBUGME).ToArray();
                    if (Debugger.IsAttached)
                        Debugger.Break();
                    else
                        Debugger.Launch();
                }
            }

            new Program().Run(args);
        }

        /// <summary>
        /// Chosen by FindRunMode: "test" wins over "d", and no mode option means the process runs
        /// as a Windows service.
        /// </summary>
        private enum RunMode { WindowsService, ConsoleDaemon, Test }

        /// <summary>
        /// Status updates are dropped until SetupVsfEnv has started the default EnvNode, which it
        /// may not do at all.
        /// </summary>
        private static void SetStatus(string a_status)
        {
            if (EnvNode.Default.IsStarted)
                EnvNode.Default.SetStatus(a_status, true);
        }

        /// <summary>
        /// A semi-main function see <see cref="Main"/> for more.
        /// </summary>
        private void Run(string[] a_args)
        {
            // Reset so that the failure codes set later by StartServiceHost decide the process
            // result.
            Environment.ExitCode = 0;
            Sm_programName = typeof(Program).Assembly.GetName().Name;
            // The handler only logs; the runtime still ends the process after an unhandled
            // exception.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            // Relative paths in config and plugin probing then resolve against the executable's
            // folder, not the caller's working directory.
            System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            VTS2.Base.Expression.ValueExpressionRunner.AllowCompilationFallback = true;
            // Needed because appSettings such as RunnerLogIntervalH are parsed as decimals.
            ThreadUtils.SetupCultures(); // Ensure "." as a decimal separator.

            // Main has already removed this switch; this covers any copy that reaches Run by
            // another route.
            if (a_args.Contains(PARAM_WAIT_AT_START))
                a_args = a_args.Except(PARAM_WAIT_AT_START.ToOneElementList()).ToArray();

            _argumentsParser = SetupArgumentsParser();
            // Kept unparsed because VerifyArgsAscii and VerifyKnownArgs run later and need the
            // exact strings the process received.
            _args = a_args; // Store the original unparsed args for usage later (check for unknown ones, ...)
            // Checked on the raw strings, so only the exact "--noWait" spelling skips the final
            // ENTER prompt.
            var isNoWait = a_args.Contains("--noWait");

            // Setup app log to console even when using VTS's console commands.
            Console.WriteLine(VtsRunner.GetAppInfoStr(Sm_programName));

            // Don't bother if crashed not in user interactive mode (windows service)
            if (Environment.UserInteractive)
            {
                // Help is printed only in interactive sessions; a service start with these flags
                // carries on to parsing.
                if (a_args.Contains("/?") || a_args.Contains("/help") || a_args.Contains("--help") || a_args.Contains("-?"))
                {
                    Console.WriteLine(_argumentsParser.ApplicationDescription);
                    Console.WriteLine(_argumentsParser.GetUsageLine());
                    Console.WriteLine(_argumentsParser.GetHelp());
                    return;
                }
            }

            // A true result from Parse ends Run before anything is started, for example after the
            // install or uninstall handler has run.
            if (_argumentsParser.Parse(a_args))
                return;

            // Must run before any package loads so that the automatic binding redirects apply to
            // their assemblies.
            if (_argumentsParser.NonParams.Contains("relaxedDllMatch"))
                NugetPackagesAsmResolver.Start(false);

            // A command-line list replaces the appSetting entirely rather than being merged with
            // it.
            if (_argumentsParser.Params.TryGetValue("ServicesToStart", out var servicesToStartArg))
                _servicesToStart = ParseServicesToStart(servicesToStartArg);

            // Must precede SetStatus, which does nothing until the default EnvNode has been
            // started here.
            SetupVsfEnv();

            // Probing standard input decides console echo for the rest of the run, including
            // inside the logging path.
            m_bLogToConsoleToo = HasConsole();
            SetStatus("STARTING");

            var runMode = FindRunMode();

            // In service mode Init and StartServiceHost run from OnStart on the service control
            // manager's request, not here.
            if (runMode == RunMode.WindowsService)
            {
                // Run the program as service - entry is ServiceBase.Run
                LogInfo("Running as Windows service");

                // Running in Windows Service mode
                ServiceBase.Run(this);
                // ServiceBase.Run blocks until the service stops, so the console-only code below
                // never runs in service mode.
                return;
            }

            // A valid parameter has been found, a particular run mode has been
            // selected.

            if (!_argumentsParser.NonParams.Contains("noHelp"))
            {
                // Shown unless "noHelp" is given, even on a normal daemon start.
                Console.WriteLine(_argumentsParser.ApplicationDescription);
                Console.WriteLine(_argumentsParser.GetUsageLine());
                Console.WriteLine(_argumentsParser.GetHelp());
            }
            
            // Sets up loggers, version server, plugins and licensing, and preloads packages; every
            // later log call depends on the loggers it opens.
            Init();
            Console.Error.WriteLine("-------------------------------------------------------------------------------");
            // Runs after Init so its findings go to the log files and not only to the console.
            VerifyArgsAscii();
            // Unknown options end the process with -1 before any package is started.
            if (!VerifyKnownArgs())
                Environment.Exit(-1);

            // Both modes start the host below; only Test stops it as soon as the report is
            // written.
            if (runMode == RunMode.ConsoleDaemon)
                LogInfo("Entering deamon mode.");
            else
            {
                LogInfo("Entering test-only run...");
                SetStatus("DIAGNOSING - test-only run");
            }

            // In test mode the packages are started and checked, and the host is then stopped
            // right after reporting.
            // A failed start keeps the specific code that StartServiceHost set.
            if (!StartServiceHost(runMode == RunMode.Test) && Environment.ExitCode == 0)
            {
                // 1 marks a failure that set no more specific code; codes 2 to 6 from
                // StartServiceHost are kept.
                Environment.ExitCode = 1;
            }
            // Test runs skip the wait loop and stop as soon as StartServiceHost returns.
            if (runMode != RunMode.Test)
            {
                // On a system shutdown the exit event lets the loop end and the hosts close; other
                // session-end reasons are only logged.
                SystemEvents.SessionEnded += (s, e) =>
                    {
                        Log("SystemEvents.SessionEnded: " + e.Reason);
                        // A logoff does not stop the daemon; only SystemShutdown sets the exit
                        // event.
                        if (e.Reason == SessionEndReasons.SystemShutdown)
                        {
                            Log("Forcibly stopping, maybe not all services will stop quick enough to flush all logs");
                            LogSysInfo();
                            _mreExit.Set();
                        }
                    };

                // Ctrl-C and Ctrl-Break both raise this event. Setting the exit event leads to
                // StopServiceHost and the logger flush below.
                Console.CancelKeyPress += (sender, args) =>
                                          {
                                              Log("Ctrl-C pressed");
                                              LogSysInfo();
                                              // Cancelled so the process is not killed: the wait
                                              // loop ends and the host is stopped and logs flushed.
                                              args.Cancel = true;
                                              _mreExit.Set();
                                          };
                Console.WriteLine();
                // With no interactive user the loop only polls the exit event and reads no input.
                if (!Environment.UserInteractive)
                    Console.WriteLine("Non user-interactive mode, waiting for termination.");
                Console.Out.Flush();
                Console.Error.Flush();

                // Turned off once ReadLine returns null, meaning input has ended, so the prompt is
                // not printed again on every poll.
                bool showPrompt = true;
                // Each pass waits up to 1000 ms for the exit event before the next read.
                while (!_mreExit.WaitOne(1000))
                {
                    if (Environment.UserInteractive)
                    {
                        if (showPrompt)
                            Console.WriteLine("\r\nPress ENTER to write watchdog data or Ctrl-C to stop the service.");
                        // Blocks until a line arrives or input ends.
                        string read = Console.ReadLine();
                        // Any line, even an empty one, asks the helper to write its watchdog data.
                        if (read != null)
                            m_serviceHelper.WriteWatchdogInfo("User request");
                        else
                            showPrompt = false;
                    }
                }
                LogInfo("ABORTING - user request.");
            }
            else
                LogInfo("ABORTING - test run complete.");
            // Runs for both daemon and test mode; exceptions inside it are logged, not rethrown,
            // so the flush below still happens.
            StopServiceHost();

            // Flushes every logger registered so far, including per-package ones. Reading Value on
            // a Lazy that was never used opens its logger first.
            m_loggers.Run(l => l.Value.Value.Flush());

            // The order of checks decides the mode when several options are given: "test" plus "d"
            // is a test run.
            RunMode FindRunMode()
            {
                if (_argumentsParser.NonParams.Contains("test"))
                {
                    return RunMode.Test;
                }

                if (_argumentsParser.NonParams.Contains("d"))
                {
                    return RunMode.ConsoleDaemon;
                }

                return RunMode.WindowsService;
            }


            // Skipped with --noWait so that scripts calling a test run are not left blocked.
            if (!isNoWait)
            {
                Console.WriteLine();
                Console.WriteLine("Press ENTER to terminate the program.");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Under a Windows service standard input is Stream.Null, so this returns false and console
        /// echo stays off.
        /// </summary>
        private static bool HasConsole()
        {
            using (var stream = Console.OpenStandardInput())
            {
                return stream != Stream.Null;
            }
        }

        /// <summary>
        /// Only warns. For example an argument containing "é" is logged with HEX "E9"; control
        /// characters below 32 are reported the same way.
        /// </summary>
        private void VerifyArgsAscii()
        {
            var argCommandLine = _args.Join(" ");
            LogInfo("Program arguments: " + argCommandLine);
            // Codes 32 to 127 are accepted, so the upper bound also lets DEL through.
            var nonAsciiChars = argCommandLine.Where(c => c < 32 || c > 127).ToList();
            if (nonAsciiChars.Count > 0)
                Log("Program arguments are not only ASCII: " + new string(nonAsciiChars.ToArray()) + " HEX: " + String.Join(", ", nonAsciiChars.Select(c=>((ushort)c).ToString("X"))));
        }

        /// <summary>
        /// Any option the parser was not told about, whether a flag, a keyed parameter or a bare
        /// word, makes this return false and aborts startup.
        /// </summary>
        private bool VerifyKnownArgs()
        {
            var unknownOpts = _argumentsParser.UnconfiguredNonparams.Concat(_argumentsParser.UnconfiguredParams.Select(kv=>kv.Key)).Concat(_argumentsParser.PlainArgs).ToList();
            if (unknownOpts.Count > 0)
            {
                LogError("Program invoked with unknown parameters: " + string.Join(" ", unknownOpts));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs as a long-running task started by StartServiceHost when FileWatchdogDelay is above
        /// zero. It polls the package files and restarts the host once. The restarted host starts
        /// its own new watchdog task.
        /// </summary>
        private void FileWatchdogThreadProc()
        {
            // The baseline keeps only files that are currently loaded packages, so an existing but
            // unloaded file shows up as added on every poll.
            List<Tuple<Uri, DateTime>> oldFiles = GetFilesModificationDates()
                .Where(x => HostContext.Instance.Packages.Contains(x.Item1))
                .ToList();
            // Files are matched by Uri, and a matched pair counts as changed when the last-write
            // times differ.
            var byUriEq = new LambdaEqualityComparer<Tuple<Uri, DateTime>>((x, y) => x.Item1.Equals(y.Item1));
            var byModEq = new LambdaEqualityComparer<Tuple<Uri, DateTime>>((x, y) => x.Item2.Equals(y.Item2));

            Diff<Tuple<Uri, DateTime>> diffEntry;
            List<Tuple<Uri, DateTime>> addedPackageCandidates;

            do
            {
                // A FileWatchdogDelay setting of 30 gives 30000 ms between scans.
                Thread.Sleep(FileWatchdogDelay);
                // The version server cache is emptied so that each scan and validation sees
                // current version data.
                ClearCache();
                List<Tuple<Uri, DateTime>> newFiles = GetFilesModificationDates();
                // Compares against the original baseline every time, so additions rejected in one
                // pass are checked again in the next.
                diffEntry = Diff<Tuple<Uri, DateTime>>.Compare(oldFiles, newFiles, byUriEq, byModEq);

                // IsValidPackage loads and registers each added package as a side effect of
                // testing it.
                addedPackageCandidates = diffEntry.Added.Where(x => IsValidPackage(x.Item1)).ToList();

                // Stops polling early only when at least one addition is valid. With
                // IgnoreInvalidPackages off, every added and every changed package must also be
                // valid.
                if ((IgnoreInvalidPackages || diffEntry.Added.Count == addedPackageCandidates.Count && diffEntry.Changed.All(x => IsValidPackage(x.New.Item1))) && addedPackageCandidates.Any())
                    break;
            } while (!diffEntry.Removed.Any() && !diffEntry.Changed.Any());

            // The loop also ends on any removal or change, valid or not, so a removal triggers a
            // restart even with no valid additions.
            Console.WriteLine("RESTARTING - Detected changes in files");

            LogNames(addedPackageCandidates, "New files:");
            LogNames(diffEntry.Removed, "Files deleted:");
            LogChanged(diffEntry.Changed);

            // Throws InvalidOperationException if the restarted host fails to start; the exception
            // stays inside this task.
            Restart();

            Console.WriteLine("RESTARTED - Detected changes in files");

            LogNames(addedPackageCandidates, "New files:");
            LogNames(diffEntry.Removed, "Files deleted:");
            LogChanged(diffEntry.Changed);
        }

        /// <summary>
        /// Started by StartServiceHost when RunnerLogIntervalH is above zero. It writes watchdog
        /// data at that interval while any host it saw at start is still open.
        /// </summary>
        private void RunnerLogThreadProc()
        {
            // The set of open hosts is captured once; the loop stops when none of them is still
            // open, e.g. after a restart closed them and started a new thread for the new hosts.
            var servicesAlive = m_serviceHelper.AttachedServiceHosts.Where(h => h.State == CommunicationState.Opened).ToList();
            while (servicesAlive.Any(h => h.State == CommunicationState.Opened))
            {
                // Hours are turned into milliseconds: 0.5 gives 1800000 ms. The cast to int
                // overflows above about 596.5 hours.
                Thread.Sleep((int)(RunnerLogIntervalH * 1000 * 3600));
                m_serviceHelper.WriteWatchdogInfo("As configured in RunnerLogIntervalH");
            }
        }

        /// <summary>
        /// Valid means the package loads and the helper accepts its descriptor. Any exception,
        /// including from loading, counts as invalid.
        /// </summary>
        private bool IsValidPackage(Uri a_packageUri)
        {
            try
            {
                // Loads the package into HostContext as a side effect, whatever the result.
                var pkg = HostContext.Instance.GetLoadPackage(a_packageUri.String(), null, true);
                return m_serviceHelper.TryRegisterPackageDescriptor(pkg) == null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prints to the console only; nothing here goes to the log files.
        /// </summary>
        private static void LogChanged(ICollection<DiffPair<Tuple<Uri, DateTime>>> changed)
        {
            if (changed.Count == 0) return;
            Console.WriteLine();
            Console.WriteLine("Files updated:");
            foreach (var x in changed)
            {
                Console.WriteLine($"{x.New.Item1} LastModified: {x.New.Item2} PreviouslyModified: {x.Old.Item2}");
            }
        }

        /// <summary>
        /// Prints to the console only, and only when the collection has items.
        /// </summary>
        private static void LogNames(ICollection<Tuple<Uri, DateTime>> a_collection, string a_hdr)
        {
            if (a_collection.Count > 0)
            {
                Console.WriteLine("\r\n" + a_hdr + string.Join("\r\n", a_collection.Select(a => a.Item1)));
            }
        }

        /// <summary>
        /// Lists files with the same directory walk and regex filter used at startup and pairs each
        /// one with its last write time for diffing.
        /// </summary>
        private static List<Tuple<Uri, DateTime>> GetFilesModificationDates()
        {
            return GetFilesRecursively(GetPackagesDir(), GetTypeFilter())
                .Where(x => FileFilter.IsMatch(x.String()))
                .Select(x => new Tuple<Uri, DateTime>(x, VFile.GetLastWriteTime(x)))
                .ToList();
        }

        /// <summary>
        /// Requires m_packagesDir from Init. Stopping first lets the new helper from InitPackages
        /// reload packages into an emptied runtime before the hosts are reattached.
        /// </summary>
        private void Restart()
        {
            StopServiceHost();
            InitPackages();
            if (!StartServiceHost(false))
                throw new InvalidOperationException("ServiceHost not started. Details in log.");
        }

        /// <summary>
        /// Relies on DatabaseVersionServer having a private static field named Sm_cache of this
        /// dictionary type; any other version server type is left alone.
        /// </summary>
        public void ClearCache()
        {
            var databaseVersionServer = BaseLib.Extensions.GetService<IVersionServerControl>(VtsVersionServerBase.Instance) as VSoft.VersionServer.Impl.DatabaseVersionServer;
            if (databaseVersionServer != null)
            {
                // If the field is missing, GetField returns null and the GetValue call throws.
                var cache = typeof(VSoft.VersionServer.Impl.DatabaseVersionServer).GetField("Sm_cache", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.GetField).GetValue(databaseVersionServer);
                ((ConcurrentDictionary<Tuple<Guid, string, string>, string>)cache).Clear();
            }
        }

        /// <summary>
        /// Inits logging, host services, loads application settings, prints initial output.
        /// </summary>
        private void Init()
        {
            // Captured before the loggers exist so the same banner can be written to the main log
            // once it opens.
            string appInfo = VtsRunner.GetAppInfoStr(Sm_programName);
            // Must be first: LogHandler falls back to opening a logger on demand, and the
            // last-resort logger is assigned here.
            SetupLogger();
            // A non-null return is an error message; the host continues without a registered
            // version server.
            var sVersionServerRegister = VtsVersionServerBase.RegisterCommon();
            if (sVersionServerRegister != null)
                Log("VersionServer NOT registered, "+ sVersionServerRegister);
            else
                LogInfo("VersionServer registered.");
            // A MEF initialisation error is only logged as a warning, and startup continues.
            var sMefInitErr = VTS2.Core.Runner.App.InitMef();
            if (sMefInitErr != null)
                Log(sMefInitErr);

            // Forwards environment messages to the host's own logging, mapping error to LogError,
            // warning to Log and anything else to LogInfo.
            CommonNodeEnvSetup.Log += (a_sender, a_e) =>
                                      {
                                          switch (a_e.Severity)
                                          {
                                              case LogEventArgs.SeverityEn.Error:
                                                  LogError(a_e.Message);
                                                  break;
                                              case LogEventArgs.SeverityEn.Warning:
                                                  Log(a_e.Message);
                                                  break;
                                              default:
                                                  LogInfo(a_e.Message);
                                                  break;
                                          }
                                      };

            // Registers the "Plugins" folder before packages load, since they may depend on plugin
            // assemblies.
            PluginLoader.Instance.SetupPluginsAndProbing("Plugins");

            // Level 1000 is above every threshold in VisionLogLevel2EventLogEntryType, so it maps
            // to Information.
            m_mainLog.Log(new LogMessage { Message = appInfo + "\r\n\r\n", Level = 1000, Type = LogType.Information });

            // Load packages
            m_packagesDir = GetPackagesDir();

            // Only in console mode; as a service the handler is not added.
            if (m_bLogToConsoleToo)
                AppDomain.CurrentDomain.AssemblyResolve += (a_sender, a_args) =>
                                                           {
                                                               if (IsInterestingAsmName(a_args.Name))
                                                               {
                                                                   // This is apparently a very interesting information, few applications are missing a dll and this is being swallowed.
                                                                   ConsoleRed("Missing or wrong version of a dll: " + a_args.Name);
                                                               }
                                                               // Returning null lets resolution go on to other
                                                               // handlers or fail as usual; the handler only
                                                               // reports.
                                                               return null;
                                                           };

            // Licensing is set up before packages load; StartServiceHost later checks it with
            // EnsureCanStart.
            SetupLicensing();
            VtsRunner.ConfigureFlagsFromSettings();
            
            // Preloads packages into a new helper; StartServiceHost relies on what this loads.
            InitPackages();
        }

        private static bool IsInterestingAsmName(string a_asmName)
        {
            bool Has(string b) => a_asmName.IndexOf(b, StringComparison.Ordinal) >= 0;
            return a_asmName.IndexOf(',') > 0 // Good asm name (full name a.k.a. weak name)
                   && !Has(".XmlSerializers") && (!Has("Culture=") || Has("Culture=neutral")) // Skip XmlSerializers and culture-specific resource assemblies
                   ;
        }

        /// <summary>
        /// Restores the previous console color so later output keeps its own color.
        /// </summary>
        private static void ConsoleRed(string a_msg)
        {
            var savedColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(a_msg);
            Console.ForegroundColor = savedColor;
        }

        /// <summary>
        /// Called by Init and by Restart; each call creates a new helper and subscribes LogHandler
        /// to it.
        /// </summary>
        private void InitPackages()
        {
            // The previous helper, if any, is dropped here; StopServiceHost has already closed its
            // hosts during a restart.
            m_serviceHelper = new VtsServiceHostHelper(m_packagesDir);
            m_serviceHelper.Logging += LogHandler;

            // Full collections before and after preloading, so memory freed by the previous helper
            // or left by loading is reclaimed before the hosts start.
            GC.Collect();
            TryLoadPreloadPackages();
            GC.Collect();
        }

        /// <summary>
        /// Reads PackagesPath on each call; a missing key throws, which stops Init.
        /// </summary>
        private static Uri GetPackagesDir()
        {
            Uri packagesDir = ConfigurationManager.AppSettings["PackagesPath"].ToUri();

            if (packagesDir == null)
            {
                throw new InvalidOperationException("I need an appSettings key 'PackagesPath' with a path to service packages.");
            }

            // A relative setting such as "Packages" is combined with the executable's base
            // directory.
            if (!packagesDir.IsAbsoluteUri)
            {
                packagesDir = VPath.Combine(AppDomain.CurrentDomain.BaseDirectory.ToUri(), packagesDir);
            }
            return packagesDir;
        }

        /// <summary>
        /// Registers every option VerifyKnownArgs accepts; options missing here are reported as
        /// unknown.
        /// </summary>
        private ArgumentsParser SetupArgumentsParser()
        {
            var a = new ArgumentsParser();

            // Install and uninstall have handlers that run during Parse; "d", "test", "noHelp",
            // "noWait" and "relaxedDllMatch" are only checked in Run.
            a.Argument(INSTALL_SERVICE_ARGUMENT, "installService",
                "Installs the program as a service (serviceName and displayName options must be set in the configuration file)", InstallAsService);
            a.Argument(UNINSTALL_SERVICE_ARGUMENT, "uninstallService", "Uninstalls the service", UninstallService);
            a.Argument("d", "daemon", "Runs the program in console mode");
            a.Argument(null, "test", "Checks configuration and package availability");
            a.Argument("?", "help", "Shows this help message",
                       default(ArgumentsParser.CommandArgumentFlags), this.DisplayHelp);
            a.Argument("h", "helpAlternative", "Shows this help message",
                       default(ArgumentsParser.CommandArgumentFlags), this.DisplayHelp);
            a.Argument(null, "noHelp", "Hides startup help messages");
            a.Argument(null, "noWait", "When finished, does not wait for ENTER key press to exit the program - handy in scripting");
            a.Argument(null, "ServicesToStart", "List of indexes (0-based) or names (types) of services to run. None = run everything from the configuration.", ArgumentsParser.CommandArgumentFlags.NeedsArgument);
            a.Argument(null, "relaxedDllMatch", "Try using a newer DLL version than the one requested - automatic binding redirects");

            // Shown by the help output and at console startup unless noHelp is given.
            a.ApplicationDescription =
                Sm_programName + "\r\n" +
                "Executing the program without parameters will start it as a Windows service.\r\n" +
                "Passing the -d parameter enters console mode (daemon mode).\r\n" +
                "The program has the ability to install and uninstall itself as a Windows service.\r\n";
            return a;
        }

        /// <summary>
        /// Turns the PackagesFilterRegex into an optional type pre-filter for the directory walk.
        /// An empty array means no type list.
        /// </summary>
        private static string[] GetTypeFilter()
        {
            // Lowercased and stripped of trailing '$', so ".*transform$" becomes ".*transform".
            var filter = FileFilter.ToString().ToLowerInvariant().TrimEnd('$');
            // With no regex configured, only "transform" files are listed.
            if (filter.Length == 0)
                return new[] {"transform"};

            // A pattern counts as simple when it has only letters, '.', '*' and '$'. ".*transform"
            // passes and yields the "transform" type; ".*\.xml" has a backslash, so it returns an
            // empty array.
            if (!_nonTrivialRegex.IsMatch(filter))
                if (filter.EndsWith("transform") || filter.EndsWith(".transform") || filter.EndsWith("\\.transform"))
                    return new[] {"transform"};

            // Any other pattern gives no type pre-filter; FilterByFileNamePattern then applies the
            // full regex to each file.
            return new string[] {};
        }
        /// <summary>
        /// Matches any character outside letters, '.', '*' and '$'; one match marks the filter as
        /// too complex to map to a type.
        /// </summary>
        private static readonly Regex _nonTrivialRegex = new Regex("[^a-z.*$]", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);

        /// <summary>
        /// Picks the resolver handler for the start directory's scheme. With none, the result is
        /// empty and no package is loaded.
        /// </summary>
        private static List<Uri> GetFilesRecursively(Uri a_startDir, string[] a_types)
        {
            // Every level of recursion reuses this handler, so subdirectories must resolve through
            // the same provider.
            var provider = BaseLib.App.I.CompositeFileResolver.Handlers.Get(a_startDir);
            if (provider == null)
                return new List<Uri>();
            return GetFilesRecursively(a_startDir, new List<Uri>(), provider, new HashSet<string>(StringComparer.OrdinalIgnoreCase), a_types);
        }

        /// <summary>
        /// Appends into a_retVal in place and returns it, in depth-first order.
        /// </summary>
        private static List<Uri> GetFilesRecursively(Uri a_startDir, List<Uri> a_retVal, IFileResolutionService a_provider, HashSet<string> a_alreadyVisited, string[] a_types)
        {
            // Trailing separators are trimmed and the set ignores case, so "Pkgs/" and "pkgs"
            // count as one visit.
            var startDir = a_startDir.String().TrimEnd('\\', '/');
            // Guards against directories that are reached again through links or provider aliases.
            if (!a_alreadyVisited.Add(startDir))
                return a_retVal; // Prevent from infinite recursion loops

            try
            {
                // A null list from the provider is treated as no files or no subdirectories.
                var files = a_provider.GetFiles(a_startDir, a_types)?.ToList();
                var subdirs = a_provider.GetDirectories(a_startDir)?.ToList();

                if (files != null)
                    a_retVal.AddRange(files);

                if (subdirs?.Count > 0)
                {
                    foreach (var subdir in subdirs.NonDefault())
                    {
                        GetFilesRecursively(subdir, a_retVal, a_provider, a_alreadyVisited, a_types);
                    }
                }
                return a_retVal;
            }
            catch (Exception x)
            {
                // Each level wraps the failure with its own directory, so the exception chain
                // gives the path from the top folder down to the one that failed.
                throw new TargetInvocationException("Directory: " + a_startDir, x.PreserveStackTrace());
            }
        }

        /// <summary>
        /// Fills HostContext with packages and registers their descriptors in the helper. Under the
        /// strict policy it leaves nothing loaded if any web-service package is invalid.
        /// </summary>
        private void TryLoadPreloadPackages()
        {
            string packagesPath = m_packagesDir.String();

            // Get the package Uri list
            var types = GetTypeFilter();
            List<Uri> files;
            // Both branches apply the name-pattern filter first and then the metadata filter.
            if (types.Length != 0)
            {
                LogInfo("Packages in " + m_packagesDir + " pre-filtered by types: " + string.Join(",", types));
                files = FilterByMetadata(FilterByFileNamePattern(GetFilesRecursively(m_packagesDir, types)));
            }
            else
                files = FilterByMetadata(FilterByFileNamePattern(GetFilesRecursively(m_packagesDir, GetTypeFilter())));

            // Sorted by unescaped absolute URI with ordinal comparison, so the sequential
            // numbering in the log is stable between runs.
            files.Sort((a, b) => Uri.Compare(a, b, UriComponents.AbsoluteUri, UriFormat.Unescaped, StringComparison.Ordinal));

            LogInfo($"\r\nTrying to load {files.Count} service package candidates" + (ParallelStartup ? " in parallel " : "") + " (not starting them yet)...");

            var invalidPackages = new List<string>();

            // Fill packages dictionary
            if (ParallelStartup)
                Parallel.For(0, files.Count, i => PreloadPackage(files, i, packagesPath, invalidPackages));
            else
            {
                // Sequential loading keeps the log lines in the sorted order; the parallel branch
                // may print them in any order.
                for (int i = 0; i < files.Count; i++)
                {
                    PreloadPackage(files, i, packagesPath, invalidPackages);
                }
            }

            // Counts every loaded web-service package, not just those from this pass.
            var loadedCount = HostContext.Instance.AllLoadedPackages.Count(p => p.IsWebSvcPkg);
            LogInfo($"Succesfully loaded {loadedCount}/{files.Count} as service package candidates.");

            // Only packages recorded by PreloadPackage count here; ones that threw while loading
            // are logged but not added to the list.
            if (!IgnoreInvalidPackages && invalidPackages.Any())
            {
                LogError("Some packages could not be loaded. No packages will be hosted as service.\nFix packages listed below or set 'IgnoreInvalidPackages' flag in appSettings to 'true' to skip them and host only valid packages.\n" + invalidPackages.Join("\n"));
                // Unloading everything makes StartServiceHost fail with "No packages found" and
                // exit code 3.
                HostContext.Instance.UnloadAll();
                m_serviceHelper.ClearPackagesDescription();
                return; // User requested error throwing for invalid packages, we return nothing.
            }

            if (loadedCount < files.Count)
                LogInfo("Some packages turned out to be not web-service packages");
        }

        /// <summary>
        /// Runs from several threads when ParallelStartup is on; only the shared invalidPackages
        /// list is locked.
        /// </summary>
        private void PreloadPackage(List<Uri> files, int i, string packagesPath, List<string> invalidPackages)
        {
            var file = files[i].String();
            // Assumes each file path starts with the packages directory string. For
            // "<dir>/a/x.transform" the log shows "/a/x.transform".
            var virtualFile = file.Substring(packagesPath.Length);
            // 1-based position for the "num/total" prefix.
            var num = i + 1;
            try
            {
                PackageContext pkg = HostContext.Instance.GetLoadPackage(file, null, true);
                // Trying and early-rejecting non-web-service-compliant packages. Webservice packages will not be valid only when there's an error, will be fixed in runtime (e.g. endpoints are mutated so these might differ).
                string sErrIsSvcPkg = m_serviceHelper.TryRegisterPackageDescriptor(pkg);
                // A null error string means the descriptor was registered and the package can be
                // hosted.
                if (sErrIsSvcPkg == null)
                    LogInfo($"{num}/{files.Count}\t[SRV OK]\t{virtualFile}");
                else
                {
                    LogInfo($"{num}/{files.Count}\t[NonSRV]\t{virtualFile}");
                    // A package that is not a web-service package is only marked NonSRV; a
                    // web-service package that fails registration is an error and is unloaded.
                    if (pkg.IsWebSvcPkg)
                    {
                        LogError("\t"+sErrIsSvcPkg);
                        // Locked because Parallel.For may call this for several files at once.
                        lock (invalidPackages)
                            invalidPackages.Add(file);
                        HostContext.Instance.UnloadPackage(pkg);
                    }
                }

            }
            catch (Exception x)
            {
                // Missing-version errors are logged by type name only; other exceptions are logged
                // in full with stack trace.
                if (x.GetType().Name.Contains("VersionNotExists"))
                    LogError(num + "/" + files.Count + ": " + virtualFile + "\t" + x.GetType().Name);
                else
                    LogError(num + "/" + files.Count + ": " + virtualFile + "\t" + x);
            }
        }

        /// <summary>
        /// Active only when the appSetting parses as true; a missing or unparsable value keeps
        /// every file.
        /// </summary>
        private List<Uri> FilterByMetadata(List<Uri> a_files)
        {
            // TryParse leaves flag false on failure, which turns the filter off.
            _ = Boolean.TryParse(ConfigurationManager.AppSettings["architekt.UseOnlyVersionsWithPublishedMetadata"], out var flag);
            if(!flag)
                return a_files;

            LogInfo("Packages in " + m_packagesDir + ":   (" + a_files.Count + "), filtering by packages that has Published metadata in version server");
            var versionServer = VtsVersionServerBase.Instance;
            // With no version server instance there is nothing to check against, so every file
            // passes.
            if (versionServer == null)
                return a_files;

            // FindAll returns a new list and leaves a_files unchanged.
            return a_files.FindAll(uri =>
            {
                // Plain file-system packages are always kept; only version-server URIs need
                // published metadata.
                if (uri.Scheme == "file")
                    return true;
                // A file is kept only when it resolves with metadata, has an official file type
                // and its version is marked published.
                var vi = versionServer.ResolveFile(uri);
                return vi?.Metadata != null
                    && VtsVersionServerBase.GetOfficialFileType(vi.Type)!=VtsVersionServerBase.FileTypes.None
                    && VSoft.archITekt.Core.VersionServer.PublishedMetadata.IsPublished(vi);
            });
        }

        /// <summary>
        /// Drops relative URIs, names that don't match the regex and files that no longer exist. An
        /// empty regex matches every name.
        /// </summary>
        private List<Uri> FilterByFileNamePattern(List<Uri> a_files)
        {
            LogInfo("Packages in " + m_packagesDir + ":   (" + a_files.Count + "), filtering by regex: " + FileFilter);
            // FileFilter builds a new Regex on every access, including once per file here.
            return a_files.FindAll(x => x.IsAbsoluteUri && FileFilter.IsMatch(x.String()) && VFile.Exists(x));
        }

        /// <summary>
        /// Called by Run(), Restart() or OnStart().
        /// Checks the license, attaches the configured services, starts the service packages and opens the service hosts.
        /// </summary>
        /// <param name="testOnly">true to only test the packages.</param>
        /// <returns>true if service was started succesfully., otherwise false.</returns>
        private bool StartServiceHost(bool testOnly)
        {
            // The outer catch turns any unexpected exception into a false result with exit code 6,
            // or keeps 5 from a failed host open.
            try
            {
                try
                {
                    // Checked on every start, including restarts from the file watchdog.
                    new VSoft.archITekt.Core.License.Architekt.ArchitektLicense(VSoft.archITekt.Core.License.Architekt.ArchitektComponents.VTS).EnsureCanStart();
                }
                catch (Exception)
                {
                    LogError("License disallows starting the application");
                    Environment.ExitCode = 1;
                    return false;
                }
                // Services come from the WCF configuration section, not from the packages.
                var serviceConfigs = ConfigurationManager.GetSection("system.serviceModel/services") as ServicesSection;
                if (serviceConfigs == null)
                {
                    LogError("Configuration has no system.serviceModel/services section.");
                    Environment.ExitCode = 2;
                    return false;
                }

                // Example: with "--ServicesToStart 1" on the command line, the appSetting is
                // ignored and only the second configured service is opened.
                var servicesToStart = _servicesToStart ?? ServicesToStart; // Take from shell options if there is any, otherwise from the configuration.
                // Filtering happens before any host is built, so excluded services are never
                // attached.
                var serviceConfigsToOpen = FilterServicesToStart(serviceConfigs.Services.OfType<ServiceElement>().ToList(), servicesToStart);

                // Null means no filter was given, which opens every configured service.
                var servicesToStartJoined = servicesToStart != null ? servicesToStart.Join(", ") : null;
                if (servicesToStartJoined != null)
                {
                    // Only a filter that matches nothing aborts; a filter with some unmatched
                    // entries opens the matching services.
                    if (serviceConfigsToOpen.Count == 0)
                    {
                        LogError($"Filtering services using filter: '{servicesToStartJoined}' yielded an empty set, no services matched the filter, aborting.");
                        Environment.ExitCode = 2;
                        return false;
                    }

                    LogInfo($"Filtering services using filter: '{servicesToStartJoined}' yielded following services to be opened: {serviceConfigsToOpen.Select(s => s.Name).Join(",")}");
                }

                // Each selected service element becomes one attached ServiceHost.
                foreach (ServiceElement element in serviceConfigsToOpen)
                {
                    // A local function, so it reads the current loop element without passing it
                    // in.
                    Type serviceType = BuildServiceType();
                    if (serviceType == null)
                    {
                        LogError("Service type not found: " + element.Name);
                        // Startup continues with the other services, so a run that otherwise
                        // succeeds ends with exit code 2.
                        Environment.ExitCode = 2;
                    }
                    else
                        AttachService(serviceType);

                    // Prefers a contract generated from the configuration element; without one it
                    // looks up an existing type by the element's name.
                    Type BuildServiceType()
                    {
                        // A null description means the element has nothing to mutate, which leads
                        // to the type lookup.
                        ContractGenerator.ServiceDescription description = WcfServiceConfiguration.TryReadMutateServiceElement(element);
                        if (description == null)
                            return WcfEndpoints.TryFindServiceType(element.Name);

                        return ContractGenerator.GenerateService(description);
                    }
                }

                // Off by default, which means packages start on their first call instead of now.
                bool autoStart = su.read.ReadBool(ConfigurationManager.AppSettings["AutoStartServicePackages"], false);

                // Also true after TryLoadPreloadPackages unloaded everything under the strict
                // invalid-package policy.
                if (!HostContext.Instance.AllLoadedPackages.Any())
                {
                    LogError("No packages found, exiting");
                    Environment.ExitCode = 3;
                    return false;
                }

                // Test runs always start packages, since checking that they start is their
                // purpose.
                if (autoStart || testOnly)
                {
                    LogInfo("Starting all available service packages...");
                    // Failure is tolerated only outside test mode and only when
                    // IgnoreInvalidPackages is on.
                    if (!m_serviceHelper.StartAllServicePackages(testOnly, ParallelStartup))
                    {
                        LogError("Some packages were not started correctly and appSettings flag 'IgnoreInvalidPackages' is set to " + IgnoreInvalidPackages);
                        // Test runs fail on any package start failure, whatever
                        // IgnoreInvalidPackages says.
                        if (testOnly || !IgnoreInvalidPackages)
                        {
                            Environment.ExitCode = 4;
                            return false;
                        }
                    }

                    LogInfo("Starting all available service packages DONE.");
                }
                else
                    LogInfo("Package starting will be delayed until first call, as configured by appSettings: AutoStartServicePackages");

                // Builds a per-service report; any entry flagged as an error stops the start
                // below.
                List<VtsServiceHostHelper.ServiceHostingInfo> hosts = m_serviceHelper.ReportRunningServices(IgnoreUnpublishedOperations);
                string report = VtsServiceHostHelper.ReportToString(hosts);
                LogInfo("\r\n" + report);

                // Blocking full collections with pending finalizers drained in between, so the
                // SYSINFO line reflects memory after startup.
                GC.Collect(2, GCCollectionMode.Forced, true);
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Forced, true);

                LogSysInfo();


                // Runs before any host opens, so a faulty service never accepts calls.
                if (hosts.Any(i => i.IsError))
                {
                    LogError("SERVICE CANNOT START, check the above errors (!)");
                    SetStatus("CANNOT START, check logs");
                    // Stops the runtime but leaves the hosts attached and unopened.
                    m_serviceHelper.Stop();
                    Environment.ExitCode = 4;
                    return false;
                }

                // Opening the hosts is the point where endpoints begin to listen.
                try
                {
                    m_serviceHelper.OpenServiceHosts();
                }
                catch (InvalidOperationException)
                {
                    // Only a hint for the multi-service case; the exception is rethrown either
                    // way.
                    if (m_serviceHelper.AttachedServiceHosts.Count() > 1)
                        Log("There is more than one service, in order to run them in WCF please configure them using baseAddresses/add/@baseAddress.");
                    Environment.ExitCode = 5;
                    throw;
                }
                // ReportOpenHosts fills this through ref, and it is then published as the node's
                // passive URI.
                string epMsg = null;
                LogInfo(m_serviceHelper.ReportOpenHosts(ref epMsg));
                // Published for the environment node, so its status shows where the host listens.
                EnvNode.Default.PassiveUri = epMsg;
                SetStatus(testOnly ? "OK, testing packages only" : "OK");
                // Each successful start launches new tasks; after a restart the old runner-log
                // task ends once its hosts are closed.
                if (FileWatchdogDelay > 0) Task.Factory.StartNew(FileWatchdogThreadProc, TaskCreationOptions.LongRunning);
                if (RunnerLogIntervalH > 0) Task.Factory.StartNew(RunnerLogThreadProc, TaskCreationOptions.LongRunning);

                // Enabled by default; runs only after the hosts are open and packages may have
                // started.
                var autoTruncate = su.read.ReadBool(ConfigurationManager.AppSettings["TruncateUnusedPackages"], true);
                if (autoTruncate)
                    m_serviceHelper.TruncateUnusedPackages();

                return true;
            }
            catch (Exception x)
            {
                // Logs the full exception, since the boolean result carries no detail.
                LogError("!!! HOST:" + x);
                SetStatus("CANNOT START, check logs");
                // Code 5 (host open failed, rethrown above) is kept; anything else is unexpected.
                if (Environment.ExitCode != 5)
                    Environment.ExitCode = 6;
                return false;
            }
        }

        /// <summary>
        /// Each entry is a 0-based index or an exact, case-sensitive service name. With services
        /// [A, B, C], the list "2 A x 7" yields [C, A]: "x" and "7" match nothing and are dropped.
        /// </summary>
        private List<ServiceElement> FilterServicesToStart(List<ServiceElement> a_services, string[] a_servicesToStart)
        {
            // An empty filter returns the full list unchanged.
            if (!a_servicesToStart.IsEmpty())
            {
                // The output follows the filter's order, not the configuration order.
                return a_servicesToStart.Select(svcSpec =>
                {
                    // Entries that are not integers are matched by name using ordinal comparison.
                    if (!int.TryParse(svcSpec, out var idx))
                        return a_services.FirstOrDefault(s => s.Name.Equals(svcSpec, StringComparison.Ordinal));
                    // Out-of-range indexes give null, which NonDefault then drops.
                    return idx >= 0 && idx < a_services.Count ? a_services[idx] : null;
                }).NonDefault().ToList();
            }

            return a_services;
        }

        /// <summary>
        /// Writes the app info on one tab-separated line with runtime statistics, so it can be
        /// grepped as "SYSINFO2".
        /// </summary>
        private void LogSysInfo()
        {
            LogInfo("SYSINFO2\t" + VtsRunner.GetAppInfoStr(Sm_programName).Replace("\r", "").Replace("\n", "\t") + "\tStats:\t" + new VTS2.Base.Data.SchemaRT.SchemaSpecF.Stats());
        }

        /// <summary>
        /// Creates a service host for the given service type and attaches it to the service helper.
        /// </summary>
        private void AttachService(Type serviceType)
        {
            // A service type with a public parameterless constructor is created once and hosted as
            // a single instance. Otherwise ServiceHost gets the type and creates instances itself.
            // No base addresses are passed, so endpoints come from the configuration.
            serviceType = serviceType ?? typeof(ServiceContractSeed);
            LogInfo("Loading service implementation: [" + serviceType.AssemblyQualifiedName + "]");

            // Your service implementation class containing operation contracts derived from service contract.
            // ServiceContractSeed introduced because ServiceHost (constructor) doesn't allow to discover a type which is
            // 'abstract', and we have mutated the WCF ContractDescription after a TypeBuilder to implement an abstract
            // type - like when loading a service form a bundle (late binding).
            ConstructorInfo ci = serviceType.GetConstructor(Type.EmptyTypes);
            // Creates the service host
            ServiceHost serviceHost = ci == null ? new ServiceHost(serviceType, new Uri[0]) : new ServiceHost(ci.Invoke(null), new Uri[0]);
            // Stores the service host so we can close it during the service stop.
            m_serviceHelper.Attach(serviceHost);
        }

        /// <summary>
        /// Closes the attached service hosts and stops the runtime.
        /// </summary>
        private void StopServiceHost()
        {
            // Exceptions are logged and swallowed so that Run and OnStop still continue after a
            // failed close.
            try
            {
                SetStatus("STOPPING");
                // Closes every host attached to the current helper before the runtime stops, so no
                // call arrives at a stopped runtime.
                m_serviceHelper.AttachedServiceHosts.Run(h => h.Close());

                // Stops the package runtime after the hosts are closed.
                m_serviceHelper?.Stop(); // Stopping the runtime

                SetStatus("STOPPED");
            }
            catch (Exception x)
            {
                // Any failure is logged as an error only; status is left at STOPPING in that case.
                LogError(x.ToString());
            }
        }

        #endregion

        /// <summary>
        /// Bound to "?" and "h"; prints usage and help but not the application description.
        /// </summary>
        private void DisplayHelp(ArgumentsParser a_argumentsParser, string a_value)
        {
            Console.WriteLine(a_argumentsParser.GetUsageLine());
            Console.WriteLine(a_argumentsParser.GetHelp());
        }

        #region IService Members

        // Invoked when the system displatches a service start call - initializes framework modules, starts VTSRuntime
        // and the service host.
        protected override void OnStart(string[] args)
        {
            // Service mode does here what Run does in console mode, with the raw arguments Run
            // stored before ServiceBase.Run.
            base.OnStart(args);
            // Runs Init here because Run returns to ServiceBase.Run without calling it in service
            // mode.
            Init();
            VerifyArgsAscii();
            // A failed argument check or start ends the process with its exit code rather than
            // leaving a running service with no hosts.
            if (!VerifyKnownArgs() || !StartServiceHost(false))
                Environment.Exit(Environment.ExitCode);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The license file is expected next to the executable; the LICENSE_SERVICE appSetting
        /// overrides the built-in service address.
        /// </summary>
        private static void SetupLicensing()
        {
            var url = ConfigurationManager.AppSettings["LICENSE_SERVICE"] ?? "http://license-server.example/LicenseServer/LicenseService1.svc";
            LicenseLoader.SetupLicense(Path.Combine(su.Combine(new[] { AppDomain.CurrentDomain.BaseDirectory }), "VTS_Runtime.license.xml"), url, VtsVersion.Get(), "VTS_Runtime", new LicensingAssemblyLoader());
        }

        /// <summary>
        /// Runs before the run mode is chosen, so the environment node and config replacement work
        /// in every mode.
        /// </summary>
        private void SetupVsfEnv()
        {
            // Configuration changes reported by the environment reach the host through
            // NotifyOfChangedConfig.
            CommonNodeEnvSetup.ConfigReplacerOnly();
            CommonNodeEnvSetup.StartDefaultNodeEnvOptionally();
            // Adds DefaultOnCommandHandlers to the node's command handlers.
            EnvNode.Default.CommandHandlers += DefaultOnCommandHandlers;

            // Changed configuration is only logged as a warning; nothing is reloaded here.
            CommonNodeEnvSetup.NotifyOfChangedConfig = NotifyOfChangedConfig;
        }

        /// <summary>
        /// The asterisk banner makes the notice easy to spot among ordinary log lines.
        /// </summary>
        private void NotifyOfChangedConfig(string a_message, ConfigReplacer.ConfigurationChangedEventArgs a_configurationChangedEventArgs)
        {
            Log("*\r\n*\r\n*\r\n* " + a_message);
        }

        /// <summary>
        /// Claims every command starting with "DIAG", in any case, by returning true without other
        /// action; other commands return false.
        /// </summary>
        private bool DefaultOnCommandHandlers(EnvNode a_sender, EnvNode.CmdEventArgs a_cmdArgs)
        {

            if (!a_cmdArgs.Command.StartsWith("DIAG", StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }
        /// <summary>
        /// Called by the service control manager; closes the hosts and stops the runtime.
        /// </summary>
        protected override void OnStop()
        {
            base.OnStop();
            StopServiceHost();
        }

        /// <summary>
        /// Installs VTSRuntime as a Windows service.
        /// </summary>
        /// <param name="a_argumentsParser"></param>
        private void InstallAsService(ArgumentsParser a_argumentsParser, string a_value)
        {
            // Without serviceName in appSettings the install is skipped after
            // GetAppSettingsParameter prints its message.
            string serviceName = GetAppSettingsParameter(SERVICE_NAME_APP_SETTING, null);

            if (serviceName == null) return;

            // When displayName is missing the default is "VTS Service host (" plus the service
            // name and ")".
            string displayName = GetAppSettingsParameter(DISPLAY_NAME_APP_SETTING,
                                                         "VTS Service host (" + serviceName + ")");

            // Registers the executing assembly's local file path as the service binary.
            ServiceInstallHelper.Install(serviceName, displayName, Assembly.GetExecutingAssembly().Location.ToUri().Local(),
                                   false);
            Console.WriteLine("Service installed [name: {0}, display name: {1}] ", serviceName, displayName);
        }

        /// <summary>
        /// Returns a_defaultValue when the key is missing and prints which key is missing, noting
        /// the default only when there is one.
        /// </summary>
        private string GetAppSettingsParameter(string a_settingName, string a_defaultValue = null)
        {
            string setting = ConfigurationManager.AppSettings[a_settingName];

            if (setting == null)
            {
                string msgDefaultAction = String.Empty;
                if (a_defaultValue != null)
                {
                    msgDefaultAction = ", using default value: " + a_defaultValue;
                }
                Console.WriteLine("No option '{0}' in configuration file, in appSettings' section (configuration//appSettings// key='{0}'){1}", a_settingName, msgDefaultAction);
                return a_defaultValue;
            }
            return setting;
        }

        /// <summary>
        /// Uninstalls VTSRuntime from Windows services.
        /// </summary>
        /// <param name="a_argumentsParser"></param>
        private void UninstallService(ArgumentsParser a_argumentsParser, string a_value)
        {
            // Nothing is uninstalled when serviceName is missing from appSettings.
            string serviceName = GetAppSettingsParameter(SERVICE_NAME_APP_SETTING, null);
            if (serviceName == null) return;

            ServiceInstallHelper.Uninstall(serviceName);
            Console.WriteLine("Service uninstalled: " + serviceName);
        }

        /// <summary>
        /// Only logs; it cannot stop the process from ending.
        /// </summary>
        private void CurrentDomainOnUnhandledException(object a_sender,
                                                       UnhandledExceptionEventArgs a_unhandledExceptionEventArgs)
        {
            LogError("APPDOMAIN UNHANDLED EXCEPTION: " + a_unhandledExceptionEventArgs.ExceptionObject);
        }

        /// <summary>
        /// Called from Init, so in every mode the loggers exist before packages load.
        /// </summary>
        private void SetupLogger()
        {
            // Log files go to the LogDir appSetting, or to the executable's folder when it is
            // missing.
            m_logDir = ConfigurationManager.AppSettings["LogDir"] ?? AppDomain.CurrentDomain.BaseDirectory;

            // Stored under "" so that LogHandler's GetOrAdd for the main source returns this
            // logger.
            m_mainLog = OpenLogger("");
            m_loggers[""] = new Lazy<ILog>(() => m_mainLog);

            // Shares the main log with the framework's application-wide logger.
            global::App.Instance.Logger = m_mainLog;

            // As a service, EventLog here is the ServiceBase property, so last-resort messages go
            // to the service's event log.
            m_lastResortLogger = m_bLogToConsoleToo ? (ILog)m_mainLog :
            new NotifyLogger()
                                 {
                                     OnLog = a_message => EventLog.WriteEntry(a_message.Message, VisionLogLevel2EventLogEntryType(a_message))
                                 };

            // Trace output is written to the main log only when NonRepeatableException approves
            // the text; trailing whitespace is trimmed.
            Trace.Listeners.Add(new NotifyingTraceListener(
                                    a_text =>
                                    {
                                        if (NugetPackagesAsmResolver.NonRepeatableException(a_text))
                                            m_mainLog.Log("DEBUG:\t" + a_text?.TrimEnd(' ', '\r', '\n', '\t'));
                                    }));

            LogInfo("Log dir: " + m_logDir);
            LogInfo("ServicePackagesLogToFiles: " + ServicePackagesLogToFiles);
        }

        /// <summary>
        /// Thresholds: below 300 is Error, below 500 is Warning, anything else is Information. The
        /// catch path in LogHandler uses 200, which maps to Error.
        /// </summary>
        private static EventLogEntryType VisionLogLevel2EventLogEntryType(LogMessage a_message)
        {
            if (a_message.Level < 300)
                return EventLogEntryType.Error;
            if (a_message.Level < 500)
                return EventLogEntryType.Warning;
            return EventLogEntryType.Information;
        }

        /// <summary>
        /// Error, Log and LogInfo send host messages with a null source, which always go to the
        /// main log and are always echoed in console mode.
        /// </summary>
        private void LogError(string a_message)
        {
            LogHandler(null, new VtsServiceHostHelper.LogEventArgs(a_message, null, ErrorStatus.Error));
        }

        private void Log(string a_message)
        {
            LogHandler(null, new VtsServiceHostHelper.LogEventArgs(a_message, null, ErrorStatus.Warning));
        }

        private void LogInfo(string a_message)
        {
            LogHandler(null, new VtsServiceHostHelper.LogEventArgs(a_message, null, ErrorStatus.None));
        }

        /// <summary>
        /// Receives both the host's own messages and the helper's Logging events; package messages
        /// carry their source.
        /// </summary>
        private void LogHandler(object a_sender, VtsServiceHostHelper.LogEventArgs a_e)
        {
          // Console echo skips informational messages that have a source, so package info stays in
          // its log file while warnings and errors still print.
          if (m_bLogToConsoleToo)
          {
            if (a_e.Severity != ErrorStatus.None || string.IsNullOrWhiteSpace(a_e.Source))
              Console.WriteLine(a_e.Source + "\t" + a_e.Message);
          }

          // Severity maps to Vision log levels: None -> 900, Warning -> 300, Error -> 90. These
          // must stay consistent with the thresholds in VisionLogLevel2EventLogEntryType (90 ->
          // Error, 300 -> Warning, 900 -> Information).
          var message = new LogMessage() 
          {
              Message = a_e.Message,
              Level =
                  a_e.Severity == ErrorStatus.None ? 900 :
                  a_e.Severity == ErrorStatus.Warning ? 300 :
                  90
          };

          // Any failure in choosing or writing a logger is caught so that logging never throws
          // into the caller.
          try
          {
              // With per-package logging on, each distinct Source gets its own log file created on
              // first use; a null Source, or any Source with it off, maps to the main "" logger,
              // which is opened here too when a message comes before SetupLogger.
              var log = m_loggers.GetOrAdd(ServicePackagesLogToFiles ? a_e.Source??"" : "", (a) => new Lazy<ILog>(() => OpenPackageLogger(a))).Value;
              log.Log(message);
          }
          catch (Exception x)
          {
              // The original text is kept inside the new message, so the last-resort logger still
              // records it.
              message.Message = "Error logging to " + a_e.Source + " " + x + "\r\n\r\nOriginal message: " + message;
              message.Level = 200;
              // Null before SetupLogger (service mode logs before Init); the message is then lost.
              m_lastResortLogger?.Log(message);
          }
        }

        /// <summary>
        /// Read once and then cached for the life of the process; the default is true, which gives
        /// each package source its own file.
        /// </summary>
        public static bool ServicePackagesLogToFiles => _logServicePackagesToFiles??(_logServicePackagesToFiles = su.read.ReadBool(ConfigurationManager.AppSettings["ServicePackagesLogToFiles"], true)) ?? false;
        private static bool? _logServicePackagesToFiles;

        /// <summary>
        /// File names are the program name, the LogSuffix appSetting, "_" and the source. With no
        /// suffix, the main log for program "Host" is "Host_".
        /// </summary>
        private VTSLogger OpenLogger(string a_source)
        {
            // Rotates at midnight, writes millisecond timestamps and flushes after each entry.
            var log = new VTSLogger { OutputDir = m_logDir, RotateAt = "00:00", Milliseconds = true, AutoFlush = true, WriteComponent = false };
            return log.Open(Sm_programName + ConfigurationManager.AppSettings["LogSuffix"] + "_" + a_source, default(BaseFileLogger.LogPeriod));
        }

        /// <summary>
        /// Names the file after the package file without its extension: a source
        /// ".../Orders.transform" gives the "Orders" log.
        /// </summary>
        private ILog OpenPackageLogger(string a_pkgPath)
        {
            // VPath.GetFileName strips the folder first, so two packages with the same file name
            // in different folders write to the same log.
            var log = OpenLogger(Path.GetFileNameWithoutExtension(VPath.GetFileName(a_pkgPath)));
            log.LogToFile = true;
            return log;
        }

        /// <summary>
        /// Gets the current process id and disposes the process object before returning.
        /// </summary>
        private static int Pid()
        {
            using (var proc = System.Diagnostics.Process.GetCurrentProcess())
            {
                return proc.Id;
            }
        }
        #endregion
    }
}
