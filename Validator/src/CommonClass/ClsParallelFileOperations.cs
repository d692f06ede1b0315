using System.Collections.Concurrent;
using System.Xml.Linq;

namespace CommonClass
{
    /// <summary>
    /// File reads shared by parallel tasks. A file is read by one task at a time.
    /// </summary>
    public static class ClsParallelFileOperations
    {
        private static readonly ConcurrentDictionary<string, object> _fileLocks = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loads an XML file; a missing file gives an empty document, so callers see no Row.
        /// </summary>
        public static XDocument GetXDocument(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return new XDocument();
            }

            lock (_fileLocks.GetOrAdd(Path.GetFullPath(path), _ => new object()))
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return XDocument.Load(stream);
            }
        }
    }
}
