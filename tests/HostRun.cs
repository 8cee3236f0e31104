using System.Diagnostics;
using Xunit;

namespace SpellBrigadeArcane.Tests;

/// <summary>
/// A game folder and runs of the host example on it, each in its own process, since the plug-in
/// keeps its state in static classes for the life of the game.
/// </summary>
internal sealed class HostRun : IDisposable
{
    /// <summary>Twelve of the game's enchantments at their max level: the sixth tier's 12 Masteries.</summary>
    public const string TwelveMasteries = "\"Vitality\": 6, \"Swiftness\": 6, \"Focus\": 6, \"Fortune\": 6, \"Volley\": 6, \"Sharpness\": 6, "
        + "\"Magnetism\": 6, \"Regeneration\": 6, \"IceMasteryTower\": 6, \"FireMasteryTower\": 6, \"Haste\": 6, \"Armor\": 6";

    public const long Stamp = 638000000000000000;

    public HostRun()
    {
        Folder = Path.Combine(Path.GetTempPath(), "arcane-host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config", "SpellBrigadeArcane"));
    }

    public string Folder { get; }
    public string BepInEx => Path.Combine(Folder, "BepInEx");
    public string SavePath => Path.Combine(BepInEx, "config", "SpellBrigadeArcane", "save.json");
    public string ConfigPath => Path.Combine(BepInEx, "config", "com.zalrifen.spellbrigadearcane.cfg");
    public string ArtFolder => Path.Combine(BepInEx, "SpellBrigadeArcane-art");
    public string Log => File.ReadAllText(Path.Combine(BepInEx, "SpellBrigadeArcane.log"));
    public string GameSave => File.ReadAllText(Path.Combine(Folder, "game-save.json"));

    public HostRun Game(int gold, string levels = TwelveMasteries, string curses = "")
    {
        File.WriteAllText(Path.Combine(Folder, "game-save.json"),
            $"{{\"Gold\": {gold}, \"Levels\": {{{levels}}}, \"SaveClearedTicks\": {Stamp}, \"Curses\": [{curses}]}}");
        return this;
    }

    /// <summary>The .cfg lines a user would write, e.g. "[Debug]", "UnlockRow = true".</summary>
    public HostRun Config(params string[] lines)
    {
        File.WriteAllLines(ConfigPath, lines);
        return this;
    }

    /// <summary>Our save with these levels, each paid <paramref name="price"/>, for the given stamp.</summary>
    public HostRun Arcane(string levels, int price = 100, long stamp = Stamp)
    {
        var paid = levels.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(row => row.Split('='))
            .Select(p => $"\"{p[0]}\": [{string.Join(", ", Enumerable.Repeat(price, int.Parse(p[1])))}]");
        File.WriteAllText(SavePath, $"{{\"GameSaveClearedTicks\": {stamp}, \"Version\": 1, \"Paid\": {{{string.Join(", ", paid)}}}}}");
        return this;
    }

    /// <summary>Runs the host with these commands on standard input and returns what it printed.</summary>
    public string Run(params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        start.ArgumentList.Add(Folder);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        foreach (string command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000), "the host did not exit");
        Assert.True(process.ExitCode == 0, $"host exit {process.ExitCode}: {error.Result}");
        return output;
    }

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); }
        catch (IOException) { }
    }
}
