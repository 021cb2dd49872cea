// Plain stand-in for the licence server: there is none here, so the licence always refuses. No
// key, setting, date, file or class makes EnsureCanStart pass, and no server is contacted.
namespace BaseLib.Licensing
{
    /// <summary>
    /// Loads licensing assemblies; the stand-in loads none.
    /// </summary>
    public class LicensingAssemblyLoader
    {
    }

    /// <summary>
    /// Records where the licence would come from.
    /// </summary>
    public static class LicenseLoader
    {
        internal static string LicenseFile { get; private set; }
        internal static string ServerUrl { get; private set; }
        internal static string Version { get; private set; }
        internal static string Product { get; private set; }

        /// <summary>
        /// Records the licence file, server URL, version and product; nothing is read or sent.
        /// </summary>
        public static void SetupLicense(string a_licenseFile, string a_serverUrl, string a_version, string a_product, LicensingAssemblyLoader a_loader)
        {
            LicenseFile = a_licenseFile;
            ServerUrl = a_serverUrl;
            Version = a_version;
            Product = a_product;
        }
    }
}

namespace VSoft.archITekt.Core.License.Architekt
{
    using System;

    using BaseLib.Licensing;

    /// <summary>
    /// Licensed components.
    /// </summary>
    public enum ArchitektComponents
    {
        VTS
    }

    /// <summary>
    /// The licence of one component.
    /// </summary>
    public class ArchitektLicense
    {
        private readonly ArchitektComponents m_component;

        /// <summary>
        /// The licence of <paramref name="a_component"/>.
        /// </summary>
        public ArchitektLicense(ArchitektComponents a_component)
        {
            m_component = a_component;
        }

        /// <summary>
        /// Always throws: no licence server can be reached here.
        /// </summary>
        public void EnsureCanStart()
        {
            throw new UnauthorizedAccessException(
                $"{LicenseLoader.Product} {LicenseLoader.Version} ({m_component}) may not start: no licence server is available here "
                + $"(licence file '{LicenseLoader.LicenseFile}', server '{LicenseLoader.ServerUrl}').");
        }
    }
}
