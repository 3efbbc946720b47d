/*
 * Records are formatted on the calling thread and put on a bounded queue without waiting; one
 * background thread appends them to craft.log, flushing each and rotating the file near 5 MiB.
 * Settings are read once, on the first write: a key=value file under the local application data
 * folder, then environment variables that override it. WaitForFlush waits for queued records to
 * reach the file, and SaveFrame stores a capped number of PNG captures beside it. No logging
 * method lets an exception reach its caller.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using App.Vision;

namespace Automation {
	/// <summary>
	///     Optional diagnostic log, disabled by default and switched on through a settings file or environment
	///     variables.
	/// </summary>
	internal static class CraftLog {
		internal static int Level { get { return level; } }
		internal static bool Enabled { get { return level > LevelOff; } }
		/// <summary>
		/// Records discarded because the queue already held QueueCapacity entries.
		/// </summary>
		internal static int Dropped { get { return dropped; } }
		internal static string LogPath { get { return logPath; } }
		internal static string FramesPath { get { return framesDirectory; } }
		public const int LevelOff = 0;
		public const int LevelPipeline = 1;
		public const int LevelClicks = 2;
		internal static long NextSequence() { return Interlocked.Increment(ref sequence); }
		/// <summary>
		/// Errors and warnings pass LevelOff as their minimum, so they appear at every enabled
		/// level; Info needs level 1 and Debug level 2.
		/// </summary>
		internal static void LogError(string message, Exception exception, params object[] fields) { Write(LevelOff, message, exception, fields); }
		internal static void LogWarning(string message, params object[] fields) { Write(LevelOff, message, null, fields); }
		internal static void LogInfo(string message, params object[] fields) { Write(LevelPipeline, message, null, fields); }
		internal static void LogDebug(string message, params object[] fields) { Write(LevelClicks, message, null, fields); }
		/// <summary>
		/// framesLeft stays 0 until Initialize runs with frames enabled, so nothing is saved before
		/// a log call has initialized logging, and at most MaximumFrameCount frames per process. A
		/// reason of "stash click" becomes "stash-click" in the file name.
		/// </summary>
		internal static void SaveFrame(string reason, Bitmap frame) {
			if (frame == null || framesLeft <= 0)
				return;
			try {
				Initialize();
				if (framesLeft <= 0) return;
				Directory.CreateDirectory(framesDirectory);
				string path = Path.Combine(framesDirectory, string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd-HHmmss-fff}-{1}-{2}.png", DateTimeOffset.Now, Safe(reason), NextSequence()));
				frame.Save(path, ImageFormat.Png);
				framesLeft--;
				LogInfo("frame.saved", "reason", reason, "path", path);
			} catch (Exception exception) { Write(LevelOff, "frame.failed", exception, "reason", reason); }
		}
		internal static bool WaitForFlush(int timeout = 2000) {
			if (!Enabled)
				return true;
			int durationInMilliseconds = Environment.TickCount + timeout;
			try {
				bool enqueued = false;
				try {
					// The marker goes in last and the writer finishes each record before taking
					// the next, so a count of zero means every record queued before the marker has
					// been written and flushed. If the queue stays full past the timeout, the
					// result only reflects whether it is empty.
					enqueued = lines.TryAdd("##flush##", Math.Max(1, timeout));
				} catch (Exception) {}
				while (enqueued && lines.Count > 0 && Environment.TickCount < durationInMilliseconds)
					Thread.Sleep(5);
				return lines.Count == 0;
			} catch (Exception) {
				return false;
			}
		}
		/// <summary>
		///     Formats one diagnostic record without ever raising into the component under observation.
		/// </summary>
		private static void Write(int minimumLevel, string message, Exception exception, params object[] fields) {
			if (initialized == 0)
				try {
					Initialize();
				} catch {
				}
			if (level == LevelOff || level < minimumLevel)
				return;
			string format;
			try {
				format = Format(message, exception, fields);
			} catch (Exception) {
				return;
			}
			try {
				// A zero timeout never blocks: with the queue full, the record is dropped and
				// counted.
				if (!lines.TryAdd(format, 0))
					Interlocked.Increment(ref dropped);
			} catch (Exception) {}
		}
		/// <summary>
		/// Yields the local time, " +" with milliseconds since the class's stopwatch started padded
		/// to six digits, the thread name and id, the message, then fields as alternating keys and
		/// values: ("reason", "stash click", 7) appends reason="stash click" and a bare 7. An
		/// exception adds only its type name and message.
		/// </summary>
		private static string Format(string message, Exception exception, object[] fields) {
			StringBuilder builder = new StringBuilder(160);
			builder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
			builder.Append(" +").Append(clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture).PadLeft(6, '0'));
			builder.Append(" [").Append(Thread.CurrentThread.Name ?? ("thread-" + Thread.CurrentThread.ManagedThreadId)).Append(' ').Append(Thread.CurrentThread.ManagedThreadId).Append(']');
			builder.Append(' ').Append(message);
			if (fields != null)
				for (int i = 0; i < fields.Length; i += 2)
					if (i + 1 >= fields.Length)
						builder.Append(' ').Append(Value(fields[i]));
					else
						builder.Append(' ').Append(fields[i]).Append('=').Append(Value(fields[i + 1]));
			if (exception != null)
				builder.Append(" ! ").Append(exception.GetType().Name).Append(": ").Append(exception.Message);
			return builder.ToString();
		}
		/// <summary>
		/// Rectangle(10, 20, 30, 40) becomes 10,20x30x40; empty text or text with a space is quoted
		/// so each field stays one token.
		/// </summary>
		private static string Value(object value) {
			if (value == null) return "-";
			if (value is bool) return (bool)value ? "1" : "0";
			if (value is Rectangle) { Rectangle rectangle = (Rectangle)value; return string.Format(CultureInfo.InvariantCulture, "{0},{1}x{2}x{3}", rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height); }
			if (value is Point) return string.Format(CultureInfo.InvariantCulture, "{0},{1}", ((Point)value).X, ((Point)value).Y);
			if (value is DateTime) return ((DateTime)value).ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
			if (value is DateTimeOffset) return ((DateTimeOffset)value).ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
			string text = Convert.ToString(value, CultureInfo.InvariantCulture);
			return text.IndexOf(' ') < 0 && text.Length > 0 ? text : "\"" + text + "\"";
		}
		/// <summary>
		/// Null or empty gives "event"; characters other than letters, digits, '-' and '_' become
		/// '-', and the result is cut to 40 characters.
		/// </summary>
		private static string Safe(string text) {
			if (string.IsNullOrEmpty(text))
				return "event";
			StringBuilder builder = new StringBuilder(text.Length);
			foreach (char character in text)
				builder.Append(char.IsLetterOrDigit(character) || character == '-' || character == '_' ? character : '-');
			return builder.Length <= 40 ? builder.ToString() : builder.ToString(0, 40);
		}
		private static void Initialize() {
			lock (gate) {
				if (initialized != 0) return;
				// Set before any setting is read, so a failed configuration is not retried.
				initialized = 1;
				int selectedLevel = LevelOff;
				bool selectedFrames = false;
				string configuredDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoEHub");
				string selectedDirectory = Path.Combine(configuredDirectory, "logs");
				// Each line is split at the first '='; keys are trimmed and case-insensitive,
				// lines without a key or with an unparsable number are ignored, and later lines
				// win.
				try {
					string file = Path.Combine(configuredDirectory, "craft-log.txt");
					if (File.Exists(file))
						foreach (string line in File.ReadAllLines(file)) {
							int split = line.IndexOf('=');
							if (split <= 0) continue;
							string key = line.Substring(0, split).Trim().ToLowerInvariant();
							string value = line.Substring(split + 1).Trim();
							if (key == "level") { int parsed; if (int.TryParse(value, out parsed)) selectedLevel = parsed; }
							else if (key == "frames") { int parsed; if (int.TryParse(value, out parsed)) selectedFrames = parsed != 0; }
							else if (key == "dir" && value.Length > 0) selectedDirectory = value;
						}
				} catch (Exception) {}
				// "off" or "0" turns logging off, "on" raises only an off level to LevelPipeline,
				// and a numeric POEHUB_CRAFT_LOG_LEVEL then overrides both. ReadSwitch lower-cases
				// values, including the directory below.
				string switchValue = ReadSwitch("POEHUB_CRAFT_LOG");
				if (switchValue == "off" || switchValue == "0") selectedLevel = LevelOff;
				if (switchValue == "on" && selectedLevel == LevelOff) selectedLevel = LevelPipeline;
				string environmentValue = ReadSwitch("POEHUB_CRAFT_LOG_LEVEL");
				int parsedLevel;
				if (environmentValue != null && int.TryParse(environmentValue, out parsedLevel)) selectedLevel = parsedLevel;
				environmentValue = ReadSwitch("POEHUB_CRAFT_FRAMES");
				int parsedFrames;
				if (environmentValue != null && int.TryParse(environmentValue, out parsedFrames)) selectedFrames = parsedFrames != 0;
				environmentValue = ReadSwitch("POEHUB_CRAFT_LOG_DIR");
				if (environmentValue != null && environmentValue.Length > 0) selectedDirectory = environmentValue;
				// Clamped: a configured 5 becomes LevelClicks and -1 becomes LevelOff. When off,
				// no worker starts and the paths stay null.
				level = Math.Max(LevelOff, Math.Min(LevelClicks, selectedLevel));
				if (level == LevelOff) return;
				framesLeft = selectedFrames ? MaximumFrameCount : 0;
				directory = selectedDirectory;
				logPath = Path.Combine(selectedDirectory, "craft.log");
				framesDirectory = Path.Combine(selectedDirectory, "frames");
				// The only consumer of lines; as a background thread it does not keep the process
				// alive.
				Thread worker = new Thread(WriteLoop) { IsBackground = true, Name = "PoE Hub craft log" };
				worker.Start();
				LogInfo("log.start", "version", IntegrityVerifier.GetAppVersion(), "level", level, "frames", framesLeft, "pid", Process.GetCurrentProcess().Id, "path", logPath, "protected", true);
			}
		}
		private static string ReadSwitch(string name) {
			try {
				string value = Environment.GetEnvironmentVariable(name);
				return string.IsNullOrEmpty(value) ? null : value.Trim().ToLowerInvariant();
			} catch (Exception) { return null; }
		}

		private static void WriteLoop() {
			StreamWriter writer = null;
			try {
				foreach (string record in lines.GetConsumingEnumerable()) {
					if (record == "##flush##") continue;
					try {
						// Opened lazily and reopened after a failure; the record whose write
						// failed is lost.
						if (writer == null) writer = OpenWriter();
						if (writer == null) continue;
						writer.WriteLine(record);
						writer.Flush();
						// An upper bound on UTF-8 bytes at three per character, newlines excluded,
						// starting at zero each run regardless of the existing file: 100-character
						// records trigger rotation at the 17,477th.
						written += record.Length * 3;
						if (written >= MaximumBytes) { written = 0; writer.Dispose(); writer = null; Rotate(); }
					} catch (Exception) {
						try { if (writer != null) writer.Dispose(); } catch (Exception) {}
						writer = null;
					}
				}
			} catch (Exception) {} finally { try { if (writer != null) writer.Dispose(); } catch (Exception) {} }
		}
		private static StreamWriter OpenWriter() {
			Directory.CreateDirectory(directory);
			return new StreamWriter(logPath, true, new UTF8Encoding(false)) { AutoFlush = false };
		}
		private static void Rotate() {
			try {
				if (!File.Exists(logPath)) return;
				// The rotated name has one-second resolution; rotated files are then sorted newest
				// first by creation time, and all past the tenth are deleted.
				File.Move(logPath, Path.Combine(directory, string.Format(CultureInfo.InvariantCulture, "craft-{0:yyyyMMdd-HHmmss}.log", DateTime.Now)));
				DirectoryInfo root = new DirectoryInfo(directory);
				var files = root.GetFiles("craft-*.log");
				Array.Sort(files, (first, second) => second.CreationTimeUtc.CompareTo(first.CreationTimeUtc));
				for (int i = MaximumRotatedFiles; i < files.Length; i++)
					try { files[i].Delete(); } catch (Exception) {}
			} catch (Exception) {}
		}

		private static readonly object gate = new object();
		private static int level, framesLeft, dropped;
		private static int initialized;
		private static long sequence;
		private static long written;
		private static string directory, logPath, framesDirectory;
		private const int MaximumRotatedFiles = 10;
		private const long MaximumBytes = 5L * 1024 * 1024;
		private const int QueueCapacity = 32 * 1024;
		private const int MaximumFrameCount = 200;
		private static readonly BlockingCollection<string> lines = new BlockingCollection<string>(QueueCapacity);
		private static readonly Stopwatch clock = Stopwatch.StartNew();
	}
}
