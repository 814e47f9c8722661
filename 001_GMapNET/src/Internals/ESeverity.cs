namespace GMap.NET.Internals
{
    /// <summary>
    /// Log level of a message written by Debugging.WriteLog.
    /// </summary>
    public enum ESeverity
    {
        Info = 0
    }
}
