/*
 * Holds line texts by line number up to a fixed capacity and drops the least recently used entry
 * once the count goes over. A dictionary finds list nodes directly while the linked list keeps use
 * order, newest at the front and oldest at the back, and one lock around every public member keeps
 * the two in step. Both TryGet and Set move an entry to the front.
 */
namespace LargeFileViewer.Core;

/// <summary>
/// Simple LRU cache for line texts. Keyed by line number.
/// </summary>
public sealed class LineCache
{
    private readonly int _capacity;
    private readonly Dictionary<long, LinkedListNode<CacheEntry>> _map;
    private readonly LinkedList<CacheEntry> _lru;
    private readonly object _lock = new();

    public LineCache(int capacity)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
        _map = new Dictionary<long, LinkedListNode<CacheEntry>>(capacity);
        _lru = new LinkedList<CacheEntry>();
    }

    public int Count
    {
        get { lock (_lock) return _map.Count; }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _map.Clear();
            _lru.Clear();
        }
    }

    public bool TryGet(long lineNumber, out string? text)
    {
        lock (_lock)
        {
            if (_map.TryGetValue(lineNumber, out var node))
            {
                _lru.Remove(node);
                _lru.AddFirst(node);
                text = node.Value.Text;
                return true;
            }

            text = null;
            return false;
        }
    }

    public void Set(long lineNumber, string text)
    {
        lock (_lock)
        {
            // An existing node is unlinked first; if it stayed in the list, it would later be
            // evicted and take the map key of the newer entry with it.
            if (_map.TryGetValue(lineNumber, out var existing))
            {
                _lru.Remove(existing);
                _map.Remove(lineNumber);
            }

            var entry = new CacheEntry { LineNumber = lineNumber, Text = text };
            var node = new LinkedListNode<CacheEntry>(entry);
            _lru.AddFirst(node);
            _map[lineNumber] = node;

            TrimIfNeededCore();
        }
    }

    public void TrimIfNeeded()
    {
        lock (_lock)
        {
            TrimIfNeededCore();
        }
    }

    private void TrimIfNeededCore()
    {
        while (_map.Count > _capacity)
        {
            var last = _lru.Last;
            if (last is null) break;
            _lru.RemoveLast();
            _map.Remove(last.Value.LineNumber);
        }
    }
}

/// <summary>
/// Keeps its line number so a node taken from the list tail can also be removed from the map.
/// </summary>
internal sealed class CacheEntry
{
    public long LineNumber { get; init; }
    public string Text { get; init; } = string.Empty;
}
