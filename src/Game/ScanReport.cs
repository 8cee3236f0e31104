using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;

namespace SpellBrigadeArcane.Game;

/// <summary>The dev mode's dump file, in the BepInEx level: BepInEx\SpellBrigadeArcane-scan.txt.</summary>
internal static class ScanReport
{
    /// <summary>
    /// This holds per process. The first Section of a run replaces the file, and later ones append
    /// to it.
    /// </summary>
    static bool _started;

    public static string FilePath => Path.Combine(Paths.BepInExRootPath, "SpellBrigadeArcane-scan.txt");

    /// <summary>Runs one part of the dump, recording a failure instead of stopping the others.</summary>
    public static void Guard(List<string> lines, string part, Action action)
    {
        try
        {
            ModLog.Step(part);
            action();
        }
        catch (Exception e)
        {
            // The failure goes into the dump itself, and the remaining parts still run.
            lines.Add($"!! {part} failed: {e.GetType().Name}: {e.Message}");
            ModLog.Warn($"{part}: {e}");
        }
    }

    /// <summary>Appends one named section to the dump file, starting the file fresh on first call.</summary>
    public static void Section(string title, IEnumerable<string> lines)
    {
        try
        {
            if (!_started)
            {
                // The previous run's dump is kept as .prev.txt and overwrites the one before it.
                if (File.Exists(FilePath))
                    File.Copy(FilePath, Path.Combine(Paths.BepInExRootPath, "SpellBrigadeArcane-scan.prev.txt"), true);
                File.WriteAllText(FilePath, $"{Plugin.Name} {Plugin.Version} scan, " +
                                            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}");
                _started = true;
            }

            var sb = new StringBuilder();
            sb.AppendLine()
              .AppendLine($"== {title} ({DateTime.Now:HH:mm:ss}) ==");
            foreach (var line in lines) sb.AppendLine(line);
            // Each section is appended on its own. A write failure is logged, and later sections
            // still try.
            File.AppendAllText(FilePath, sb.ToString());
            ModLog.Info($"Scan: wrote '{title}' to {Path.GetFileName(FilePath)}");
        }
        catch (Exception e) { ModLog.Warn($"Scan: could not write {FilePath}: {e.Message}"); }
    }
}
