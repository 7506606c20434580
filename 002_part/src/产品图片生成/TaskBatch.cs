/*
 * Groups the image entries of one batch by string key. GetTMMBSL derives two totals from them:
 * TotalCount, the number of entries across all lists, and needscs, the largest tathlist count
 * among the entries.
 */
using Annotations;
using System.Collections.Generic;

namespace 产品图片生成
{
    public class TaskBatch
    {
        private string batchName;
        private Dictionary<string, List<ImageEntry>> taskMap;
        private int totalCount;
        private int needCount;

        public string BatchName { get => batchName; set => batchName = value; }
        public Dictionary<string, List<ImageEntry>> TaskMap { get => taskMap; set => taskMap = value; }
        public int TotalCount { get => totalCount; set => totalCount = value; }
        public int needscs { get => needCount; set => needCount = value; }

        public TaskBatch()
        {
            TaskMap = new Dictionary<string, List<ImageEntry>>();
        }
        /// <summary>
        /// Adds to the current TotalCount without resetting it, so a second call counts everything
        /// again, and needscs can only grow. Lists of 2 and 3 entries whose tathlist counts are 1,
        /// 4, 2, 0 and 3 give TotalCount 5 and needscs 4.
        /// </summary>
        public void GetTMMBSL()
        {
            foreach (var key in TaskMap.Keys)
            {
                TotalCount += TaskMap[key].Count;
                foreach (var xx in TaskMap[key])
                {
                    if (xx.mbxq.tathlist.Count >= needscs)
                        needscs = xx.mbxq.tathlist.Count;
                }
            }
        }
    }
}
