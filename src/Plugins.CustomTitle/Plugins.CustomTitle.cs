/*
 * Sets up a plugin that keeps a local custom-title rules file in place and keeps the jump-list
 * retriever's enabled state in step with app settings. The configurator builds one
 * JumpListRecentFileRetriever and one CustomTitleRetreiver that uses it, and registers both as
 * singletons, so the plugin constructor gets those same instances. At construction the plugin
 * writes the default rules text to the local path if the file is missing and applies the current
 * settings. It then may move a CustomTitleRules.cs from the data directory onto the local path and
 * subscribes to later settings changes. Dispose ends the subscription and disposes the title
 * retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        public CustomTitlePlugin(GlobalAppSettings appSettings,JumpListRecentFileRetriever jumpListRecentFileRetriever,CustomTitleRetreiver customTitleRetreiver)
        {
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _customTitleRetreiver = customTitleRetreiver;
            var localRulesFilePath = customTitleRetreiver.GetLocalRulesFilePath();
            // This runs before the move from the data directory, so the local file normally exists
            // and holds the default text by then, which lets the move replace an unedited local
            // default.
            CopyFileIfNeed(localRulesFilePath);
            IGlobalAppSettingsSnapshot globalAppSettingsSnapshot = appSettings.GetSnapshot();
            InitializeSettings(globalAppSettingsSnapshot);
            var file = Path.Combine(globalAppSettingsSnapshot.DataDir(), "CustomTitleRules.cs");
            CopyFromFileIfNeedTo(file,localRulesFilePath);
            // The subscription is kept so Dispose can end it; until then every settings change
            // re-runs InitializeSettings.
            _settingsSubscription = appSettings.SafeSubscribe(InitializeSettings);
            
        }

        private void InitializeSettings(IGlobalAppSettingsSnapshot appSettings)
        {
            // A missing setting comes back as null, which GetValueOrDefault turns into false, so
            // the jump-list retriever is disabled.
            var isJumpListEnabled = appSettings.Get<bool?>(StringLookup.ft(28072));
            _jumpListRecentFileRetriever.SetIsEnabled(isJumpListEnabled.GetValueOrDefault());
        }

        private void CopyFromFileIfNeedTo(string fromFilePath,string toFilePath)
        {
            try
            {
                if (File.Exists(fromFilePath))
                {
                    // A data-directory file that equals the default content carries no edits, so
                    // it is deleted rather than moved.
                    if (File.ReadAllText(fromFilePath) == Resource.ku)
                        File.Delete(fromFilePath);
                    else
                    {
                        if (File.Exists(toFilePath))
                        {
                            // An existing local file is replaced only while it still holds the
                            // default; an edited local file is kept and the source file stays in
                            // the data directory.
                            if (File.ReadAllText(toFilePath) == Resource.ku)
                            {
                                File.Delete(toFilePath);
                                File.Move(fromFilePath, toFilePath);
                            }
                        }
                        else
                        {
                            EnsureDirExists(toFilePath);
                            File.Move(fromFilePath, toFilePath);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any file error is logged and swallowed, so plugin construction continues.
                ApplicationLog.WriteError(exception);
            }
        }
        
        private  void CopyFileIfNeed(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    EnsureDirExists(path);
                    File.WriteAllText(path, Resource.ku);
                    ApplicationLog.WriteInfo(StringLookup.ft(28022), path);
                }
            }
            catch (Exception exception)
            {
               ApplicationLog.WriteError(exception);
            }
        }

        private static void EnsureDirExists(string path)
        {
            var dirName = Path.GetDirectoryName(path);
            // GetDirectoryName returns null for a root path, and CreateDirectory also creates any
            // missing parent folders.
            if (dirName != null && Directory.Exists(dirName) == false)
                Directory.CreateDirectory(dirName);
        }

        public void Dispose()
        {
            _settingsSubscription.Dispose();
            _customTitleRetreiver.Dispose();
        }

        private readonly CustomTitleRetreiver _customTitleRetreiver;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly IDisposable _settingsSubscription;
    }
    public class CustomTitlePluginServiceConfigurator: IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            JumpListRecentFileRetriever jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            CustomTitleRetreiver customTitleRetreiver =
                new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir,
                    jumpListRecentFileRetriever);
            // The same instance is registered under IDocumentRetreiver and under its own type, so
            // resolving either one yields a single shared object.
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
            services.AddSingleton(jumpListRecentFileRetriever);
            services.AddSingleton(customTitleRetreiver);
        }
    }
}
