// Capture One's part, and no more: builds a selection from the command line and calls the
// plug-in the way Capture One does.
// Usage: Example <menu|settings|edit|quick|raw|publish> <catalog folder> <files...> [name=value...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PhaseOne.Plugin;

namespace TorleTo.Example
{
    /// <summary>
    /// Drives one plug-in instance through the calls in a fixed order: menu, processing settings,
    /// settings dialogue, validation, then one run per returned task. Exit code 0 means success, 1
    /// means the plug-in raised a PluginException while running tasks, and 2 means the usage text
    /// was printed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the command is null, so the identifier is null too and the usage
            // check rejects the call.
            var command = args.FirstOrDefault();
            // The settings command shows and stores the settings of the edit action.
            var identifier = command == "settings" || command == "edit" ? TorleTo.ActionIdentifier
                : command == "quick" ? TorleTo.QuickActionIdentifier
                : command == "raw" ? TorleTo.RawActionIdentifier
                : command == "publish" ? TorleTo.PublishActionIdentifier : null;
            // Every command, menu included, needs a catalog folder, so "Example menu" alone prints
            // usage and returns 2.
            if (args.Length < 2 || (identifier == null && command != "menu"))
            {
                Console.Error.WriteLine("Usage: Example <menu|settings|edit|quick|raw|publish> <catalog folder> <files...> [name=value...]");
                return 2;
            }
            var catalog = Path.GetFullPath(args[1]);
            // Any argument containing '=' becomes a setting rather than a file. The key is the
            // text before the first '=', so "a=b=c" gives key "a" and value "b=c". A name given
            // twice makes ToDictionary throw.
            var files = args.Skip(2).Where(a => !a.Contains("=")).Select(Path.GetFullPath).ToList();
            var values = args.Skip(2).Where(a => a.Contains("="))
                .ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => (object)a.Substring(a.IndexOf('=') + 1));

            var plugin = new TorleTo();
            // The menu counts the selection by extension.
            var counts = files.GroupBy(f => Path.GetExtension(f).TrimStart('.'), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count());
            // Editing actions are offered from per-extension counts, and publishing actions from
            // the total file count. For "x.NEF y.nef z.jpg" the counts are NEF:2 and jpg:1,
            // because the group key keeps the casing of the first file seen.
            var menu = plugin.GetEditingActions(counts).Concat(plugin.GetPublishingActions(files.Count)).ToList();
            Console.WriteLine("Menu:");
            foreach (var item in menu) Console.WriteLine("  " + item.Name + " (" + item.Identifier + ")");
            // The menu command stops once the menu is listed.
            if (command == "menu") return 0;

            // An action the menu does not offer for this selection is still tried, as a stale
            // menu in Capture One would.
            var action = menu.FirstOrDefault(a => a.Identifier == identifier) ?? new PluginAction(command, identifier);

            Console.WriteLine("Processing settings:");
            foreach (var setting in plugin.GetProcessingSettingsForAction(action))
                Console.WriteLine("  " + setting.Key + " = " + Show(setting.Value));
            Console.WriteLine("  visibility = " + plugin.GetProcessingSettingsVisibilityForAction(action));
            // The values from the command line are passed in here, so the dialogue is built with
            // what the user entered.
            foreach (var group in plugin.GetSettings(action, values))
            {
                Console.WriteLine("Settings: " + group.Name + " (" + group.Id + ")");
                foreach (var element in group.Elements) Console.WriteLine("  " + Show(element));
            }
            // Capture One validates the dialogue only when the user filled it in; otherwise the
            // task runs without settings.
            if (values.Count > 0) plugin.ValidateSettings(action, values);
            // The settings command stops after validation and before any task is run.
            if (command == "settings") return 0;

            try
            {
                // Every task gets the same settings dictionary and a fresh environment that holds
                // only the catalog path.
                foreach (var task in plugin.GetTasks(action, files))
                {
                    task.Settings = values;
                    task.Environment = new Dictionary<PluginTaskEnvironmentKey, string>
                    {
                        [PluginTaskEnvironmentKey.PathServerCatalog] = catalog
                    };
                    // The callback prints each step and returns false on every call.
                    ReportProgress progress = (done, total, text) =>
                    {
                        Console.WriteLine("Progress " + done + "/" + total + ": " + text);
                        return false;
                    };
                    // Only the publish identifier takes the publishing path; every other
                    // identifier runs as an editing task.
                    if (identifier == TorleTo.PublishActionIdentifier)
                    {
                        var published = plugin.StartPublishingTask(task, progress);
                        Console.WriteLine(published.Message);
                        // Folder is a Uri, so LocalPath prints it as a file-system path.
                        Console.WriteLine("Folder: " + published.Folder.LocalPath);
                    }
                    else
                    {
                        foreach (var file in plugin.StartEditingTask(task, progress).Files)
                            Console.WriteLine("Import: " + file);
                    }
                }
            }
            catch (PluginException ex)
            {
                // Only PluginException is caught, and only while tasks are fetched and run.
                Console.WriteLine(ex.Message);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Formats dialogue items and setting values for the console.
        /// </summary>
        private static string Show(object value)
        {
            switch (value)
            {
                case LabelItem label: return "label " + label.Id + ": " + label.Value;
                case TextItem text: return "text " + text.Id + " = " + text.Value + " (" + text.InformativeText + ")";
                case ListItem list: return "list " + list.Id + " = " + list.Value?.Id + " of "
                    + string.Join(", ", list.Options.Select(o => o.Id + ": " + o.Name)) + " (" + list.InformativeText + ")";
                // The folder value is formatted through Show again, so a string value prints as it
                // stands.
                case FileItem folder: return "folder " + folder.Id + " = " + Show(folder.Value)
                    + ", placeholder " + folder.Placeholder + " (" + folder.InformativeText + ")";
                case string s: return s;
                // This case must stay after the string case, because a string is enumerable and
                // would otherwise print as a list of characters.
                case System.Collections.IEnumerable list: return "[" + string.Join(", ", list.Cast<object>()) + "]";
                // Convert.ToString turns null into an empty string.
                default: return Convert.ToString(value);
            }
        }
    }
}
