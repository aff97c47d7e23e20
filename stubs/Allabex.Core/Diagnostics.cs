// Stand-in for the platform's archivers and diagnostics: zip through System.IO.Compression, 7z through
// Debian's 7z, and a sampler of this process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Allabex.Core.ChipsAbstract.Archiver;
using Allabex.Core.Utils;

namespace Allabex.Core.ChipsAbstract.Archiver
{
	public interface IArchiver
	{
		void Pack(IEnumerable<string> files, string archiveFile);
	}
}

namespace Allabex.Core.Chips.Archivers
{
	public class ZipBuiltinArchiver : IArchiver
	{
		public void Pack(IEnumerable<string> files, string archiveFile)
		{
			PathHelper.DeleteFile(archiveFile);
			using (var archive = ZipFile.Open(archiveFile, ZipArchiveMode.Create))
			{
				foreach (var file in files) archive.CreateEntryFromFile(file, Path.GetFileName(file));
			}
		}
	}

	public class SevenZipArchiver : IArchiver
	{
		public void Pack(IEnumerable<string> files, string archiveFile)
		{
			var arguments = "a -bd -y \"" + archiveFile + "\" " + string.Join(" ", files.Select(file => "\"" + file + "\""));
			using (var process = Process.Start(new ProcessStartInfo("7z", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
			{
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0) throw new IOException(output);
			}
		}
	}
}

namespace Allabex.Core.Chips.Diagnostics
{
	/// <summary>
	/// Samples this process at a fixed period while it works.
	/// </summary>
	public static class PerformanceAnalyzer
	{
		private const int PERIOD = 1000;
		private static readonly List<string> s_samples = new List<string>();
		private static Timer s_timer;

		public static bool Worked
		{
			get { return s_timer != null; }
		}

		public static void Start()
		{
			lock (s_samples) s_samples.Clear();
			s_timer = new Timer(state => Sample(), null, 0, PERIOD);
		}

		private static void Sample()
		{
			var process = Process.GetCurrentProcess();
			var sample = string.Join("\t", DateTime.Now.ToString("o"), process.TotalProcessorTime.TotalMilliseconds, process.WorkingSet64,
				GC.GetTotalMemory(false), process.Threads.Count, GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2));
			lock (s_samples) s_samples.Add(sample);
		}

		/// <summary>
		/// Stops sampling; answers the file that holds the samples.
		/// </summary>
		public static string Stop()
		{
			s_timer.Dispose();
			s_timer = null;
			Sample();
			var resultFile = Path.Combine(Path.GetTempPath(), "performance" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt");
			lock (s_samples)
			{
				File.WriteAllLines(resultFile, new[] { "Time\tProcessorTimeMs\tWorkingSet\tManagedMemory\tThreads\tGen0\tGen1\tGen2" }.Concat(s_samples));
			}
			return resultFile;
		}
	}
}

namespace Allabex.Core.Chips.Diagnostics.Tools
{
	public static class Runtime
	{
		/// <summary>
		/// True once the application context is set.
		/// </summary>
		public static bool IsLoaded
		{
			get { return ApplicationContext.Current != null; }
		}
	}
}
