using System;

namespace App.Core
{
    internal partial class BackgroundLogWriter
    {
        internal void WriteLine(string text)
        {
            throw new NotImplementedException("issue 5");
        }

        private void aae()
        {
            throw new NotImplementedException("issue 5");
        }

        private void aaf()
        {
            throw new NotImplementedException("issue 5");
        }
    }
}
