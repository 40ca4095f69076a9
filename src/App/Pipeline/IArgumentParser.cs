namespace App.Pipeline
{
    internal interface IArgumentParser
    {
        /// <summary>
        /// Turns request path parts into a resource entry.
        /// </summary>
        ResourceEntry Parse(string[] args);
    }

    /// <summary>
    /// What a path parser produces; no parser is part of this program.
    /// </summary>
    internal class ResourceEntry
    {
    }
}
