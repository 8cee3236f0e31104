using BepInEx;
using BepInEx.Logging;

namespace SpellBrigadeArcane;

/// <summary>
/// Logs to the BepInEx console/log and to a file. The file is opened with FileShare.ReadWrite and flushed on
/// every line, so it stays readable even after a fatal crash.
///
/// Two files, both in the BepInEx folder:
///   SpellBrigadeArcane.log       this session (overwritten on startup)
///   SpellBrigadeArcane.prev.log  the previous session
///
/// The clean exit is marked by a STEP line in the log itself, so markers and steps share one history.
/// </summary>
internal static class ModLog
{
    private static ManualLogSource _log;
    private static StreamWriter _file;

    /// <summary>
    /// InfoOnce and WarnOnce share one key set; StepOnce prefixes "step:" so a step never blocks an
    /// info or warning with the same key.
    /// </summary>
    private static readonly HashSet<string> Once = new();
    /// <summary>
    /// Last logged time per key, in whatever clock the caller passes in.
    /// </summary>
    private static readonly Dictionary<string, float> Throttle = new();

    /// <summary>Logged at OnApplicationQuit. A log that ends with a STEP instead means the game was killed.</summary>
    public const string CleanExit = "clean exit";

    public static string FilePath => Path.Combine(Paths.BepInExRootPath, "SpellBrigadeArcane.log");
    public static string PreviousFilePath => Path.Combine(Paths.BepInExRootPath, "SpellBrigadeArcane.prev.log");

    /// <summary>The last STEP the previous session logged, when it did not end with a clean exit.</summary>
    public static string PreviousCrashStep { get; private set; }

    public static void Init(ManualLogSource log)
    {
        _log = log;

        try
        {
            if (File.Exists(FilePath))
            {
                // The copy must happen before the FileMode.Create below truncates this file.
                File.Copy(FilePath, PreviousFilePath, overwrite: true);
                string last = null;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    // "STEP " is padded to five characters plus a separator space, so the +7 skips
                    // the marker: "12:00:00.000 STEP  Load: done" gives "Load: done".
                    int i = line.IndexOf(" STEP  ", StringComparison.Ordinal);
                    if (i >= 0) last = line[(i + 7)..].Trim();
                }
                // A previous log with no STEP line, or whose last STEP is the clean exit, leaves
                // PreviousCrashStep null.
                if (last != null && last != CleanExit) PreviousCrashStep = last;
            }
        }
        catch (Exception ex)
        {
            log.LogWarning($"Could not read the previous {FilePath}: {ex.Message}");
        }

        try
        {
            // ReadWrite so anything tailing the file in real time can open it while the game runs.
            FileStream fs = new(FilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            // AutoFlush puts every line on disk at once, so nothing is lost to a buffer when the
            // process dies.
            _file = new StreamWriter(fs) { AutoFlush = true };
            _file.WriteLine($"{Plugin.Name} {Plugin.Version} log, started {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            if (PreviousCrashStep != null)
                _file.WriteLine("Previous session did not exit cleanly; its last step was: " + PreviousCrashStep + " (log kept as " + Path.GetFileName(PreviousFilePath) + ")");
        }
        catch (Exception ex)
        {
            log.LogWarning($"Could not open {FilePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Before Init, or if the file could not be opened, these still reach the console when a log
    /// source is set; the file part is silently skipped.
    /// </summary>
    public static void Info(string msg) { _log?.LogInfo(msg); ToFile("INFO ", msg); }
    public static void Warn(string msg) { _log?.LogWarning(msg); ToFile("WARN ", msg); }
    public static void Error(string msg) { _log?.LogError(msg); ToFile("ERROR", msg); }
    public static void Debug(string msg) { _log?.LogDebug(msg); ToFile("DEBUG", msg); }

    /// <summary>
    /// File-only trace of how far the mod got.
    /// </summary>
    public static void Step(string msg) => ToFile("STEP ", msg);

    public static void StepOnce(string key, string msg)
    {
        if (Once.Add("step:" + key)) Step(msg);
    }

    public static void InfoOnce(string key, string msg)
    {
        if (Once.Add(key)) Info(msg);
    }

    public static void WarnOnce(string key, string msg)
    {
        if (Once.Add(key)) Warn(msg);
    }

    public static void ErrorThrottled(string key, Exception ex, float now, float seconds = 10f)
    {
        // The first error for a key always logs; later ones within the window are dropped. Errors
        // at 0, 5 and 10 s log at 0 and 10 s.
        if (Throttle.TryGetValue(key, out float last) && now - last < seconds) return;
        Throttle[key] = now;
        Error($"[{key}] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
    }

    private static void ToFile(string level, string msg)
    {
        if (_file == null) return;
        try
        {
            // The lock keeps lines written from different threads from interleaving.
            lock (_file) _file.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {msg}");
        }
        catch
        {
            // Never break the game over logging.
        }
    }
}
