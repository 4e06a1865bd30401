/*
 * Keeps a sparse list of anchors sorted by line number, each pairing a line number with the byte
 * offset where that line starts, so a reader can jump near any line or offset and scan on from
 * there. Add keeps the order, taking a quick path when anchors arrive in increasing line order and
 * a binary-search insert otherwise. Lookups run binary searches by line number or by offset, and
 * the offset searches assume offsets rise together with line numbers. One lock guards every
 * member, so indexing and lookups can run on different threads.
 */
namespace LargeFileViewer.Core;

public readonly record struct LineAnchor(long LineNumber, long Offset);

/// <summary>
/// In-memory anchored line index.
/// Stores sparse anchors where each anchor is (LineNumber -> Offset).
/// The offset points to the beginning of that line in the original file.
/// </summary>
public sealed class LineIndex
{
    private readonly List<LineAnchor> _anchors = new();
    private readonly object _lock = new();

    public int Count
    {
        get
        {
            lock (_lock)
                return _anchors.Count;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _anchors.Clear();
        }
    }

    public void Add(long lineNumber, long offset)
    {
        if (lineNumber < 0)
            throw new ArgumentOutOfRangeException(nameof(lineNumber));
        if (offset < 0)
            throw new ArgumentOutOfRangeException(nameof(offset));

        lock (_lock)
        {
            // Fast path for append (most common during sequential index build)
            if (_anchors.Count == 0)
            {
                _anchors.Add(new LineAnchor(lineNumber, offset));
                return;
            }

            var last = _anchors[^1];
            // Adding the last anchor's line again replaces its offset instead of adding a
            // duplicate, so line numbers stay unique.
            if (last.LineNumber == lineNumber)
            {
                _anchors[^1] = new LineAnchor(lineNumber, offset);
                return;
            }
            if (last.LineNumber < lineNumber)
            {
                _anchors.Add(new LineAnchor(lineNumber, offset));
                return;
            }

            var idx = FindInsertIndex(lineNumber);
            if (idx < _anchors.Count && _anchors[idx].LineNumber == lineNumber)
            {
                // Update existing exact anchor
                _anchors[idx] = new LineAnchor(lineNumber, offset);
            }
            else
            {
                _anchors.Insert(idx, new LineAnchor(lineNumber, offset));
            }
        }
    }

    public bool TryGetExactOffset(long lineNumber, out long offset)
    {
        lock (_lock)
        {
            var idx = BinarySearch(lineNumber);
            if (idx >= 0)
            {
                offset = _anchors[idx].Offset;
                return true;
            }
            offset = 0;
            return false;
        }
    }

    /// <summary>
    /// Find nearest anchor whose line number is less than or equal to targetLine.
    /// Returns default if not found (caller should handle).
    /// </summary>
    public LineAnchor FindNearestBefore(long targetLine)
    {
        if (targetLine < 0)
            throw new ArgumentOutOfRangeException(nameof(targetLine));

        lock (_lock)
        {
            if (_anchors.Count == 0)
                return new LineAnchor(0, 0);

            int lo = 0;
            int hi = _anchors.Count - 1;
            int best = -1;

            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                var ln = _anchors[mid].LineNumber;

                if (ln == targetLine)
                    return _anchors[mid];

                if (ln < targetLine)
                {
                    best = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            return best >= 0 ? _anchors[best] : new LineAnchor(0, 0);
        }
    }

    public bool TryFindNearestLineByOffset(long targetOffset, out LineAnchor anchor)
    {
        lock (_lock)
        {
            anchor = default;
            if (_anchors.Count == 0) return false;

            var idx = FindNearestOffsetIndex(targetOffset);
            if (idx < 0) return false;
            anchor = _anchors[idx];
            return true;
        }
    }

    /// <summary>
    /// Finds the anchors around an offset: upper is the first anchor at or past it and lower is the
    /// one before it. For example, offsets 0, 4096 and 8192 with target 5000 give lower 4096 and
    /// upper 8192. Either output stays null past the ends of the list.
    /// </summary>
    public void GetBoundingAnchorsByOffset(long targetOffset, out LineAnchor? lower, out LineAnchor? upper)
    {
        lock (_lock)
        {
            lower = default;
            upper = default;

            if (_anchors.Count == 0)
                return;

            int lo = 0;
            int hi = _anchors.Count - 1;
            int found = _anchors.Count;

            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                long off = _anchors[mid].Offset;
                if (off >= targetOffset)
                {
                    found = mid;
                    hi = mid - 1;
                }
                else
                {
                    lo = mid + 1;
                }
            }

            if (found < _anchors.Count)
                upper = _anchors[found];
            if (found > 0)
                lower = _anchors[found - 1];
            // On an exact hit lower is set to the same anchor, so both outputs name the line that
            // starts at targetOffset.
            if (upper.HasValue && upper.Value.Offset == targetOffset)
                lower = upper;
        }
    }

    private int BinarySearch(long lineNumber)
    {
        int lo = 0;
        int hi = _anchors.Count - 1;

        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            var ln = _anchors[mid].LineNumber;

            if (ln == lineNumber)
                return mid;

            if (ln < lineNumber)
                lo = mid + 1;
            else
                hi = mid - 1;
        }

        return -1;
    }

    private int FindInsertIndex(long lineNumber)
    {
        // Find first index whose LineNumber >= lineNumber
        int lo = 0;
        // hi starts at Count rather than Count - 1, so a line larger than every anchor yields
        // Count, the append position.
        int hi = _anchors.Count;

        while (lo < hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (_anchors[mid].LineNumber < lineNumber)
                lo = mid + 1;
            else
                hi = mid;
        }

        return lo;
    }

    /// <summary>
    /// Returns the anchor at the target offset or the last one before it, or -1 when every anchor
    /// starts after the target.
    /// </summary>
    private int FindNearestOffsetIndex(long targetOffset)
    {
        int lo = 0;
        int hi = _anchors.Count - 1;
        int best = -1;

        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            var off = _anchors[mid].Offset;
            if (off == targetOffset) return mid;
            if (off < targetOffset)
            {
                best = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return best;
    }
}
