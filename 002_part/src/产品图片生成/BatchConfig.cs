/*
 * Holds the settings for one batch run: a style code, plan and batch names, a code, two worker
 * limits, and a map of TaskBatch objects keyed by string.
 */
using System.Collections.Generic;

namespace 产品图片生成
{
    public class BatchConfig
    {
        private string styleCode;
        private string planName;
        private string batchName;
        private string code;
        private int maxTas;
        private int maxTaskWorkers;
        private Dictionary<string, TaskBatch> batchMap;

        public string StyleCode { get => styleCode; set => styleCode = value; }
        public string PlanName { get => planName; set => planName = value; }
        public string BatchName { get => batchName; set => batchName = value; }
        public string Code { get => code; set => code = value; }
        public int maxtas { get => maxTas; set => maxTas = value; }
        public int MaxTaskWorkers { get => maxTaskWorkers; set => maxTaskWorkers = value; }
        public Dictionary<string, TaskBatch> BatchMap { get => batchMap; set => batchMap = value; }
        public BatchConfig()
        {
            // Starting with an empty map lets callers add batches at once; the public setter can
            // still replace it, including with null.
            BatchMap = new Dictionary<string, TaskBatch>();
        }
    }
}
