/// <summary>A safe background log for diagnosing tool problems without affecting users.</summary>

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace App.Vision
{
    internal static class ToolLog
    {
        /// <summary>
        /// Each write method has a minimum level, and Write also drops everything when the level is
        /// off, so even errors are logged only when logging is enabled.
        /// </summary>
        public const int LevelOff = 0, LevelPipeline = 1, LevelVerbose = 2;
        private const int MaximumRotatedFiles = 10;
        /// <summary>
        /// Rotation threshold of 5 MiB, measured by the estimate kept in written.
        /// </summary>
        private const long MaximumBytes = 5242880;
        private const int QueueCapacity = 32768, MaximumFrameCount = 200;
        /// <summary>
        /// Bounded queue between callers and the writer thread; when full, new lines are counted as
        /// dropped rather than waited for.
        /// </summary>
        private static readonly BlockingCollection<string> lines = new BlockingCollection<string>(QueueCapacity);
        /// <summary>
        /// Last Environment.TickCount per event-and-key pair, used by LogThrottled.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> throttles = new ConcurrentDictionary<string, int>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// framesLeft caps how many frames SaveFrameArea writes (MaximumFrameCount when frames are
        /// enabled, otherwise 0).
        /// </summary>
        private static int level, framesLeft, dropped;
        private static long sequence, written;
        private static string directory, logPath, framesDirectory;
        /// <summary>
        /// Any failure during setup leaves logging off instead of breaking the first use of the
        /// class.
        /// </summary>
        static ToolLog() { try { Startup(); } catch { level = LevelOff; } }
        internal static int Level { get { return level; } }
        internal static bool Enabled { get { return level > 0; } }
        internal static int Dropped { get { return dropped; } }
        internal static string LogPath { get { return logPath; } }
        internal static string FramesPath { get { return framesDirectory; } }
        internal static long NextSequence() { return Interlocked.Increment(ref sequence); }
        internal static void LogError(string events, Exception failure, params object[] fields) { Write(LevelOff, events, failure, fields); }
        internal static void LogEvent(string events, params object[] fields) { Write(LevelOff, events, null, fields); }
        internal static void LogPipeline(string events, params object[] fields) { Write(LevelPipeline, events, null, fields); }
        internal static void LogVerbose(string events, params object[] fields) { Write(LevelVerbose, events, null, fields); }
        internal static bool LogThrottled(string events, string key, int milliseconds, params object[] fields)
        {
            if (level < LevelPipeline) return false;
            var identity = events + "|" + key;
            var now = Environment.TickCount;
            // int.MinValue + 1 marks a pair seen for the first time, so its first event always
            // logs.
            int previous = throttles.GetOrAdd(identity, int.MinValue + 1);
            // The unsigned difference stays correct when TickCount wraps around. A window below 1
            // ms is treated as 1 ms.
            if (previous != int.MinValue + 1 && unchecked((uint)(now - previous)) < (uint)Math.Max(1, milliseconds)) return false;
            throttles[identity] = now;
            // The map is simply emptied once it passes 8192 pairs, which lets each pair log again
            // at once.
            if (throttles.Count > 8192) throttles.Clear();
            LogPipeline(events, fields); return true;
        }
        internal static void SaveFrame(string reason, Bitmap bitmap) { SaveFrameArea(reason, bitmap, Rectangle.Empty); }
        internal static void SaveFrameArea(string reason, Bitmap bitmap, Rectangle area)
        {
            if (bitmap == null || framesLeft <= 0) return;
            try
            {
                Rectangle bounds = Rectangle.Empty, fullBounds = new Rectangle(Point.Empty, bitmap.Size);
                // An empty or off-image area intersects to nothing. Any result narrower or shorter
                // than 2 px falls back to the whole bitmap.
                bounds = Rectangle.Intersect(area, fullBounds);
                if (bounds.Width < 2 || bounds.Height < 2) bounds = fullBounds;
                Directory.CreateDirectory(framesDirectory);
                var path = Path.Combine(framesDirectory, string.Format(CultureInfo.InvariantCulture, "tool-{0:yyyyMMdd-HHmmss-fff}-{1}-{2}.png", DateTimeOffset.Now, Safe(reason), NextSequence()));
                if (bounds == fullBounds) bitmap.Save(path, ImageFormat.Png);
                else using (var crop = bitmap.Clone(bounds, PixelFormat.Format32bppArgb)) crop.Save(path, ImageFormat.Png);
                // The frame budget is spent only after a successful save.
                framesLeft--; LogPipeline("frame.saved", "reason", reason, "area", bounds, "path", path);
            }
            catch (Exception error) { Write(LevelOff, "frame.failed", error, "reason", reason); }
        }
        internal static bool WaitForFlush(int milliseconds = 2000)
        {
            if (!Enabled) return true; int deadline = Environment.TickCount + milliseconds;
            // A marker line is queued and the method polls until the writer has drained the queue
            // or the deadline passes. The result is true only if the queue ended empty; when
            // logging is off it returns true at once.
            try { bool accepted = false; try { accepted = lines.TryAdd("##flush##", Math.Max(1, milliseconds)); } catch (Exception) { } while (accepted && lines.Count > 0 && Environment.TickCount < deadline) Thread.Sleep(5); return lines.Count == 0; }
            catch (Exception) { return false; }
        }
        private static void Write(int minimum, string events, Exception failure, params object[] fields)
        {
            if (level == LevelOff || level < minimum) return;
            string line;
            // A field whose formatting throws drops the whole line rather than failing the caller.
            try { line = Line(events, failure, fields); }
            catch (Exception) { return; }
            try { if (!lines.TryAdd(line)) Interlocked.Increment(ref dropped); } catch (Exception) { }
        }
        private static string Line(string events, Exception failure, object[] fields)
        {
            var builder = new StringBuilder(160);
            builder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            builder.Append(" +").Append(clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture).PadLeft(6, '0'));
            builder.Append(" [").Append(Thread.CurrentThread.Name ?? "thread-" + Thread.CurrentThread.ManagedThreadId).Append(' ').Append(Thread.CurrentThread.ManagedThreadId).Append(']');
            builder.Append(' ').Append(events);
            // Fields are key/value pairs written as key=value. A trailing value without a partner
            // is written alone, so ("a", 1, "b") becomes " a=1 b".
            if (fields != null) for (int i = 0; i < fields.Length; i += 2) { if (i + 1 >= fields.Length) builder.Append(' ').Append(Scalar(fields[i])); else builder.Append(' ').Append(fields[i]).Append('=').Append(Scalar(fields[i + 1])); }
            if (failure != null) builder.Append(" ! ").Append(failure.GetType().Name).Append(": ").Append(failure.Message);
            return builder.ToString();
        }
        private static string Scalar(object value)
        {
            if (value == null) return "-";
            if (value is bool) return (bool)value ? "1" : "0";
            if (value is Rectangle) { var rectangle = (Rectangle)value; return string.Format(CultureInfo.InvariantCulture, "{0},{1}x{2}x{3}", rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height); }
            if (value is Point) return string.Format(CultureInfo.InvariantCulture, "{0},{1}", ((Point)value).X, ((Point)value).Y);
            if (value is DateTime) return ((DateTime)value).ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (value is DateTimeOffset) return ((DateTimeOffset)value).ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
            // Doubles are treated as ratios and written as percentages with two decimals, so 0.125
            // reads as 12.50 with a percent sign.
            if (value is double) return ((double)value).ToString("P2", CultureInfo.InvariantCulture);
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            // Empty text and text with spaces are wrapped in quotes so each field stays one token.
            return text.IndexOf(' ') >= 0 || text.Length == 0 ? "\"" + text + "\"" : text;
        }
        private static string Safe(string text)
        {
            if (string.IsNullOrEmpty(text)) return "event";
            var builder = new StringBuilder(text.Length);
            // Every character other than letters, digits, '-' and '_' becomes '-', and the result
            // is cut to 40 characters, for use in file names.
            foreach (char character in text) builder.Append(char.IsLetterOrDigit(character) || character == '-' || character == '_' ? character : '-');
            return builder.Length <= 40 ? builder.ToString() : builder.ToString(0, 40);
        }
        private static void Startup()
        {
            int configuredLevel = LevelOff; bool configuredFrames = false;
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoEHub");
            string configuredDirectory = Path.Combine(dataFolder, "logs");
            try
            {
                var configurationPath = Path.Combine(dataFolder, "tool-log.txt");
                // The config file holds key=value rows; rows without '=' or starting with it are
                // skipped, and keys are case-insensitive.
                if (File.Exists(configurationPath)) foreach (var row in File.ReadAllLines(configurationPath))
                {
                        var split = row.IndexOf('=');
                        if (split <= 0) continue;
                        var key = row.Substring(0, split).Trim().ToLowerInvariant();
                        var value = row.Substring(split + 1).Trim();
                        if (key == "level") { int parsed; if (int.TryParse(value, out parsed)) configuredLevel = parsed; }
                        else if (key == "frames") { int parsed; if (int.TryParse(value, out parsed)) configuredFrames = parsed != LevelOff; }
                        else if (key == "dir" && value.Length > 0) configuredDirectory = value;
                }
            }
            catch (Exception) { }
            // Environment variables are applied after the file and so take precedence. "on" only
            // lifts an off level to pipeline, while an explicit numeric level overrides
            // everything.
            var tool = ReadEnvironment("POEHUB_TOOL_LOG"); if (tool != null) tool = tool.ToLowerInvariant();
            if (tool == "off" || tool == "0") configuredLevel = LevelOff; if (tool == "on" && configuredLevel == LevelOff) configuredLevel = LevelPipeline;
            var variable = ReadEnvironment("POEHUB_TOOL_LOG_LEVEL"); int parsedLevel; if (variable != null && int.TryParse(variable, out parsedLevel)) configuredLevel = parsedLevel;
            variable = ReadEnvironment("POEHUB_TOOL_FRAMES"); int parsedFrames; if (variable != null && int.TryParse(variable, out parsedFrames)) configuredFrames = parsedFrames != LevelOff;
            variable = ReadEnvironment("POEHUB_TOOL_LOG_DIR"); if (variable != null && variable.Length > 0) configuredDirectory = variable;
            // Out-of-range levels are clamped, so 5 becomes verbose and -1 becomes off.
            level = Math.Max(LevelOff, Math.Min(LevelVerbose, configuredLevel));
            // With logging off, no paths are set and no writer thread starts; Write's level check
            // keeps the queue empty.
            if (level == LevelOff) return;
            framesLeft = configuredFrames ? MaximumFrameCount : LevelOff; directory = configuredDirectory;
            logPath = Path.Combine(configuredDirectory, "tool.log"); framesDirectory = Path.Combine(configuredDirectory, "frames");
            // A background thread does not keep the process alive at exit, so lines still queued
            // then may be lost unless WaitForFlush is called.
            var thread = new Thread(Worker) { IsBackground = true, Name = "PoE Hub tool log" };
            thread.Start();
            LogPipeline("log.start", "version", IntegrityVerifier.GetAppVersion(), "level", level, "frames", framesLeft, "pid", Process.GetCurrentProcess().Id, "path", logPath, "protected", true);
        }
        private static string ReadEnvironment(string name)
        { try { var value = System.Environment.GetEnvironmentVariable(name); return string.IsNullOrEmpty(value) ? null : value.Trim(); } catch (Exception) { return null; } }
        private static void Worker()
        {
            StreamWriter writer = null;
            try
            {
                foreach (var line in lines.GetConsumingEnumerable())
                {
                    // The flush marker only exists to be consumed, so WaitForFlush sees the queue
                    // empty.
                    if (line == "##flush##") continue;
                    try
                    {
                        if (writer == null) writer = Create();
                        // If the file cannot be opened, the line is dropped and opening is retried
                        // on the next line.
                        if (writer == null) continue;
                        // Each character is counted as three bytes, an upper bound for UTF-8 per
                        // UTF-16 character.
                        writer.WriteLine(line); writer.Flush(); written += line.Length * 3L;
                        if (written < MaximumBytes) continue;
                        // The writer is closed before Rotate so the file can be moved; the next
                        // line opens a fresh tool.log.
                        written = 0; writer.Dispose(); writer = null; Rotate();
                    }
                    catch (Exception) { try { if (writer != null) writer.Dispose(); } catch (Exception) { } writer = null; }
                }
            }
            catch (Exception) { }
            finally { try { if (writer != null) writer.Dispose(); } catch (Exception) { } }
        }
        private static StreamWriter Create()
        { Directory.CreateDirectory(directory); return new StreamWriter(logPath, true, new UTF8Encoding(false)) { AutoFlush = false }; }
        private static void Rotate()
        {
            try
            {
                if (!File.Exists(logPath)) return;
                File.Move(logPath, Path.Combine(directory, string.Format(CultureInfo.InvariantCulture, "tool-{0:yyyyMMdd-HHmmss}.log", DateTime.Now)));
                var directoryInfo = new DirectoryInfo(directory);
                // Rotated logs are sorted newest first by creation time, and all but the newest
                // MaximumRotatedFiles are deleted.
                var logs = directoryInfo.GetFiles("tool-*.log"); Array.Sort(logs, (left, right) => right.CreationTimeUtc.CompareTo(left.CreationTimeUtc));
                for (int index = MaximumRotatedFiles; index < logs.Length; index++) { try { logs[index].Delete(); } catch (Exception) { } }
            }
            catch (Exception) { }
        }
    }
}
