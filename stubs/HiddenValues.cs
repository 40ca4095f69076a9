// Stand-in for the obfuscator's hidden value tables (StringTable, ResourceLoader, EmbeddedResources,
// EmbeddedResources2, StreamCache). The tables were not shipped and are not recovered: every
// accessor answers with its own key, so a writer and a reader of one key agree. Jobs that need the
// real values are reported as such in README.md.
using System.Globalization;
using System.IO;

namespace App.Core
{
    internal static class EmbeddedResources
    {
        internal static int GetFlag(int id)
        {
            return id;
        }

        internal static double mr(int id)
        {
            return id;
        }
    }

    internal partial class EmbeddedResources2
    {
        internal static string GetString2(int id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }

    internal static class StreamCache
    {
        // Returns the stream's bytes as they are (empty for no stream); nothing is decoded.
        internal static byte[] Read(long key, Stream stream)
        {
            if (stream == null)
                return new byte[0];
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}

namespace App.Pipeline
{
    internal static class StringTable
    {
        internal static string ge(int id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }

    internal static class ResourceLoader
    {
        internal static int fj(int id)
        {
            return id;
        }
    }
}
