namespace GMap.NET
{
    /// <summary>
    /// Where GMaps.GetImageFrom takes tiles from.
    /// </summary>
    public enum AccessMode
    {
        ServerOnly,
        ServerAndCache,
        CacheOnly
    }
}
