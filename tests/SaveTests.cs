/*
 * Tests SaveFile's Write and Read against a fresh temp folder for each test instance, which
 * Dispose deletes. Write must create missing folders and leave no .tmp file behind. It copies the
 * old save to the backup only when that save was valid. Read falls back from a missing or broken
 * primary to the backup and then to empty SaveData, and its note says which way it went.
 */
using SpellBrigadeArcane.Core;
using Xunit;

namespace SpellBrigadeArcane.Tests;

public sealed class SaveTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the GUID gives every test its own folder and
    /// no test shares files with another.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "arcane-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string _path;

    public SaveTests()
    {
        // The sub folder never exists beforehand, so Write has to create the directory itself.
        _path = Path.Combine(_dir, "sub", "arcane.json");
    }

    public void Dispose()
    {
        if (Directory.Exists(_dir))
            Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Builds a save holding one Volley level at the given price; the price is what the tests read
    /// back to tell saves apart.
    /// </summary>
    private static SaveData Data(int price, long? stamp = null) =>
        new() { GameSaveClearedTicks = stamp, Paid = { ["Volley"] = new() { price } } };

    private string Bak => SaveFile.BackupPath(_path);
    private string Broken => SaveFile.BrokenPath(_path);

    [Fact]
    public void Write_CreatesDirectory_RoundTrips_AndBacksUpOnlyAValidSave()
    {
        SaveFile.Write(_path, Data(1, 42));
        // The first write has no earlier save, so it makes no backup.
        Assert.False(File.Exists(Bak));
        Assert.False(File.Exists(_path + ".tmp"));

        var read = SaveFile.Read(_path, out string note);
        Assert.Null(note);
        Assert.Equal(42L, read.GameSaveClearedTicks);
        Assert.Equal(new[] { 1 }, read.Paid["Volley"]);

        SaveFile.Write(_path, Data(2));
        Assert.Equal(new[] { 1 }, ReadFile(Bak).Paid["Volley"]);
        Assert.Equal(new[] { 2 }, ReadFile(_path).Paid["Volley"]);

        // A broken primary must not replace the good backup.
        File.WriteAllText(_path, "{}");
        // "{}" has no Paid object, so it counts as broken and the older backup holding price 1 is
        // kept.
        SaveFile.Write(_path, Data(3));
        Assert.Equal(new[] { 1 }, ReadFile(Bak).Paid["Volley"]);
        Assert.Equal(new[] { 3 }, ReadFile(_path).Paid["Volley"]);
    }

    [Fact]
    public void Read_BrokenPrimaryIsKeptAndBackupLoaded()
    {
        // Written through Write so that the backup is a valid save.
        SaveFile.Write(Bak, Data(7));
        // Each of these counts as broken: not JSON, empty object, non-object Paid, non-object root, wrong type.
        foreach (var text in new[] { "not json", "{}", "{\"Paid\":[]}", "[1]", "{\"Paid\":{\"Volley\":[\"x\"]}}" })
        {
            File.WriteAllText(_path, text);
            var data = SaveFile.Read(_path, out string note);
            Assert.Equal(new[] { 7 }, data.Paid["Volley"]);
            Assert.Equal("arcane.json is broken (kept as arcane.json.broken); loaded the backup.", note);
            Assert.Equal(text, File.ReadAllText(Broken));
            // Read never rewrites the primary: the broken text stays in place as well as in the
            // .broken copy.
            Assert.Equal(text, File.ReadAllText(_path));
        }
    }

    [Fact]
    public void Read_FallsBackToEmptyWithTheRightNote()
    {
        // Nothing on disk: empty, no note, nothing created.
        Assert.Empty(SaveFile.Read(_path, out string note).Paid);
        Assert.Null(note);
        // Reading with nothing on disk must not create the folder.
        Assert.False(Directory.Exists(_dir));

        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        File.WriteAllText(_path, "oops");
        Assert.Empty(SaveFile.Read(_path, out note).Paid);
        Assert.Equal("arcane.json is broken (kept as arcane.json.broken) and it has no backup; starting empty.", note);

        // An empty object is broken as a backup too.
        File.WriteAllText(Bak, "{}");
        Assert.Empty(SaveFile.Read(_path, out note).Paid);
        Assert.Equal("arcane.json is broken (kept as arcane.json.broken) and its backup is broken; starting empty.", note);

        File.Delete(_path);
        File.Delete(Broken);
        Assert.Empty(SaveFile.Read(_path, out note).Paid);
        Assert.Equal("arcane.json is missing and its backup is broken; starting empty.", note);
        // With no primary there is nothing to keep, so no .broken file appears.
        Assert.False(File.Exists(Broken));

        SaveFile.Write(Bak, Data(5));
        Assert.Equal(new[] { 5 }, SaveFile.Read(_path, out note).Paid["Volley"]);
        Assert.Equal("arcane.json is missing; loaded the backup.", note);
    }

    /// <summary>
    /// Deserializes the file directly, so a backup can be checked on its own without Read's
    /// fallback.
    /// </summary>
    private static SaveData ReadFile(string path) =>
        System.Text.Json.JsonSerializer.Deserialize<SaveData>(File.ReadAllText(path));
}
