/*
 * Runs TorleTo's edit, quick-look, reopen and publish paths end to end, with radiant_host.exe
 * recorded under the HKLM Radiant Photo key for each test and the earlier value put back on
 * Dispose. The constructor wraps Plugin.MakeHandOff so every hand-off the plug-in makes uses jobs,
 * results and reopen-store folders inside the test folder and records each job's text before the
 * real launch. A test changes the hand-off by setting `adjust` before it calls the plug-in,
 * because `adjust` is applied last and so overrides both the folders and the recording launch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using PhaseOne.Plugin;
using Xunit;

namespace TorleTo.Tests
{
    // Edit, Quick Look, Reopen and Publish through TorleTo, with the Radiant Photo stand-in
    // installed where LaunchRadiant looks for it.
    public class EditingTests : PluginTestBase
    {
        private static readonly string Host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "radiant_host.exe");
        /// <summary>
        /// The exePath value found before the test, or null if there was none; Dispose hands it
        /// back to Install, which deletes the value when it is null.
        /// </summary>
        private readonly object installed;
        private readonly List<string> jobs = new List<string>();
        private readonly string store;
        // Swaps parts of the hand-off for a test.
        private Action<EditingHandOff> adjust = handOff => { };

        public EditingTests()
        {
            installed = Install(Host);
            store = Path.Combine(Folder, "store");
            // The factory is captured first so that the wrapper calls the plug-in's own factory
            // and not itself.
            var made = Plugin.MakeHandOff;
            Plugin.MakeHandOff = () =>
            {
                var handOff = made();
                // Captured before Launch is reassigned; otherwise the new lambda would call
                // itself.
                var launch = handOff.Launch;
                handOff.JobsFolder = Path.Combine(Folder, "jobs");
                handOff.ResultsFolder = Path.Combine(Folder, "results");
                handOff.ReopenStore = new ReopenStore(store);
                handOff.Launch = job => { jobs.Add(File.ReadAllText(job)); launch(job); };
                // A test that swaps Launch here also drops the recording, so `jobs` stays empty in
                // such tests.
                adjust(handOff);
                return handOff;
            };
        }

        public override void Dispose()
        {
            Install(installed);
            base.Dispose();
        }

        // Records the install as Radiant Photo's installer does; returns the one it replaced.
        private static object Install(object exe)
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .CreateSubKey(@"SOFTWARE\CymeTor\Radiant Photo"))
            {
                var before = key.GetValue("exePath");
                // With false, DeleteValue does not throw when the value is already absent.
                if (exe == null) key.DeleteValue("exePath", false);
                else key.SetValue("exePath", exe);
                return before;
            }
        }

        /// <summary>
        /// The progress callback always answers false, so the task is never stopped.
        /// </summary>
        private string[] Edit(string identifier, IDictionary<string, object> settings, params string[] files) =>
            Plugin.StartEditingTask(Task(identifier, settings, files), (done, total, text) => false).Files;

        [Fact]
        public void EditLandsEachResultInTheCatalogAndKeepsItsRender()
        {
            var reports = new List<string>();
            var files = Plugin.StartEditingTask(Task(TorleTo.ActionIdentifier, null, Photo("A.tif"), Photo("B.tif")),
                (done, total, text) => { reports.Add(text); return false; }).Files;
            Assert.Equal(new[] { Path.Combine(Folder, "A-Radiant.tif"), Path.Combine(Folder, "B-Radiant.tif") }, files);
            Assert.Equal("A.tif", File.ReadAllText(files[0]));
            Assert.Equal("Editing in Radiant Photo (0 of 2)", reports[0]);
            Assert.Empty(Directory.GetFiles(Path.Combine(Folder, "results")));
            Assert.Equal("A.tif", File.ReadAllText(new ReopenStore(store).Find(files[0]).Render));
        }

        [Fact]
        public void QuickLookAsksForTheFastSettings()
        {
            Assert.Single(Edit(TorleTo.QuickActionIdentifier, null, Photo("A.tif")));
            Assert.Contains("\"mode\":\"quick\"", jobs.Single());
        }

        /// <summary>
        /// The first edit yields A-Radiant.tif. Editing that result again sends it as "reopen" and
        /// not as "input". Editing it with reopenResults "over" sends it as a plain input instead.
        /// </summary>
        [Fact]
        public void EditingAResultAgainReopensItsRenderUnlessStartOver()
        {
            var result = Edit(TorleTo.ActionIdentifier, null, Photo("A.tif")).Single();
            Edit(TorleTo.ActionIdentifier, null, result);
            // JsonString gives the path as it is escaped in the job file, for example with doubled
            // backslashes.
            Assert.Contains("\"reopen\":" + HandOff.JsonString(result), jobs[1]);
            Assert.DoesNotContain("\"input\":" + HandOff.JsonString(result), jobs[1]);

            Edit(TorleTo.ActionIdentifier, new Dictionary<string, object> { ["reopenResults"] = "over" }, result);
            Assert.DoesNotContain("\"reopen\"", jobs[2]);
            Assert.Contains("\"input\":" + HandOff.JsonString(result), jobs[2]);

            // Capture One's render of the result, beside it in the catalog folder.
            Edit(TorleTo.ActionIdentifier, null, Photo("A-Radiant_1.tif"));
            Assert.Contains("\"reopen\":" + HandOff.JsonString(result), jobs[3]);
        }

        /// <summary>
        /// The publish folder comes from the task settings. The JPEG keeps its .jpg extension,
        /// while the TIFF gets the same suffix. GetFiles returns names in no set order, which is
        /// why they are sorted before the comparison.
        /// </summary>
        [Fact]
        public void PublishWritesIntoTheChosenFolderAndKeepsJpegs()
        {
            var output = Path.Combine(Folder, "out");
            var published = Plugin.StartPublishingTask(
                Task(TorleTo.PublishActionIdentifier, new Dictionary<string, object> { ["publishFolder"] = output }, Photo("C.jpg"), Photo("B.tif")),
                (done, total, text) => false);
            Assert.Equal("Photos rendered by Radiant Photo: 2", published.Message);
            Assert.Equal(output, published.Folder.LocalPath);
            Assert.Equal(new[] { "B-Radiant.tif", "C-Radiant.jpg" }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Contains("\"job\":\"publish-", jobs.Single());
            Assert.Contains("\"quality\":91", jobs.Single());
        }

        /// <summary>
        /// The launch never starts anything and the progress callback stops at once. The test
        /// expects a cancellation, the default publish folder still created, and no job file left
        /// behind.
        /// </summary>
        [Fact]
        public void PublishStoppedBeforeAnythingCameBackIsCancelled()
        {
            Plugin.DefaultPublishFolder = () => Path.Combine(Folder, "default");
            adjust = handOff => handOff.Launch = job => { };
            Assert.Throws<PluginOperationCancelled>(() => Plugin.StartPublishingTask(
                Task(TorleTo.PublishActionIdentifier, null, Photo("A.tif")), (done, total, text) => true));
            Assert.True(Directory.Exists(Path.Combine(Folder, "default")));
            Assert.Empty(Directory.GetFiles(Path.Combine(Folder, "jobs")));
        }

        [Fact]
        public void EditingFailuresReachCaptureOneAsPluginExceptions()
        {
            // A stand-in launch runs on a clock that sleeps no real time.
            string Failure(Action<string> launch, string file = "A.tif")
            {
                // Now reads this clock and Sleep moves it forward by the wait, so any timeout in
                // the hand-off passes at once.
                var clock = DateTime.UtcNow;
                adjust = handOff =>
                {
                    // With no launch the real host, clock and sleep are kept; the last two checks
                    // use this to reach the real copy and install lookups.
                    if (launch == null) return;
                    handOff.Now = () => clock;
                    handOff.Sleep = wait => clock += wait;
                    handOff.Launch = launch;
                };
                return Assert.Throws<PluginException>(() => Edit(TorleTo.ActionIdentifier, null, Path.Combine(Folder, file))).Message;
            }
            Photo("A.tif");
            var heartbeat = HandOff.HeartbeatPath(Path.Combine(Folder, "jobs"));

            // A launch that ignores the job leaves it untaken, and the check below expects that
            // job file to be removed.
            Assert.Equal("Radiant Photo did not pick up the photos. Open Radiant Photo, then try again.", Failure(job => { }));
            Assert.Empty(Directory.GetFiles(Path.Combine(Folder, "jobs"), "*" + HandOff.JobExtension));
            // Deleting the job counts as taking it, but with no heartbeat and no result the host
            // is judged gone. An empty heartbeat gets the same message.
            Assert.Equal("Radiant Photo quit before it sent the photos back.", Failure(File.Delete));
            Assert.Equal("Radiant Photo quit before it sent the photos back.", Failure(job => { File.WriteAllText(heartbeat, ""); File.Delete(job); }));
            Assert.Equal("Radiant Photo's answer could not be read: a line is not a JSON object",
                Failure(job => File.WriteAllText(Path.ChangeExtension(job, HandOff.ResultExtension), "not JSON")));
            Assert.StartsWith("Radiant Photo sent no photos back: ", Failure(null, "Missing.tif"));
            // A path to a file that does not exist; Dispose restores the real value afterwards.
            Install(Path.Combine(Folder, "radiant_host.exe"));
            Assert.Equal("Radiant Photo is not installed on this computer. Install Radiant Photo, then try again.", Failure(null));
        }

        /// <summary>
        /// The launch takes the job by renaming it, and the progress callback stops the task as
        /// soon as that has happened, so no files come back to the caller. Running the host on the
        /// taken job afterwards must still land the result in the catalog folder without any
        /// further call from the test.
        /// </summary>
        [Fact]
        public void AJobStoppedAfterRadiantPhotoTookItStillLands()
        {
            string taken = null;
            adjust = handOff => handOff.Launch = job => File.Move(job, taken = job + ".taken");
            var files = Plugin.StartEditingTask(Task(TorleTo.ActionIdentifier, null, Photo("A.tif")), (done, total, text) => taken != null).Files;
            Assert.Empty(files);

            // Radiant Photo finishes the job it took after the user stopped waiting.
            using (Process.Start(new ProcessStartInfo(Host, "\"" + taken + "\"") { UseShellExecute = false })) { }
            var landed = Path.Combine(Folder, "A-Radiant.tif");
            // Up to 300 polls 100 ms apart, or about 30 seconds.
            for (var wait = 0; wait < 300 && !File.Exists(landed); wait++) Thread.Sleep(100);
            Assert.Equal("A.tif", File.ReadAllText(landed));
        }
    }
}
