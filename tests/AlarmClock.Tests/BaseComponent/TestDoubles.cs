/*
 * Shared test helpers: ListLog gathers log output in memory, and TestFiles makes unique temporary
 * folders and in-memory zip archives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Sellevan.Logging.Abstractions;

namespace AlarmClock.Tests.BaseComponent
{
    /// <summary>Test double: an ILog that keeps each message, so a failing test can show them.</summary>
    public sealed class ListLog : ILog
    {
        /// <summary>
        /// Only the Event overload with property values runs string.Format. The other overloads
        /// keep the template as given, and the Exception overloads append the exception's text.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        public LogEventLevel LogLevel { get; set; }
        public void Activity(string activityTag, string messageTemplate, params object[] propertyValues) => Lines.Add(messageTemplate);
        public void Activity(string activityTag) => Lines.Add(activityTag);
        public void Event(LogEventLevel level, string message) => Lines.Add(message);
        public void Event(LogEventLevel level, string messageTemplate, params object[] propertyValues) => Lines.Add(string.Format(messageTemplate, propertyValues));
        public void Exception(Exception exception, string message) => Lines.Add(message + exception);
        public void Exception(Exception exception, string messageTemplate, params object[] propertyValues) => Lines.Add(messageTemplate + exception);
        /// <summary>
        /// Returns itself, so messages logged through any context land in the same Lines.
        /// </summary>
        public ILog ForContext(string context) => this;
        public ILog ForContext(string context, string value) => this;
        public bool IsEnabledForLevel(LogEventLevel level) => true;
        public void SetCondition(SinkConditionType type, bool state) { }
        public object GetUnderlyingLogger() => null;
        public void Dispose() { }
    }

    public static class TestFiles
    {
        /// <summary>
        /// Each call makes a new folder named from a fresh GUID; nothing here deletes it.
        /// </summary>
        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "actest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A zip in memory; a name ending in "/" is a folder entry.</summary>
        public static byte[] Zip(params string[] namesAndTexts)
        {
            // Arguments alternate name and text, so ("a.txt", "x", "b/", "") gives a file holding
            // x and a folder entry with no bytes.
            using (var ms = new MemoryStream())
            {
                // The archive is disposed before ToArray so its central directory is written into
                // ms; reading ms earlier would give an incomplete zip.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
                    for (int i = 0; i < namesAndTexts.Length; i += 2)
                        using (var s = zip.CreateEntry(namesAndTexts[i]).Open())
                        {
                            // Texts are stored as UTF-8.
                            var bytes = Encoding.UTF8.GetBytes(namesAndTexts[i + 1]);
                            s.Write(bytes, 0, bytes.Length);
                        }
                return ms.ToArray();
            }
        }
    }
}
