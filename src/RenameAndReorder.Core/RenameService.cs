/*
 * Applies a rename plan, undoes the last one, or finishes a batch that was interrupted, keeping
 * its bookkeeping in two JSON files in the data directory. Run first checks every move. It then
 * writes the journal, moves each file to a unique temporary name, marks the journal as in its
 * second phase, and moves each temporary file to its target, so swapped or cyclic names never
 * collide. Complete then stores the moves for Undo, or clears them after an undo. While a journal
 * exists no new batch starts, and Recover has to run first.
 */
using System.Text.Json;

namespace RenameAndReorder.Core;

/// <summary>
/// Renames in two phases through temporary names, so that names can be swapped. A journal in the data
/// directory is written before the first move; an interrupted batch is rolled back when it stopped in
/// the first phase and finished when it stopped in the second.
/// </summary>
public sealed class RenameService(string dataDirectory)
{
    /// <summary>
    /// Temp is empty for a pair whose source and target are equal. Such moves are recorded but
    /// never performed.
    /// </summary>
    sealed record Move(string From, string To, string Temp);
    sealed record Journal(List<Move> Moves, bool Undo, bool SecondPhase);

    string JournalPath => Path.Combine(dataDirectory, "rename-journal.json");
    string LastPath => Path.Combine(dataDirectory, "rename-last.json");

    public bool HasPending => File.Exists(JournalPath);
    /// <summary>
    /// Undo is blocked while a journal is pending, because the last batch may not be complete.
    /// </summary>
    public bool CanUndo => !HasPending && File.Exists(LastPath);

    public void Apply(RenamePlan plan, IProgress<string>? progress)
    {
        if (!plan.CanApply) throw new InvalidOperationException("Resolve the highlighted issue before renaming.");
        // Excluded rows map onto their own path, so they are journaled and recorded for undo
        // without moving.
        Run([.. plan.Rows.Select(r => (r.Photo.Path, r.Excluded ? r.Photo.Path : r.TargetPath))], false, progress);
    }

    public IReadOnlyList<string> Undo(IProgress<string>? progress)
    {
        if (!CanUndo) throw new InvalidOperationException("There is no rename to undo.");
        var last = JsonSerializer.Deserialize<List<Move>>(File.ReadAllText(LastPath))!;
        // Undo replays the stored moves in the opposite direction through the same two-phase run,
        // flagged so that completing it deletes the undo record.
        return Run([.. last.Select(m => (m.To, m.From))], true, progress);
    }

    public IReadOnlyList<string> Recover(IProgress<string>? progress)
    {
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(JournalPath))!;
        // The existence test skips moves with an empty Temp and temporary files that have already
        // been moved on.
        foreach (var move in journal.Moves.Where(m => File.Exists(m.Temp)))
        {
            progress?.Report($"Recovering {Path.GetFileName(move.From)}…");
            // In the first phase temporary files go back to their sources. In the second phase
            // every source has already been vacated, so they go forward to their targets.
            File.Move(move.Temp, journal.SecondPhase ? move.To : move.From);
        }
        if (journal.SecondPhase) Complete(journal);
        else File.Delete(JournalPath);
        return [.. journal.Moves.Select(m => journal.SecondPhase ? m.To : m.From)];
    }

    IReadOnlyList<string> Run(IReadOnlyList<(string From, string To)> pairs, bool undo, IProgress<string>? progress)
    {
        if (HasPending) throw new InvalidOperationException("An interrupted rename needs recovery first.");
        // Everything is checked before any file moves, so a missing source or an occupied target
        // outside the batch stops the whole batch.
        var moving = pairs.Where(p => p.From != p.To).ToList();
        var sources = moving.Select(p => p.From).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (from, to) in moving)
        {
            if (!File.Exists(from)) throw new FileNotFoundException($"{Path.GetFileName(from)} is no longer in its folder. No file was renamed.", from);
            if (!sources.Contains(to) && File.Exists(to)) throw new IOException($"{to} already exists. No file was renamed.");
        }

        // The temporary name sits in the source's own folder and keeps its extension, for example
        // ".ptf-" followed by 32 hex digits and ".jpg".
        var journal = new Journal([.. pairs.Select(p => new Move(p.From, p.To,
            p.From == p.To ? "" : Path.Combine(Path.GetDirectoryName(p.From)!, $".ptf-{Guid.NewGuid():N}{Path.GetExtension(p.From)}")))], undo, false);
        Directory.CreateDirectory(dataDirectory);
        // The journal reaches disk before the first move, so Recover can find every temporary file
        // after a crash.
        File.WriteAllText(JournalPath, JsonSerializer.Serialize(journal));
        var moves = journal.Moves.Where(m => m.Temp.Length > 0).ToList();
        for (var index = 0; index < moves.Count; index++)
        {
            progress?.Report($"Renaming {index + 1:N0} of {moves.Count:N0}…");
            File.Move(moves[index].From, moves[index].Temp);
        }
        journal = journal with { SecondPhase = true };
        // The journal is rewritten only after all sources have left their names, which tells
        // recovery to go forward.
        File.WriteAllText(JournalPath, JsonSerializer.Serialize(journal));
        for (var index = 0; index < moves.Count; index++)
        {
            progress?.Report($"Finishing {index + 1:N0} of {moves.Count:N0}…");
            File.Move(moves[index].Temp, moves[index].To);
        }
        Complete(journal);
        return [.. pairs.Select(p => p.To)];
    }

    // A finished rename becomes the batch that Undo restores; a finished undo leaves nothing to undo.
    void Complete(Journal journal)
    {
        if (journal.Undo) File.Delete(LastPath);
        else File.WriteAllText(LastPath, JsonSerializer.Serialize(journal.Moves));
        File.Delete(JournalPath);
    }
}
