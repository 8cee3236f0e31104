namespace SpellBrigadeArcane.Core;

using System.Collections.Generic;
using System.IO;
using System.Text.Json;

/// <summary>The file that carries Arcane between game launches.</summary>
public sealed class SaveData
{
    /// <summary>Marker of the game save this file belongs to; null when it was not recorded.</summary>
    public long? GameSaveClearedTicks { get; set; }

    /// <summary>True when a marker is recorded and it differs from the current game save's.</summary>
    public bool IsFromAnotherGameSave(long currentTicks) =>
        GameSaveClearedTicks is { } ticks && ticks != currentTicks;

    public int Version { get; set; } = 1;
    public Dictionary<string, List<int>> Paid { get; set; } = new();
}

/// <summary>
/// Reads and writes the save file without ever letting a bad one hurt the player.
/// </summary>
public static class SaveFile
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string BackupPath(string path) => path + ".bak";
    public static string BrokenPath(string path) => path + ".broken";

    /// <summary>
    /// Writes through a temp file so a crash never leaves the save half-written, and first stows
    /// the save being replaced as the backup so a single bad write cannot cost all of Arcane.
    /// The backup is only taken over a file that parses as a valid save: a broken .bak would
    /// only replace the one already being rescued.
    /// </summary>
    public static void Write(string path, SaveData data)
    {
        string directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // The temp name is fixed, and FileMode.Create truncates whatever a previous crash left
        // there.
        string temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, data, Options);
            // The data reaches disk before the rename, so the renamed file is never empty or
            // partial.
            stream.Flush(flushToDisk: true);
        }
        // The temp file is written first, so a serialization failure leaves the save and the
        // backup untouched.
        if (TryParse(path, out _))
            File.Copy(path, BackupPath(path), overwrite: true);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Returns the saved data. A damaged file is copied to *.broken and the backup is used.
    /// Starting empty is the last resort.
    /// </summary>
    public static SaveData Read(string path, out string note)
    {
        note = null;
        string backup = BackupPath(path);
        bool hadPrimary = File.Exists(path);
        bool hadBackup = File.Exists(backup);
        if (!hadPrimary && !hadBackup)
            return new SaveData();
        // TryParse returns false for a missing primary, so a missing primary falls through to the
        // backup.
        if (TryParse(path, out SaveData data))
            return data;

        string name = Path.GetFileName(path);
        string brokenName = Path.GetFileName(BrokenPath(path));
        // Keep the broken copy for support, but never let it displace a good backup.
        if (hadPrimary)
            File.Copy(path, BrokenPath(path), overwrite: true);
        // The backup is reported as broken only if it exists yet fails to parse below.
        bool hadBrokenBackup = File.Exists(backup);
        if (TryParse(backup, out data))
        {
            note = hadPrimary
                ? $"{name} is broken (kept as {brokenName}); loaded the backup."
                : $"{name} is missing; loaded the backup.";
            return data;
        }
        string cause = hadBrokenBackup ? "its backup is broken" : "it has no backup";
        note = hadPrimary
            ? $"{name} is broken (kept as {brokenName}) and {cause}; starting empty."
            : $"{name} is missing and {cause}; starting empty.";
        return new SaveData();
    }

    /// <summary>
    /// Loads a file defensively. The root <em>and</em> the Paid map must be JSON objects.
    /// </summary>
    private static bool TryParse(string path, out SaveData data)
    {
        data = null;
        if (!File.Exists(path))
            return false;
        // I/O errors from reading are not caught here and reach the caller. Only JSON errors turn
        // into false.
        string text = File.ReadAllText(path);
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return false;
            // Without this check, "{}" would deserialize with a default empty Paid map and load as
            // a valid empty save, so the backup would never be tried.
            if (!root.TryGetProperty("Paid", out JsonElement paid) || paid.ValueKind != JsonValueKind.Object)
                return false;
            // The JSON is parsed a second time. Wrong value types, such as a string price, throw
            // JsonException and are caught below.
            data = JsonSerializer.Deserialize<SaveData>(text);
            return data?.Paid is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
