using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace App.Core
{
    internal partial class EmbeddedResources2
    {
        internal static readonly byte[] EmbeddedData;

        static EmbeddedResources2()
        {
            // Runs once per AppDomain as a static constructor; EmbeddedData is null at this point.
            if (EmbeddedData == null)
            {
                string resourceName = "TW9iaWxlSE1JJA==";
                // The manifest resource name is stored Base64-encoded and decoded as UTF-8 before
                // lookup.
                byte[] raw = Convert.FromBase64String(resourceName);
                resourceName = Encoding.UTF8.GetString(raw, 0, raw.Length);
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                EmbeddedData = StreamCache.Read(97L, stream);
            }
        }

        public EmbeddedResources2()
        {
        }
    }
}
