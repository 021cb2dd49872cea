// Plain stand-in for the engine that loads and runs packages. A package here is an XML file; a
// `service` attribute on its root element names the WCF service it serves. The stand-in loads,
// registers and unloads such files and keeps the service hosts it is given; it runs no package
// logic and generates no service contracts.
namespace VTS2.Core.Blocks
{
    using System;

    /// <summary>
    /// A loaded package.
    /// </summary>
    public class PackageContext
    {
        public PackageContext(Uri a_uri, string a_serviceName)
        {
            Uri = a_uri;
            ServiceName = a_serviceName;
        }

        /// <summary>The package file.</summary>
        public Uri Uri { get; }

        /// <summary>The service the package serves, null if none.</summary>
        public string ServiceName { get; }

        /// <summary>true for a service package.</summary>
        public bool IsWebSvcPkg => ServiceName != null;
    }
}

namespace VTS2.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Linq;

    using VTS2.Core.Blocks;

    /// <summary>
    /// The loaded packages of the process. Thread-safe.
    /// </summary>
    public class HostContext
    {
        private readonly ConcurrentDictionary<Uri, PackageContext> m_packages = new ConcurrentDictionary<Uri, PackageContext>();

        public static HostContext Instance { get; } = new HostContext();

        /// <summary>The file Uris of the loaded packages.</summary>
        public ICollection<Uri> Packages => m_packages.Keys;

        public IEnumerable<PackageContext> AllLoadedPackages => m_packages.Values;

        /// <summary>
        /// Loads the package file, or gives the loaded one unless <paramref name="a_reload"/>;
        /// throws for a file that is not well-formed XML.
        /// </summary>
        /// <param name="a_path">The package file.</param>
        /// <param name="a_loadContext">Where the engine would resolve the package's references; unused here.</param>
        /// <param name="a_reload">true loads the file again even if it is loaded.</param>
        public PackageContext GetLoadPackage(string a_path, object a_loadContext, bool a_reload)
        {
            var uri = new Uri(Path.GetFullPath(a_path));
            if (!a_reload && m_packages.TryGetValue(uri, out var loaded))
                return loaded;
            var root = XDocument.Load(uri.LocalPath).Root;
            var package = new PackageContext(uri, (string)root.Attribute("service"));
            m_packages[uri] = package;
            return package;
        }

        public void UnloadPackage(PackageContext a_package)
        {
            m_packages.TryRemove(a_package.Uri, out _);
        }

        public void UnloadAll()
        {
            m_packages.Clear();
        }
    }
}

namespace VTS2.Core.Utils.ServiceModel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading.Tasks;

    using BaseLib;

    using VTS2.Core.Blocks;

    /// <summary>
    /// Registers service packages and keeps the service hosts that serve them.
    /// </summary>
    public class VtsServiceHostHelper
    {
        private readonly Uri m_packagesDir;
        private readonly Dictionary<string, PackageContext> m_registered = new Dictionary<string, PackageContext>();
        private readonly HashSet<PackageContext> m_started = new HashSet<PackageContext>();
        private readonly List<ServiceHost> m_hosts = new List<ServiceHost>();

        public VtsServiceHostHelper(Uri a_packagesDir)
        {
            m_packagesDir = a_packagesDir;
        }

        /// <summary>
        /// A message; Source is the path of the package it is about, else null.
        /// </summary>
        public class LogEventArgs : EventArgs
        {
            public LogEventArgs(string a_message, string a_source, ErrorStatus a_severity)
            {
                Message = a_message;
                Source = a_source;
                Severity = a_severity;
            }

            public string Message { get; }
            public string Source { get; }
            public ErrorStatus Severity { get; }
        }

        /// <summary>
        /// How one attached host stands.
        /// </summary>
        public class ServiceHostingInfo
        {
            public string ServiceName;
            public PackageContext Package;
            public CommunicationState State;

            public bool IsError => State == CommunicationState.Faulted;
        }

        public event EventHandler<LogEventArgs> Logging;

        public IEnumerable<ServiceHost> AttachedServiceHosts => m_hosts;

        private void Log(string a_message, PackageContext a_package, ErrorStatus a_severity = ErrorStatus.None)
        {
            Logging?.Invoke(this, new LogEventArgs(a_message, a_package?.Uri.LocalPath, a_severity));
        }

        /// <summary>
        /// Registers a service package: null when registered, else why it was not.
        /// </summary>
        public string TryRegisterPackageDescriptor(PackageContext a_package)
        {
            if (!a_package.IsWebSvcPkg)
                return "Not a service package: " + a_package.Uri.LocalPath;
            lock (m_registered)
            {
                if (m_registered.TryGetValue(a_package.ServiceName, out var other) && other.Uri != a_package.Uri)
                    return $"Service '{a_package.ServiceName}' of {a_package.Uri.LocalPath} is already served by {other.Uri.LocalPath}";
                m_registered[a_package.ServiceName] = a_package;
            }
            Log($"Registered package for service '{a_package.ServiceName}' from {m_packagesDir}", a_package);
            return null;
        }

        public void ClearPackagesDescription()
        {
            lock (m_registered)
            {
                m_registered.Clear();
                m_started.Clear();
            }
        }

        public void Attach(ServiceHost a_host)
        {
            m_hosts.Add(a_host);
        }

        public void OpenServiceHosts()
        {
            m_hosts.ForEach(h => h.Open());
        }

        /// <summary>
        /// Marks each registered package started; false when a package's file is gone. The
        /// stand-in runs no package logic.
        /// </summary>
        public bool StartAllServicePackages(bool a_testOnly, bool a_parallel)
        {
            List<PackageContext> packages;
            lock (m_registered)
                packages = m_registered.Values.ToList();
            var ok = true;
            Action<PackageContext> start = p =>
            {
                if (!File.Exists(p.Uri.LocalPath))
                {
                    Log("Package file is gone: " + p.Uri.LocalPath, p, ErrorStatus.Error);
                    ok = false;
                    return;
                }
                lock (m_registered)
                    m_started.Add(p);
                Log(a_testOnly ? "Package started for a test run" : "Package started", p);
            };
            if (a_parallel)
                Parallel.ForEach(packages, start);
            else
                packages.ForEach(start);
            return ok;
        }

        /// <summary>
        /// One entry per attached host; the stand-in has no operations, so nothing is unpublished.
        /// </summary>
        public List<ServiceHostingInfo> ReportRunningServices(bool a_ignoreUnpublishedOperations)
        {
            lock (m_registered)
                return m_hosts.Select(h => new ServiceHostingInfo
                {
                    ServiceName = h.Description.ConfigurationName,
                    Package = m_registered.TryGetValue(h.Description.ConfigurationName, out var p) ? p : null,
                    State = h.State
                }).ToList();
        }

        public static string ReportToString(List<ServiceHostingInfo> a_hosts)
        {
            return string.Join(Environment.NewLine, a_hosts.Select(i =>
                $"{i.ServiceName}\t{i.State}\t{i.Package?.Uri.LocalPath ?? "(no package)"}"));
        }

        /// <summary>
        /// A line per open host with its endpoint addresses; <paramref name="a_endpoints"/> gets
        /// all those addresses joined by spaces.
        /// </summary>
        public string ReportOpenHosts(ref string a_endpoints)
        {
            var open = m_hosts.Where(h => h.State == CommunicationState.Opened).ToList();
            a_endpoints = string.Join(" ", open.SelectMany(h => h.Description.Endpoints.Select(e => e.Address.Uri)));
            return string.Join(Environment.NewLine, open.Select(h =>
                h.Description.ConfigurationName + ": " + string.Join(" ", h.Description.Endpoints.Select(e => e.Address.Uri))));
        }

        /// <summary>
        /// Unloads the loaded packages that no registration uses.
        /// </summary>
        public void TruncateUnusedPackages()
        {
            lock (m_registered)
                HostContext.Instance.AllLoadedPackages.Where(p => !m_registered.Values.Contains(p)).ToList()
                           .ForEach(HostContext.Instance.UnloadPackage);
        }

        public void Stop()
        {
            ClearPackagesDescription();
            HostContext.Instance.UnloadAll();
        }

        public void WriteWatchdogInfo(string a_reason)
        {
            int registered, started;
            lock (m_registered)
            {
                registered = m_registered.Count;
                started = m_started.Count;
            }
            Log($"Watchdog ({a_reason}): {HostContext.Instance.AllLoadedPackages.Count()} packages loaded, {registered} registered, {started} started; hosts: "
                + string.Join(", ", m_hosts.Select(h => h.Description.ConfigurationName + " " + h.State)), null);
        }
    }
}
