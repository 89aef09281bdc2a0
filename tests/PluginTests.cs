/*
 * Drives the plug-in through its SDK interfaces inside a throwaway sandbox. Each test instance
 * gets a temporary root holding an XDG data folder with a globs2 file that maps jpg and png to
 * image types. It also holds two desktop files whose Exec runs a shell script that logs its
 * arguments. LocalAppData and both XDG variables are pointed at that root, and Dispose deletes it.
 * Saved settings are checked by finding the XML file under the root, and launches by polling the
 * log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using PhaseOne.Plugin;
using Xunit;

// The plug-in and the associations utility read process-wide environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BuiltInOpenWithPlugin.Tests
{
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so a fresh GUID gives each test its own sandbox.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string m_log;
        private readonly string m_script;

        public PluginTests()
        {
            m_log = Path.Combine(m_root, "log.txt");
            m_script = Path.Combine(m_root, "record.sh");
            Directory.CreateDirectory(Path.Combine(m_root, "xdg", "mime"));
            Directory.CreateDirectory(Path.Combine(m_root, "xdg", "applications"));
            File.WriteAllText(Path.Combine(m_root, "xdg", "mime", "globs2"), "50:image/jpeg:*.jpg\n50:image/png:*.png\n");
            // Each run of the script appends its arguments as one line to m_log, so the log has
            // one line per launch.
            File.WriteAllText(m_script, "#!/bin/sh\necho \"$*\" >> '" + m_log + "'\n");
            // The launch tests start the script directly, so it must be executable before any test
            // runs; this needs a Unix chmod.
            Process.Start("chmod", "+x " + m_script).WaitForExit();
            WriteDesktopFile("viewer.desktop", "Viewer", "viewer %f", "image/jpeg;");
            // The file name is capitalized, yet the expected settings use "editor.desktop". The
            // tests thereby require the plug-in to store ids lower-cased.
            WriteDesktopFile("Editor.desktop", "Editor", "editor %U", "image/png;");
            // SettingsFile searches the whole root, so the tests rely on the plug-in writing its
            // settings below this folder.
            Environment.SetEnvironmentVariable("LocalAppData", Path.Combine(m_root, "local"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(m_root, "xdg"));
            Environment.SetEnvironmentVariable("XDG_DATA_DIRS", Path.Combine(m_root, "xdg"));
        }

        public void Dispose()
        {
            Directory.Delete(m_root, true);
        }

        private void WriteDesktopFile(string argName, string argTitle, string argArguments, string argMimeTypes)
        {
            File.WriteAllText(Path.Combine(m_root, "xdg", "applications", argName),
                $"[Desktop Entry]\nName={argTitle}\nExec={m_script} {argArguments}\nMimeType={argMimeTypes}\n");
        }

        /// <summary>
        /// Gives null while no settings file exists yet, and throws if the search finds more than
        /// one.
        /// </summary>
        private string SettingsFile =>
            Directory.GetFiles(m_root, "BuiltInOpenWithPluginSettings.xml", SearchOption.AllDirectories).SingleOrDefault();

        /// <summary>
        /// Reads each child of the XML root as a Key/Value pair; bool.Parse accepts only true/false
        /// text.
        /// </summary>
        private Dictionary<string, bool> SavedSettings() =>
            XDocument.Load(SettingsFile).Root.Elements()
                .ToDictionary(e => e.Element("Key").Value, e => bool.Parse(e.Element("Value").Value));

        private string[] WaitForLog(int argLines)
        {
            // Started programs are not awaited, so this polls up to 100 times at 50 ms, about five
            // seconds. It then returns whatever lines exist, or none, so a slow launch fails an
            // assertion instead of hanging.
            for (var i = 0; i < 100 && (!File.Exists(m_log) || File.ReadAllLines(m_log).Length < argLines); i++)
            {
                Thread.Sleep(50);
            }
            return File.Exists(m_log) ? File.ReadAllLines(m_log) : new string[0];
        }

        private static PluginActionOpenWithResult Open(string argIdentifier, params string[] argFiles)
        {
            var plugin = new BuiltInOpenWithPlugin();
            // Single() also checks that GetTasks makes exactly one task.
            var task = ((IFileHandlingPlugin)plugin).GetTasks(new PluginAction("name", argIdentifier), argFiles).Single();
            return ((IOpenWithPlugin)plugin).StartOpenWithTask(task, p => { });
        }

        [Fact]
        public void ConstructorLoadsStoredEntriesAndAddsTheDefaultPrograms()
        {
            ((ISettingsPlugin)new BuiltInOpenWithPlugin()).UpdateSettings("list", new string[0]);
            // Replaces the file that the first plug-in wrote with a single disabled entry; the
            // next constructor loads it.
            File.WriteAllText(SettingsFile, "<ArrayOfKeyValueSerializableOfStringBoolean><KeyValueSerializableOfStringBoolean>"
                + "<Key>stored.desktop</Key><Value>false</Value></KeyValueSerializableOfStringBoolean></ArrayOfKeyValueSerializableOfStringBoolean>");

            ((ISettingsPlugin)new BuiltInOpenWithPlugin()).UpdateSettings("list", new[] { "viewer.desktop" });

            // The stored id is kept although no desktop file provides it. Viewer becomes enabled,
            // and editor is added as disabled.
            Assert.Equal(new Dictionary<string, bool> { ["stored.desktop"] = false, ["viewer.desktop"] = true, ["editor.desktop"] = false },
                SavedSettings());
        }

        [Fact]
        public void ConstructorIgnoresASettingsFileThatIsNotXml()
        {
            ((ISettingsPlugin)new BuiltInOpenWithPlugin()).UpdateSettings("list", new string[0]);
            // Unreadable content must not stop the next plug-in: it starts over from the
            // discovered programs.
            File.WriteAllText(SettingsFile, "not xml");

            ((ISettingsPlugin)new BuiltInOpenWithPlugin()).UpdateSettings("list", new[] { "editor.desktop" });

            Assert.Equal(new Dictionary<string, bool> { ["viewer.desktop"] = false, ["editor.desktop"] = true }, SavedSettings());
        }

        [Fact]
        public void UpdateSettingsSavesTheGivenIdsOnlyForAStringArray()
        {
            var plugin = (ISettingsPlugin)new BuiltInOpenWithPlugin();

            // A single string is not a string array, so UpdateSettings returns false and writes no
            // file.
            Assert.False(plugin.UpdateSettings("list", "viewer.desktop"));
            Assert.Null(SettingsFile);

            plugin.UpdateSettings("list", new[] { "VIEWER.desktop" });
            Assert.Equal(new Dictionary<string, bool> { ["viewer.desktop"] = true, ["editor.desktop"] = false }, SavedSettings());
        }

        [Fact]
        public void GetTasksMakesOneTaskWithTheActionAndAllFiles()
        {
            var action = new PluginAction("Viewer", "viewer.desktop");
            var files = new[] { "a.jpg", "b.png" };

            var task = ((IFileHandlingPlugin)new BuiltInOpenWithPlugin()).GetTasks(action, files).Single();

            Assert.Same(action, task.PluginAction);
            Assert.Equal(files, task.Files);
        }

        [Fact]
        public void StartOpenWithTaskHandsEachFileToAListedProgram()
        {
            Assert.True(Open("viewer.desktop", "/photos/a.jpg", "/photos/b.jpg").Success);

            // Each file gets its own launch with %f replaced by the path. The processes can finish
            // in any order, so the log lines are sorted before comparing.
            Assert.Equal(new[] { "viewer /photos/a.jpg", "viewer /photos/b.jpg" }, WaitForLog(2).OrderBy(l => l));
        }

        [Fact]
        public void StartOpenWithTaskStartsAProgramGivenByPath()
        {
            var file = Path.Combine(m_root, "my photo.jpg");
            // The identifier here is an executable path, not a desktop id, and the logged line
            // must equal the file path.
            Assert.True(Open(m_script, file).Success);
            Assert.Equal(new[] { file }, WaitForLog(1));

            // A path that does not exist reports failure rather than throwing.
            Assert.False(Open(Path.Combine(m_root, "missing"), file).Success);
        }

        [Fact]
        public void StartOpenWithTaskThrowsWithoutAnIdentifier()
        {
            Assert.Throws<ArgumentException>(() => Open(null, "/photos/a.jpg"));
        }

        [Fact]
        public void HandleEventReportsTheEventHandled()
        {
            Assert.True(((ISettingsPlugin)new BuiltInOpenWithPlugin()).HandleEvent(new SettingsEvent(), new Item()));
        }
    }
}
