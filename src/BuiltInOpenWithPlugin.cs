/*
 * Builds an "open with" menu from the programs that the system links to image file extensions, and
 * opens the chosen files in them. The constructor loads the per-program enabled map from an XML
 * file in local app data, builds the sorted default program list and caches every program by Id.
 * GetOpenWithActions merges in programs for extensions outside the known set and leaves out
 * disabled ones. StartOpenWithTask looks the action identifier up in that cache to launch the
 * program. The settings methods show the default programs as a searchable checked list, and
 * UpdateSettings rewrites the enabled map and saves it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using P1.C1.Core;
using P1.C1.Framework.Native;
using P1.C1.Localization;
using P1.ResharperAnnotations;
using PhaseOne.Plugin;
namespace BuiltInOpenWithPlugin
{
    public class BuiltInOpenWithPlugin : IOpenWithPlugin, IFileHandlingPlugin, ISettingsPlugin
    {
        #region Class Properties
        /// <summary>
        /// Path
        /// </summary>
        /// <returns>System.String</returns>
        private string PluginSettingsFilePath { get; } = System.IO.Path.Combine(Environment.GetEnvironmentVariable("LocalAppData") ?? throw new InvalidOperationException(), "CaptureOne", "Defaults", "BuiltInOpenWithPluginSettings.xml");
        #endregion Class Properties

        /// <summary>
        /// Has public settable Key and Value properties so that XmlSerializer can both write and
        /// read each entry of the settings file.
        /// </summary>
        public struct KeyValueSerializable<TK, TV>
        {
            public TK Key { get; set; }
            public TV Value { get; set; }
        }
        #region Variables

        /// <summary>
        /// Maps a lowercased program Id to whether it is shown. It is shared by the menu, the
        /// settings list and the saved file.
        /// </summary>
        private readonly IDictionary<string, bool> m_enabledApps;
        /// <summary>
        /// Filled only here in the constructor. Extensions outside this set are queried again on
        /// each GetOpenWithActions call.
        /// </summary>
        private readonly HashSet<string> m_cachedExtensions;

        /// <summary>
        /// Keyed by the exact, case-sensitive Id. It holds each program once and owns it, and
        /// StartOpenWithTask finds programs here by action identifier.
        /// </summary>
        private readonly IDictionary<string, AssociatedProgram> m_assocCache;
        /// <summary>
        /// Already sorted by Name, so the menu needs no re-sort unless extra programs are merged
        /// in.
        /// </summary>
        private readonly AssociatedProgram[] m_defaultAssocs;
        
        private readonly XmlSerializer m_settingSerializer = new XmlSerializer(typeof(List<KeyValueSerializable<string, bool>>));
        #endregion Variables

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public BuiltInOpenWithPlugin()
        {
            // Must run before EnableUnknownDefaultApps so that stored false values survive and
            // only missing Ids get a default.
            m_enabledApps = LoadItemsFromSettingsFile();

            m_cachedExtensions = new HashSet<string>(SupportedFiles.KnownExtensionsForPlugins);
            m_assocCache = new Dictionary<string, AssociatedProgram>();

            // Also fills m_assocCache, so the cache must exist first.
            m_defaultAssocs = GenerateApplicationsList(SupportedFiles.KnownExtensionsForPlugins).OrderBy(a => a.Name).ToArray();
            // Example: the file holds {a: false} and the defaults are a and b. Afterwards a stays
            // false and b becomes true. This result is not written to disk until UpdateSettings
            // runs.
            EnableUnknownDefaultApps();
        }
        #endregion Constructor

        private void EnableUnknownDefaultApps()
        {
            foreach (var defaultApp in m_defaultAssocs)
            {
                if (!m_enabledApps.ContainsKey(defaultApp.Id.ToLowerInvariant()))
                {
                    // Unknown defaultApp found --> set it automatically as enabled
                    m_enabledApps[defaultApp.Id.ToLowerInvariant()] = true;
                }
            }
        }
        #region IOpenWithPlugin

        #region PRIVATE FUNCTION BODY

        /// <summary>
        /// GetAssociatedIconFromPath function
        /// </summary>
        private static BitmapSource GetAssociatedIconFromPath(AssociatedProgram argApp)
        {
            var iconPath = argApp.GetIconPath();
            // A missing or blank icon path gives the item no image.
            if (string.IsNullOrWhiteSpace(iconPath) || !File.Exists(iconPath))
            {
                return null;
            }

            try
            {
                // Paths that are not .exe or .dll are loaded directly as an image file.
                // Executables and libraries go through ExtractAssociatedIcon instead.
                if (!iconPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    && !iconPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    return new BitmapImage(new Uri(iconPath));
                }

                var icon = System.Drawing.Icon.ExtractAssociatedIcon(iconPath);
                var bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle,
                    System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                icon.Dispose();
                return bitmapSource;
            }
            catch (Exception ex)
            {
                // Any failure leaves the item without an image instead of stopping the whole list.
                Console.Out.WriteLine("GetAssociatedIconFromPath failed:" + ex);
                return null;
            }
        }
        #endregion PRIVATE FUNCTION BODY

        IEnumerable<PluginAction> IOpenWithPlugin.GetOpenWithActions(IDictionary<string, int> argInfo, OpenWithPluginRole argRole)
        {
            var assocs = (IEnumerable<AssociatedProgram>)m_defaultAssocs;
            // Generate customized app list for extensions that are not cached.
            var unknownExtensions = argInfo.Keys.Where(k => !m_cachedExtensions.Contains(k));
            var additional = GenerateApplicationsList(unknownExtensions);
            if (additional.Length > 0)
            {
                // The merged list is sorted again by Name so that the extra programs fall into
                // alphabetical order.
                assocs = m_defaultAssocs.Union(additional).OrderBy(a => a.Name);
            }

            var actions = new List<PluginAction>();
            foreach (var app in assocs)
            {
                // Only a program set to false is skipped. Example: a program found only through an
                // unknown extension has no entry, so it is shown, as in the settings list.
                if (m_enabledApps.TryGetValue(app.Id.ToLowerInvariant(), out var enabled) && !enabled)
                {
                    continue;
                }

                // The Id becomes the action Identifier, which StartOpenWithTask later uses as the
                // cache key.
                var action = new PluginAction(app.Name, app.Id)
                {
                    Image = GetAssociatedIconFromPath(app)
                };
                actions.Add(action);
            }
            return actions;
        }

        #region PRIVATE FUNCTION BODY

        /// <summary>
        /// Retrieves the actual list of app.
        /// Caches the actual list of assocs for extensions which are not known.
        /// </summary>
        [NotNull]
        private AssociatedProgram[] GenerateApplicationsList(IEnumerable<string> argExtensions)
        {
            var assoc = new AssociationsUtility();
            var executables = new List<AssociatedProgram>();
            foreach (var extension in argExtensions)
            {
                var extensionExecutables = assoc.GetAssociatedExecutables(extension);

                foreach (var executable in extensionExecutables)
                {
                    // Example: a program linked to both .jpg and .png is cached the first time it
                    // is found. The second copy is disposed, and only the cached instance is kept
                    // and returned, once per call, also on later calls.
                    if (string.IsNullOrEmpty(executable.Id) || m_assocCache.ContainsKey(executable.Id))
                    {
                        if (!string.IsNullOrEmpty(executable.Id) && !executables.Contains(m_assocCache[executable.Id])) executables.Add(m_assocCache[executable.Id]);
                        // Already cached or invalid executable
                        executable.Dispose();
                        continue;
                    }

                    // Cache new assocs
                    m_assocCache[executable.Id] = executable;
                    executables.Add(executable);
                }
            }

            return executables.ToArray();
        }
        #endregion PRIVATE FUNCTION BODY

        IEnumerable<FileHandlingPluginTask> IFileHandlingPlugin.GetTasks(PluginAction argPluginAction, IEnumerable<string> argFiles)
        {
            Console.Out.WriteLine($"GetTasks {argPluginAction?.DisplayName} {argPluginAction?.Identifier}");
            // A single task carries all the selected files.
            var task = new FileHandlingPluginTask(Guid.NewGuid(), argPluginAction, argFiles);
            return new[] { task };
        }

        PluginActionOpenWithResult IOpenWithPlugin.StartOpenWithTask(FileHandlingPluginTask argTask, ReportProgress argProgress)
        {
            Console.Out.WriteLine($"StartOpenWithTask {argTask?.Identifier} {argTask?.PluginAction?.DisplayName} {argTask?.PluginAction?.Identifier}");
            var identifier = argTask?.PluginAction?.Identifier;
            // A null task, a null action or an empty identifier all end up here.
            if (string.IsNullOrEmpty(identifier))
            {
                throw new ArgumentException("Cannot parse application path", "Identifier");
            }

            Console.Out.WriteLine($"Trying to start application {identifier}");
            var success = true;
            // For a cached program, each file is passed to Invoke on a new thread set to STA. Join
            // blocks the caller until every file has been handed over. Because success is AND-ed,
            // one failed file makes the whole result false.
            if (m_assocCache.TryGetValue(identifier, out var app))
            {
                var staThread = new Thread(() =>
                {
                    foreach (var file in argTask.Files)
                    {
                        success &= app.Invoke(file);
                    }
                });
                staThread.SetApartmentState(ApartmentState.STA);
                staThread.Start();
                staThread.Join();
            }
            else
            {
                // An identifier not found in the cache is treated as an executable path, and each
                // file starts its own process.
                foreach (var file in argTask.Files)
                {
                    success &= OpenWithCustomProgram(identifier, file);
                }
            }

            return new PluginActionOpenWithResult(success);
        }
        #endregion IOpenWithPlugin

        #region ISettingsPlugin

        public IEnumerable<ElementsGroup> GetSettings()
        {
            // Only the default programs are listed, not programs found later for unknown
            // extensions.
            var uiElements = GenerateUiElements(m_defaultAssocs);
            if (uiElements == null
                || !uiElements.Any())
                return new List<ElementsGroup>();

            var openWithList = new MultipleListItem("OpenWithProgramsList", I18N.BUILT_IN_OPEN_WITH_ALLOWED_APPS, uiElements) { HasSearchField = true };
            // Sets which options start out checked, based on the stored map.
            ApplyStoredSettingsForListOptions(openWithList);

            var groupElements = new ElementsGroup("FirstGroup", string.Empty, new Element[] { openWithList });
            return new List<ElementsGroup>() { groupElements };
        }

        #region PRIVATE FUNCTION BODY

        private static bool OpenWithCustomProgram([NotNull] string argExecutablePath, [NotNull] string argFileName)
        {
            try
            {
                // The file is wrapped in quotes so that a path containing spaces stays a single
                // argument. True means only that Process.Start did not throw.
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = argExecutablePath,
                    Arguments = "\"" + argFileName + "\"",
                    WorkingDirectory = Path.GetDirectoryName(argFileName)
                };
                Process.Start(processStartInfo);
                return true;
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("Exception Autoopen Processed variant - " + ex);
                return false;
            }
        }

        private void ApplyStoredSettingsForListOptions(MultipleListItem argListItem)
        {
            // Default: Enable all options
            var values = new List<ListOption>();
            foreach (var option in argListItem.Options)
            {
                // Here a missing Id counts as checked. Example: a program with no stored entry
                // appears selected in the list, while one stored as false does not.
                var notFound = !m_enabledApps.TryGetValue(option.Id.ToLowerInvariant(), out var enabled);
                if (notFound || enabled) values.Add(option);
            }
            argListItem.Values = values;
        }

        private static List<ListOption> GenerateUiElements([NotNull] IEnumerable<AssociatedProgram> argApplications)
        {
            var options = new List<ListOption>();

            foreach (var application in argApplications)
            {
                var option = new ListOption(application.Id, application.Name)
                {
                    Image = GetAssociatedIconFromPath(application)
                };
                options.Add(option);
            }

            return options;
        }
        #endregion PRIVATE FUNCTION BODY

        public bool UpdateSettings(string argKey, object argValue)
        {
            // Expects the checked option Ids as a string array, and any other value changes
            // nothing. Every known key is first set to false and then each listed Id to true.
            // Example: {a: true, b: true} with ["B"] becomes {a: false, b: true}. Both paths
            // return false.
            if (!(argValue is string[] newItems)) return false;
            foreach (var key in m_enabledApps.Keys.ToList())
            {
                m_enabledApps[key] = false;
            }
            foreach (var item in newItems)
            {
                m_enabledApps[item.ToLowerInvariant()] = true;
            }

            SaveItemsToSettingFile(m_enabledApps);
            return false;
        }

        private IDictionary<string, bool> LoadItemsFromSettingsFile()
        {
            // With no file, or XML that fails to deserialize, the list stays empty and every
            // program is then treated as unknown.
            var enabled = new List<KeyValueSerializable<string, bool>>();
            if (File.Exists(PluginSettingsFilePath))
            {
                using (var fs = File.OpenRead(PluginSettingsFilePath))
                {
                    try
                    {
                        enabled.AddRange((List<KeyValueSerializable<string, bool>>)m_settingSerializer.Deserialize(fs));
                    }
                    catch (Exception ex)
                    {
                        Console.Out.WriteLine($"Built in plugin setting file was not deserialized: {ex.Message}");
                    }
                }
            }
            // Keys are matched case-sensitively, so entries rely on the lowercased Ids written by
            // UpdateSettings.
            return enabled.ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        private void SaveItemsToSettingFile(IDictionary<string, bool> argEnabledItems)
        {
            var serializableItems = argEnabledItems.Select(item => new
                KeyValueSerializable<string, bool>
                { Key = item.Key, Value = item.Value }).ToList();
            if (File.Exists(PluginSettingsFilePath))
            {
                try
                {
                    // The file is deleted first because OpenWrite does not truncate. A shorter
                    // document written over a longer one would otherwise leave old trailing bytes.
                    File.Delete(PluginSettingsFilePath);
                }
                catch (Exception ex)
                {
                    Console.Out.WriteLine($"Built in plugin setting file was not saved correctly: {ex.Message}");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(PluginSettingsFilePath));
            using (var fileStream = File.OpenWrite(PluginSettingsFilePath))
            {
                try
                {
                    m_settingSerializer.Serialize(fileStream, serializableItems);
                }
                catch (Exception ex)
                {
                    Console.Out.WriteLine($"Built in plugin setting file was not serialized correctly: {ex.Message}");
                }
            }
        }

        public bool HandleEvent(SettingsEvent argSettingsEvent, Item argItem)
        {
            // Reports every settings event as handled without acting on it.
            return true;
        }

        #endregion ISettingsPlugin
    }
}
