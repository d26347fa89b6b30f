// Stand-in for the processor's SimplSharp library (Crestron.SimplSharp.CrestronIO): works on the
// real disk at the paths given, the processor's own absolute paths (/user/..., /html/...).
using System.Text;

namespace Crestron.SimplSharp.CrestronIO
{
    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(path);

        public static string ReadToEnd(string path, Encoding encoding) => System.IO.File.ReadAllText(path, encoding);

        public static void Delete(string path) => System.IO.File.Delete(path);

        public static void Move(string source, string destination) => System.IO.File.Move(source, destination);
    }

    public static class Directory
    {
        public static bool Exists(string path) => System.IO.Directory.Exists(path);

        public static void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);

        /// <summary>An appliance's application root is the file system root.</summary>
        public static string GetApplicationRootDirectory() => "/";
    }

    public static class Path
    {
        public static string Combine(string path1, string path2) => System.IO.Path.Combine(path1, path2);
    }

    /// <summary>A stream over a System.IO stream; disposing it runs the owner's close action.</summary>
    public class Stream : System.IDisposable
    {
        internal readonly System.IO.Stream Inner;
        private readonly System.Action _onDispose;

        internal Stream(System.IO.Stream inner, System.Action onDispose = null)
        {
            Inner = inner;
            _onDispose = onDispose ?? inner.Dispose;
        }

        public int Read(byte[] buffer, int offset, int count) => Inner.Read(buffer, offset, count);

        public void Write(byte[] buffer, int offset, int count) => Inner.Write(buffer, offset, count);

        public void Dispose() => _onDispose();
    }

    public class StreamReader : System.IDisposable
    {
        private readonly System.IO.StreamReader _reader;

        public StreamReader(Stream stream, Encoding encoding)
        {
            _reader = new System.IO.StreamReader(stream.Inner, encoding);
        }

        public string ReadToEnd() => _reader.ReadToEnd();

        public void Dispose() => _reader.Dispose();
    }

    public class StreamWriter : System.IDisposable
    {
        private readonly System.IO.StreamWriter _writer;

        public StreamWriter(string path, bool append)
        {
            _writer = new System.IO.StreamWriter(path, append);
        }

        public void Write(string value) => _writer.Write(value);

        public void Dispose() => _writer.Dispose();
    }
}
