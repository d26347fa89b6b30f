using System;
using System.Text;
using Crestron.SimplSharp.CrestronIO;
using Sellevan.AlarmClock.Engine.Editing;
using Sellevan.AlarmClock.Engine.Model;
using Sellevan.Logging.Abstractions;
using Newtonsoft.Json;
using Crestron.SimplSharp;

namespace Sellevan.Chome.AlarmClock.Scheduling
{
    /// <summary>
    /// Where the alarms live: written to a temporary name and then moved over the last
    /// save, so a cut power never leaves half an alarms file.
    /// </summary>
    public sealed class StateStore
    {
        private readonly string _folder;
        private readonly string _path;
        private readonly ILog _log;
        private readonly object _gate = new object();

        public StateStore(string instanceId, ILog log)
        {
            _folder = Metadata.StateFolder(instanceId);
            _path = _folder + "/" + Metadata.StateFileName;
            _log = log;
        }

        public string Path { get { return _path; } }

        /// <summary>
        /// The last save's failure, while saving fails (cleared with the next save that
        /// works, and logged once per change).
        /// </summary>
        public string LastSaveError { get; private set; }

        /// <summary>
        /// Load the saved alarms, normalised. A missing or unreadable file starts empty: an
        /// unreadable one is kept under another name first, so saved alarms are never
        /// overwritten unseen.
        /// </summary>
        public ClockState Load()
        {
            // Load and Save share one lock, so within this store a load never sees a save half
            // done.
            lock (_gate)
            {
                try
                {
                    // A save cut off after the old file was removed leaves only its temporary
                    // file, written in full: it takes the save's place.
                    if (!File.Exists(_path) && File.Exists(_path + ".tmp"))
                    {
                        File.Move(_path + ".tmp", _path);
                    }
                    if (!File.Exists(_path))
                    {
                        _log.Event(LogEventLevel.Information,
                            "No saved alarms at {Path}; starting empty.", _path);
                        // A first start with no file is normal and is logged at Information, not
                        // as an error.
                        return ClockDefaults.Normalise(new ClockState());
                    }

                    string json = File.ReadToEnd(_path, Encoding.UTF8);
                    ClockState state = ClockDefaults.Normalise(
                        JsonConvert.DeserializeObject<ClockState>(json));
                    _log.Event(LogEventLevel.Information,
                        "Loaded {Alarms} alarm(s), {Timers} timer(s) and {History} history entries from {Path}.",
                        state.Alarms.Count, state.Timers.Count, state.History.Count, _path);
                    return state;
                }
                catch (Exception ex)
                {
                    // Any failure here, whether reading, parsing or normalising, ends in an empty
                    // state. The file is renamed first.
                    _log.Exception(ex, "Could not read the saved alarms; starting empty and keeping the file");
                    KeepBadFile();
                    return ClockDefaults.Normalise(new ClockState());
                }
            }
        }

        /// <summary>
        /// Save the alarms. Returns false when writing failed.
        /// </summary>
        public bool Save(ClockState state)
        {
            // A null state is refused without touching the file or LastSaveError.
            if (state == null)
            {
                return false;
            }
            lock (_gate)
            {
                try
                {
                    EnsureFolder(_folder);
                    // The temporary file sits beside the target, in the same folder.
                    string tmp = _path + ".tmp";
                    using (var writer = new StreamWriter(tmp, false))
                    {
                        writer.Write(JsonConvert.SerializeObject(state, Formatting.Indented));
                    }
                    // The old save is removed before the temporary file takes its name.
                    if (File.Exists(_path))
                    {
                        File.Delete(_path);
                    }
                    File.Move(tmp, _path);
                    // Recovery is logged only after a failure.
                    if (LastSaveError != null)
                    {
                        _log.Event(LogEventLevel.Information, "Saving alarms works again.");
                    }
                    LastSaveError = null;
                    return true;
                }
                catch (Exception ex)
                {
                    string reason = ex.GetBaseException().Message;
                    // The same failure repeated is logged once. A different reason logs again.
                    if (reason != LastSaveError)
                    {
                        _log.Exception(ex, "Could not save the alarms to " + _path);
                    }
                    LastSaveError = reason;
                    return false;
                }
            }
        }

        /// <summary>
        /// A new ".bad" file replaces any earlier one, so only the latest unreadable file is kept.
        /// </summary>
        private void KeepBadFile()
        {
            try
            {
                string badPath = _path + ".bad";
                if (File.Exists(badPath))
                {
                    File.Delete(badPath);
                }
                File.Move(_path, badPath);
            }
            catch
            {
                // Keeping a copy for support is a nicety; the start-empty path proceeds.
            }
        }

        /// <summary>
        /// Creates each missing level in turn, always from the root. Example: "user/a/b" creates
        /// "/user", "/user/a" and "/user/a/b" as needed.
        /// </summary>
        private static void EnsureFolder(string folder)
        {
            string path = string.Empty;
            foreach (string part in folder.Split('/'))
            {
                if (string.IsNullOrEmpty(part))
                {
                    continue;
                }
                path = path + "/" + part;
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
        }
    }
}
