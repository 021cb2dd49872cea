// Plain stand-in for the node-environment client: there is no environment server here, so the
// node never starts, no command arrives and no status is sent. The configuration replacer does
// real work: it watches the program's own .config file and re-reads appSettings when it changes.
namespace VSoft.Framework.Environment.Configuration
{
    using System;
    using System.Configuration;
    using System.IO;

    /// <summary>
    /// A message of the environment set-up.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public enum SeverityEn
        {
            Info,
            Warning,
            Error
        }

        public LogEventArgs(string a_message, SeverityEn a_severity)
        {
            Message = a_message;
            Severity = a_severity;
        }

        public string Message { get; }
        public SeverityEn Severity { get; }
    }

    /// <summary>
    /// Replaces the configuration of a running program.
    /// </summary>
    public class ConfigReplacer
    {
        /// <summary>
        /// Tells that the configuration changed.
        /// </summary>
        public class ConfigurationChangedEventArgs : EventArgs
        {
        }
    }

    /// <summary>
    /// This process's node in the environment. The stand-in's node is never started.
    /// </summary>
    public class EnvNode
    {
        private string m_status;

        /// <summary>
        /// A command sent to the node.
        /// </summary>
        public class CmdEventArgs : EventArgs
        {
            public CmdEventArgs(string a_command)
            {
                Command = a_command;
            }

            public string Command { get; }
        }

        /// <summary>
        /// The process's node.
        /// </summary>
        public static EnvNode Default { get; } = new EnvNode();

        /// <summary>
        /// false: there is no server to start against.
        /// </summary>
        public bool IsStarted { get; private set; }

        /// <summary>
        /// The addresses this node serves, as reported to the environment.
        /// </summary>
        public string PassiveUri { get; set; }

        /// <summary>
        /// Handlers of commands sent to the node; none arrive while it is not started.
        /// </summary>
        public event Func<EnvNode, CmdEventArgs, bool> CommandHandlers;

        /// <summary>
        /// Records the status; it would be sent to the environment, now or at the next report.
        /// </summary>
        public void SetStatus(string a_status, bool a_sendNow)
        {
            m_status = a_status;
        }
    }

    /// <summary>
    /// Common set-up of the node environment.
    /// </summary>
    public static class CommonNodeEnvSetup
    {
        private static FileSystemWatcher Sm_watcher;
        private static DateTime Sm_lastWrite;

        /// <summary>
        /// Messages of the set-up.
        /// </summary>
        public static event EventHandler<LogEventArgs> Log;

        /// <summary>
        /// Called with a line naming the file after the configuration changed.
        /// </summary>
        public static Action<string, ConfigReplacer.ConfigurationChangedEventArgs> NotifyOfChangedConfig { get; set; }

        /// <summary>
        /// Would start the node when an environment is configured; there is none, so it stays
        /// unstarted.
        /// </summary>
        public static void StartDefaultNodeEnvOptionally()
        {
        }

        /// <summary>
        /// Watches the program's .config file; on a change re-reads appSettings and calls
        /// <see cref="NotifyOfChangedConfig"/>.
        /// </summary>
        public static void ConfigReplacerOnly()
        {
            var file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            Sm_lastWrite = File.GetLastWriteTimeUtc(file);
            Sm_watcher = new FileSystemWatcher(Path.GetDirectoryName(file), Path.GetFileName(file));
            Sm_watcher.Changed += (a_sender, a_e) => OnConfigChanged(file);
            Sm_watcher.Created += (a_sender, a_e) => OnConfigChanged(file);
            Sm_watcher.Renamed += (a_sender, a_e) => OnConfigChanged(file);
            Sm_watcher.Error += (a_sender, a_e) => Log?.Invoke(null, new LogEventArgs("Configuration watcher failed: " + a_e.GetException(), LogEventArgs.SeverityEn.Error));
            Sm_watcher.EnableRaisingEvents = true;
        }

        private static void OnConfigChanged(string a_file)
        {
            // One edit raises several events; only a new write time counts as a change.
            var lastWrite = File.GetLastWriteTimeUtc(a_file);
            lock (Sm_watcher)
            {
                if (lastWrite == Sm_lastWrite)
                    return;
                Sm_lastWrite = lastWrite;
            }
            ConfigurationManager.RefreshSection("appSettings");
            NotifyOfChangedConfig?.Invoke("Configuration changed: " + a_file, new ConfigReplacer.ConfigurationChangedEventArgs());
        }
    }
}
