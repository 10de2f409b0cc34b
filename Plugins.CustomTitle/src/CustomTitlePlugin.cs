/*
 * Sets up title rules and the jump-list file-name option when the plugin is constructed. First it
 * writes default rules content from a resource to the local rules path if no file is there. Then
 * it moves a rules file from the application's data directory to that path, unless the old file
 * holds only default content. Failures in either file step are logged and do not stop
 * construction. The jump-list setting is applied once and again on every settings change until
 * Dispose ends the subscription and disposes the title retriever.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        private readonly CustomTitleRetreiver _customTitleRetreiver;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly IDisposable _appSettingsSubscription;
        private const string EnableJumpListFileNamesSettingsKey = "enable_jumplist_file_names";
        public const string CommonRulesFileName = "common_title_rules.json";
        public const string LocalRulesFileName = "title_rules.json";

        public CustomTitlePlugin(
            GlobalAppSettings appSettings,
            JumpListRecentFileRetriever jumpListRecentFileRetriever,
            CustomTitleRetreiver customTitleRetreiver)
        {
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _customTitleRetreiver = customTitleRetreiver;

            var globalOptions = appSettings.GetSnapshot();

            // Runs before the move below, so the local file normally exists with default content
            // when the move checks the destination.
            MigrateRuleFile(_customTitleRetreiver.GetLocalRulesFilePath());
            // The local path usually holds the default file just written; the move replaces it
            // only if it still equals the resource content.
            MigrateFromManiTimeAppDataStorage(Path.Combine(globalOptions.DataDir(), "title_rules.json"), _customTitleRetreiver.GetLocalRulesFilePath());
            // Applies the current value now, because the subscription below reacts only to later
            // changes.
            OnSettingsUpdated(globalOptions);

            _appSettingsSubscription = appSettings.SafeSubscribe(OnSettingsUpdated);
        }

        private void OnSettingsUpdated(IGlobalAppSettingsSnapshot globalOptions)
        {
            // A missing or null setting counts as disabled.
            bool isEnabled = globalOptions.Get<bool?>(EnableJumpListFileNamesSettingsKey) ?? false;
            _jumpListRecentFileRetriever.SetIsEnabled(isEnabled);
        }

        private void MigrateFromManiTimeAppDataStorage(string source, string destination)
        {
            try
            {
                if (!File.Exists(source))
                    return;

                // Delete empty rule file
                if (File.ReadAllText(source) == ResourceRead.TitleRulesContent())
                {
                    File.Delete(source);
                    return;
                }

                if (File.Exists(destination))
                {
                    // A destination whose content differs from the default is kept, and the old
                    // source file is left where it is.
                    if (File.ReadAllText(destination) != ResourceRead.TitleRulesContent())
                        return;

                    File.Delete(destination);
                }

                EnsureDirectory(destination);
                File.Move(source, destination);
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }
        }

        private void MigrateRuleFile(string destination)
        {
            try
            {
                if (!File.Exists(destination))
                {
                    EnsureDirectory(destination);
                    File.WriteAllText(destination, ResourceRead.TitleRulesContent());
                    ApplicationLog.WriteInfo("Deleting file {0}", destination);
                }
            }
            catch(Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }
        }

        private static void EnsureDirectory(string rulesDestination)
        {
            string? directory = Path.GetDirectoryName(rulesDestination);
            // GetDirectoryName returns null for a root path, so that case skips directory
            // creation.
            if (directory is not null && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }

        public void Dispose()
        {
            // Ends the settings subscription first so no callback reaches the retriever after it
            // is disposed.
            _appSettingsSubscription.Dispose();
            _customTitleRetreiver.Dispose();
        }
    }
}
