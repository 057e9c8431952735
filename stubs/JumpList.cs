// Stand-in for the jump-list library's JumpList.Automatic.AutomaticDestination and its loader.
// Parsing the binary jump-list files would outgrow its callers: this reads a jump-list file as
// plain text, one entry a line (time, tab, full path). Compiled into the custom title plug-in.
using System.Globalization;

namespace JumpList.Automatic
{
    public class DestListEntry
    {
        public DateTime LastModified { get; init; }
        public string Path { get; init; }
    }

    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile, List<DestListEntry> destListEntries)
        {
            SourceFile = sourceFile;
            DestListEntries = destListEntries;
        }

        public string SourceFile { get; }
        public List<DestListEntry> DestListEntries { get; }

        public static AutomaticDestination Load(string path) => new(path, File.ReadAllLines(path)
            .Select(line => line.Split('\t'))
            .Where(parts => parts.Length == 2)
            .Select(parts => new DestListEntry { LastModified = DateTime.Parse(parts[0], CultureInfo.InvariantCulture), Path = parts[1] })
            .ToList());
    }
}
