namespace 产品图片生成
{
    /// <summary>The processing types stored under the config's type key (old, new, test mode).</summary>
    public static class WELNEREXProcessType
    {
        public const string Old = "Old";
        public const string Updole = "Updole";
        public const string Test = "Test";
    }
}
