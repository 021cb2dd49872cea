// Plain stand-in for the version server client: no version server is configured here, so none is
// registered and no file is resolved through one.
namespace VTS2.Profiles.VersionServer.Common
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A file as the version server knows it.
    /// </summary>
    public class VersionFileInfo
    {
        public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>();
        public string Type { get; set; }
    }

    /// <summary>
    /// Base of the version servers.
    /// </summary>
    public class VtsVersionServerBase
    {
        public enum FileTypes
        {
            None,
            Package
        }

        /// <summary>
        /// The registered server: null, none is registered.
        /// </summary>
        public static VtsVersionServerBase Instance { get; private set; }

        /// <summary>
        /// Registers the configured server; gives why none was registered.
        /// </summary>
        public static string RegisterCommon()
        {
            return "no version server is configured (this build has no version-server client).";
        }

        /// <summary>
        /// The server's record of the file: null, the stand-in holds no files.
        /// </summary>
        public VersionFileInfo ResolveFile(Uri a_file)
        {
            return null;
        }

        public static FileTypes GetOfficialFileType(string a_type)
        {
            return string.Equals(a_type, "transform", StringComparison.OrdinalIgnoreCase) ? FileTypes.Package : FileTypes.None;
        }
    }
}

namespace VSoft.VersionServer
{
    /// <summary>
    /// Control of a version server.
    /// </summary>
    public interface IVersionServerControl
    {
    }
}

namespace VSoft.VersionServer.Impl
{
    using System;
    using System.Collections.Concurrent;

    using VTS2.Profiles.VersionServer.Common;

    /// <summary>
    /// A database-backed version server; never registered here.
    /// </summary>
    public class DatabaseVersionServer : VtsVersionServerBase, IVersionServerControl
    {
        // Read by Program.ClearCache through reflection: name and type must stay.
        private static ConcurrentDictionary<Tuple<Guid, string, string>, string> Sm_cache = new ConcurrentDictionary<Tuple<Guid, string, string>, string>();
    }
}

namespace VSoft.archITekt.Core.VersionServer
{
    using System;

    using VTS2.Profiles.VersionServer.Common;

    /// <summary>
    /// The published flag of version-server files.
    /// </summary>
    public static class PublishedMetadata
    {
        /// <summary>
        /// true when the file's metadata has Published = true.
        /// </summary>
        public static bool IsPublished(VersionFileInfo a_file)
        {
            return a_file.Metadata.TryGetValue("Published", out var value) && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
