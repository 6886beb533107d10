using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.IO;
using System.Text;

namespace TorleTo
{
/// <summary>
/// Runs one hand-off through the shared jobs folder. The worker removes the job file when it takes
/// the job, keeps writing a heartbeat, and answers in a result file named after the job id.
/// </summary>
public sealed class EditingHandOff
{
    // The clock and the sleep used while a job runs. Tests swap them so
    // a ten-minute wait costs nothing.
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
    public Action<TimeSpan> Sleep { get; set; } = Thread.Sleep;
    /// <summary>
    /// The id must pass HandOff.IsJobId or WriteJob throws. Its first eight characters also prefix
    /// the staged file names.
    /// </summary>
    public Func<string> MakeJobId { get; set; } = HandOff.NewJobId;

    // How often the plugin looks at the shared folder while the photos
    // are being edited, and how long it will wait for Radiant Photo to
    // pick the job up before it lets go. The customer decides when to
    // stop, so there is no limit on the work itself.
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan PickupTimeout { get; set; } = TimeSpan.FromSeconds(90);

    // A worker running the job writes its liveness beat regularly, so a
    // beat that stops changing, or no beat at all, means it is gone.
    public TimeSpan HeartbeatStale { get; set; } = TimeSpan.FromSeconds(120);
    public TimeSpan HeartbeatMissing { get; set; } = TimeSpan.FromSeconds(5);

    public Func<string> TempFolder { get; set; } = Path.GetTempPath;

    // How long a job the customer stopped after Radiant Photo took it is
    // still awaited in the background.
    public TimeSpan LandLaterLimit { get; set; } = TimeSpan.FromHours(12);

    // The edited files land there once Radiant Photo is done. It is
    // where Capture One looks for them.
    public string ResultsFolder { get; set; }

    // Radiant Photo is started with the job file. It is a delegate so
    // the tests start a worker instead of the program.
    public Action<string> Launch { get; set; }

    // The shared folder that holds the job, its answer and the heartbeat.
    public string JobsFolder { get; set; }

    // Asks for the fast settings for a working copy.
    public bool Quick { get; set; }

    // Where earlier renders are kept for Reopen.
    public ReopenStore ReopenStore { get; set; }

    // Hands the files to Radiant Photo and returns the edited files for
    // Capture One to import, or none when the customer stopped. With
    // Reopen, a file's earlier render is handed in its place so the
    // editor opens where the last pass ended; a render that more than
    // one file would reuse, or that cannot be copied, is not used.
    public string[] Run(
        IList<string> files, string destination,
        Func<int, int, bool> progress, string suffix = HandOff.OutputSuffix,
        bool publish = false, ReopenChoice reopen = ReopenChoice.Reopen)
    {
        if (files == null || files.Count == 0)
        {
            throw new HandOffException(PluginText.Text("noFiles",
                "Capture One sent no files to Radiant Photo."));
        }
        if (string.IsNullOrEmpty(destination))
        {
            throw new HandOffException(PluginText.Text("noDestination",
                "Capture One named no folder for the edited files."));
        }

        // PublishJobId leaves an id that already carries the publish prefix as it is.
        var id = publish ? HandOff.PublishJobId(MakeJobId()) : MakeJobId();

        // A publishing job keeps no history, so reopen is unavailable
        // there.
        var store = publish ? null : ReopenStore;

        // The kept renders for the files that qualify are copied to a
        // folder of this hand-off. No qualifying entry, no folder.
        var work = Path.Combine(TempFolder(),
            "RadiantCaptureOneReopen-" + id);
        // Set only on a cancel. Every other exit, a thrown exception included, deletes the work
        // folder.
        var cleanWork = false;
        try
        {
            var handed = files.ToList();
            var sources = new string[files.Count];
            if (store != null && reopen == ReopenChoice.Reopen)
            {
                // Each file's kept render is looked up once.
                var kept = files.Select(f => store.FindForRender(f, destination)).ToList();
                for (var n = 0; n < files.Count; n++)
                {
                    var known = kept[n];
                    // A kept render is used only when no other file's entry folds to the same
                    // result. The count includes this entry, so more than one means a second
                    // claimant. Example: of three files where the first two point at one result,
                    // both are handed as they are and only the third reopens.
                    if (known == null
                        || kept.Count(o => o != null
                            && ReopenStore.Folded(o.Result)
                                == ReopenStore.Folded(known.Result)) > 1)
                    {
                        continue;
                    }
                    // Each file gets its own numbered subfolder, so two renders with the same file
                    // name cannot overwrite each other, e.g. 0\a.tif and 1\a.tif.
                    var copy = Path.Combine(work,
                        n.ToString(CultureInfo.InvariantCulture),
                        Path.GetFileName(known.Render));
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(copy));
                        File.Copy(known.Render, copy, true);
                    }
                    catch (Exception exception)
                        when (exception is IOException
                            || exception is UnauthorizedAccessException)
                    {
                        continue;
                    }
                    handed[n] = copy;
                    sources[n] = known.Result;
                }
            }

            var items = HandOff.Items(handed, destination, suffix, publish);
            // Items yields one item per handed file in the same order, so index n of items matches
            // sources[n]. A null leaves the item without a reopen.
            for (var n = 0; n < items.Count; n++) items[n].Reopen = sources[n];

            // With a results folder, Radiant Photo writes staged files
            // there and the planned outputs become the landings. When the
            // folder cannot be prepared the files go to the destination;
            // a publish job is never staged.
            IList<string> landings = null;
            if (!publish && !string.IsNullOrEmpty(ResultsFolder))
            {
                try
                {
                    Directory.CreateDirectory(ResultsFolder);
                    // Runs for every staged job, so staged files left by earlier jobs are removed
                    // once they pass StagedResultLifetime.
                    HandOff.SweepStaged(ResultsFolder, Now());
                    // Taken before staging, as Staged moves every output into the results folder.
                    // landings[n] keeps the name item n should finally have in the destination.
                    landings = items.Select(i => i.Output).ToList();
                    items = HandOff.Staged(items, ResultsFolder, id);
                }
                catch (Exception exception)
                    when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    // Items is reassigned only after Staged returns, so here the outputs still
                    // point into the destination and nothing will be landed.
                    landings = null;
                }
            }
            var links = Send(id, items, destination, progress,
                publish, store, landings);

            // Canceled: nothing came back.
            if (links == null)
            {
                cleanWork = true;
                return Array.Empty<string>();
            }
            return links;
        }
        finally
        {
            // After a cancel Radiant Photo may still be reading the
            // copies, so they are left in place.
            if (!cleanWork) DeleteLater(work);
        }
    }

    /// <summary>
    /// Tries at once. On failure, a background task retries every second, 30 times, and then leaves
    /// the folder.
    /// </summary>
    static void DeleteLater(string folder)
    {
        if (TryDeleteFolder(folder)) return;
        Task.Run(() =>
        {
            // A file still held open is retried for half a minute.
            for (var attempt = 0; attempt < 30; attempt++)
            {
                Thread.Sleep(1000);
                if (TryDeleteFolder(folder)) return;
            }
        });
    }

    /// <summary>
    /// Also returns true when the folder is already gone. It returns false only for IO and access
    /// errors; any other exception propagates.
    /// </summary>
    static bool TryDeleteFolder(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            return true;
        }
        catch (Exception exception)
            when (exception is IOException
                || exception is UnauthorizedAccessException)
        {
            return false;
        }
    }

    // Writes the job, starts Radiant Photo on it and waits. A job that
    // cannot be launched is removed again.
    string[] Send(
        string id, IList<JobItem> items, string destination,
        Func<int, int, bool> progress, bool publish,
        ReopenStore store, IList<string> landings = null)
    {
        // Quick swaps in the fast settings for a working copy, but never
        // for a publish.
        var jobPath = HandOff.WriteJob(JobsFolder, id, items, Quick && !publish);
        try
        {
            Launch(jobPath);
        }
        catch (Exception)
        {
            // Only an IOException from the delete is swallowed. The launch failure itself is
            // rethrown with its stack.
            try { File.Delete(jobPath); } catch (IOException) { }
            throw;
        }

        var result = Wait(id, items, progress, out var taken);
        if (result == null)
        {
            // The customer stopped us. When Radiant Photo had already
            // taken the job, what it still writes is landed in the
            // background.
            if (taken && landings != null)
            {
                // Only a staged job is landed later. Without landings the outputs were written
                // straight into the destination.
                LandLater(id, items, destination, landings, store);
            }
            return null;
        }

        // What to send Capture One back for each photo: the output
        // itself when there is no results folder, otherwise the landed
        // file.
        return Finish(result, items, destination, landings, store);
    }

    string[] Finish(JobResult result, IList<JobItem> items,
        string destination, IList<string> landings, ReopenStore store)
    {
        try
        {
            // Results are matched to items by uuid. Answers with no uuid are dropped, and only the
            // first answer for a uuid counts.
            var byUuid = result.Items.Where(i => i.Uuid != null)
                .GroupBy(i => i.Uuid).ToDictionary(g => g.Key, g => g.First());
            // Only outputs in the folder they were sent to count.
            var written = Path.GetFullPath(
                landings == null ? destination : ResultsFolder).TrimEnd('\\', '/');
            // A photo is delivered when the worker reports it done at
            // its planned output and the file is there.
            var delivered = items.Select((item, n) => new { item, n })
                .Where(i =>
                {
                    // The reported output must equal the planned path exactly and sit directly in
                    // the folder the job wrote to. Any other path the worker names is ignored.
                    return byUuid.TryGetValue(i.item.Uuid, out var mine) && mine.Ok
                        && mine.Output == i.item.Output
                        && string.Equals(Path.GetDirectoryName(i.item.Output),
                            written, StringComparison.OrdinalIgnoreCase)
                        && File.Exists(i.item.Output);
                }).ToList();
            var count = delivered.Count;
            // Every landing is prepared before any is made.
            var renders = new PreparedRender[count];
            var prepared = new string[count];
            var failures = new string[count];
            for (var n = 0; n < count; n++)
            {
                if (store != null)
                    renders[n] = store.Prepare(delivered[n].item.Input);
                if (landings != null)
                {
                    try
                    {
                        prepared[n] = HandOff.PrepareLanding(
                            delivered[n].item.Output, landings[delivered[n].n]);
                    }
                    catch (Exception exception)
                        when (exception is IOException
                            || exception is UnauthorizedAccessException)
                    {
                        // A failed preparation drops only this photo from the landing loop. The
                        // others still land, and this one is moved to the Not returned folder
                        // below.
                        failures[n] = exception.Message;
                    }
                }
            }
            var links = new string[count];
            for (var n = 0; n < count; n++)
            {
                if (landings == null)
                {
                    links[n] = delivered[n].item.Output;
                    continue;
                }
                if (failures[n] != null) continue;
                try
                {
                    links[n] = HandOff.Land(
                        delivered[n].item.Output, landings[delivered[n].n], prepared[n], Sleep);
                }
                catch (Exception exception)
                    when (exception is IOException
                        || exception is UnauthorizedAccessException)
                {
                    failures[n] = exception.Message;
                }
            }
            string miss = null;
            for (var n = 0; n < count; n++)
            {
                if (links[n] != null)
                {
                    if (store != null)
                        store.Commit(renders[n], links[n]);
                    continue;
                }
                if (store != null) store.Discard(renders[n]);
                if (failures[n] == null) continue;
                var kept = HandOff.KeepUnlanded(delivered[n].item.Output);
                // Only the first failure is reported, together with where its file was kept.
                miss = miss ?? failures[n] + " (" + kept + ")";
            }
            if (store != null) store.SweepLater();
            var sent = links.Where(i => i != null).ToArray();
            // Every delivered photo failed to land, so the first landing error is thrown.
            if (sent.Length == 0 && miss != null)
            {
                throw new HandOffException(PluginText.Format("nothingReturned",
                    "Radiant Photo sent no photos back: {0}", miss));
            }
            // Nothing was delivered and the job was not canceled, so the worker's first warning is
            // thrown. A canceled job with nothing delivered returns an empty array.
            if (sent.Length == 0 && result.Status != "canceled")
            {
                var cause = result.Items.FirstOrDefault(i => !i.Ok)?.Warning
                    ?? PluginText.NoPhotoCameBack;
                throw new HandOffException(PluginText.Format("nothingReturned",
                    "Radiant Photo sent no photos back: {0}",
                    PluginText.Reason(cause)));
            }
            return sent;
        }
        finally
        {
            // The answer file and sidecars are removed whatever happened, including when this
            // method throws.
            CleanUp(result);
        }
    }

    void LandLater(string id, IList<JobItem> items, string destination, IList<string> landings, ReopenStore store)
    {
        Task.Run(() =>
        {
            try
            {
                // Radiant Photo may still finish the job it took; its
                // answer is awaited up to LandLaterLimit and what arrived
                // is landed.
                var until = Now() + LandLaterLimit;
                // The callback ends the wait once LandLaterLimit has passed, and Wait treats that
                // like a customer stop, so nothing lands after it. A heartbeat failure throws and
                // is swallowed below.
                var result = Wait(id, items, (done, total) => Now() > until, out _);
                if (result != null) Finish(result, items, destination, landings, store);
            }
            catch (Exception)
            {
                // Nobody is waiting on this any more.
            }
        });
    }

    // Waits for the result of this job, reporting how many photos have
    // arrived so far. Returns null when the customer stops us; throws
    // when Radiant Photo does not take the job or goes silent. The taken
    // flag says whether Radiant Photo had taken the job when the
    // customer stopped, that is whether its job file was gone.
    JobResult Wait(string id, IList<JobItem> items,
        Func<int, int, bool> progress, out bool taken)
    {
        taken = false;
        var jobPath = HandOff.JobPath(JobsFolder, id);
        var resultPath = HandOff.ResultPath(JobsFolder, id);
        var heartbeatPath = HandOff.HeartbeatPath(JobsFolder);

        var started = Now();
        DateTime? beat = null, unchanged = null, missing = null;
        while (true)
        {
            // The answer is checked first in each round, so a result that arrives wins over a stop
            // or a timeout seen in the same round.
            if (File.Exists(resultPath))
            {
                var result = JobResult.Parse(File.ReadAllText(resultPath, Encoding.UTF8));
                if (result.JobId != id)
                {
                    throw new HandOffException(PluginText.Format("unreadableResult",
                        "Radiant Photo's answer could not be read: {0}",
                        "it answers another job"));
                }
                return result;
            }

            var now = Now();
            // The job file still being there means no worker has taken it yet. The pickup timeout
            // applies only then, and the heartbeat rules only after.
            var untaken = File.Exists(jobPath);
            // Counts planned outputs that already exist, which are in the results folder when the
            // job is staged.
            var done = items.Count(i => File.Exists(i.Output));
            if (progress(done, items.Count))
            {
                taken = !untaken;
                if (untaken)
                {
                    // A job left behind could later wake a worker; when
                    // it cannot be withdrawn it counts as taken.
                    try { File.Delete(jobPath); } catch (IOException) { taken = true; }
                }
                return null;
            }

            if (untaken)
            {
                if (now - started > PickupTimeout)
                {
                    // Nobody took the job in time. It is withdrawn; if a
                    // worker took it meanwhile and has already answered,
                    // that answer is read.
                    try { File.Delete(jobPath); } catch (IOException) { }
                    // A late answer is looked for only when the withdrawal succeeded; continue
                    // skips the sleep, so it is read at once. A job file still there after the
                    // delete, or gone with no answer, ends in the error.
                    if (!File.Exists(jobPath))
                    {
                        if (File.Exists(resultPath)) continue;
                    }
                    throw new HandOffException(PluginText.Text("didNotTakeJob",
                        "Radiant Photo did not pick up the photos. Open Radiant Photo, then try again."));
                }
            }
            else if (File.Exists(heartbeatPath))
            {
                // Finding the heartbeat again resets the missing measure, so only an unbroken
                // absence of HeartbeatMissing, 5 s by default, fails the job.
                missing = null;
                // The heartbeat path carries no job id, so a beat from any worker sharing the
                // folder counts as life.
                var written = File.GetLastWriteTimeUtc(heartbeatPath);
                // beat starts as null, so the first beat seen only starts the clock. The job fails
                // once the write time has not changed for HeartbeatStale, 120 s by default.
                if (beat != written)
                {
                    // A new beat restarts the measure of silence.
                    beat = written;
                    unchanged = now;
                }
                else if (now - unchanged > HeartbeatStale)
                {
                    throw new HandOffException(PluginText.Text("stopped",
                        "Radiant Photo quit before it sent the photos back."));
                }
            }
            else
            {
                // No heartbeat: silence is measured from the first time
                // it was found missing.
                missing = missing ?? now;
                if (now - missing > HeartbeatMissing)
                {
                    throw new HandOffException(PluginText.Text("stopped",
                        "Radiant Photo quit before it sent the photos back."));
                }
            }

            Sleep(PollInterval);
        }
    }

    void CleanUp(JobResult result)
    {
        var jobsFolder = Path.GetFullPath(JobsFolder).TrimEnd('\\', '/');
        try { File.Delete(HandOff.ResultPath(JobsFolder, result.JobId)); } catch (IOException) { }
        foreach (var sidecar in result.Items.Select(i => i.Sidecar).Where(s => s != null))
        {
            // A sidecar is deleted only when it sits directly in the jobs folder, compared by full
            // path and ignoring case.
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(sidecar)),
                jobsFolder, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            try { File.Delete(sidecar); } catch (IOException) { }
        }
    }
}
}
