// Plain stand-in for the Windows service control manager, which this machine lacks: an installed
// service is a record file `installed-services/<name>.service` in the executable's folder. Nothing
// is registered with the operating system and nothing starts the service.
namespace BaseLib.OS
{
    using System;
    using System.IO;

    /// <summary>
    /// Installs and uninstalls the program as a service.
    /// </summary>
    public static class ServiceInstallHelper
    {
        private static string RecordPath(string a_name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installed-services", a_name + ".service");
        }

        /// <summary>
        /// Records the service; throws when a service of that name is installed already.
        /// </summary>
        public static void Install(string a_name, string a_displayName, string a_exePath, bool a_autoStart)
        {
            var record = RecordPath(a_name);
            if (File.Exists(record))
                throw new InvalidOperationException("Service already installed: " + a_name);
            Directory.CreateDirectory(Path.GetDirectoryName(record));
            File.WriteAllLines(record, new[] { "DisplayName=" + a_displayName, "Path=" + a_exePath, "AutoStart=" + a_autoStart });
        }

        /// <summary>
        /// Removes the service's record; throws when no service of that name is installed.
        /// </summary>
        public static void Uninstall(string a_name)
        {
            var record = RecordPath(a_name);
            if (!File.Exists(record))
                throw new InvalidOperationException("Service not installed: " + a_name);
            File.Delete(record);
        }
    }
}
