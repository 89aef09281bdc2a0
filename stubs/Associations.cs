/*
 * Stands in for the host application's native associations utility, which can't be had here: a
 * small working replacement that finds the programs linked to an extension on this OS from the
 * freedesktop data (mime/globs2 and applications/*.desktop under the XDG data folders).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace P1.C1.Framework.Native
{
    public class AssociationsUtility
    {
        public List<AssociatedProgram> GetAssociatedExecutables(string argExtension)
        {
            var glob = "*." + argExtension.TrimStart('.').ToLowerInvariant();
            var dataDirs = DataDirs();
            // Each globs2 line is weight:type:glob[:flags].
            var types = new HashSet<string>(dataDirs
                .Select(dir => Path.Combine(dir, "mime", "globs2"))
                .Where(File.Exists)
                .SelectMany(File.ReadAllLines)
                .Select(line => line.Split(':'))
                .Where(parts => parts.Length >= 3 && parts[2].ToLowerInvariant() == glob)
                .Select(parts => parts[1]));

            var programs = new List<AssociatedProgram>();
            foreach (var dir in dataDirs.Select(dir => Path.Combine(dir, "applications")).Where(Directory.Exists))
            {
                foreach (var file in Directory.GetFiles(dir, "*.desktop"))
                {
                    var entry = ReadEntry(file);
                    entry.TryGetValue("MimeType", out var mimeTypes);
                    // The first folder that holds a desktop file name hides it in the later ones.
                    if (programs.Any(p => p.Id == Path.GetFileName(file))
                        || !(mimeTypes ?? "").Split(';').Any(types.Contains))
                    {
                        continue;
                    }

                    entry.TryGetValue("Name", out var name);
                    entry.TryGetValue("Exec", out var exec);
                    entry.TryGetValue("Icon", out var icon);
                    programs.Add(new AssociatedProgram(Path.GetFileName(file), name, exec, icon));
                }
            }
            return programs;
        }

        private static List<string> DataDirs()
        {
            var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            var dirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
            var list = new List<string>
            {
                string.IsNullOrEmpty(home) ? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".local", "share") : home
            };
            list.AddRange((string.IsNullOrEmpty(dirs) ? "/usr/local/share:/usr/share" : dirs).Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries));
            return list;
        }

        // Keeps the first value of each key: the [Desktop Entry] group comes before any action group.
        private static Dictionary<string, string> ReadEntry(string argPath)
        {
            var entry = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(argPath))
            {
                var equals = line.IndexOf('=');
                var key = equals > 0 ? line.Substring(0, equals).Trim() : null;
                if (key != null && !entry.ContainsKey(key))
                {
                    entry[key] = line.Substring(equals + 1).Trim();
                }
            }
            return entry;
        }
    }

    public class AssociatedProgram : IDisposable
    {
        private readonly string m_exec;
        private readonly string m_icon;

        public AssociatedProgram(string argId, string argName, string argExec, string argIcon)
        {
            Id = argId;
            Name = argName;
            m_exec = argExec ?? "";
            m_icon = argIcon;
        }

        public string Id { get; }
        public string Name { get; }

        public string GetIconPath()
        {
            return !string.IsNullOrEmpty(m_icon) && Path.IsPathRooted(m_icon) ? m_icon : null;
        }

        public bool Invoke(string argFile)
        {
            // %f %F %u %U become the file, %% a percent sign, and other field codes are dropped.
            var command = Regex.Replace(m_exec, "%(.)", m =>
                "fFuU".Contains(m.Groups[1].Value) ? "\"" + argFile + "\"" : m.Groups[1].Value == "%" ? "%" : "");
            var parts = Regex.Match(command, "^\\s*(?:\"([^\"]*)\"|(\\S+))\\s*(.*)$", RegexOptions.Singleline);
            if (!parts.Success)
            {
                return false;
            }

            try
            {
                var startInfo = new ProcessStartInfo(parts.Groups[1].Success ? parts.Groups[1].Value : parts.Groups[2].Value, parts.Groups[3].Value)
                {
                    UseShellExecute = false
                };
                using (Process.Start(startInfo))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("Cannot start " + Id + ": " + ex.Message);
                return false;
            }
        }

        public void Dispose()
        {
        }
    }
}
