using System;
using System.Collections.Concurrent;
using System.IO;

namespace App.Core
{
    internal partial class BackgroundLogWriter
    {
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

        private StreamWriter writer;

        /// <summary>
        /// Queues the line; the worker thread writes it.
        /// </summary>
        internal void WriteLine(string text)
        {
            this.lines.Enqueue(text);
        }

        /// <summary>
        /// Opens the log for appending, so a file that cannot be opened fails the constructor.
        /// </summary>
        private void OpenLog()
        {
            this.writer = new StreamWriter(this.path, true);
        }

        /// <summary>
        /// The worker: writes the queued lines every second until the stop signal is released,
        /// then the lines left, and closes the log.
        /// </summary>
        private void WriteLines()
        {
            bool stopping;
            do
            {
                stopping = this.stopSignal.Wait(1000);
                string line;
                while (this.lines.TryDequeue(out line))
                    this.writer.WriteLine(line);
                this.writer.Flush();
            }
            while (!stopping);
            this.writer.Dispose();
        }
    }
}
