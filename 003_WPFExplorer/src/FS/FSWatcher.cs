using System;
using System.IO;
using System.Threading;

namespace WPFExplorer.FS
{
	/// <summary>
	/// Turns bursts of file-system events into at most one Changed call per 10 seconds, raised only
	/// once no event has arrived for "wait" seconds.
	/// </summary>
	public class FSWatcher
	{
		private FileSystemWatcher w;
		public string path;

		private Thread t;
		private bool run = false;

		public delegate void ChangedAction();
		 
		public event ChangedAction Changed;

		DateTime lastChangeInternal = DateTime.MinValue;
		DateTime lastChangeRaised = DateTime.MinValue;

		int wait = 3; //wait for folder content to stabilize

		public void watchFolder(string path)
		{
			this.path = path;

			w = new FileSystemWatcher(path);

			w.Changed += W_Changed;
			w.Created += W_Changed;
			w.Deleted += W_Changed;
			w.Renamed += W_Changed;

			w.IncludeSubdirectories = false;
			w.Filter = "";
			// Only names are watched, so edits to file contents never trigger a refresh; renames,
			// creates and deletes do.
			w.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName;

			w.EnableRaisingEvents = true;
		}

		public void stopWatching()
		{
			if (w != null)
			{
				run = false;
				w.EnableRaisingEvents = false;
				w.Dispose();
				w = null;
				t = null;
			}
		}

		private void update()
		{
			while (run)
			{
				if (lastChangeRaised.AddSeconds(10) < DateTime.Now)
				{ //max once every 10 seconds
					if (lastChangeInternal > lastChangeRaised && lastChangeInternal.AddSeconds(wait) < DateTime.Now)
					{ //wait "wait" seconds after last change, to let the folder "stabilize" while downloading over Wifi
						lastChangeRaised = DateTime.Now;
						// Runs on the polling thread, not the UI thread, and throws if no handler
						// is attached.
						Changed();
						wait = 3;
					}
				}
				Thread.Sleep(1000);
			}
		}

		private void W_Changed(object sender, FileSystemEventArgs e)
		{
			lastChangeInternal = DateTime.Now;
			// The polling thread is started on the first event after watching starts; later events
			// just move lastChangeInternal forward.
			if (t == null)
			{
				run = true;
				t = new Thread(update);
				// A background thread does not keep the process alive once the window has closed.
				t.IsBackground = true;
				t.Start();
			}
		}
	}
}
