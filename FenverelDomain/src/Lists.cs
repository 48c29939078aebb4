/*
 * Small list helpers for the immutable game values: deep equality and hashing (nested lists are
 * compared element by element), fresh copies, appends and concatenations, filled arrays, and the
 * insertion-ordered set of card ids that Flatten builds from groups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Fenverel.Domain;

public static class Lists
{
    public static IReadOnlyList<int> EmptyInts { get; } = Array.Empty<int>();

    public static IReadOnlyList<IReadOnlyList<int>> EmptyIntLists { get; } = Array.Empty<IReadOnlyList<int>>();

    /// <summary>Same length and equal elements in order; nested lists are compared the same way.</summary>
    public static bool Eq<T>(IReadOnlyList<T> a, IReadOnlyList<T> b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null || a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            bool same = a[i] is IEnumerable && a[i] is not string
                ? Same(a[i], b[i])
                : EqualityComparer<T>.Default.Equals(a[i], b[i]);
            if (!same) return false;
        }
        return true;
    }

    static bool Same(object x, object y)
    {
        if (x is IEnumerable xs && x is not string && y is IEnumerable ys && y is not string)
        {
            IEnumerator ex = xs.GetEnumerator(), ey = ys.GetEnumerator();
            while (true)
            {
                bool mx = ex.MoveNext(), my = ey.MoveNext();
                if (mx != my) return false;
                if (!mx) return true;
                if (!Same(ex.Current, ey.Current)) return false;
            }
        }
        return Equals(x, y);
    }

    /// <summary>Agrees with Eq: equal lists hash alike.</summary>
    public static int Hash<T>(IReadOnlyList<T> a)
    {
        if (a == null) return 0;
        int h = 17;
        for (int i = 0; i < a.Count; i++)
            h = unchecked(h * 31 + (a[i] is IEnumerable && a[i] is not string ? HashOf(a[i]) : EqualityComparer<T>.Default.GetHashCode(a[i])));
        return h;
    }

    static int HashOf(object x)
    {
        if (x is IEnumerable xs && x is not string)
        {
            int h = 17;
            foreach (object o in xs) h = unchecked(h * 31 + HashOf(o));
            return h;
        }
        return x?.GetHashCode() ?? 0;
    }

    public static int[] Copy(IReadOnlyList<int> a)
    {
        var c = new int[a.Count];
        for (int i = 0; i < c.Length; i++) c[i] = a[i];
        return c;
    }

    public static T[] CopyOf<T>(IReadOnlyList<T> a)
    {
        var c = new T[a.Count];
        for (int i = 0; i < c.Length; i++) c[i] = a[i];
        return c;
    }

    public static int[] Append(IReadOnlyList<int> a, int x)
    {
        var c = new int[a.Count + 1];
        for (int i = 0; i < a.Count; i++) c[i] = a[i];
        c[a.Count] = x;
        return c;
    }

    public static int[] Concat(IEnumerable<int> a, IEnumerable<int> b)
    {
        var c = new List<int>(a);
        c.AddRange(b);
        return c.ToArray();
    }

    public static bool Contains(IReadOnlyList<int> a, int x) => IndexOf(a, x) >= 0;

    public static int IndexOf(IReadOnlyList<int> a, int x)
    {
        for (int i = 0; i < a.Count; i++)
            if (a[i] == x) return i;
        return -1;
    }

    public static T[] Filled<T>(int n, T value)
    {
        var c = new T[n];
        Array.Fill(c, value);
        return c;
    }

    /// <summary>Every id of every group, first occurrence first; a repeated id is kept once.</summary>
    public static OrderedIntSet Flatten(IReadOnlyList<IReadOnlyList<int>> groups)
    {
        var set = new OrderedIntSet();
        foreach (var g in groups)
            foreach (int id in g) set.Add(id);
        return set;
    }

    public static string Show(IReadOnlyList<int> a)
    {
        var sb = new StringBuilder("[");
        for (int i = 0; i < a.Count; i++) sb.Append(i == 0 ? "" : ", ").Append(a[i]);
        return sb.Append(']').ToString();
    }
}

/// <summary>A set of ints that remembers the order they were first added in.</summary>
public sealed class OrderedIntSet
{
    private readonly List<int> _items = new List<int>();
    private readonly HashSet<int> _seen = new HashSet<int>();

    /// <summary>False when the value was already present.</summary>
    public bool Add(int x)
    {
        if (!_seen.Add(x)) return false;
        _items.Add(x);
        return true;
    }

    public bool Contains(int x) => _seen.Contains(x);

    public int Count => _items.Count;

    public IReadOnlyList<int> Items => _items;
}
