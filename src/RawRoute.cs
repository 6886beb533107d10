using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace TorleTo
{
    // The Capture One plugin's end of the Radiant Raw handoff: a filesystem meeting place where the
    // plugin writes a request and Raw writes its answer.
    public static class RawRoute
    {
        /// <summary>
        /// Ready rejects a Raw that reports a lower version. This value is also sent in every
        /// request.
        /// </summary>
        public const int ProtocolVersion = 4;
        // The caller identity written into each request.
        public const string CallerId = "com.cymetor.radiant.captureone-plugin";

        public const string SupportDirName = "Radiant Raw";
        public const string RequestDirName = "RawHandoff";
        public const string RequestExtension = ".radianthandoff";
        public const string AnswerExtension = ".answer";
        public const string StatusFileName = "PluginStatus.json";
        public const string ResultsFolderName = "CaptureOneResults";

        // The camera RAW extensions Radiant Raw develops, compared case-insensitively.
        public static readonly HashSet<string> RawExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "arw", "cr2", "cr3", "crw", "nef", "nrw", "orf", "ori", "raf", "raw", "rw2", "rwl", "dng",
            "sr2", "srf", "srw", "pef", "dcr", "kdc", "mrw", "x3f", "3fr", "fff", "iiq", "mos", "erf",
            "mef", "gpr",
        };

        // Whether the path names a RAW photo Raw can develop.
        public static bool IsRaw(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string extension;
            try { extension = Path.GetExtension(path); }
            catch (ArgumentException) { return false; }
            // GetExtension keeps the dot, so "IMG.CR2" gives ".CR2" and then "CR2". A bare "." has
            // length 1 and is rejected.
            return extension.Length > 1 && RawExtensions.Contains(extension.Substring(1));
        }

        // ---- the menu ---------------------------------------------------------------------------

        // Whether the file-info counts list at least one RAW extension Raw develops.
        public static bool Offers(IDictionary<string, int> fileInfo)
        {
            // Extensions with a zero or negative count are ignored.
            return fileInfo != null
                && fileInfo.Any(e => e.Value > 0 && IsRawExtension(e.Key));
        }

        static bool IsRawExtension(string extension)
        {
            if (string.IsNullOrEmpty(extension)) return false;
            // Keys are accepted with or without a leading dot.
            string e = extension[0] == '.' ? extension.Substring(1) : extension;
            return e.Length > 0 && RawExtensions.Contains(e);
        }

        // ---- the meeting place ------------------------------------------------------------------

        // The request folder below the given application-data folder.
        public static string Folder(string appData)
        {
            return Path.Combine(appData, SupportDirName, RequestDirName);
        }

        // Reads the status file Radiant Raw writes; null when it is missing or malformed.
        public static RawStatus ParseStatus(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            Dictionary<string, object> root;
            // Only a JSON object yields a dictionary. An array or a bare value becomes null
            // through "as".
            try { root = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>; }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) { return null; }
            if (root == null) return null;
            object app, activated, version, folder;
            // Both "app" (a string) and "activated" (a bool) are required. Anything else makes the
            // whole status null.
            if (!root.TryGetValue("app", out app) || !(app is string) ||
                !root.TryGetValue("activated", out activated) || !(activated is bool)) return null;
            int protocolVersion;
            // A missing or non-integer version becomes 0, which Ready then rejects.
            protocolVersion = root.TryGetValue("protocolVersion", out version) && version is int ?
                (int)version : 0;
            bool resultsFolder;
            // An absent or non-bool value means false, so Raw writes straight next to the
            // originals.
            resultsFolder = root.TryGetValue("resultsFolder", out folder) && folder is bool &&
                (bool)folder;
            return new RawStatus((bool)activated, (string)app, protocolVersion, resultsFolder);
        }

        // Whether the Raw has named itself and is working: the one it named, activated, understanding
        // this protocol version, and still installed.
        public static bool Ready(RawStatus status, Func<string, bool> exists)
        {
            // The existence check comes last, so the file system is only touched for an otherwise
            // usable status.
            return status != null && status.Activated && status.ProtocolVersion >= ProtocolVersion &&
                !string.IsNullOrEmpty(status.App) && exists(status.App);
        }

        // The request message: each RAW photo with the output Raw should write for it.
        public static string RequestText(IList<KeyValuePair<string, string>> items, DateTime createdAtUtc,
            string pluginPath)
        {
            var request = new Dictionary<string, object>
            {
                ["activeIndex"] = 0,
                ["caller"] = new Dictionary<string, object>
                {
                    ["bundleId"] = CallerId,
                    ["bundleUrl"] = pluginPath ?? "",
                    ["pid"] = 0,
                },
                ["createdAt"] = createdAtUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                ["host"] = "plugin",
                ["kind"] = "inbound",
                ["photos"] = items.Select(i => new Dictionary<string, object>
                {
                    ["negative"] = i.Key,
                    ["output"] = i.Value,
                }).ToArray(),
                ["protocolVersion"] = ProtocolVersion,
            };
            return new JavaScriptSerializer().Serialize(request);
        }

        // The outcome Raw answered with — "completed" or "cancelled" — or null for no usable answer.
        public static string Answer(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                var root = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                object outcome;
                if (root != null && root.TryGetValue("outcome", out outcome))
                {
                    string value = outcome as string;
                    // Any other outcome counts as no answer, so the waiting loops keep polling.
                    if (value == "completed" || value == "cancelled") return value;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) { }
            return null;
        }

        // Where each RAW photo's result lands: a TIFF next to its original, under a name that is
        // neither taken on disk nor by an earlier photo of the same request.
        public static List<string> Outputs(IList<string> raws, string suffix, Func<string, bool> exists = null)
        {
            exists = exists ?? File.Exists;
            // Two originals in one folder can share a stem, for example A.CR2 and A.NEF. The
            // second then takes the next free n. Names are compared case-insensitively.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (string raw in raws)
            {
                string folder = Path.GetDirectoryName(raw) ?? "";
                string output;
                int n = 1;
                do
                {
                    output = Path.Combine(folder, HandOff.ResultName(raw, suffix, ".tif", n));
                    n++;
                } while (taken.Contains(output) || exists(output));
                taken.Add(output);
                result.Add(output);
            }
            return result;
        }

        // The existing RAW photos among the originals, each once.
        public static List<string> Raws(IEnumerable<string> originals, Func<string, bool> exists = null)
        {
            exists = exists ?? File.Exists;
            // Duplicates are found by the case-insensitive composed form. The first spelling seen
            // is the one kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (string original in originals ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrEmpty(original) && IsRaw(original) && exists(original)
                    && seen.Add(original.Normalize(NormalizationForm.FormC)))
                    result.Add(original);
            }
            return result;
        }

        // Which original each render came from, or null for one it cannot say.
        public static List<string> Originals(IEnumerable<string> renders, string destination,
            Func<string, IEnumerable<string>> files = null)
        {
            var result = new List<string>();
            List<string> asked = renders != null ? renders.ToList() : new List<string>();
            // The result is parallel to renders, with one entry for each render in order.
            if (asked.Count == 0) return result;
            files = files ?? ListFiles;
            List<string> folderRaws = string.IsNullOrEmpty(destination)
                ? new List<string>() : files(destination).Where(IsRaw).ToList();
            foreach (string render in asked)
            {
                string stem = StemKey(render);
                List<string> exact = folderRaws.Where(r => StemKey(r) == stem).ToList();
                // A unique exact stem match wins. Several matches or an empty stem yield null
                // rather than a guess.
                if (exact.Count == 1)
                    result.Add(exact[0]);
                else if (exact.Count > 1 || stem.Length == 0)
                    result.Add(null);
                else
                {
                    // A render named after its original plus something more.
                    List<string> prefixed = folderRaws.Where(
                        r => StemKey(r).Length > 0 && stem.StartsWith(StemKey(r), StringComparison.Ordinal)).ToList();
                    // A prefix matching more than one RAW is ambiguous. For example, "IMG_12" and
                    // "IMG_123" both prefix "IMG_123-edit", so that render yields null.
                    result.Add(prefixed.Count == 1 ? prefixed[0] : null);
                }
            }
            return result;
        }

        // The enumeration Originals reads through, which cannot throw — the folder may not be readable.
        static IEnumerable<string> ListFiles(string folder)
        {
            try { return Directory.GetFiles(folder); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            { return new string[0]; }
        }

        // A stem as compared: the name without its extension, composed and upper-cased.
        static string StemKey(string path)
        {
            string stem;
            try { stem = Path.GetFileNameWithoutExtension(path) ?? ""; }
            catch (ArgumentException) { stem = ""; }
            // Stems are composed and upper-cased, so different normalizations and letter cases of
            // one name compare equal.
            return stem.Normalize(NormalizationForm.FormC).ToUpperInvariant();
        }

        // ---- the user-facing texts ---------------------------------------------------------------

        public static string NoRawsText()
        {
            return PluginText.Text("rawSelectRaws", "Select one or more RAW photos, then try again.");
        }
        public static string NotReadyText()
        {
            return PluginText.Text("rawNotReadyPc",
                "Radiant Raw is not installed or not activated on this computer. Install Radiant Raw, open it once and activate it, then try again.");
        }
        public static string RequestNotWrittenText(string why)
        {
            return PluginText.Format("rawRequestNotWritten", "The photos could not be sent to Radiant Raw: {0}", why);
        }
        public static string LaunchFailedText(string why)
        {
            return PluginText.Format("rawLaunchFailed", "Radiant Raw could not be opened: {0}", why);
        }
        public static string WaitingText()
        {
            return PluginText.Text("rawWaiting", "Waiting for Radiant Raw: press Done there to bring the photos back.");
        }
    }
}
