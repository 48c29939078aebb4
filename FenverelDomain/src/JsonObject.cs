/*
 * Keeps key/value pairs in the order their keys were first set, with a dictionary from each key to
 * its list position for lookups.
 */
using System.Collections;
using System.Collections.Generic;

namespace Fenverel.Domain {
  /// Insertion-ordered JSON object. Plain IDictionary does not guarantee
  /// order, and event JSON is part of the cross-engine contract, so
  /// ordering is explicit rather than incidental.
  public sealed class JsonObject : IEnumerable<KeyValuePair<string, object>> {
    private readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();
    private readonly Dictionary<string, int> _index = new Dictionary<string, int>();

    public int Count => _entries.Count;

    public object this[string key] {
      // A missing key reads as null, just like a stored null; ContainsKey tells the two apart.
      get => _index.TryGetValue(key, out var i) ? _entries[i].Value : null;
      set {
        // Setting an existing key replaces the pair in place, so the key keeps its first position.
        // Add goes through here too, so a repeated key overwrites instead of throwing.
        if (_index.TryGetValue(key, out var i)) {
          _entries[i] = new KeyValuePair<string, object>(key, value);
        } else {
          _index[key] = _entries.Count;
          _entries.Add(new KeyValuePair<string, object>(key, value));
        }
      }
    }

    public void Add(string key, object value) => this[key] = value;

    public bool ContainsKey(string key) => _index.ContainsKey(key);

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _entries.GetEnumerator();
  }
}
