/*
 * A short example host: does the host application's part and no more. It creates the plug-in and
 * calls it through the SDK interfaces, as its arguments say.
 */
using System;
using System.IO;
using System.Linq;
using PhaseOne.Plugin;

namespace ExampleHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var plugin = new BuiltInOpenWithPlugin.BuiltInOpenWithPlugin();
            // rest holds the arguments after the command word. For "open", its first element is
            // the action identifier and the remaining elements are the files.
            var rest = args.Skip(1).ToArray();
            switch (args.FirstOrDefault())
            {
                case "menu":
                    // Counts files per lower-cased extension for GetOpenWithActions. For example,
                    // "a.JPG b.jpg c.png" gives .jpg → 2 and .png → 1.
                    var info = rest.GroupBy(f => Path.GetExtension(f).ToLowerInvariant()).ToDictionary(g => g.Key, g => g.Count());
                    // The role passed is the zero value of OpenWithPluginRole. Each action prints
                    // as its display name and identifier, separated by a tab.
                    foreach (var action in ((IOpenWithPlugin)plugin).GetOpenWithActions(info, default(OpenWithPluginRole)))
                    {
                        Console.WriteLine($"{action.DisplayName}\t{action.Identifier}");
                    }
                    return 0;
                case "settings":
                    // Flattens every settings group and keeps only the multiple-choice lists. An
                    // option is marked [x] when it is also in that list's Values.
                    foreach (var list in ((ISettingsPlugin)plugin).GetSettings().SelectMany(g => g.Elements).OfType<MultipleListItem>())
                    {
                        foreach (var option in list.Options)
                        {
                            Console.WriteLine($"[{(list.Values.Contains(option) ? "x" : " ")}] {option.Id}\t{option.Name}");
                        }
                    }
                    return 0;
                case "enable":
                    // The ids go in as a string array, the only value type the tests show being
                    // saved. The printed bool is UpdateSettings' result.
                    Console.WriteLine(((ISettingsPlugin)plugin).UpdateSettings("OpenWithProgramsList", rest));
                    return 0;
                // The when-guard sends an "open" with no identifier to the usage branch.
                case "open" when rest.Length > 0:
                    var openWith = (IOpenWithPlugin)plugin;
                    var success = true;
                    // The identifier doubles as the action's display name. Because &= always
                    // evaluates its right side, the remaining tasks still start after one fails,
                    // and any failure gives exit code 1.
                    foreach (var task in ((IFileHandlingPlugin)plugin).GetTasks(new PluginAction(rest[0], rest[0]), rest.Skip(1).ToArray()))
                    {
                        success &= openWith.StartOpenWithTask(task, progress => { }).Success;
                    }
                    Console.WriteLine(success ? "success" : "failure");
                    return success ? 0 : 1;
                case "event":
                    Console.WriteLine(((ISettingsPlugin)plugin).HandleEvent(new SettingsEvent(), new Item()));
                    return 0;
                default:
                    // Exit code 2 marks a usage error, apart from 1 for a failed open.
                    Console.Error.WriteLine("usage: ExampleHost.exe menu FILE... | settings | enable ID... | open ID FILE... | event");
                    return 2;
            }
        }
    }
}
