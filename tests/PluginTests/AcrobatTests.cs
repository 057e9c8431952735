/*
 * Loads only the Acrobat plug-in into a new data folder and checks three things: the loader holds
 * exactly one AcrobatRetreiver, its DocumentRetreiver attribute asks for caching by process, and
 * it gives no document for a notepad window.
 */
using System.Reflection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Acrobat;

namespace PluginTests;

public class AcrobatTests
{
    [Fact]
    public void LoaderRegistersTheRetrieverWithItsAttribute()
    {
        var loader = TestData.Load(TestData.NewFolder(), "Plugins.Acrobat");

        var retriever = Assert.Single(loader.DocumentRetreivers.OfType<AcrobatRetreiver>());
        Assert.Equal(DocumentCacheOption.CachedByProcess, retriever.GetType().GetCustomAttribute<DocumentRetreiverAttribute>().DocumentCacheOption);
        Assert.Null(retriever.GetDocument(new ApplicationInfo { ProcessName = "notepad", ProcessId = 1, WindowTitle = "a.txt" }));
    }
}
