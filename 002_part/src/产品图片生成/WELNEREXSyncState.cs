namespace 产品图片生成
{
    /// <summary>How a local scheme stands against the server copy (see WELNEREXSync.Compare).</summary>
    public enum WELNEREXSyncState
    {
        InSync,
        LocalOnly,
        ServerNewer,
        LocalNewer,
        Conflict
    }
}
