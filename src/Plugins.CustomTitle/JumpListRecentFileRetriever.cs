using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Finds the full path of a recent file in the programs' jump lists. Each jump-list file is
    /// loaded once and again only when it is newer on disk.
    /// </summary>
    public class JumpListRecentFileRetriever
    {
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> jumpLists = new(StringComparer.OrdinalIgnoreCase);

        public bool IsEnabled { get; private set; }

        public void SetIsEnabled(bool isEnabled) => IsEnabled = isEnabled;

        /// <summary>
        /// A name with an extension is a whole file name (exactMatch): the newest entry of that file
        /// name, or null while none is there yet. Otherwise the newest entry whose file name starts
        /// with the name. All jump lists are searched, whatever the process.
        /// </summary>
        public (string path, bool exactMatch) GetRecentFilePathDocument(string name, int processId)
        {
            var exactMatch = Path.HasExtension(name);
            var entry = LoadJumpLists()
                .SelectMany(j => j.DestListEntries)
                .OrderByDescending(e => e.LastModified)
                .FirstOrDefault(e =>
                {
                    // Jump lists hold Windows paths, so both separators end a folder.
                    var fileName = e.Path.Split('\\', '/').Last();
                    return exactMatch
                        ? string.Equals(fileName, name, StringComparison.OrdinalIgnoreCase)
                        : fileName.StartsWith(name, StringComparison.OrdinalIgnoreCase);
                });
            return (entry?.Path, exactMatch);
        }

        private List<AutomaticDestination> LoadJumpLists()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
            if (!Directory.Exists(folder))
                return new List<AutomaticDestination>();
            var files = Directory.GetFiles(folder);
            foreach (var file in files)
            {
                var timestamp = File.GetLastWriteTimeUtc(file);
                if (jumpLists.TryGetValue(file, out var loaded) && loaded.Timestamp >= timestamp)
                    continue;
                try
                {
                    jumpLists[file] = new AutomaticDestinationWithTimestamp(AutomaticDestination.Load(file), timestamp);
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                }
            }
            return files.Where(jumpLists.ContainsKey).Select(f => jumpLists[f].AutomaticDestination).ToList();
        }
    }
}
