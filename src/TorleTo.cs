/*
 * Connects an external photo editor to the host's editing, publishing and settings interfaces. The
 * editing and quick actions pass files, one task per folder, to an EditingHandOff that launches
 * the editor and returns the result files. The RAW action resolves the original files through
 * RawRoute and runs a RawHandOff. Publishing renders a whole batch into one folder. The name
 * suffix, publish folder and reopen choice come from the task's settings, or else from values
 * ValidateSettings saved under the current user's registry. Handoff failures reach the host as
 * PluginException carrying the handoff's message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PhaseOne.Plugin;
using Microsoft.Win32;
using PO = PhaseOne.Plugin.ProcessSettings;

namespace TorleTo
{
    public class TorleTo : IEditingPlugin, IFileHandlingPlugin, IPublishingPlugin, IActionSettings, IVariantProcessing
    {
        public const string ActionIdentifier = "com.cymetor.radiant.captureone.edit";
        public const string PublishActionIdentifier = "com.cymetor.radiant.captureone.publish";
        public const string ActionName = "Radiant Photo";
        public const string QuickActionIdentifier = "com.cymetor.radiant.captureone.quick";
        public const string QuickActionName = "Radiant Photo Quick Look";
        public const string RawActionIdentifier = "com.cymetor.radiant.captureone.raw";
        public const string RawActionName = "Radiant Raw";
        /// <summary>
        /// The four actions are separate instances; the host tells them apart only by Identifier,
        /// which every dispatch below compares.
        /// </summary>
        private readonly PluginAction action = new PluginAction(ActionName, ActionIdentifier);
        private readonly PluginAction quickAction = new PluginAction(QuickActionName, QuickActionIdentifier);
        private readonly PluginAction rawAction = new PluginAction(RawActionName, RawActionIdentifier);
        /// <summary>
        /// Shares its display name with the editing action, so only PublishActionIdentifier
        /// separates publishing from editing.
        /// </summary>
        private readonly PluginAction publishAction = new PluginAction(ActionName, PublishActionIdentifier);
        /// <summary>
        /// Each action's last choices are stored in a subkey named by appending the action
        /// identifier to this path.
        /// </summary>
        private const string SettingsKey = @"Software\CymeTor\Radiant Photo\CaptureOnePlugin";

        // The id suffix of each setting's label (see Titled).
        private const string TitleSuffix = ".title";

        // Lists a folder's files; used by the RAW route.
        public Func<string, IEnumerable<string>> FolderFiles { get; set; }

        /// <summary>
        /// Called each time a publish folder is needed and none is set; it also supplies the
        /// placeholder and initial directory in the settings dialogue.
        /// </summary>
        public Func<string> DefaultPublishFolder { get; set; } = HandOff.DefaultPublishFolder;

        /// <summary>
        /// A factory, so every editing or publishing task builds a fresh handoff with the job
        /// folder under roaming application data, the results folder under local application data,
        /// and LaunchRadiant as its launcher.
        /// </summary>
        public Func<EditingHandOff> MakeHandOff { get; set; } = () => new EditingHandOff
        {
            JobsFolder = HandOff.JobsFolder(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)),
            Launch = LaunchRadiant,
            ReopenStore = ReopenStore.Local(),
            ResultsFolder = HandOff.ResultsFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
        };

        /// <summary>
        /// Builds the RAW handoff, which works in a folder under roaming application data and is
        /// given this assembly's own location.
        /// </summary>
        public Func<RawHandOff> MakeRawHandOff { get; set; } = () => new RawHandOff
        {
            Folder = RawRoute.Folder(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)),
            PluginPath = typeof(TorleTo).Assembly.Location
        };

        /// <summary>
        /// Null-safe, so callers can pass an action the host may leave unset.
        /// </summary>
        private static bool IsRaw(PluginAction a) => a != null && a.Identifier == RawActionIdentifier;

        /// <summary>
        /// Covers only the editing and quick actions; RAW and publishing are routed separately, so
        /// they return false here.
        /// </summary>
        private static bool IsOurs(PluginAction a) => a != null && (a.Identifier == ActionIdentifier || a.Identifier == QuickActionIdentifier);

        /// <summary>
        /// Writes each of the three settings, or deletes its value when it is absent or of an
        /// unusable type, so a cleared setting does not come back from an older save.
        /// </summary>
        private static void SaveSettings(PluginAction action, IDictionary<string, object> settings)
        {
            if (action == null || settings == null) return;
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey + @"\" + action.Identifier))
                {
                    if (key == null) return;
                    settings.TryGetValue("nameSuffix", out var suffix);
                    settings.TryGetValue("publishFolder", out var folder);
                    settings.TryGetValue("reopenResults", out var reopen);
                    // A folder selector can hand back a single string or a list; only the first
                    // path of a list is kept.
                    var folderText = (folder as string) ?? (folder as IEnumerable<string>)?.FirstOrDefault();
                    var reopenId = OptionId(reopen);
                    if (suffix is string s) key.SetValue("nameSuffix", s);
                    else key.DeleteValue("nameSuffix", false);
                    if (folderText != null) key.SetValue("publishFolder", folderText);
                    else key.DeleteValue("publishFolder", false);
                    if (reopenId != null) key.SetValue("reopenResults", reopenId);
                    else key.DeleteValue("reopenResults", false);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException)
            {
                // Losing persistence is not worth breaking the settings dialogue.
            }
        }
        // Capture One's settings arrive with the task only if the template saved
        // them; a job without them falls back to the last values the user chose
        // on this machine.
        private static IDictionary<string, object> TaskSettings(PluginTask task)
        {
            // A null Settings dictionary is treated as empty, which sends the lookup to the
            // registry.
            var settings = task.Settings ?? new Dictionary<string, object>();
            // If any one of the three keys is present, the task's settings are used as they are,
            // even with the other two missing.
            if (settings.ContainsKey("nameSuffix") || settings.ContainsKey("publishFolder") || settings.ContainsKey("reopenResults")) return settings;
            var stored = new Dictionary<string, object>();
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey + @"\" + task.PluginAction.Identifier))
                {
                    if (key?.GetValue("nameSuffix") is string suffix) stored["nameSuffix"] = suffix;
                    if (key?.GetValue("publishFolder") is string folder) stored["publishFolder"] = folder;
                    if (key?.GetValue("reopenResults") is string reopen) stored["reopenResults"] = reopen;
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException)
            {
                // An unreadable key is just no stored setting; the job still works.
            }
            // With nothing stored, the task's own possibly empty dictionary is returned, so
            // callers always get a non-null dictionary.
            return stored.Count > 0 ? stored : settings;
        }

        /// <summary>
        /// Reduces a choice to its id: a ListOption gives its Id, a string is itself, and a string
        /// list gives its first item. For example, new[] { "a", "b" } gives "a", while null or any
        /// other type gives null.
        /// </summary>
        private static string OptionId(object value)
            => (value as ListOption)?.Id
               ?? (value as string ?? (value as IEnumerable<string>)?.FirstOrDefault());

        /// <summary>
        /// Actions are offered only when the counts in argInfo add up to more than zero; for
        /// example, { "x": 0 } yields no actions. The RAW action is added only when RawRoute.Offers
        /// accepts the counts.
        /// </summary>
        public IEnumerable<PluginAction> GetEditingActions(IDictionary<string, int> argInfo)
        {
            var inCatalogue = argInfo != null && argInfo.Values.Sum() > 0;
            if (!inCatalogue) return new PluginAction[] { };

            return RawRoute.Offers(argInfo) ? new[] { action, quickAction, rawAction }
                                            : new[] { action, quickAction };
        }

        public IEnumerable<FileHandlingPluginTask> GetTasks(PluginAction argPluginAction, IEnumerable<string> argFiles)
        {
            var files = argFiles != null ? argFiles.ToList() : new List<string>();
            // A null or empty file list yields no tasks for every action.
            if (files.Count == 0) return new FileHandlingPluginTask[] { };
            // Publishing renders the batch in one engine run, so it is one task.
            if (argPluginAction?.Identifier == PublishActionIdentifier)
                return new[] { new FileHandlingPluginTask(Guid.NewGuid(), argPluginAction, files) };
            // RAW is one task like publishing.
            if (IsRaw(argPluginAction)) return new[] { new FileHandlingPluginTask(Guid.NewGuid(), argPluginAction, files) };
            // An action that is neither publishing, RAW, editing nor quick gets no tasks rather
            // than an error.
            if (!IsOurs(argPluginAction)) return new FileHandlingPluginTask[] { };

            // One task per folder, so a multi-folder selection opens one Radiant
            // window per folder rather than piling everything into the first.
            return HandOff.FilesByFolder(files)
                .Select(group => new FileHandlingPluginTask(Guid.NewGuid(), argPluginAction, group))
                .ToList();
        }

        /// <summary>
        /// RAW tasks branch off first; any other action that is not editing or quick is refused
        /// with a PluginException.
        /// </summary>
        public PluginActionImageResult StartEditingTask(FileHandlingPluginTask argPluginTask, ReportProgress argProgress)
        {
            if (IsRaw(argPluginTask.PluginAction)) return StartRawEditing(argPluginTask, argProgress);
            if (!IsOurs(argPluginTask.PluginAction))
                throw new PluginException(UnknownAction());
            string catalogPath = null;
            // The catalogue path stays null when the task has no environment or no such entry, and
            // the handoff gets null.
            argPluginTask.Environment?.TryGetValue(PluginTaskEnvironmentKey.PathServerCatalog, out catalogPath);
            string[] results;
            try
            {
                var handOff = MakeHandOff();
                // The quick action differs from the main editing action only through this flag.
                handOff.Quick = argPluginTask.PluginAction.Identifier == QuickActionIdentifier;
                results = handOff.Run(argPluginTask.Files.ToList(), catalogPath, (done, total) => argProgress(done, total,
                        PluginText.Format("progress", "Editing in Radiant Photo ({0} of {1})", done, total)),
                    Suffix(argPluginTask),
                    reopen: Reopen(argPluginTask));
            }
            catch (HandOffException ex)
            {
                // The HandOffException is rewrapped so the host shows its message to the user.
                throw new PluginException(ex.Message);
            }
            return new PluginActionImageResult(results);
        }
        /// <summary>
        /// Reports zero of one with a waiting text before the work starts, and repeats that same
        /// report each time the RAW handoff invokes its callback, so progress never goes past zero.
        /// </summary>
        private PluginActionImageResult StartRawEditing(FileHandlingPluginTask task, ReportProgress progress)
        {
            string catalogPath = null;
            task.Environment?.TryGetValue(PluginTaskEnvironmentKey.PathServerCatalog, out catalogPath);
            var waiting = RawRoute.WaitingText();
            progress(0, 1, waiting);
            string[] results;
            try
            {
                // A task with null Files is treated as empty; FolderFiles is passed on as is and
                // is null unless the host has set it.
                var originals = RawRoute.Originals(task.Files ?? new List<string>(), catalogPath, FolderFiles);
                results = MakeRawHandOff().Run(originals, Suffix(task), () => progress(0, 1, waiting));
            }
            catch (HandOffException ex)
            {
                throw new PluginException(ex.Message);
            }
            return new PluginActionImageResult(results);
        }

        /// <summary>
        /// Each call reads TaskSettings again, so the registry may be read once for the suffix and
        /// again for the reopen choice.
        /// </summary>
        private static string Suffix(PluginTask task)
        {
            TaskSettings(task).TryGetValue("nameSuffix", out var suffix);
            return HandOff.NameSuffix(suffix);
        }

        /// <summary>
        /// The reopen setting may arrive as a ListOption, a string or a list; OptionId reduces it
        /// to an id before HandOff maps it to a choice.
        /// </summary>
        private static ReopenChoice Reopen(PluginTask task)
        {
            TaskSettings(task).TryGetValue("reopenResults", out var reopen);
            return HandOff.ReopenChoiceOf(OptionId(reopen));
        }

        private static string UnknownAction() => PluginText.Text("unknownAction", "Capture One asked for an action this plug-in does not have.");


        // Publishing renders the batch as 16-bit files in the chosen folder. The
        // folder rides the settings.
        public IEnumerable<PluginAction> GetPublishingActions(int argFilesAmount)
        {
            // A count of zero or less offers no publishing action.
            return argFilesAmount <= 0 ? new PluginAction[] { } : new[] { publishAction };
        }

        public PluginActionPublishResult StartPublishingTask(FileHandlingPluginTask argPluginTask, ReportProgress argProgress)
        {
            // Publishing accepts only its own identifier; any other action raises a
            // PluginException.
            if (argPluginTask.PluginAction.Identifier != PublishActionIdentifier)
                throw new PluginException(UnknownAction());
            var settingValues = TaskSettings(argPluginTask);
            // The folder comes from the task or the saved settings, and otherwise from
            // DefaultPublishFolder.
            var folder = HandOff.PublishFolder(settingValues) ?? DefaultPublishFolder();
            string[] rendered;
            try
            {
                // Created before the run so the editor has somewhere to write; an existing folder
                // is left as it is.
                Directory.CreateDirectory(folder);
                rendered = MakeHandOff().Run(argPluginTask.Files.ToList(), folder, (done, total) => argProgress(done, total,
                        PluginText.Format("publishProgress", "Rendering in Radiant Photo ({0} of {1})", done, total)),
                    publish: true,
                    suffix: Suffix(argPluginTask));
            }
            catch (HandOffException ex)
            {
                throw new PluginException(ex.Message);
            }
            // Nothing came back before Radiant Photo closed; do not report a render that did not happen.
            if (rendered.Length == 0) throw new PluginOperationCancelled();

            // The host is given the output folder as a Uri together with a localised count of
            // rendered files.
            return new PluginActionPublishResult(new Uri(folder),
                PluginText.Format("published", "Photos rendered by Radiant Photo: {0}", rendered.Length));
        }

        /// <summary>
        /// Builds a single group: the name suffix for every action, then the reopen list for the
        /// editing and quick actions only, then the folder selector for publishing only. Every
        /// control is preceded by its label.
        /// </summary>
        public IEnumerable<ElementsGroup> GetSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues)
        {
            object suffix = null;
            // A null current-values dictionary leaves the suffix null, and HandOff.NameSuffix
            // decides what the field then shows.
            argCurrentValues?.TryGetValue("nameSuffix", out suffix);
            var elements = new List<Element>();
            var text = new TextItem("nameSuffix", string.Empty)
            {
                Value = HandOff.NameSuffix(suffix),
                InformativeText = IsRaw(argAction)
                    ? PluginText.Text("rawNameSuffixInfo", "Added to the RAW's name for the file Radiant Raw returns, as in IMG_0001-Radiant.")
                    : PluginText.Text("nameSuffixInfo", "Added to the photo's name for the file Radiant Photo returns, as in IMG_0001-Radiant.")
            };
            elements.AddRange(Titled(text, PluginText.Text("nameSuffixTitle", "Name suffix")));

            // Only the editing actions offer the reopen choice.
            if (IsOurs(argAction))
            {
                object reopen = null;
                argCurrentValues?.TryGetValue("reopenResults", out reopen);
                var previous = new ListOption(HandOff.ReopenOptionId, PluginText.Text("reopenOption", "Reopen Previous Settings"));
                var startOver = new ListOption(HandOff.StartOverOptionId, PluginText.Text("startOverOption", "Start Over"));
                // Editing a Radiant Photo result starts from its own edit unless Start Over is picked.
                var reopenResults = new ListItem("reopenResults", string.Empty, new[] { previous, startOver })
                {
                    // Only a value that resolves to StartOver selects Start Over; a missing or
                    // unrecognised value shows Reopen Previous Settings.
                    Value = HandOff.ReopenChoiceOf(OptionId(reopen)) == ReopenChoice.StartOver ? startOver : previous,
                    InformativeText = PluginText.Text("reopenInfo",
                        "Reopen Previous Settings edits the photo the result was made from again, starting from that edit. Start Over edits the result as it is now, as a new edit.")
                };
                elements.AddRange(Titled(reopenResults, PluginText.Text("reopenTitle", "Editing a Radiant Photo result")));
            }

            if (argAction?.Identifier == PublishActionIdentifier)
            {
                // Resolved once so the dialogue can fall back to the default folder when nothing
                // is stored.
                var stored = HandOff.PublishFolder(argCurrentValues);
                var folder = new FileItem("publishFolder", string.Empty)
                {
                    IsFolderSelector = true,
                    AllowsMultipleSelections = false,
                    Value = StoredFolder(argCurrentValues),
                    InitialDirectory = stored ?? DefaultPublishFolder(),
                    Placeholder = DefaultPublishFolder(),
                    InformativeText = PluginText.Text("publishFolderInfo", "Where Radiant Photo writes the rendered files.")
                };
                elements.AddRange(Titled(folder, PluginText.Text("publishFolderTitle", "Folder")));
            }

            // The group id is the action identifier plus ".settings", using the main editing
            // identifier when the action is null. The title is the quick name, the RAW name or
            // otherwise the main action name.
            return new[] { new ElementsGroup((argAction?.Identifier ?? ActionIdentifier) + ".settings",
                argAction?.Identifier == QuickActionIdentifier ? QuickActionName
                    : (IsRaw(argAction) ? RawActionName : ActionName), elements.ToArray()) };
        }

        // Every value control is preceded by a labelled item whose id is the
        // control's id plus TitleSuffix.
        private static IEnumerable<Element> Titled(Item item, string title) => new Element[]
        {
            new LabelItem(item.Id + TitleSuffix, string.Empty) { Value = title },
            item
        };

        public bool UpdateSettings(PluginAction argAction, IDictionary<string, object> argCurrentValues, string argUpdatedKey, object argUpdatedValue)
        {
            // Nothing here reacts to individual changes.
            return false;
        }

        // A stored folder may come back as a single string or a one-item list,
        // depending on how Capture One round-tripped it.
        private static IEnumerable<string> StoredFolder(IDictionary<string, object> values)
        {
            object stored = null;
            values?.TryGetValue("publishFolder", out stored);
            // A missing value, or one that is neither a string nor a string sequence, gives null,
            // so the selector starts empty.
            return stored is string text ? new[] { text } : stored as IEnumerable<string>;
        }

        /// <summary>
        /// Validating also saves the values for this action, which lets later tasks without
        /// settings reuse them; the returned result is always empty.
        /// </summary>
        public ValidationResult ValidateSettings(PluginAction argAction, IDictionary<string, object> argSettings)
        {
            SaveSettings(argAction, argSettings);
            return new ValidationResult();
        }

        public IDictionary<string, object> GetProcessingSettingsForAction(PluginAction argAction)
        {
            // The RAW action asks only for the Undefined format and sets no bit depth, profile or
            // metadata options.
            if (IsRaw(argAction))
                return new Dictionary<string, object>
                {
                    ["COSupportedFileFormats"] = new[] { PO.COProcessFileFormat.Undefined },
                    ["fileFormat"] = PO.COProcessFileFormat.Undefined,
                };
            // Publishing accepts TIFF or Undefined, and editing accepts TIFF only; both default to
            // the fixed TIFF settings below.
            PO.COProcessFileFormat[] supported = argAction?.Identifier == PublishActionIdentifier
                ? new[] { PO.COProcessFileFormat.TIFF, PO.COProcessFileFormat.Undefined }
                : new[] { PO.COProcessFileFormat.TIFF };

            // Asks for 16-bit uncompressed TIFF in Adobe RGB, cropped, with output sharpening off.
            return new Dictionary<string, object>
            {
                ["COSupportedFileFormats"] = supported,
                ["fileFormat"] = PO.COProcessFileFormat.TIFF,
                ["bits"] = PO.COProcessBits.COProcessBits16,
                ["tiffBits"] = PO.COProcessBits.COProcessBits16,
                ["tiffCompression"] = PO.COProcessTiffCompression.None,
                ["outputProfile"] = "Adobe RGB (1998).icm",
                ["exportCropMethod"] = PO.COPublishCropMethod.Crop,
                ["sharpeningOutputControl"] = PO.COProcessSharpeningControl.Off,
                // Metadata is carried onto the delivered file.
                ["includeKeywordsMetadata"] = PO.COProcessMetadataIncludeKeywords.IncludeKeywords,
                ["includeRatingMetadata"] = true,
                ["includeCopyrightMetadata"] = true,
                ["includeCameraMetadata"] = true,
                ["includeGPSCoordinateMetadata"] = true,
                ["includeAllOtherMetadata"] = true,
            };
        }

        /// <summary>
        /// Returns None for every action, including RAW and publishing.
        /// </summary>
        public ProcessingSettingsVisibility GetProcessingSettingsVisibilityForAction(PluginAction argAction)
            => ProcessingSettingsVisibility.None;

        // Launches Radiant Photo on the job file, using the install recorded in
        // the registry; fails when none is installed.
        private static void LaunchRadiant(string jobFile)
        {
            string exe;
            // Reads the 64-bit registry view of the local machine, whatever the bitness of the
            // host process.
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = machine.OpenSubKey(@"SOFTWARE\CymeTor\Radiant Photo"))
                exe = key?.GetValue(HandOff.ExePathValue) as string;
            // Both a missing registry value and a recorded path that no longer exists give the
            // same not-installed error, which callers turn into a PluginException.
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                throw new HandOffException(PluginText.Text("notInstalledPc", "Radiant Photo is not installed on this computer. Install Radiant Photo, then try again."));
            // Prefer the host beside the recorded executable; an install without it keeps the recorded one.
            exe = HandOff.HostBeside(exe, File.Exists) ?? exe;
            // The job path is quoted so a path containing spaces arrives as one argument.
            var psi = new ProcessStartInfo(exe, "\"" + jobFile + "\"") { UseShellExecute = false };
            // The process handle is released at once; the plug-in does not wait for the editor
            // here.
            using (var _ = Process.Start(psi)) { }
        }
    }
}
