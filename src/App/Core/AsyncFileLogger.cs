/*
 * Appends log messages to a file from one background loop, started in the constructor, that waits
 * on a semaphore once per queued entry, dequeues it and writes it, flushing each time. With daily
 * rotation the file name carries a UTC date and a new file opens when the UTC date changes.
 * Dispose queues a terminator, signals and blocks until the loop ends.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using App.Pipeline;

namespace App.Core {
	internal class AsyncFileLogger : IDisposable {
		bool addTimestamp;
		string logPath;
		bool rotateDaily;
		Task writerTask;
		
		class LogEntry {
			public bool IsTerminator;
			public DateTime Timestamp;
			public string Message;
		}
		readonly System.Collections.Concurrent.ConcurrentQueue<LogEntry> queue =
			new System.Collections.Concurrent.ConcurrentQueue<LogEntry>();
		
		readonly System.Threading.SemaphoreSlim signal =
			new System.Threading.SemaphoreSlim(EmbeddedResources.GetFlag(8182));
		
		public AsyncFileLogger(string logPath, bool addTimestamp, bool rotateDaily)
		{
			this.logPath = logPath;
			this.addTimestamp = addTimestamp;
			this.rotateDaily = rotateDaily;
			writerTask = StartWorkerAsync();
		}
		public void Dispose()
		{
			queue.Enqueue(new LogEntry {IsTerminator = EmbeddedResources.GetFlag(8170) != 0});
			// If the loop has already ended, its using block has disposed the semaphore, so
			// Release throws ObjectDisposedException, which is ignored.
			try {
				signal.Release();
			}
			catch (System.ObjectDisposedException)
			{
			}
			// Blocks until the loop exits; a fatal exception rethrown there surfaces here inside
			// an AggregateException.
			writerTask.Wait();
		}
		
		async Task StartWorkerAsync()
		{
			await TaskRunner.RunAsync(WriteLoopAsync);
		}
		
		async Task WriteLoopAsync()
		{
			using (var gate = signal)
			{
				try
				{
					var info = new System.IO.FileInfo(logPath);
					Directory.CreateDirectory(info.DirectoryName);
					System.IO.StreamWriter writer = null;
					DateTime currentDay = DateTime.UtcNow;
					try
					{
						for (;;)
						{
							await signal.WaitAsync();
							if (!queue.TryDequeue(out var entry))
							{
								// A successful wait with an empty queue means the signal count and
								// the queue disagree; the outer catch ends the loop.
								throw new InvalidOperationException();
							}
							if (entry.IsTerminator)
							{
								break;
							}
							var now = DateTime.UtcNow;
							// ugh ok it's entirely possible to be here, having written to the
							// previous day's log file, and write to today's.
							// In that case, the file has to be closed
							if (rotateDaily)
							{
								// Example: currentDay is day N; the first entry on day N+1 closes
								// the old writer, and the reopen below builds a path with the new
								// date.
								if (now.Date > currentDay.Date)
								{
									currentDay = now;
									if (writer != null)
									{
										writer.Dispose();
									}
									writer = null;
								}
							}
							if (writer == null)
							{
								var path = logPath;
								if (rotateDaily)
								{
									// This is a rotating log
									string extension = null;
									// Splits the path at the last occurrence of this character so
									// the date text sits between stem and suffix.
									var dot = path.LastIndexOf((char)EmbeddedResources.GetFlag(20854));
									if (dot >= EmbeddedResources.GetFlag(20858))
									{
										extension = path.Substring(dot);
										path = path.Substring(EmbeddedResources.GetFlag(20862), dot);
									}
									path = path + EmbeddedResources2.GetString2(56757) +
										now.ToString(EmbeddedResources2.GetString2(95033), System.Globalization.CultureInfo.InvariantCulture);
									if (extension != null)
									{
										path = path + extension;
									}
								}
								// Append keeps earlier content when a file is reopened;
								// FileShare.Read lets others read it while it is written.
								writer = new System.IO.StreamWriter(
									new System.IO.FileStream(path, System.IO.FileMode.Append,
										System.IO.FileAccess.Write, System.IO.FileShare.Read),
									Encoding.UTF8);
							}
							if (addTimestamp)
							{
								await writer.WriteLineAsync(DateTime.UtcNow.ToString(EmbeddedResources2.GetString2(95062), System.Globalization.CultureInfo.InvariantCulture) + EmbeddedResources2.GetString2(31385) +
									entry.Message);
							}
							else
							{
								await writer.WriteAsync(entry.Message);
							}
							// Flushing per entry pushes each message to the file before the next
							// wait.
							await writer.FlushAsync();
						}
					}
					finally
					{
						if (writer != null)
						{
							writer.Dispose();
						}
					}
				}
				catch (System.Exception ex)
				{
					// Non-fatal errors are swallowed and logging stops; the finally above has
					// already disposed the writer.
					if (TaskRunner.IsFatal(ex))
					{
						throw;
					}
				}
			}
		}
	}
	
	internal partial class BackgroundLogWriter : IDisposable {
		/// <summary>Name of the file that has to be created to get the debug messages logged.</summary>
		public const string DebugFlagFileName = "enabledebuglogging.txt";
		string path;
		System.Threading.Thread worker;
		System.Threading.SemaphoreSlim stopSignal = new System.Threading.SemaphoreSlim(EmbeddedResources.GetFlag(8198));
		public BackgroundLogWriter(string path)
		{
			this.path = path;
			OpenLog();
			worker = new System.Threading.Thread(WriteLines);
			worker.Start();
		}
		public void Dispose()
		{
			// Releases stopSignal, then Join blocks the caller until the thread running WriteLines
			// returns.
			stopSignal.Release();
			worker.Join();
		}
	}
}
