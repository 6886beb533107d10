using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TorleTo
{
    // The Radiant Raw "fix RAW photos" handoff: write one request, hand the photos to Raw, wait
    // for the user's Done, and bring back what Raw wrote.
    public sealed class RawHandOff
    {
        public string Folder { get; set; }

        // The status file, or null when there is none or it is unreadable.
        public RawStatus Status()
        {
            try { return RawRoute.ParseStatus(File.ReadAllText(Path.Combine(Folder, RawRoute.StatusFileName), Encoding.UTF8)); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return null; }
        }

        // The folder Raw writes the finished photos into, below the request's. Creation failure falls
        // the request back to the originals' folder.
        public string ResultsFolder { get { return Path.Combine(Folder, RawRoute.ResultsFolderName); } }

        // Sends the photos to Radiant Raw, waits for its answer and returns the finished photos.
        public string[] Run(IEnumerable<string> originals, string suffix,
            Func<bool> isCanceled = null)
        {
            // Without a cancel callback, the wait below ends only on an answer or once the app is
            // seen to have stopped.
            isCanceled = isCanceled ?? (() => false);
            List<string> raws = RawRoute.Raws(originals, Exists);
            if (raws.Count == 0) throw new HandOffException(RawRoute.NoRawsText());

            RawStatus status = Status();
            // Ready is false for a null status, so status is never null from here on.
            if (!RawRoute.Ready(status, Exists)) throw new HandOffException(RawRoute.NotReadyText());

            // This runs before the new id exists, so it only removes answers left behind by
            // earlier requests whose request file is already gone.
            SweepAnswers();
            string id = MakeId();
            // Where each finished photo lands, next to its original.
            List<string> landings = RawRoute.Outputs(raws, suffix, Exists);
            // This stays the landings unless staging in the results folder fully succeeds. If
            // staging fails, Raw writes straight next to the originals.
            List<string> destinations = landings; // back at the originals unless a caller folder lands
            bool callerFolder = false;
            if (status.ResultsFolder)
            {
                // Raw writes into the results folder; the finished photos are landed next to the
                // originals afterwards.
                try
                {
                    string results = ResultsFolder;
                    Directory.CreateDirectory(results);
                    HandOff.SweepStaged(results, Now());
                    // Staged names in the results folder.
                    destinations = HandOff.Staged(
                        raws.Select((raw, n) => new JobItem(n.ToString(CultureInfo.InvariantCulture), raw, landings[n])).ToList(),
                        results, id)
                        .Select(i => i.Output).ToList();
                    // This is set last, so a throw from any step above leaves the request aimed at
                    // the originals.
                    callerFolder = true;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                { destinations = landings; }
            }
            string request = Path.Combine(Folder, id + RawRoute.RequestExtension);
            string answer = request + RawRoute.AnswerExtension;
            // The request is written under a temporary name and then moved, so Raw never opens a
            // half-written request. The temporary file is deleted if either step fails.
            string part = request + ".part";
            try
            {
                Directory.CreateDirectory(Folder);
                // Both lists are built from raws in the same order, so the pairs line up one to
                // one.
                var items = raws.Zip(destinations, (raw, output) => new KeyValuePair<string, string>(raw, output)).ToList();
                File.WriteAllText(part, RawRoute.RequestText(items, Now(), PluginPath), new UTF8Encoding(false));
                File.Move(part, request);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                try { File.Delete(part); } catch (Exception) { }
                throw new HandOffException(RawRoute.RequestNotWrittenText(e.Message));
            }

            // This stays false unless LandLater takes over. Otherwise the finally block would
            // delete the request and answer that the background wait still reads.
            bool backgrounded = false;
            try
            {
                try { Open(request, status.App); }
                catch (Exception e) when (!(e is HandOffException))
                { throw new HandOffException(RawRoute.LaunchFailedText(e.Message)); }

                DateTime opened = Now();
                bool canceledRun = false;
                // The wait ends on a "completed" or "cancelled" answer, a local cancel, or the app
                // being seen as stopped after the grace period.
                while (RawRoute.Answer(ReadOrNull(answer)) == null)
                {
                    if (isCanceled()) { canceledRun = true; break; }
                    // This compares with false, so an unreadable process list (null) keeps the
                    // wait going.
                    if (Now() - opened >= LaunchGrace && IsRunning(status.App) == false) break;
                    Sleep(PollInterval);
                }
                // There is no staging step here: whatever exists at the landings is returned, even
                // after a cancel.
                if (!callerFolder)
                    // Raw wrote straight to the landings.
                    return destinations.Where(Exists).ToArray();
                if (canceledRun)
                {
                    // Canceled here: Raw may yet finish, so watch on past this call and land what
                    // it develops.
                    backgrounded = true;
                    LandLater(request, answer, status.App, destinations, landings);
                    return new string[0];
                }
                // This is also reached when the app stopped without answering, so whatever it
                // finished is still landed.
                return LandAll(destinations, landings);
            }
            finally
            {
                if (!backgrounded)
                {
                    try { File.Delete(request); } catch (Exception) { }
                    try { File.Delete(answer); } catch (Exception) { }
                }
            }
        }

        // Lands everything Raw finished and, when nothing landed, reports why a transfer fell short.
        string[] LandAll(IList<string> staged, IList<string> landings)
        {
            // Only staged photos that actually exist take part. The indices map back into both
            // staged and landings.
            List<int> finished = Enumerable.Range(0, staged.Count).Where(n => Exists(staged[n])).ToList();
            // Two phases: every landing is prepared before any lands.
            string[] prepared = new string[finished.Count];
            string[] failures = new string[finished.Count];
            for (int n = 0; n < finished.Count; n++)
                try { prepared[n] = HandOff.PrepareLanding(staged[finished[n]], landings[finished[n]]); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                { failures[n] = e.Message; }
            string[] kept = new string[finished.Count];
            // Only photos whose preparation succeeded are landed. A failure in either phase is
            // kept per photo.
            for (int n = 0; n < finished.Count; n++)
                if (failures[n] == null)
                    try { kept[n] = HandOff.Land(staged[finished[n]], landings[finished[n]], prepared[n], Sleep); }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { failures[n] = e.Message; }
            string failed = null;
            for (int n = 0; n < finished.Count; n++)
                if (kept[n] == null && failures[n] != null)
                {
                    // Each failed photo is kept where KeepUnlanded puts it, but only the first
                    // failure's message is reported.
                    string where = HandOff.KeepUnlanded(staged[finished[n]]);
                    failed = failed ?? failures[n] + " (" + where + ")";
                }
            string[] results = kept.Where(i => i != null).ToArray();
            // This throws only when nothing landed at all. A partial success returns the landed
            // photos and drops the failures.
            if (results.Length == 0 && failed != null) throw new HandOffException(failed);
            return results;
        }

        // Waits Raw out past the menu's own wait, lands what it finished and cleans up both files.
        void LandLater(string request, string answer, string app, IList<string> staged, IList<string> landings)
        {
            // No caller observes this task, so every exception is swallowed and the files are
            // still deleted.
            Task.Run(() =>
            {
                try
                {
                    DateTime deadline = Now().Add(LandLaterLimit);
                    // Waiting continues while there is no answer, the deadline has not passed and
                    // the app is not known to have stopped. The deadline defaults to 12 hours.
                    while (RawRoute.Answer(ReadOrNull(answer)) == null && Now() < deadline
                        && IsRunning(app) != false)
                        Sleep(PollInterval);
                    LandAll(staged, landings);
                }
                catch (Exception) { }
                finally
                {
                    try { File.Delete(request); } catch (Exception) { }
                    try { File.Delete(answer); } catch (Exception) { }
                }
            });
        }

        static string ReadOrNull(string path)
        {
            // A missing or unreadable answer reads as null, the same as "no answer yet".
            try { return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return null; }
        }

        // Removes stranded `.answer` files whose request is gone.
        void SweepAnswers()
        {
            string[] answers;
            try { answers = Directory.GetFiles(Folder, "*" + RawRoute.RequestExtension + RawRoute.AnswerExtension); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return; }
            foreach (string answer in answers)
            {
                // This strips ".answer" to name the request. For example,
                // "x.radianthandoff.answer" pairs with "x.radianthandoff".
                if (!File.Exists(answer.Substring(0, answer.Length - RawRoute.AnswerExtension.Length)))
                { try { File.Delete(answer); } catch (Exception) { } }
            }
        }

        // Starts the app with the request's path as its argument.
        static void OpenWithApp(string request, string app)
        {
            // The path is quoted so a path with spaces reaches the app as one argument.
            var info = new ProcessStartInfo(app, "\"" + request + "\"") { UseShellExecute = false };
            // The process handle is released at once. Nothing waits on the started process here.
            using (Process.Start(info)) { }
        }

        // Whether the named app is running: true, false, or null when the process list cannot be
        // read.
        static bool? AppIsRunning(string app)
        {
            try
            {
                // GetProcessesByName takes the name without its extension.
                string name = Path.GetFileNameWithoutExtension(app);
                string wanted = Path.GetFullPath(app);
                bool unknown = false;
                foreach (Process process in Process.GetProcessesByName(name))
                {
                    using (process)
                    {
                        try
                        {
                            // Reading another process's MainModule can throw, for example across
                            // users or bitness. Such a match is counted as unknown rather than not
                            // running.
                            if (string.Equals(Path.GetFullPath(process.MainModule.FileName), wanted,
                                StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                        catch (Exception) { unknown = true; }
                    }
                }
                // If any candidate could not be checked, the answer is null rather than false, so
                // callers keep waiting.
                return unknown ? (bool?)null : false;
            }
            catch (Exception) { return null; }
        }

        // Injection points for the session tests; the defaults talk to the real system.
        public Action<string, string> Open { get; set; } = OpenWithApp;
        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
        public Action<TimeSpan> Sleep { get; set; } = Thread.Sleep;
        public TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(500);
        public Func<string> MakeId { get; set; } = HandOff.NewJobId;
        // The plugin path sent to Raw in the request.
        public string PluginPath { get; set; } = "capture-one";
        public Func<string, bool> Exists { get; set; } = File.Exists;
        public Func<string, bool?> IsRunning { get; set; } = AppIsRunning;
        /// <summary>
        /// An app not running during this window is not taken as an exit, which gives a slow launch
        /// time to start.
        /// </summary>
        public TimeSpan LaunchGrace { get; set; } = TimeSpan.FromSeconds(60);
        public TimeSpan LandLaterLimit { get; set; } = TimeSpan.FromHours(12);
    }
}
