/*
 * Holds a bounded, incremental flood fill over a grid of cells around an origin, plus small rules
 * for chest use, reservations and pull messages. ConnectedPlotSearch starts at cell (0,0); each
 * Advance call dequeues up to a given number of cells and expands the four neighbours of every
 * cell the callback reports as cultivated. Along the way it emits candidate cells spaced one
 * spacing apart; callers repeat Advance until Complete. The queue and visited set persist between
 * calls, so one instance serves a single search.
 */
using System;
using System.Collections.Generic;
namespace quadeto
{
    internal sealed class ConnectedPlotSearch
    {
        internal readonly struct Cell : IEquatable<Cell>
        {
            internal readonly int X;
            internal readonly int Z;
            internal Cell(int x, int z) { X = x; Z = z; }
            public bool Equals(Cell other) => X == other.X && Z == other.Z;
            public override bool Equals(object obj) => obj is Cell cell && Equals(cell);
            public override int GetHashCode() => unchecked(X * 397 ^ Z);
        }
        /// <summary>
        /// Beyond this many visited cells, new cells are dropped and Truncated is set.
        /// </summary>
        private const int MaxVisitedCells = 100000;
        private readonly Queue<Cell> _pending = new Queue<Cell>();
        private readonly HashSet<Cell> _visited = new HashSet<Cell>();
        private readonly float _radiusSquared;
        private readonly int _stride;
        internal readonly float Step;
        internal bool Truncated { get; private set; }
        internal bool Complete => _pending.Count == 0;
        internal ConnectedPlotSearch(float radius, float spacing)
        {
            if (radius <= 0f || spacing <= 0f || float.IsNaN(radius) || float.IsNaN(spacing) || float.IsInfinity(radius) || float.IsInfinity(spacing)) throw new ArgumentOutOfRangeException(nameof(radius));
            // Spacing is clamped to at least 0.75 and split into stride cells of at most 0.5 each;
            // for example, spacing 2 gives stride 4 and Step 0.5, and spacing 1.2 gives stride 3
            // and Step 0.4.
            spacing = Math.Max(0.75f, spacing);
            _stride = (int)Math.Ceiling(spacing / 0.5f);
            Step = spacing / _stride;
            _radiusSquared = radius * radius;
            Enqueue(new Cell(0, 0));
        }
        private void Enqueue(Cell cell)
        {
            float x = cell.X * Step, z = cell.Z * Step;
            // Cells are marked visited when queued, so each cell is queued at most once; cells
            // outside the radius circle are never queued.
            if (x * x + z * z > _radiusSquared || _visited.Contains(cell)) return;
            if (_visited.Count >= MaxVisitedCells) { Truncated = true; return; }
            _visited.Add(cell);
            _pending.Enqueue(cell);
        }
        // Processes at most the given number of cells per call, so a large
        // connected field can be walked over several frames.
        internal void Advance(int checks, Func<Cell, bool> isCultivated, Queue<Cell> candidates)
        {
            for (int processed = 0; processed < checks && _pending.Count > 0; processed++)
            {
                var cell = _pending.Dequeue();
                // A non-cultivated cell stops the walk there, so only the connected cultivated
                // area is explored.
                if (!isCultivated(cell)) continue;
                // Candidates are cells with both coordinates multiples of stride, excluding the
                // origin; C# remainder is zero for negative multiples too, so with stride 4, (-8,
                // 4) qualifies.
                if ((cell.X != 0 || cell.Z != 0) && cell.X % _stride == 0 && cell.Z % _stride == 0) candidates.Enqueue(cell);
                Enqueue(new Cell(cell.X + 1, cell.Z));
                Enqueue(new Cell(cell.X - 1, cell.Z));
                Enqueue(new Cell(cell.X, cell.Z + 1));
                Enqueue(new Cell(cell.X, cell.Z - 1));
            }
        }
    }
    internal static class ChestTransferRules
    {
        // A container is in use when open locally, or when a remote owner
        // reports it as open.
        internal static bool InUse(bool localInUse, bool remoteOwner, bool replicatedInUse) => localInUse || (remoteOwner && replicatedInUse);
        /// <summary>
        /// Held means a nonzero holder other than the requester with expiry strictly after now; for
        /// example, holder 5, requester 7, expiry 100, now 100 gives false.
        /// </summary>
        internal static bool ReservedForAnother(long holder, long expiry, long requester, long now) => holder != 0L && holder != requester && expiry > now;
        internal static string PullMessage(string itemName, int moved, int requested, bool blocked)
        {
            // A blocked, partial pull reports the shortfall; for example, 3 of 5 gives "Collected
            // 3/5 X. Chest in use."
            if (blocked && moved < requested) return moved <= 0 ? "Chest in use." : $"Collected {moved}/{requested} {itemName}. Chest in use.";
            return moved <= 0 ? "No available ingredients or inventory space." : $"Collected {moved}/{requested} {itemName} from nearby chests.";
        }
    }
}
