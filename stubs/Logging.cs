// Replacement for the logging library (ILog, LogMessage, the file logger), written from what
// Program.cs calls: plain text files, one line per message; rotation is not done.
namespace Vision.Log
{
    using System;

    /// <summary>
    /// Kind of a log message.
    /// </summary>
    public enum LogType
    {
        Information
    }

    /// <summary>
    /// One message; a lower level is more severe (90 error, 300 warning, 900 info, 1000 banner).
    /// </summary>
    public class LogMessage
    {
        public string Message { get; set; }
        public int Level { get; set; }
        public LogType Type { get; set; }
    }

    /// <summary>
    /// A log.
    /// </summary>
    public interface ILog
    {
        void Log(LogMessage a_message);
        void Flush();
    }

    /// <summary>
    /// A log that hands each message to <see cref="OnLog"/>.
    /// </summary>
    public class NotifyLogger : ILog
    {
        public Action<LogMessage> OnLog { get; set; }

        /// <inheritdoc />
        public void Log(LogMessage a_message)
        {
            OnLog?.Invoke(a_message);
        }

        /// <inheritdoc />
        public void Flush()
        {
        }
    }

    /// <summary>
    /// Base of the file loggers.
    /// </summary>
    public class BaseFileLogger
    {
        /// <summary>
        /// How often a log file is started anew.
        /// </summary>
        public enum LogPeriod
        {
            None
        }
    }
}

namespace VTS2.Base
{
    using System;
    using System.IO;
    using System.Text;

    using Vision.Log;

    /// <summary>
    /// Writes `timestamp TAB level TAB message` lines to `OutputDir/name.log`. Thread-safe.
    /// </summary>
    public class VTSLogger : BaseFileLogger, ILog
    {
        private readonly object m_lock = new object();
        private string m_path;
        private StreamWriter m_writer;

        /// <summary>Folder of the log file; null means the current folder.</summary>
        public string OutputDir { get; set; }
        /// <summary>Kept, not acted on: the file is not rotated.</summary>
        public string RotateAt { get; set; }
        /// <summary>Timestamps with milliseconds.</summary>
        public bool Milliseconds { get; set; }
        /// <summary>Flush after each line.</summary>
        public bool AutoFlush { get; set; }
        /// <summary>Kept, not acted on.</summary>
        public bool WriteComponent { get; set; }
        /// <summary>false writes nothing.</summary>
        public bool LogToFile { get; set; } = true;

        /// <summary>
        /// Sets the file to `OutputDir/name.log`, appended to from the first message on; returns
        /// this logger.
        /// </summary>
        public VTSLogger Open(string a_name, LogPeriod a_period)
        {
            m_path = Path.Combine(OutputDir ?? Directory.GetCurrentDirectory(), a_name + ".log");
            return this;
        }

        /// <inheritdoc />
        public void Log(LogMessage a_message)
        {
            if (!LogToFile)
                return;
            var time = DateTime.Now.ToString(Milliseconds ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss");
            lock (m_lock)
            {
                if (m_writer == null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(m_path));
                    m_writer = new StreamWriter(new FileStream(m_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete), new UTF8Encoding(false));
                }
                m_writer.WriteLine(time + "\t" + a_message.Level + "\t" + a_message.Message);
                if (AutoFlush)
                    m_writer.Flush();
            }
        }

        /// <summary>
        /// Logs the text at info level.
        /// </summary>
        public void Log(string a_message)
        {
            Log(new LogMessage { Message = a_message, Level = 900, Type = LogType.Information });
        }

        /// <inheritdoc />
        public void Flush()
        {
            lock (m_lock)
                m_writer?.Flush();
        }
    }
}

/// <summary>
/// The application's shared services.
/// </summary>
public class App
{
    /// <summary>
    /// The single instance.
    /// </summary>
    public static App Instance { get; } = new App();

    /// <summary>
    /// The application's main log.
    /// </summary>
    public Vision.Log.ILog Logger { get; set; }
}
