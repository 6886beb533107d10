using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TorleTo {

    // The user's answer to "reopen the render you made from it?".
    public enum ReopenChoice {
        Reopen,
        StartOver
    }

    // Copies of the renders already finished from source files, so finding one again reopens the
    // image that was worked on instead of repeating the edit. Each source file gets one entry folder
    // under a single store folder.
    public sealed class ReopenStore {
        public const string FolderName = "CaptureOneReopen";
        /// <summary>
        /// 20,000,000,000 bytes of kept renders (about 20 GB) before Sweep evicts the oldest. Only
        /// render files count toward it, not the records.
        /// </summary>
        public const long DefaultBudgetBytes = 20000000000L;
        public static readonly TimeSpan SweepInterval = TimeSpan.FromHours(1);

        private const string EntryName = "entry.json";
        /// <summary>
        /// Find ignores any record with another version, so changing this makes every existing
        /// entry unfindable.
        /// </summary>
        private const int EntryVersion = 1;
        private const string SweptStampName = ".swept";

        /// <summary>
        /// Static, so one sweep runs at a time across every store in the process, even stores with
        /// different folders.
        /// </summary>
        private static readonly object Sweeping = new object();

        public ReopenStore(string folder, long budgetBytes = DefaultBudgetBytes) {
            this.Folder = folder;
            this.BudgetBytes = budgetBytes;
        }

        public string Folder { get; }

        public long BudgetBytes { get; set; }

        // Where the plugin keeps its copies: the "Radiant Photo" folder in the user's local
        // application data.
        public static ReopenStore Local() {
            return new ReopenStore(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Radiant Photo",
                    FolderName),
                DefaultBudgetBytes);
        }

        // The key a path is kept under: its full path without trailing separators, normalized and
        // upper-cased, so different spellings of one file give one key.
        public static string Folded(string path) {
            // A path GetFullPath rejects still gets a key from its raw text. For example,
            // "c:\photos\A.tif\" and "C:\Photos\a.TIF" both fold to "C:\PHOTOS\A.TIF", and a drive
            // root "C:\" folds to "C:".
            string full;
            try {
                full = Path.GetFullPath(path);
            } catch (Exception) {
                full = path;
            }
            return full.TrimEnd('\\', '/').Normalize(NormalizationForm.FormC).ToUpperInvariant();
        }

        // One folder per source file, named by a hash of its folded path: the path itself carries
        // "/", ":" and arbitrary length, none of which belong in a folder name.
        public string EntryFolder(string result) {
            // SHA-256 gives 32 bytes, which is 64 hex digits, and the first 40 are kept. Because
            // the input is the folded path, every spelling of one file lands in one folder.
            using (SHA256 sha = SHA256.Create()) {
                string hex = string.Concat(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(Folded(result)))
                        .Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
                return Path.Combine(this.Folder, hex.Substring(0, 40));
            }
        }

        /// <summary>
        /// The size and UTC write and creation ticks of a file. This is null when the file is
        /// missing or unreadable, so Commit then refuses and Find returns nothing.
        /// </summary>
        private static Dictionary<string, object> Identity(string path) {
            try {
                FileInfo info = new FileInfo(path);
                if (!info.Exists) {
                    return null;
                }
                return new Dictionary<string, object> {
                    { "size", info.Length },
                    { "modified", info.LastWriteTimeUtc.Ticks },
                    { "created", info.CreationTimeUtc.Ticks }
                };
            } catch (Exception ex) when (ex is IOException
                                         || ex is UnauthorizedAccessException
                                         || ex is ArgumentException
                                         || ex is NotSupportedException) {
                return null;
            }
        }

        /// <summary>
        /// A missing, null or unconvertible value gives null. The serializer's numeric type for a
        /// value can vary, so it is converted rather than cast.
        /// </summary>
        private static long? Long(IDictionary<string, object> record, string key) {
            object value;
            if (record == null || !record.TryGetValue(key, out value) || value == null) {
                return null;
            }
            try {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            } catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) {
                return null;
            }
        }

        /// <summary>
        /// The HasValue test matters because a lifted == treats two nulls as equal. Without it, two
        /// records that both lack "size" would count as the same file.
        /// </summary>
        private static bool SameIdentity(IDictionary<string, object> a, IDictionary<string, object> b) {
            return Long(a, "size").HasValue
                   && Long(a, "size") == Long(b, "size")
                   && Long(a, "modified") == Long(b, "modified")
                   && Long(a, "created") == Long(b, "created");
        }

        /// <summary>
        /// A missing file, bad JSON or a root that is not an object all give null, which callers
        /// treat as no entry.
        /// </summary>
        private static Dictionary<string, object> ReadRecord(string entryFolder) {
            try {
                string json = File.ReadAllText(Path.Combine(entryFolder, EntryName), Encoding.UTF8);
                return new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            } catch (Exception) {
                return null;
            }
        }

        // Prepare then commit, for the simple case. Callers that must add files of their own copy
        // them into `Prepare`'s folder and call `Commit`.
        public bool Keep(string render, string result, DateTime? now = null) {
            // Prepare returns null on failure, and Commit turns that into false.
            return this.Commit(this.Prepare(render), result, now);
        }

        // First half of `Keep`: put the render in a folder neither `Find` nor `Sweep` looks at until
        // committed, and return it for the caller to finish filling.
        public PreparedRender Prepare(string render) {
            // A fresh GUID name, so concurrent Prepares never share a folder. The ".part" suffix
            // keeps Find's hashed lookup off it and lets Sweep remove it once stale. It sits
            // inside the store, so Commit's Move stays in the store folder.
            string folder = Path.Combine(this.Folder, Guid.NewGuid().ToString("N") + ".part");
            try {
                Directory.CreateDirectory(folder);
                string name = Path.GetFileName(render);
                File.Copy(render, Path.Combine(folder, name));
                return new PreparedRender(folder, name);
            } catch (Exception) {
                // Cleanup is best-effort. A folder that cannot be deleted now is left for Sweep's
                // ".part" rule.
                try {
                    if (Directory.Exists(folder)) {
                        Directory.Delete(folder, true);
                    }
                } catch (Exception) {
                }
                return null;
            }
        }

        // Second half of `Keep`: stamp the entry with the source file's identity, write the record
        // and publish the folder. A failure returns false and leaves nothing behind; an existing
        // entry for the same source is replaced.
        public bool Commit(PreparedRender prepared, string result, DateTime? now = null) {
            if (prepared == null) {
                return false;
            }
            // The source's identity is taken at commit time, and Find later compares against it.
            Dictionary<string, object> record = Identity(result);
            if (record == null) {
                this.Discard(prepared);
                return false;
            }
            string entry = this.EntryFolder(result);
            try {
                record["version"] = EntryVersion;
                record["result"] = result;
                record["render"] = prepared.Name;
                // Sweep evicts the smallest savedAt first. `now` pins the stamp.
                record["savedAt"] = (now ?? DateTime.UtcNow).Ticks;
                // The record is written inside the prepared folder before the move, so a published
                // entry never lacks its record. It is written as UTF-8 without a BOM.
                File.WriteAllText(
                    Path.Combine(prepared.Folder, EntryName),
                    new JavaScriptSerializer().Serialize(record),
                    new UTF8Encoding(false));
                // Directory.Move fails when the target exists, so the old entry goes first. If the
                // move then fails, the old entry is already gone and the prepared copy is
                // discarded too.
                if (Directory.Exists(entry)) {
                    Directory.Delete(entry, true);
                }
                Directory.Move(prepared.Folder, entry);
                return true;
            } catch (Exception) {
                this.Discard(prepared);
                return false;
            }
        }

        // Throws the prepared copy away.
        public void Discard(PreparedRender prepared) {
            if (prepared == null) {
                return;
            }
            try {
                if (Directory.Exists(prepared.Folder)) {
                    Directory.Delete(prepared.Folder, true);
                }
            } catch (Exception) {
            }
        }

        // A kept render for a source file, but only while the source is unchanged: the same size and
        // timestamps it had when the render was kept. Otherwise nothing -- the image is new and
        // reopening the old render would throw work away.
        public KeptRender Find(string result) {
            string entry = this.EntryFolder(result);
            Dictionary<string, object> record = ReadRecord(entry);
            // Only records of the current version are trusted.
            if (record == null || Long(record, "version") != EntryVersion) {
                return null;
            }
            object resultValue;
            // The folder name is only a truncated hash of the folded path. Comparing the stored
            // path ties the entry to this exact file.
            if (!record.TryGetValue("result", out resultValue)
                || !(resultValue is string resultString)
                || Folded(resultString) != Folded(result)) {
                // The stored path must be the one asked for.
                return null;
            }
            object renderValue;
            // The render must be a bare file name. A rooted or nested name would make Path.Combine
            // point outside the entry folder.
            if (!record.TryGetValue("render", out renderValue)
                || !(renderValue is string render)
                || render.Length == 0
                || render.IndexOfAny(new[] { '\\', '/', ':' }) >= 0) {
                return null;
            }
            Dictionary<string, object> current = Identity(result);
            if (current == null || !SameIdentity(record, current)) {
                return null;
            }
            string path = Path.Combine(entry, render);
            if (!File.Exists(path)) {
                return null;
            }
            // Returns the stored spelling of the source path, not the caller's.
            return new KeptRender(path, resultString);
        }

        // The same lookup for a render found in a destination folder. First tries the source named
        // `<render stem>.tif` in that folder; failing that, and when no other file in the folder
        // carries the render's own stem, looks for kept entries whose source lies in the same folder
        // and whose stem begins the render's stem. The longest such stem wins; a tie returns nothing.
        public KeptRender FindForRender(string render, string destination) {
            if (string.IsNullOrEmpty(render) || string.IsNullOrEmpty(destination)) {
                return null;
            }
            string stem;
            try {
                // A path with characters GetFileNameWithoutExtension rejects gives no match.
                stem = Path.GetFileNameWithoutExtension(render);
            } catch (ArgumentException) {
                return null;
            }
            if (string.IsNullOrEmpty(stem)) {
                return null;
            }
            // For example, a render "D:\Out\IMG_0001.jpg" first tries the source
            // "D:\Out\IMG_0001.tif".
            KeptRender direct = this.Find(Path.Combine(destination, stem + ".tif"));
            if (direct != null) {
                return direct;
            }
            try {
                // The pattern "stem.*" can also match names like "IMG_0001.x.tif", whose stem
                // differs. That is why each hit's stem is compared exactly, and the render itself
                // is excluded.
                if (Directory.Exists(destination)
                    && Directory.EnumerateFiles(destination, stem + ".*").Any(
                        f => string.Equals(Path.GetFileNameWithoutExtension(f), stem, StringComparison.OrdinalIgnoreCase)
                             && Folded(f) != Folded(render))) {
                    // The folder holds another file of THIS stem. Yielding to whatever older render of a
                    // shorter stem keeps in the same folder would reopen an edit of a photo that has
                    // its own result.
                    return null;
                }
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException) {
                return null;
            }
            string foldedDestination = Folded(destination);
            // Folded the same way as Folded, so the prefix test below compares like with like.
            string stemUpper = stem.Normalize(NormalizationForm.FormC).ToUpperInvariant();
            List<string> matches = new List<string>();
            foreach (string folder in this.Entries()) {
                Dictionary<string, object> record = ReadRecord(folder);
                object resultValue;
                if (record == null
                    || !record.TryGetValue("result", out resultValue)
                    || !(resultValue is string result)) {
                    continue;
                }
                string folderOfResult;
                string renderStem;
                try {
                    // A result that cannot be resolved or split is skipped rather than stopping
                    // the search.
                    folderOfResult = Path.GetDirectoryName(Path.GetFullPath(result));
                    renderStem = Path.GetFileNameWithoutExtension(result);
                } catch (Exception) {
                    continue;
                }
                if (folderOfResult == null || Folded(folderOfResult) != foldedDestination || string.IsNullOrEmpty(renderStem)) {
                    continue;
                }
                // Both stems are folded the same way, so one string comparison covers case.
                if (stemUpper.StartsWith(renderStem.Normalize(NormalizationForm.FormC).ToUpperInvariant(), StringComparison.Ordinal)) {
                    matches.Add(result);
                }
            }
            if (matches.Count == 0) {
                return null;
            }
            int longest = matches.Max(m => Path.GetFileNameWithoutExtension(m).Length);
            List<string> winners = matches.Where(m => Path.GetFileNameWithoutExtension(m).Length == longest).ToList();
            // Two sources of equal stem length, such as "IMG_0001.tif" and "IMG_0001.psd", are
            // ambiguous, so nothing is reopened.
            if (winners.Count != 1) {
                return null;
            }
            // That entry's identity check still applies: its source must be unchanged since the
            // render was made.
            return this.Find(winners[0]);
        }

        // Every entry folder, readable or not.
        private IEnumerable<string> Entries() {
            // Includes ".part" and dot-named folders, so each caller filters what it needs.
            try {
                return Directory.Exists(this.Folder)
                    ? Directory.GetDirectories(this.Folder)
                    : new string[0];
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                return new string[0];
            }
        }

        // Sweeps on a background thread, at most once a sweep interval: a stamp file in the store
        // folder records when the last sweep began.
        public void SweepLater(DateTime? now = null) {
            string stamp = Path.Combine(this.Folder, SweptStampName);
            try {
                // Compared against the stamp's write time, so a stamp younger than SweepInterval
                // skips the sweep entirely.
                if (File.Exists(stamp)
                    && (now ?? DateTime.UtcNow) - File.GetLastWriteTimeUtc(stamp) < SweepInterval) {
                    return;
                }
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                return;
            }
            Task.Run(() => {
                // A sweep already running makes this one return rather than wait.
                if (!Monitor.TryEnter(Sweeping)) {
                    return;
                }
                try {
                    try {
                        // The stamp is written before sweeping, so the interval counts from the
                        // start and a sweep that dies midway is not retried at once. A failed
                        // write does not stop the sweep.
                        File.WriteAllText(stamp, "");
                    } catch (Exception) {
                    }
                    this.Sweep();
                } catch (Exception) {
                } finally {
                    Monitor.Exit(Sweeping);
                }
            });
        }

        // Throws away what no longer earns its keep -- entries whose source disappeared, unreadable
        // records and stranded copies abandoned by a crash -- and then whatever exceeds the budget,
        // oldest first. Returns how many entries it removed.
        public int Sweep() {
            int removed = 0;
            List<Tuple<string, long, long>> survivors = new List<Tuple<string, long, long>>();
            foreach (string folder in this.Entries()) {
                string name = Path.GetFileName(folder);
                // Dot-named folders are never touched.
                if (name.StartsWith(".", StringComparison.Ordinal)) {
                    continue;
                }
                DateTime folderWritten;
                try {
                    folderWritten = Directory.GetLastWriteTimeUtc(folder);
                } catch (Exception) {
                    continue;
                }
                // This is measured against the real clock. A ".part" or unreadable folder younger
                // than an hour may still be filling, so it is left alone.
                bool stale = DateTime.UtcNow - folderWritten > TimeSpan.FromHours(1);
                if (name.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) {
                    if (stale && TryDelete(folder)) {
                        removed++;
                    }
                    continue;
                }
                Dictionary<string, object> record = ReadRecord(folder);
                object resultValue;
                object renderValue;
                if (record == null
                    || !record.TryGetValue("result", out resultValue)
                    || !(resultValue is string result)
                    || !record.TryGetValue("render", out renderValue)
                    || !(renderValue is string render)) {
                    if (stale && TryDelete(folder)) {
                        removed++;
                    }
                    continue;
                }
                string sourceFolder;
                try {
                    sourceFolder = Path.GetDirectoryName(result);
                } catch (Exception) {
                    sourceFolder = null;
                }
                if (!File.Exists(result) && sourceFolder != null && Directory.Exists(sourceFolder)) {
                    // The source file is gone while its folder remains (renamed or moved elsewhere):
                    // this entry can never be keyed again and nothing else removes it. Distinct from
                    // the volume being unplugged, whose folder does not exist either.
                    if (TryDelete(folder)) {
                        removed++;
                    }
                    continue;
                }
                // A render that cannot be measured counts as 0 bytes toward the budget.
                long size = 0;
                try {
                    size = new FileInfo(Path.Combine(folder, render)).Length;
                } catch (Exception) {
                }
                // An entry without savedAt sorts as 0, so it is evicted first.
                survivors.Add(Tuple.Create(folder, Long(record, "savedAt") ?? 0, size));
            }
            // Over budget after those go: evict the oldest saves until under.
            long total = survivors.Sum(e => e.Item3);
            foreach (Tuple<string, long, long> entry in survivors.OrderBy(e => e.Item2)) {
                if (total <= this.BudgetBytes) {
                    break;
                }
                if (TryDelete(entry.Item1)) {
                    removed++;
                    total -= entry.Item3;
                }
            }
            return removed;
        }

        /// <summary>
        /// Only I/O and access failures count as "not deleted"; any other exception propagates.
        /// </summary>
        private static bool TryDelete(string folder) {
            try {
                Directory.Delete(folder, true);
                return true;
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                return false;
            }
        }
    }
}
