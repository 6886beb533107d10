/*
 * PluginTestBase gives each test its own TorleTo and temporary photo folder, and it clears the
 * stored per-action settings under HKCU both before and after the test. Its Task helper builds
 * tasks through GetEditingActions or GetPublishingActions and then GetTasks, as the host would,
 * and points the catalog path at the test folder. PluginTests then checks the menu, task
 * splitting, settings storage, processing settings, the Radiant Raw route and localized texts.
 * Parallel runs are turned off for the assembly because tests in it read and write the same
 * registry keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using PhaseOne.Plugin;
using Xunit;
using PO = PhaseOne.Plugin.ProcessSettings;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorleTo.Tests
{
    // A plug-in over a photo folder of its own, with no stored settings.
    public abstract class PluginTestBase : IDisposable
    {
        /// <summary>
        /// The trailing backslash lets an action identifier be appended to form that action's key.
        /// </summary>
        protected const string SettingsKey = @"Software\CymeTor\Radiant Photo\CaptureOnePlugin\";
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "TorleToTests-" + Guid.NewGuid().ToString("N"));
        protected readonly TorleTo Plugin = new TorleTo();

        protected PluginTestBase()
        {
            Directory.CreateDirectory(Folder);
            // Clearing in the constructor as well keeps values left by an earlier, aborted run out
            // of this test.
            ForgetSettings();
        }

        public virtual void Dispose()
        {
            ForgetSettings();
            Directory.Delete(Folder, true);
        }

        private static void ForgetSettings()
        {
            // With false, DeleteSubKeyTree does not throw when the key is absent.
            foreach (var id in new[] { TorleTo.ActionIdentifier, TorleTo.QuickActionIdentifier, TorleTo.PublishActionIdentifier })
                Registry.CurrentUser.DeleteSubKeyTree(SettingsKey + id, false);
        }

        protected string Photo(string name)
        {
            var path = Path.Combine(Folder, name);
            File.WriteAllText(path, name);
            return path;
        }

        /// <summary>
        /// One CR2 is passed so that the Radiant Raw action is offered as well. Single throws if
        /// the identifier is not offered.
        /// </summary>
        protected PluginAction Action(string identifier) =>
            Plugin.GetEditingActions(new Dictionary<string, int> { ["CR2"] = 1 })
                .Concat(Plugin.GetPublishingActions(1)).Single(a => a.Identifier == identifier);

        /// <summary>
        /// Single expects one task, so every file given must be in one folder when the action
        /// splits edits by folder.
        /// </summary>
        protected FileHandlingPluginTask Task(string identifier, IDictionary<string, object> settings, params string[] files)
        {
            var task = Plugin.GetTasks(Action(identifier), files).Single();
            task.Settings = settings;
            // Results of edit tasks land in this folder.
            task.Environment = new Dictionary<PluginTaskEnvironmentKey, string> { [PluginTaskEnvironmentKey.PathServerCatalog] = Folder };
            return task;
        }
    }

    // The jobs as Capture One calls them through TorleTo.
    public class PluginTests : PluginTestBase
    {
        /// <summary>
        /// The extension is matched regardless of case and of a leading dot. A raw count of zero
        /// drops Radiant Raw, a selection with no files offers nothing, and publishing zero files
        /// offers nothing.
        /// </summary>
        [Fact]
        public void MenuOffersRawOnlyForRawsAndNothingForAnEmptySelection()
        {
            var names = Plugin.GetEditingActions(new Dictionary<string, int> { ["tif"] = 2, [".CR2"] = 1 }).Select(a => a.Name);
            Assert.Equal(new[] { "Radiant Photo", "Radiant Photo Quick Look", "Radiant Raw" }, names);
            Assert.Equal(2, Plugin.GetEditingActions(new Dictionary<string, int> { ["tif"] = 2, ["CR2"] = 0 }).Count());
            Assert.Empty(Plugin.GetEditingActions(new Dictionary<string, int> { ["tif"] = 0 }));
            Assert.Empty(Plugin.GetPublishingActions(0));
            Assert.Equal(TorleTo.PublishActionIdentifier, Plugin.GetPublishingActions(3).Single().Identifier);
        }

        /// <summary>
        /// Edit and quick-look tasks are split by folder in first-seen order, so /a gives 2 files
        /// and /b gives 1. An unknown action and an empty selection both give no tasks.
        /// </summary>
        [Fact]
        public void TasksSplitEditsByFolderAndKeepPublishAndRawWhole()
        {
            var files = new[] { "/a/1.tif", "/b/2.tif", "/a/3.tif" };
            foreach (var id in new[] { TorleTo.ActionIdentifier, TorleTo.QuickActionIdentifier })
                Assert.Equal(new[] { 2, 1 }, Plugin.GetTasks(Action(id), files).Select(t => t.Files.Count()));
            foreach (var id in new[] { TorleTo.PublishActionIdentifier, TorleTo.RawActionIdentifier })
                Assert.Equal(3, Plugin.GetTasks(Action(id), files).Single().Files.Count());
            Assert.Empty(Plugin.GetTasks(new PluginAction("Other", "other"), files));
            Assert.Empty(Plugin.GetTasks(Action(TorleTo.ActionIdentifier), new string[0]));
        }

        /// <summary>
        /// Each setting comes as a label followed by its field, and UpdateSettings reports no
        /// change. ValidateSettings stores the values for the action, and a list choice is stored
        /// as its option id.
        /// </summary>
        [Fact]
        public void SettingsAreLabelledStoredAndUsedByATaskWithoutSettings()
        {
            var edit = Action(TorleTo.ActionIdentifier);
            var ids = Plugin.GetSettings(edit, null).Single().Elements.Cast<Item>().Select(i => i.Id);
            Assert.Equal(new[] { "nameSuffix.title", "nameSuffix", "reopenResults.title", "reopenResults" }, ids);
            var publish = Plugin.GetSettings(Action(TorleTo.PublishActionIdentifier), null).Single().Elements;
            Assert.Equal(new[] { "nameSuffix.title", "nameSuffix", "publishFolder.title", "publishFolder" }, publish.Cast<Item>().Select(i => i.Id));
            Assert.False(Plugin.UpdateSettings(edit, new Dictionary<string, object>(), "nameSuffix", "-X"));

            // Option 1 of the reopenResults list is the one with id "over".
            var over = ((ListItem)Plugin.GetSettings(edit, null).Single().Elements[3]).Options[1];
            Plugin.ValidateSettings(edit, new Dictionary<string, object> { ["nameSuffix"] = "-Mine", ["reopenResults"] = over });
            using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey + TorleTo.ActionIdentifier))
            {
                Assert.Equal("-Mine", key.GetValue("nameSuffix"));
                Assert.Equal("over", key.GetValue("reopenResults"));
            }

            // The job file Radiant Photo would get names the stored suffix.
            string job = null;
            // The launch reads the job and then throws. The HandOffException must come back as a
            // PluginException with the same message, and because the task carries no settings, the
            // job names the stored suffix.
            Plugin.MakeHandOff = () => new EditingHandOff
            {
                JobsFolder = Path.Combine(Folder, "jobs"),
                Launch = path => { job = File.ReadAllText(path); throw new HandOffException("not started"); }
            };
            var ex = Assert.Throws<PluginException>(() => Plugin.StartEditingTask(
                Task(TorleTo.ActionIdentifier, null, Photo("IMG_1.tif")), (d, t, s) => false));
            Assert.Equal("not started", ex.Message);
            Assert.Contains("IMG_1-Mine.tif", job);
        }

        /// <summary>
        /// Edit actions ask Capture One for 16-bit TIFF only. Publish also accepts Undefined, and
        /// Raw sets fileFormat to Undefined with no bits and hides the processing settings.
        /// </summary>
        [Fact]
        public void ProcessingSettingsAskTiffForEditingAndNothingForRaw()
        {
            var edit = Plugin.GetProcessingSettingsForAction(Action(TorleTo.ActionIdentifier));
            Assert.Equal(new[] { PO.COProcessFileFormat.TIFF }, edit["COSupportedFileFormats"]);
            Assert.Equal(PO.COProcessBits.COProcessBits16, edit["bits"]);
            var publish = Plugin.GetProcessingSettingsForAction(Action(TorleTo.PublishActionIdentifier));
            Assert.Equal(new[] { PO.COProcessFileFormat.TIFF, PO.COProcessFileFormat.Undefined }, publish["COSupportedFileFormats"]);
            var raw = Plugin.GetProcessingSettingsForAction(Action(TorleTo.RawActionIdentifier));
            Assert.Equal(PO.COProcessFileFormat.Undefined, raw["fileFormat"]);
            Assert.False(raw.ContainsKey("bits"));
            Assert.Equal(ProcessingSettingsVisibility.None, Plugin.GetProcessingSettingsVisibilityForAction(Action(TorleTo.RawActionIdentifier)));
        }

        /// <summary>
        /// IMG_1-Radiant.tif leads back to IMG_1.CR2 in the same folder. The route reports its
        /// waiting text once, then fails at the activation check. A TIFF with no matching raw fails
        /// with the no-raws text.
        /// </summary>
        [Fact]
        public void RawFindsTheOriginalAndStopsAtTheActivationCheck()
        {
            Photo("IMG_1.CR2");
            var reports = new List<string>();
            var ex = Assert.Throws<PluginException>(() => Plugin.StartEditingTask(
                Task(TorleTo.RawActionIdentifier, null, Photo("IMG_1-Radiant.tif")), (d, t, s) => { reports.Add(s); return false; }));
            Assert.StartsWith("Radiant Raw is not installed or not activated", ex.Message);
            Assert.Equal(RawRoute.WaitingText(), reports.Single());

            ex = Assert.Throws<PluginException>(() => Plugin.StartEditingTask(
                Task(TorleTo.RawActionIdentifier, null, Photo("Other.tif")), (d, t, s) => false));
            Assert.Equal(RawRoute.NoRawsText(), ex.Message);
        }

        /// <summary>
        /// The thread's UI culture picks the language: German gets its own table, while Irish has
        /// none and falls back to English. The finally block restores the culture because later
        /// tests run on the same thread.
        /// </summary>
        [Fact]
        public void MessagesAndLabelsFollowTheUserInterfaceLanguage()
        {
            var before = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                var ex = Assert.Throws<PluginException>(() => Plugin.StartEditingTask(
                    Task(TorleTo.RawActionIdentifier, null, Photo("IMG_2.tif")), (d, t, s) => false));
                Assert.Equal("Wählen Sie ein oder mehrere RAW-Fotos aus und versuchen Sie es dann erneut.", ex.Message);
                var label = (LabelItem)Plugin.GetSettings(Action(TorleTo.ActionIdentifier), null).Single().Elements[0];
                Assert.Equal("Namenszusatz", label.Value);

                Thread.CurrentThread.CurrentUICulture = new CultureInfo("ga-IE");
                label = (LabelItem)Plugin.GetSettings(Action(TorleTo.ActionIdentifier), null).Single().Elements[0];
                Assert.Equal("Name suffix", label.Value);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = before;
            }
        }
    }
}
