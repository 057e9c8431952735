/*
 * Tests the custom title plug-in's document lookup. Most tests go through a PluginLoader on a
 * fresh data folder, while the rule theories build a CustomTitleRetreiver directly from a common
 * and a local rules folder. Rules are tab-separated lines, one rule a line. In the rules written
 * here, the expected values show which field does what: the first is the process name, the second
 * the title pattern, the fifth a document pattern, the seventh the document replacement and the
 * eighth the group replacement. Other tests cover moving rules on start, rereading edited rules,
 * the jump-list setting and full paths taken from the jump list.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;

namespace PluginTests;

public class CustomTitleTests
{
    /// <summary>
    /// Every window made here has process id 7 unless one is given, so windows differ only by
    /// process name and title.
    /// </summary>
    private static ApplicationInfo Window(string process, string title, int processId = 7) =>
        new() { ProcessName = process, ProcessId = processId, WindowTitle = title };

    /// <summary>
    /// The local rules file sits in the data folder under Plugins, then under the plug-in's name.
    /// </summary>
    private static string LocalRules(string dataDir) => Path.Combine(dataDir, "Plugins", "Plugins.CustomTitle", "Rules.ini");

    /// <summary>
    /// Creates the folder first, then writes each rule on its own line with a trailing newline,
    /// replacing any earlier file.
    /// </summary>
    private static void WriteRules(string path, params string[] rules)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, string.Join(Environment.NewLine, rules) + Environment.NewLine);
    }

    /// <summary>
    /// Goes straight to the single CustomTitleRetreiver and skips the other retrievers the loader
    /// holds.
    /// </summary>
    private static DocumentInfo Lookup(Finkit.ManicTime.Client.PluginLoader loader, ApplicationInfo window) =>
        loader.DocumentRetreivers.OfType<CustomTitleRetreiver>().Single().GetDocument(window);

    /// <summary>
    /// Polls up to 100 times with 50 ms pauses, about five seconds in all, then returns the
    /// condition's last value. It is used where the plug-in notices a written file only some time
    /// later.
    /// </summary>
    private static bool WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(50);
        return condition();
    }

    /// <summary>
    /// A fresh folder gets an empty local rules file. A CustomTitleRules.cs at the data folder's
    /// top level is moved into the local Rules.ini and removed. The settings file's single flag
    /// turns the jump-list retriever on, and rewriting it to false turns the retriever off after a
    /// while.
    /// </summary>
    [Fact]
    public void StartWritesDefaultRulesMovesOldRulesAndFollowsTheJumpListSetting()
    {
        var fresh = TestData.NewFolder();
        using (TestData.Load(fresh, "Plugins.CustomTitle"))
            Assert.Equal("", File.ReadAllText(LocalRules(fresh)));

        var dataDir = TestData.NewFolder();
        File.WriteAllText(Path.Combine(dataDir, "CustomTitleRules.cs"), "notepad\t(.*) - Notepad");
        File.WriteAllText(Path.Combine(dataDir, "settings.json"), "{\"\": true}");
        using var loader = TestData.Load(dataDir, "Plugins.CustomTitle");

        Assert.Equal("notepad\t(.*) - Notepad", File.ReadAllText(LocalRules(dataDir)));
        Assert.False(File.Exists(Path.Combine(dataDir, "CustomTitleRules.cs")));
        var jumpList = (JumpListRecentFileRetriever)loader.Services.GetService(typeof(JumpListRecentFileRetriever));
        Assert.True(jumpList.IsEnabled);
        File.WriteAllText(Path.Combine(dataDir, "settings.json"), "{\"\": false}");
        Assert.True(WaitFor(() => !jumpList.IsEnabled));
    }

    /// <summary>
    /// The group comes from the title pattern's capture, and the document comes from the document
    /// pattern's capture put through the replacement file $1. A title the pattern doesn't match
    /// gives null. Acrobat is loaded too, and the first non-null answer across all retrievers is
    /// the custom title one.
    /// </summary>
    [Fact]
    public void RulesNameTheGroupAndTheDocument()
    {
        var dataDir = TestData.NewFolder();
        WriteRules(LocalRules(dataDir), "notepad\t(.*) - Notepad\t\t\t(.*) - Notepad\t\tfile $1");
        using var loader = TestData.Load(dataDir, "Plugins.CustomTitle", "Plugins.Acrobat");

        var document = loader.DocumentRetreivers.Select(r => r.GetDocument(Window("notepad", "a.txt - Notepad"))).First(d => d != null);

        Assert.Equal(("a.txt", "file a.txt", "CustomTitle"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        Assert.Null(Lookup(loader, Window("notepad", "Untitled")));
    }

    /// <summary>
    /// After the local rules file is rewritten, lookups switch to the new group replacement. Each
    /// poll uses a new title (1.txt, 2.txt and so on), so the expected group name always carries
    /// the number from the same call.
    /// </summary>
    [Fact]
    public void EditedLocalRulesAreUsedByTheNextLookup()
    {
        var dataDir = TestData.NewFolder();
        WriteRules(LocalRules(dataDir), "notepad\t(.*) - Notepad");
        using var loader = TestData.Load(dataDir, "Plugins.CustomTitle");
        Assert.Equal("a.txt", Lookup(loader, Window("notepad", "a.txt - Notepad")).DocumentGroupName);

        WriteRules(LocalRules(dataDir), "notepad\t(.*) - Notepad\t\t\t\t\t\tedited $1");

        var title = 0;
        Assert.True(WaitFor(() => Lookup(loader, Window("notepad", $"{++title}.txt - Notepad")).DocumentGroupName == $"edited {title}.txt"));
    }

    /// <summary>
    /// ApplicationData is pointed at a temporary folder through XDG_CONFIG_HOME, which .NET reads
    /// for that folder on Linux. A jump-list file is written there as lines of time, tab and full
    /// path.
    /// </summary>
    [Fact]
    public void JumpListGivesTheFullPathNewestFirstAndTheWindowIsCached()
    {
        var appData = TestData.NewFolder();
        var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        var jumpListDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        Directory.CreateDirectory(jumpListDir);
        var jumpListFile = Path.Combine(jumpListDir, Guid.NewGuid().ToString("N") + ".automaticDestinations-ms");
        try
        {
            File.WriteAllText(jumpListFile, "2026-12-01T10:00:00\tC:\\Old\\report.docx\n2026-12-02T10:00:00\tC:\\Docs\\report.docx\n");
            var dataDir = TestData.NewFolder();
            File.WriteAllText(Path.Combine(dataDir, "settings.json"), "{\"\": true}");
            WriteRules(LocalRules(dataDir), "winword\t(.*) - Word");
            using var loader = TestData.Load(dataDir, "Plugins.CustomTitle");
            var report = Window("WINWORD", "report.docx - Word");

            // Both entries end in report.docx, and the one with the later time, under Docs, is the
            // one returned.
            Assert.Equal(@"C:\Docs\report.docx", Lookup(loader, report).DocumentName);

            File.WriteAllText(jumpListFile, "2026-12-03T10:00:00\tC:\\New\\report.docx\n2026-12-03T11:00:00\tC:\\New\\notes-v2.docx\n");
            // The rewritten list gets a write time a minute ahead, so the file is newer than when
            // it was first read.
            File.SetLastWriteTimeUtc(jumpListFile, DateTime.UtcNow.AddMinutes(1));
            // The same window still gives the first answer, although the list now names only
            // C:\New\report.docx for that file.
            Assert.Equal(@"C:\Docs\report.docx", Lookup(loader, report).DocumentName);
            // A title not looked up before is matched against the rewritten list and gives
            // notes-v2.docx.
            Assert.Equal(@"C:\New\notes-v2.docx", Lookup(loader, Window("WINWORD", "notes - Word")).DocumentName);
            // A whole file name not in the jump list yet keeps its name and is asked again.
            Assert.Equal("plan.docx", Lookup(loader, Window("WINWORD", "plan.docx - Word")).DocumentName);
        }
        finally
        {
            // The file is deleted and the variable restored even when an assertion fails, so later
            // tests see the usual application data folder.
            File.Delete(jumpListFile);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        }
    }

    /// <summary>
    /// The last case expects null for both group and document, because no rule matches its title.
    /// </summary>
    public static TheoryData<string, string, string, string> RuleCases => new()
    {
        // process, window title, expected group, expected document
        { "app", "Doc - App", "Doc!", "Doc!" },                  // title pattern with replacement, no document pattern
        { "APP", "Doc - App", "Doc!", "Doc!" },                  // process name in any case
        { "tool", "  x | Tool", "x", "doc x" },                   // first non-empty capture group, document pattern with replacement
        { "viewer", "[v] b.png", "b.png", "v" },                 // document pattern without replacement
        { "empty", "nothing here", "second", "second" },         // a rule without a group name falls through to the next
        { "both", "Same", "local", "local" },                    // local rules before common ones
        { "common", "Only common", "common", "common" },
        { "app", "No match", null, null },
    };

    /// <summary>
    /// The local rules sit in a folder shaped like the plug-in's local folder, and the common rules
    /// in another folder. The local rule for both must win over the common one, and the common-only
    /// rule must still be found.
    /// </summary>
    [Theory]
    [MemberData(nameof(RuleCases))]
    public void RulesBranches(string process, string title, string group, string document)
    {
        var commonDir = TestData.NewFolder();
        var localDir = Path.Combine(TestData.NewFolder(), "Plugins", "Plugins.CustomTitle");
        WriteRules(Path.Combine(localDir, "Rules.ini"),
            "# comment\tline",
            "app\t(.*) - App\t\t\t\t\t\t$1!",
            "tool\t(\\s*)(\\w+) \\| Tool\t\t\t\\s*(\\w+) \\| Tool\t\tdoc $1",
            "viewer\t\\] (.*)\t\t\t\\[(\\w)\\]",
            "empty\tnothing (x*)",
            "empty\tnothing.*\t\t\t\t\t\tsecond",
            "both\tSame\t\t\t\t\t\tlocal");
        WriteRules(Path.Combine(commonDir, "Rules.ini"), "both\tSame\t\t\t\t\t\tcommon", "common\tOnly common\t\t\t\t\t\tcommon");
        using var retriever = new CustomTitleRetreiver(commonDir, localDir, new JumpListRecentFileRetriever());

        var result = retriever.GetDocument(Window(process, title));

        Assert.Equal(group, result?.DocumentGroupName);
        Assert.Equal(document, result?.DocumentName);
    }

    /// <summary>
    /// An exclusive FileStream keeps the local rules file from being opened, so the answer must
    /// come from the common rules.
    /// </summary>
    [Fact]
    public void ALocalRulesFileThatCannotBeReadLeavesTheCommonRules()
    {
        var commonDir = TestData.NewFolder();
        var localDir = Path.Combine(TestData.NewFolder(), "Plugins", "Plugins.CustomTitle");
        WriteRules(Path.Combine(localDir, "Rules.ini"), "both\tSame\t\t\t\t\t\tlocal");
        WriteRules(Path.Combine(commonDir, "Rules.ini"), "both\tSame\t\t\t\t\t\tcommon");
        using var locked = new FileStream(Path.Combine(localDir, "Rules.ini"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        using var retriever = new CustomTitleRetreiver(commonDir, localDir, new JumpListRecentFileRetriever());

        Assert.Equal("common", retriever.GetDocument(Window("both", "Same")).DocumentGroupName);
    }
}
