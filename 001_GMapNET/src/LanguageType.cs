namespace GMap.NET
{
    /// <summary>
    /// Language of the map labels that providers ask for.
    /// </summary>
    public enum LanguageType
    {
        English,
        German
    }
}
