/*
 * Adds up the images still listed as missing across all jobs in a JSON jobs file inside dir, and
 * builds one summary string from the jobs that have any. A null or empty dir, a missing file, an
 * empty job map or any read or parse error all return 0 with a null summary.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Annotations
{
    /// <summary>
    /// 统计任务核对记录中仍缺失的图片数。
    /// </summary>
    internal static class MissingScanner
    {
        /// <summary>
        /// 返回缺失总数；有缺失时 summary 为各任务的缺失摘要。
        /// </summary>
        public static int CountMissing(string dir, out string summary)
        {
            // Cleared first, so every early return and the catch leave summary null.
            summary = null;
            try
            {
                if (string.IsNullOrEmpty(dir)) return 0;
                string file = Path.Combine(dir, Localization.Strings.aAE());
                if (!File.Exists(file)) return 0;
                JobsFile jobsFile = JsonConvert.DeserializeObject<JobsFile>(File.ReadAllText(file));
                if (jobsFile == null || jobsFile.Jobs == null || jobsFile.Jobs.Count == 0) return 0;
                int total = 0;
                List<string> parts = new List<string>();
                foreach (KeyValuePair<string, JobEntry> kv in jobsFile.Jobs)
                {
                    // A null entry or a null list counts as 0, and such jobs are left out of the
                    // summary. Example: jobs A with 2 missing and B with 0 give total 2, and the
                    // summary holds only A's part.
                    int miss = kv.Value != null && kv.Value.Missing != null ? kv.Value.Missing.Count : 0;
                    if (miss > 0)
                    {
                        total += miss;
                        parts.Add(kv.Key + Localization.Strings.aAe() + miss.ToString()
                                  + Localization.Strings.CT() + (kv.Value != null ? kv.Value.Total : 0).ToString());
                    }
                }
                if (total > 0)
                    summary = string.Join(Localization.Strings.HW(), parts.ToArray());
                return total;
            }
            catch { return 0; }
        }

        private sealed class JobsFile
        {
            [JsonProperty("jobs")] public Dictionary<string, JobEntry> Jobs = new Dictionary<string, JobEntry>();
        }

        private sealed class JobEntry
        {
            [JsonProperty("checked_at")] public string CheckedAt;
            [JsonProperty("total")] public int Total;
            [JsonProperty("present")] public int Present;
            [JsonProperty("missing")] public List<string> Missing = new List<string>();
        }
    }
}
