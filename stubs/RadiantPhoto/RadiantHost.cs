// Stand-in for Radiant Photo's host program (radiant_host.exe), which cannot be had here.
// It is no editor: it takes a job the plug-in wrote, copies each input to its output, beats
// the heartbeat while it works and answers in the form JobResult.Parse reads.
// "radiant_host.exe --install" records its own path where LaunchRadiant looks for it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace RadiantPhoto
{
    public static class RadiantHost
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: radiant_host.exe <job file> | --install");
                return 2;
            }
            if (args[0] == "--install")
            {
                var exe = typeof(RadiantHost).Assembly.Location;
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .CreateSubKey(@"SOFTWARE\CymeTor\Radiant Photo"))
                    key.SetValue("exePath", exe);
                Console.WriteLine("Radiant Photo stand-in installed: " + exe);
                return 0;
            }

            var job = Path.GetFullPath(args[0]);
            var folder = Path.GetDirectoryName(job);
            var heartbeat = Path.Combine(folder, "Heartbeat.txt");
            // The first beat comes before the job is taken, so the plug-in always finds one or the other.
            Beat(heartbeat);
            using (new Timer(_ => Beat(heartbeat), null, 1000, 1000))
            {
                var json = new JavaScriptSerializer();
                var lines = File.ReadAllLines(job, Encoding.UTF8).Where(l => l.Trim().Length > 0)
                    .Select(l => (Dictionary<string, object>)json.DeserializeObject(l)).ToList();
                File.Delete(job);
                var id = (string)lines[0]["job"];
                var items = lines.Skip(1).ToList();
                lines[0].TryGetValue("mode", out var mode);
                Console.WriteLine("Radiant Photo stand-in took job " + id + ": " + items.Count + " photo(s), mode " + (mode ?? "default")
                    + string.Concat(items.Where(i => i.ContainsKey("reopen")).Select(i => ", reopen " + i["reopen"])));

                var answer = new StringBuilder();
                foreach (var item in items)
                {
                    var line = new Dictionary<string, object> { ["uuid"] = item["uuid"] };
                    try
                    {
                        File.Copy((string)item["input"], (string)item["output"], true);
                        line["status"] = "ok";
                        line["output"] = item["output"];
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        line["status"] = "failed";
                        line["warning"] = ex.Message;
                    }
                    answer.Append(json.Serialize(line)).Append('\n');
                }
                answer.Append(json.Serialize(new Dictionary<string, object> { ["version"] = 1, ["job"] = id, ["status"] = "done" })).Append('\n');
                var result = Path.Combine(folder, id + ".result");
                File.WriteAllText(result + ".part", answer.ToString(), new UTF8Encoding(false));
                File.Move(result + ".part", result);
            }
            return 0;
        }

        private static void Beat(string heartbeat)
        {
            try
            {
                File.WriteAllText(heartbeat, DateTime.UtcNow.ToString("o"));
            }
            catch (IOException)
            {
                // A missed beat is made up by the next one.
            }
        }
    }
}
