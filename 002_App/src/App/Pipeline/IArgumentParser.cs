namespace App.Pipeline
{
    internal interface IArgumentParser
    {
        /// <summary>
        /// Turns request path parts into a resource entry.
        /// </summary>
        ResourceEntry Parse(string[] args);
    }
}
