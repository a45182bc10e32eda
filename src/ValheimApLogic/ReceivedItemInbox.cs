/*
 * Turns a growing list of received item names into queued items and applies them a few at a time
 * through a callback that the caller supplies. Mirror enqueues only the names past the last
 * mirrored count. Pump moves retries and inbound items into a batch while holding the lock, then
 * applies each item outside the lock and records its index as finished, so that index is not
 * applied again. ResetSession bumps a generation counter, which lets a Pump already in progress
 * notice the reset and stop without touching the new session's queues.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ValheimApLogic;

public enum ReceivedItemOutcome
{
    Granted,
    AlreadyGranted,
    Retry,
    Unrecognized,
}

public static class ApBudgets
{
    public const int MaxItemsPerFrame = 4;
    public const int MaxMillisecondsPerFrame = 2;
}

public sealed class ReceivedItemInbox
{
    private readonly object gate = new object();
    private readonly ConcurrentQueue<QueuedApItem> inbound = new ConcurrentQueue<QueuedApItem>();
    private readonly List<QueuedApItem> retry = new List<QueuedApItem>();
    /// <summary>
    /// Holds the indexes whose apply returned anything other than Retry. A later copy of such an
    /// index counts as applied without calling apply.
    /// </summary>
    private readonly HashSet<int> finished = new HashSet<int>();

    private int mirrored;
    private int generation;

    public int Pending { get { lock (gate) return inbound.Count + retry.Count; } }

    public void ResetSession()
    {
        lock (gate)
        {
            generation++;
            while (inbound.TryDequeue(out _)) { }
            retry.Clear();
            finished.Clear();
            mirrored = 0;
        }
    }

    public void Mirror(IReadOnlyList<string> names)
    {
        if (names == null) return;
        lock (gate)
        {
            var count = names.Count;
            // If the list is shorter than before, mirroring restarts from index 0 and every name
            // is enqueued again. Entries in finished still cause already-granted indexes to be
            // skipped.
            if (count < mirrored) mirrored = 0;
            for (var index = mirrored; index < count; index++)
                inbound.Enqueue(new QueuedApItem(index, names[index]));
            mirrored = count;
        }
    }

    public int Pump(Func<QueuedApItem, ReceivedItemOutcome> apply,
        int itemBudget, int millisecondBudget)
    {
        if (apply == null) return 0;
        if (itemBudget < 1) itemBudget = 1;
        if (millisecondBudget < 1) millisecondBudget = 1;

        int session;
        var batch = new List<QueuedApItem>(itemBudget);
        lock (gate)
        {
            session = generation;
            var remainingRetries = retry.Count;
            // At most one retry is taken ahead of inbound items, so a long retry list cannot
            // starve fresh items. Other retries fill the batch only once inbound is empty. For
            // example, with 3 retries, 10 inbound items and a budget of 4, the batch holds one
            // retry and then three inbound items.
            var oldestRetries = 1;
            while (batch.Count < itemBudget)
            {
                QueuedApItem item;
                if (remainingRetries > 0 && oldestRetries > 0)
                {
                    item = retry[0];
                    retry.RemoveAt(0);
                    remainingRetries--;
                    oldestRetries--;
                }
                else if (inbound.TryDequeue(out item)) { }
                else
                {
                    if (remainingRetries == 0) break;
                    item = retry[0];
                    retry.RemoveAt(0);
                    remainingRetries--;
                }
                batch.Add(item);
            }
        }

        var applied = 0;
        var timer = System.Diagnostics.Stopwatch.StartNew();
        for (var offset = 0; offset < batch.Count; offset++)
        {
            if (applied >= itemBudget || timer.ElapsedMilliseconds >= millisecondBudget)
            {
                lock (gate)
                {
                    // A reset may supersede this batch while the frame budget
                    // is exhausted. Returning is then the only correct answer;
                    // reinserting could grant an old session's item into the
                    // next session.
                    if (generation != session) return applied;
                    // The unapplied rest of the batch goes back to the front of retry. Inserting
                    // from the end keeps the batch's original order.
                    for (var i = batch.Count - 1; i >= offset; i--) retry.Insert(0, batch[i]);
                }
                return applied;
            }

            var item = batch[offset];
            lock (gate)
            {
                if (generation != session) return applied;
                // A duplicate of a finished index still counts toward applied, but apply is not
                // called.
                if (finished.Contains(item.Index)) { applied++; continue; }
            }

            ReceivedItemOutcome outcome;
            try { outcome = apply(item); }
            catch (Exception) { outcome = ReceivedItemOutcome.Retry; }
            lock (gate)
            {
                if (generation != session) return applied;
                if (outcome == ReceivedItemOutcome.Retry) retry.Add(item);
                else finished.Add(item.Index);
            }
            applied++;
        }
        return applied;
    }
}
