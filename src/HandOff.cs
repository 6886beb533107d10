/*
 * Builds job files for an external processing host, stages its outputs, and moves finished results
 * to their final names. Items picks a unique output per source, Staged redirects each output into
 * a private results folder, and WriteJob writes the job as newline-delimited JSON through a .part
 * file. JobResult.Parse reads the reply, whose last line is a trailer and whose earlier lines are
 * one result per item. Land then moves each staged file to its wanted name or a free numbered
 * variant, copying first when volumes differ. KeepUnlanded sets aside files that could not land,
 * and SweepStaged deletes old ones.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace TorleTo
{
    public static class HandOff
    {
        /// <summary>
        /// Job, part, result and heartbeat files for a given id all live in this one folder and
        /// differ only by extension (see JobPath, PartPath, ResultPath).
        /// </summary>
        public const string JobsFolderName = "CaptureOneJobs";
        public const string JobExtension = ".radiantjob";
        public const string PartExtension = ".part";
        public const string ResultExtension = ".result";
        public const string HeartbeatFileName = "Heartbeat.txt";
        /// <summary>
        /// Written into every job header, and JobResult.Parse requires the trailer to carry exactly
        /// this value; any other version is rejected.
        /// </summary>
        public const int JobVersion = 1;

        public const string SupportDirName = "Radiant Photo";
        /// <summary>
        /// Placed between a source's base name and the output extension, and the fallback whenever
        /// NameSuffix gets no usable setting.
        /// </summary>
        public const string OutputSuffix = "-Radiant";
        public const string OutputExtension = ".tif";
        public const string NameSuffixSetting = "nameSuffix";
        /// <summary>
        /// NameSuffix applies this cap after dropping invalid characters and before trimming
        /// trailing whitespace, so the result can be shorter than 40.
        /// </summary>
        public const int MaxSuffixLength = 40;
        public const string PublishFolderSetting = "publishFolder";
        public const string PublishJobIdPrefix = "publish-";
        /// <summary>
        /// Every publish-mode item from Items carries this quality; other items carry none, and the
        /// field is then left out of the job line.
        /// </summary>
        public const int PublishJpegQuality = 91;

        public const string ExePathKey = "SOFTWARE\\Radiant Imaging Labs\\Radiant Photo";
        public const string ExePathValue = "exePath";
        public const string HostExecutableName = "radiant_host.exe";

        /// <summary>
        /// Staged writes outputs here before Land moves them to their final names, and SweepStaged
        /// and KeepUnlanded work inside it.
        /// </summary>
        public const string ResultsFolderName = "CaptureOneResults";
        // Staged results older than this are swept.
        public static readonly System.TimeSpan StagedResultLifetime = System.TimeSpan.FromDays(1);
        // ERROR_FILE_EXISTS and ERROR_ALREADY_EXISTS: the target name is taken.
        private const int ErrorFileExists = 80;
        private const int ErrorAlreadyExists = 183;
        public const string NotReturnedFolderName = "Not returned";
        /// <summary>
        /// ReopenChoiceOf reads these option ids and ReopenChoiceId writes them; any value other
        /// than the start-over id counts as reopen.
        /// </summary>
        public const string ReopenSetting = "reopenResults";
        public const string ReopenOptionId = "reopen";
        public const string StartOverOptionId = "over";

        /// <summary>
        /// Land calls this with flags 0, so it neither replaces an existing target nor copies
        /// across volumes; an existing target fails with a taken-name error, which Land uses to
        /// move on to the next name.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "MoveFileExW")]
        private static extern bool MoveFileExW(string existingFileName, string newFileName, int flags);
        // Returns the volume root for a path.
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetVolumePathNameW")]
        private static extern bool GetVolumePathNameW(string fileName, StringBuilder volumePathName, int bufferLength);

        /// <summary>
        /// Returns the host executable path in photoExe's folder when the caller's exists check
        /// accepts it, otherwise null; a path that Path rejects with ArgumentException also gives
        /// null instead of an error.
        /// </summary>
        public static string HostBeside(string photoExe, System.Func<string, bool> exists)
        {
            try
            {
                string folder = Path.GetDirectoryName(photoExe);
                // A bare file name gives an empty folder and a root path gives null; either way
                // there is no folder to look in.
                if (string.IsNullOrEmpty(folder))
                {
                    return null;
                }
                string candidate = Path.Combine(folder, HostExecutableName);
                return exists(candidate) ? candidate : null;
            }
            catch (System.ArgumentException)
            {
                return null;
            }
        }

        public static string JobsFolder(string appData)
        {
            return Path.Combine(appData, SupportDirName, JobsFolderName);
        }

        /// <summary>
        /// The id becomes the file name with no check here; WriteJob validates it with IsJobId
        /// before use.
        /// </summary>
        public static string JobPath(string jobsFolder, string id)
        {
            return Path.Combine(jobsFolder, id + JobExtension);
        }

        public static string PartPath(string jobsFolder, string id)
        {
            return Path.Combine(jobsFolder, id + PartExtension);
        }

        public static string ResultPath(string jobsFolder, string id)
        {
            return Path.Combine(jobsFolder, id + ResultExtension);
        }

        public static string HeartbeatPath(string jobsFolder)
        {
            return Path.Combine(jobsFolder, HeartbeatFileName);
        }

        // The id goes into file names.
        public static bool IsJobId(string id)
        {
            // Only ASCII letters, digits, underscore and hyphen, 1 to 64 characters, so no
            // separator, dot or colon can reach a path. A NewJobId value (36 characters) passes,
            // and so does its PublishJobId form (44 characters).
            return !string.IsNullOrEmpty(id) && id.Length <= 64
                && id.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                    || c == '_' || c == '-');
        }

        public static string NewJobId()
        {
            // Format "D" gives 32 hex digits in 8-4-4-4-12 groups with hyphens, 36 characters in
            // all, so the result always passes IsJobId.
            return System.Guid.NewGuid().ToString("D").ToUpperInvariant();
        }

        /// <summary>
        /// Any setting that is not a string, including null, gives the default suffix. Example:
        /// "Edit\t" loses the tab because it is a control character and returns "Edit", while "..."
        /// or "   " falls back to "-Radiant".
        /// </summary>
        public static string NameSuffix(object setting)
        {
            string s = setting as string;
            if (s == null)
            {
                return OutputSuffix;
            }
            // Control characters and characters not allowed in file names are dropped.
            StringBuilder safe = new StringBuilder();
            // After NFC normalisation, a letter and its combining accent become one character,
            // which is the form kept and counted against the cap.
            foreach (char c in s.Normalize(NormalizationForm.FormC))
            {
                if (c >= ' ' && c != '\u007F' && !Path.GetInvalidFileNameChars().Contains(c))
                {
                    safe.Append(c);
                }
            }
            string suffix = safe.ToString();
            // The cut happens before TrimEnd, so a 40-character cut that ends in spaces returns
            // fewer than 40 characters.
            if (suffix.Length > MaxSuffixLength)
            {
                suffix = suffix.Substring(0, MaxSuffixLength);
            }
            suffix = suffix.TrimEnd();
            // Leading spaces stay in the returned suffix; only the emptiness test ignores spaces
            // and dots, so " x" is returned as " x".
            return suffix.Trim().Trim('.').Length == 0 ? OutputSuffix : suffix;
        }

        public static string ResultName(string source, string suffix, string ext, int attempt = 1)
        {
            // The source's folder and extension are dropped. Example: "C:\a\IMG_1.CR3" with
            // "-Radiant" and ".tif" gives "IMG_1-Radiant.tif"; attempt 3 gives
            // "IMG_1-Radiant-3.tif".
            return Path.GetFileNameWithoutExtension(source) + suffix + (attempt == 1 ? "" : "-" + attempt.ToString(CultureInfo.InvariantCulture)) + ext;
        }

        public static string PublishJobId(string id)
        {
            // Adds the prefix only once, so "ABC" becomes "publish-ABC" and "publish-ABC" is left
            // as it is.
            return id.StartsWith(PublishJobIdPrefix, System.StringComparison.Ordinal)
                ? id : PublishJobIdPrefix + id;
        }

        public static string PublishExtension(string source)
        {
            // Compares after lower-casing, so ".JPEG" and ".Jpg" both give ".jpg"; every other
            // source, including one without an extension, gets ".tif".
            string ext = Path.GetExtension(source).ToLowerInvariant();
            return ext == ".jpg" || ext == ".jpeg" ? ".jpg" : OutputExtension;
        }

        // The settings value may be a string, or a list of strings when several were provided.
        public static string PublishFolder(IDictionary<string, object> settings)
        {
            // A null dictionary, a missing key and a null value all give null.
            if (settings == null || !settings.TryGetValue(PublishFolderSetting, out object raw) || raw == null)
            {
                return null;
            }
            // A value that is neither a string nor a sequence of strings leaves text null, and the
            // method returns null.
            string text = raw as string
                ?? (raw as IEnumerable<string>)?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            text = text.Trim();
            // A file:// URI is taken as its local path.
            if (text.StartsWith("file:", System.StringComparison.OrdinalIgnoreCase)
                && System.Uri.TryCreate(text, System.UriKind.Absolute, out System.Uri asUri)
                && asUri.IsFile)
            {
                text = asUri.LocalPath;
            }
            // Relative text, such as a bare folder name, gives null.
            return Path.IsPathRooted(text) ? text : null;
        }

        public static string DefaultPublishFolder()
        {
            // A subfolder of the user's Pictures folder; it is not created here.
            return Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures),
                SupportDirName);
        }

        /// <summary>
        /// One header object, then one object per item, each on its own line ending in "\n".
        /// Example header: {"version":1,"job":"ABC","mode":"quick"}. Every item line gets an empty
        /// workflow and carry_lr_edits true, and all strings pass through JsonString.
        /// </summary>
        public static string EncodeJob(string jobId, IEnumerable<JobItem> items, bool quick = false)
        {
            var sb = new StringBuilder();
            sb.Append("{\"version\":").Append(JobVersion.ToString(CultureInfo.InvariantCulture))
              .Append(",\"job\":").Append(JsonString(jobId)).Append(quick ? ",\"mode\":\"quick\"" : "").Append("}\n");
            foreach (JobItem it in items)
            {
                sb.Append("{\"uuid\":").Append(JsonString(it.Uuid))
                  .Append(",\"input\":").Append(JsonString(it.Input))
                  .Append(",\"output\":").Append(JsonString(it.Output))
                  .Append(",\"workflow\":\"\"")
                  .Append(",\"carry_lr_edits\":true");
                // Optional fields are left out entirely rather than written as null.
                if (it.Quality.HasValue)
                {
                    sb.Append(",\"quality\":").Append(it.Quality.Value.ToString(CultureInfo.InvariantCulture));
                }
                if (it.Reopen != null)
                {
                    sb.Append(",\"reopen\":").Append(JsonString(it.Reopen));
                }
                sb.Append("}\n");
            }
            return sb.ToString();
        }

        public static string JsonString(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        // Writes the job to a .part file, then renames it into place.
        public static string WriteJob(string jobsFolder, string jobId, IList<JobItem> items, bool quick = false)
        {
            // An invalid id is rejected before anything touches the disk.
            if (!IsJobId(jobId))
            {
                throw new System.ArgumentException("not a job id: " + jobId);
            }
            Directory.CreateDirectory(jobsFolder);
            string part = PartPath(jobsFolder, jobId);
            string job = JobPath(jobsFolder, jobId);
            // UTF-8 without a byte-order mark, so the file's first byte is the header's opening
            // brace.
            File.WriteAllText(part, EncodeJob(jobId, items, quick), new UTF8Encoding(false));
            // File.Move with two arguments fails when the target exists, so a job already written
            // under this id is deleted first and replaced. Between the delete and the move, no job
            // file exists.
            if (File.Exists(job))
            {
                File.Delete(job);
            }
            File.Move(part, job);
            return job;
        }

        /// <summary>
        /// Each output is named by ResultName in destination, and the attempt number rises until
        /// the name is neither used earlier in this batch (ignoring case) nor on disk. Example:
        /// "a\IMG.CR3" and "b\IMG.CR3" give "IMG-Radiant.tif" and "IMG-Radiant-2.tif". Uuids are
        /// "C1-" plus the file's index.
        /// </summary>
        public static List<JobItem> Items(IList<string> files, string destination, string suffix = OutputSuffix, bool publish = false)
        {
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var items = new List<JobItem>();
            for (int i = 0; i < files.Count; i++)
            {
                string ext = publish ? PublishExtension(files[i]) : OutputExtension;
                string output;
                int n = 1;
                do
                {
                    output = Path.Combine(destination, ResultName(files[i], suffix, ext, n));
                    n++;
                }
                while (seen.Contains(output) || File.Exists(output));
                seen.Add(output);
                items.Add(new JobItem("C1-" + i.ToString(CultureInfo.InvariantCulture), files[i], output,
                    publish ? (int?)PublishJpegQuality : null)); // null: server default
            }
            return items;
        }

        // Results Capture One is allowed to import live in CaptureOneResults under the local app data.
        public static string ResultsFolder(string localAppData)
        {
            return Path.Combine(localAppData, SupportDirName, ResultsFolderName);
        }

        // Outputs are written here first, then handed off one by one (see PrepareLanding/Land).
        public static List<JobItem> Staged(IList<JobItem> items, string resultsFolder, string jobId)
        {
            // The first eight characters of the job id, which for a NewJobId is its first hex
            // group.
            string prefix = jobId.Length > 8 ? jobId.Substring(0, 8) : jobId;
            var staged = new List<JobItem>();
            for (int i = 0; i < items.Count; i++)
            {
                string leaf = Path.GetFileName(items[i].Output);
                string path;
                int attempt = 0;
                do
                {
                    // Example: item 0 with leaf "IMG-Radiant.tif" under job "1A2B3C4D-..." gives
                    // "1A2B3C4D-0-IMG-Radiant.tif", then "1A2B3C4D-0.1-IMG-Radiant.tif" if that
                    // exists. The index keeps items of one job apart, so only the disk is checked.
                    path = Path.Combine(resultsFolder,
                        prefix + "-" + i.ToString(CultureInfo.InvariantCulture)
                        + (attempt == 0 ? "" : "." + attempt.ToString(CultureInfo.InvariantCulture))
                        + "-" + leaf);
                    attempt++;
                }
                while (File.Exists(path));
                // Output has no setter, so a new item is built; uuid, input, quality and reopen
                // carry over and the caller's list is left unchanged.
                staged.Add(new JobItem(items[i].Uuid, items[i].Input, path, items[i].Quality, items[i].Reopen));
            }
            return staged;
        }

        // Deletes staged results older than StagedResultLifetime.
        public static void SweepStaged(string resultsFolder, System.DateTime nowUtc)
        {
            try
            {
                // Age is judged by last write time against the nowUtc the caller supplies.
                if (!Directory.Exists(resultsFolder))
                {
                    return;
                }
                // GetFiles lists top-level files only, so the Not returned subfolder and its
                // contents are never swept. A file that cannot be deleted is skipped, and a folder
                // that cannot be listed ends the sweep quietly.
                foreach (string file in Directory.GetFiles(resultsFolder))
                {
                    try
                    {
                        if (nowUtc - File.GetLastWriteTimeUtc(file) > StagedResultLifetime)
                        {
                            File.Delete(file);
                        }
                    }
                    catch (IOException) { }
                    catch (System.UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { }
            catch (System.UnauthorizedAccessException) { }
        }

        // On the same volume the staged file is moved as it is; otherwise it is first copied
        // to a unique .part beside the landing name.
        public static string PrepareLanding(string staged, string landing)
        {
            if (SameVolume(staged, landing))
            {
                return staged;
            }
            // The copy sits in the landing folder and so on the landing volume, which makes the
            // later move a rename. If the copy fails, the partial .part is removed and the error
            // is thrown again; the staged file is untouched.
            string part = PartBeside(landing);
            try
            {
                File.Copy(staged, part, false);
                return part;
            }
            catch (System.Exception)
            {
                TryDeleteFile(part);
                throw;
            }
        }

        /// <summary>
        /// Moves a staged result to landing, or to the first free numbered name, and returns the
        /// name used. A from path already made by PrepareLanding can be passed in, and sleep can
        /// replace Thread.Sleep between retries.
        /// </summary>
        public static string Land(string staged, string landing, string from = null,
            System.Action<System.TimeSpan> sleep = null)
        {
            sleep = sleep ?? new System.Action<System.TimeSpan>(System.Threading.Thread.Sleep);
            from = from ?? PrepareLanding(staged, landing);
            try
            {
                foreach (string target in LandingNames(landing))
                {
                    // Names that already exist as a file or a folder are skipped without trying a
                    // move.
                    if (File.Exists(target) || Directory.Exists(target))
                    {
                        continue;
                    }
                    int error = MoveRetrying(from, target, sleep);
                    if (error != 0 && !IsTaken(error) && from == staged)
                    {
                        // Moving the staged file failed: retry from a copy beside the landing name.
                        from = PartBeside(landing);
                        File.Copy(staged, from, false);
                        error = MoveRetrying(from, target, sleep);
                    }
                    if (error == 0)
                    {
                        // After landing from a copy the staged file is no longer needed; after a
                        // direct move it no longer exists.
                        if (from != staged)
                        {
                            TryDeleteFile(staged);
                        }
                        return target;
                    }
                    // Another writer may take the name between the probes above and this move;
                    // a taken name goes on to the next one.
                    if (!IsTaken(error) && !File.Exists(target) && !Directory.Exists(target))
                    {
                        throw new IOException(new System.ComponentModel.Win32Exception(error).Message + " (" + target + ")");
                    }
                }
                // Reached only when the landing name and all 999 numbered names are taken.
                throw new IOException("no free name for " + landing);
            }
            catch (System.Exception)
            {
                // Only a copy is removed on failure; the staged file is kept, so it can still go
                // to KeepUnlanded.
                if (from != staged)
                {
                    TryDeleteFile(from);
                }
                throw;
            }
        }

        // The landing name first, then numbered names; a name already ending in -n goes on from n + 1.
        private static IEnumerable<string> LandingNames(string landing)
        {
            yield return landing;
            string folder = Path.GetDirectoryName(landing) ?? "";
            string stem = Path.GetFileNameWithoutExtension(landing);
            string ext = Path.GetExtension(landing);
            int first = 2;
            // Example: "IMG-Radiant-4.tif" gives stem "IMG-Radiant" and tries "-5" to "-1003".
            // "IMG-1.tif" has a counter below 2, so its stem stays "IMG-1" and "IMG-1-2.tif" comes
            // next. Counters of four or more digits are never stripped.
            var suffixed = Regex.Match(stem, "^(.*)-([0-9]{1,3})$");
            if (suffixed.Success && int.TryParse(suffixed.Groups[2].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out int used) && used >= 2)
            {
                stem = suffixed.Groups[1].Value;
                first = used + 1;
            }
            // Names are produced lazily, so Land stops building them at the first successful move.
            for (int n = first; n < first + 999; n++)
            {
                yield return Path.Combine(folder, stem + "-" + n.ToString(CultureInfo.InvariantCulture) + ext);
            }
        }

        // A unique .part beside the landing file.
        private static string PartBeside(string landing)
        {
            // Example: "D:\Out\IMG.tif" gives "D:\Out\IMG.tif.3f9c2a1b.part", using the first
            // eight hex digits of a new GUID.
            return landing + "." + System.Guid.NewGuid().ToString("N").Substring(0, 8) + PartExtension;
        }

        private static bool IsTaken(int error)
        {
            // Land tries another name only on these two codes; any other code is a failure.
            return error == ErrorFileExists || error == ErrorAlreadyExists;
        }

        private static int MoveRetrying(string from, string to, System.Action<System.TimeSpan> sleep)
        {
            // Up to ten attempts, 50 ms apart; a taken name ends the attempts at once.
            int error = 0;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                if (attempt > 0)
                {
                    sleep(System.TimeSpan.FromMilliseconds(50));
                }
                if (MoveFileExW(from, to, 0))
                {
                    return 0;
                }
                // Other errors, such as a sharing violation, are retried; nine waits make at most
                // 450 ms. The last error code is returned.
                error = Marshal.GetLastWin32Error();
                if (IsTaken(error))
                {
                    return error;
                }
            }
            return error;
        }

        // Same volume = both paths resolve to one volume root; when that cannot be told,
        // the path roots are compared.
        private static bool SameVolume(string a, string b)
        {
            string va = VolumeOf(a);
            // b is the landing file, so its folder is resolved instead of the file itself.
            string vb = VolumeOf(Path.GetDirectoryName(Path.GetFullPath(b)) ?? b);
            if (va != null && vb != null)
            {
                return string.Equals(va, vb, System.StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(
                Path.GetPathRoot(Path.GetFullPath(a)),
                Path.GetPathRoot(Path.GetFullPath(b)),
                System.StringComparison.OrdinalIgnoreCase);
        }

        private static string VolumeOf(string path)
        {
            try
            {
                StringBuilder volume = new StringBuilder(1024);
                // The trailing backslash is removed, so "C:\" becomes "C:". A folder on a volume
                // mounted under another drive gets its own mount root, which comparing path roots
                // alone would miss.
                return GetVolumePathNameW(Path.GetFullPath(path), volume, volume.Capacity) ? volume.ToString().TrimEnd('\\') : null;
            }
            catch (System.Exception)
            {
                // Any failure gives null, and SameVolume then compares path roots.
                return null;
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                // File.Delete treats a missing file as no error; other exceptions, such as an
                // invalid path, still propagate.
                File.Delete(path);
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
            {
            }
        }

        // Moves a result that never landed into the Not returned folder beside it.
        public static string KeepUnlanded(string staged)
        {
            // A help path, never a failure path: if the move is impossible the file stays staged.
            try
            {
                string folder = Path.Combine(Path.GetDirectoryName(staged) ?? "", NotReturnedFolderName);
                Directory.CreateDirectory(folder);
                // The kept file keeps its staged name; if that name already exists in Not
                // returned, File.Move throws IOException and the staged path is returned instead.
                string kept = Path.Combine(folder, Path.GetFileName(staged));
                File.Move(staged, kept);
                return kept;
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
            {
                return staged;
            }
        }

        /// <summary>
        /// Groups paths by folder in the order each folder is first seen, keeping every path as
        /// given and in input order within its group. Example: "C:\P\a.jpg", "D:\b.jpg" and
        /// "c:\p\c.jpg" give two groups, the first holding a.jpg and c.jpg.
        /// </summary>
        public static List<List<string>> FilesByFolder(IEnumerable<string> files)
        {
            var groups = new List<List<string>>();
            var index = new Dictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string path in files)
            {
                // Files group by their full folder, NFC-normalised and without a trailing separator.
                string folder;
                try
                {
                    folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
                }
                catch (System.Exception)
                {
                    // A path that GetFullPath rejects is grouped by its raw folder instead.
                    folder = Path.GetDirectoryName(path) ?? "";
                }
                folder = folder.TrimEnd('\\', '/').Normalize(NormalizationForm.FormC);
                List<string> group;
                if (!index.TryGetValue(folder, out group))
                {
                    group = new List<string>();
                    index[folder] = group;
                    groups.Add(group);
                }
                group.Add(path);
            }
            return groups;
        }

        public static ReopenChoice ReopenChoiceOf(object value)
        {
            string raw = value as string
                ?? (value is IEnumerable<string> seq ? seq.FirstOrDefault() : null);
            // Only the exact, case-sensitive start-over id gives StartOver; null, other strings,
            // non-strings and an empty list all give Reopen. From a string list, only the first
            // entry counts.
            return raw == StartOverOptionId ? ReopenChoice.StartOver : ReopenChoice.Reopen;
        }

        public static string ReopenChoiceId(ReopenChoice choice) =>
            choice == ReopenChoice.StartOver ? StartOverOptionId : ReopenOptionId;
    }

    public sealed class JobItem
    {
        public string Uuid { get; }
        public string Input { get; }
        public string Output { get; }
        public int? Quality { get; }
        /// <summary>
        /// The only settable property, so a reopen value can be attached after construction; Staged
        /// carries it over.
        /// </summary>
        public string Reopen { get; set; }

        // Quality, when set, goes on the wire; null leaves it to the server default.
        public JobItem(string uuid, string input, string output, int? quality = null, string reopen = null)
        {
            Uuid = uuid;
            Input = input;
            Output = output;
            Quality = quality;
            Reopen = reopen;
        }
    }

    /// <summary>
    /// One item line of a reply; each text field is null when it is missing or not a string, and Ok
    /// is true only for status "ok".
    /// </summary>
    public sealed class ItemResult
    {
        public string Uuid { get; set; }
        public bool Ok { get; set; }
        public string Output { get; set; }
        public string Warning { get; set; }
        public string Sidecar { get; set; }
    }

    public sealed class JobResult
    {
        public string JobId { get; set; }
        public string Status { get; set; }
        public List<ItemResult> Items { get; } = new List<ItemResult>();

        public static JobResult Parse(string text)
        {
            // Trimming each line makes CRLF endings harmless, and blank lines are dropped before
            // the trailer is chosen.
            var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (lines.Count == 0)
            {
                throw new HandOffException(PluginText.Format("unreadableResult", "Radiant Photo's answer could not be read: {0}", "the result is empty"));
            }
            var json = new System.Web.Script.Serialization.JavaScriptSerializer();
            Dictionary<string, object> Obj(string line)
            {
                // A line that is valid JSON but not an object, such as an array, fails the cast
                // and gets the same error.
                try { return (Dictionary<string, object>)json.DeserializeObject(line); }
                catch (System.Exception) { throw new HandOffException(PluginText.Format("unreadableResult", "Radiant Photo's answer could not be read: {0}", "a line is not a JSON object")); }
            }
            var trailer = Obj(lines[lines.Count - 1]);
            // The version must deserialize as an int equal to JobVersion, so a quoted "1" is
            // refused.
            if (!(trailer.TryGetValue("version", out object v) && v is int version && version == HandOff.JobVersion))
            {
                throw new HandOffException(PluginText.Format("unreadableResult", "Radiant Photo's answer could not be read: {0}", "another version"));
            }
            // JobId is stored as found and is not compared here with the job that was written.
            if (!(trailer.TryGetValue("job", out object job) && job is string jobId)
                || !(trailer.TryGetValue("status", out object st) && st is string status
                     && (status == "done" || status == "canceled" || status == "failed")))
            {
                throw new HandOffException(PluginText.Format("unreadableResult", "Radiant Photo's answer could not be read: {0}", "no trailer"));
            }
            var result = new JobResult { JobId = jobId, Status = status };
            // Every line before the trailer must be a JSON object, or the whole reply is rejected;
            // items are not matched against the job's items here.
            foreach (string line in lines.Take(lines.Count - 1))
            {
                var item = Obj(line);
                result.Items.Add(new ItemResult
                {
                    Uuid = item.TryGetValue("uuid", out object u) ? u as string : null,
                    Ok = item.TryGetValue("status", out object s) && s as string == "ok",
                    Output = item.TryGetValue("output", out object o) ? o as string : null,
                    Warning = item.TryGetValue("warning", out object w) ? w as string : null,
                    Sidecar = item.TryGetValue("sidecar", out object sc) ? sc as string : null
                });
            }
            return result;
        }
    }

    /// <summary>
    /// Parse throws this for every unreadable reply; its message is the formatted text passed in.
    /// </summary>
    public sealed class HandOffException : System.Exception
    {
        public HandOffException(string message)
            : base(message)
        {
        }
    }
}
