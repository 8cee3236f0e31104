namespace SpellBrigadeArcane.Core;

/// <summary>
/// What the session has to do after a save is read: which <see cref="Progress"/> to use, where its
/// gold goes, whether the old file is still right, and which stamp gets written.
/// </summary>
public sealed class LoadResult
{
    public LoadResult(
        Progress progress,
        int excessGold,
        bool wasReset,
        long? stampToWrite,
        List<string> notes)
    {
        Progress = progress;
        ExcessGold = excessGold;
        WasReset = wasReset;
        StampToWrite = stampToWrite;
        Notes = notes;
    }

    /// <summary>What the board and the prices read from this session.</summary>
    public Progress Progress { get; }

    /// <summary>
    /// The gold the loaded upgrades go over, <c>0</c> when the file was reset.
    /// </summary>
    public int ExcessGold { get; }

    /// <summary>The file is from a save that has since been replaced: the run starts fresh and later saves overwrite it.</summary>
    public bool WasReset { get; }

    /// <summary>
    /// The <c>GameSaveClearedTicks</c> the file should carry: the running game's own stamp, or the one
    /// already on the file (possibly nothing at all).
    /// </summary>
    public long? StampToWrite { get; }

    public List<string> Notes { get; }
}

public static class LoadRules
{
    /// <summary>
    /// A save from a different game save is replaced by an empty one, but its stamp is only checked
    /// once the game has a stamp of its own.
    /// </summary>
    public static LoadResult Decide(IReadOnlyList<EnchantmentDef> defs, SaveData data, long currentStamp)
    {
        // 0 means no game save has ever been written this run, so there is nothing to compare against
        // yet, and writing 0 would be writing a lie.
        var resolvable = currentStamp > 0;
        var fresh = resolvable && data.IsFromAnotherGameSave(currentStamp);

        // When fresh, nothing of the old file is read, not even its notes' causes.
        var progress = Progress.FromSave(defs, fresh ? new SaveData() : data, out var excess, out var notes);

        return new LoadResult(
            progress,
            fresh ? 0 : excess,
            fresh,
            resolvable ? currentStamp : data.GameSaveClearedTicks,
            notes);
    }
}
