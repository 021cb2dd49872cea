// Replacement for the utility library's virtual file system: only the local `file` scheme is
// handled here; the library's other schemes (version server, archives) are not to be had.
namespace BaseLib.IO.VFS
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Lists files and folders under a Uri.
    /// </summary>
    public interface IFileResolutionService
    {
        /// <summary>
        /// Files directly in the folder whose extension (without the dot) is one of
        /// <paramref name="a_types"/>, any case; an empty array means every file. null when the
        /// folder does not exist.
        /// </summary>
        IEnumerable<Uri> GetFiles(Uri a_dir, string[] a_types);

        /// <summary>
        /// The folders directly in the folder; null when it does not exist.
        /// </summary>
        IEnumerable<Uri> GetDirectories(Uri a_dir);
    }

    /// <summary>
    /// The handlers of a <see cref="CompositeFileResolver"/>, keyed by Uri scheme.
    /// </summary>
    public class FileResolverHandlers
    {
        private readonly Dictionary<string, IFileResolutionService> m_byScheme = new Dictionary<string, IFileResolutionService>(StringComparer.OrdinalIgnoreCase)
        {
            { Uri.UriSchemeFile, new LocalFileResolutionService() }
        };

        /// <summary>
        /// The handler for the Uri's scheme, or null when there is none.
        /// </summary>
        public IFileResolutionService Get(Uri a_uri)
        {
            return a_uri.IsAbsoluteUri && m_byScheme.TryGetValue(a_uri.Scheme, out var handler) ? handler : null;
        }
    }

    /// <summary>
    /// Resolves files through the handler of each Uri's scheme.
    /// </summary>
    public class CompositeFileResolver
    {
        /// <summary>
        /// The handlers by scheme.
        /// </summary>
        public FileResolverHandlers Handlers { get; } = new FileResolverHandlers();
    }

    /// <summary>
    /// The `file` scheme handler: the local file system.
    /// </summary>
    public class LocalFileResolutionService : IFileResolutionService
    {
        /// <inheritdoc />
        public IEnumerable<Uri> GetFiles(Uri a_dir, string[] a_types)
        {
            if (!Directory.Exists(a_dir.LocalPath))
                return null;
            return Directory.EnumerateFiles(a_dir.LocalPath)
                            .Where(f => a_types.Length == 0 || a_types.Contains(Path.GetExtension(f).TrimStart('.'), StringComparer.OrdinalIgnoreCase))
                            .Select(f => new Uri(f))
                            .ToList();
        }

        /// <inheritdoc />
        public IEnumerable<Uri> GetDirectories(Uri a_dir)
        {
            if (!Directory.Exists(a_dir.LocalPath))
                return null;
            return Directory.EnumerateDirectories(a_dir.LocalPath).Select(d => new Uri(d)).ToList();
        }
    }

    /// <summary>
    /// Path operations on Uris.
    /// </summary>
    public static class VPath
    {
        /// <summary>
        /// <paramref name="a_relative"/> resolved against <paramref name="a_baseDir"/>, which counts as
        /// a folder whether or not it ends in '/'.
        /// </summary>
        public static Uri Combine(Uri a_baseDir, Uri a_relative)
        {
            var baseDir = a_baseDir.AbsoluteUri.EndsWith("/") ? a_baseDir : new Uri(a_baseDir.AbsoluteUri + "/");
            return new Uri(baseDir, a_relative);
        }

        /// <summary>
        /// The part of a path or Uri after its last '/' or '\'.
        /// </summary>
        public static string GetFileName(string a_path)
        {
            return a_path.Substring(a_path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        }
    }

    /// <summary>
    /// File operations on Uris; only local files exist for this replacement.
    /// </summary>
    public static class VFile
    {
        /// <summary>
        /// true when the Uri names an existing local file.
        /// </summary>
        public static bool Exists(Uri a_file)
        {
            return a_file.IsAbsoluteUri && a_file.IsFile && File.Exists(a_file.LocalPath);
        }

        /// <summary>
        /// The local file's last write time.
        /// </summary>
        public static DateTime GetLastWriteTime(Uri a_file)
        {
            return File.GetLastWriteTime(a_file.LocalPath);
        }
    }
}
