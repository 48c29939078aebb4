/*
 * Sorts a list in place through a fixed sequence of comparisons and swaps, so the same input and
 * comparison always give the same order, even for items the comparison calls equal. Sort hands the
 * whole range to DoSort. DoSort sends short ranges to insertion sort and longer ones to the
 * dual-pivot partition, which calls DoSort again on each piece it produces.
 */
using System.Collections.Generic;

namespace Fenverel.Domain {
  /// <summary>
  /// Dual-pivot quicksort in the style of Java's <c>java.util.DualPivotQuicksort</c>.
  /// The algorithm is unstable, so reproducing a shuffle order bit-for-bit
  /// requires the same algorithm — and even its key reads — rather than
  /// merely a similar one.
  /// </summary>
  public static class DartSort {
    // Ranges up to this size are sorted by insertion sort.
    private const int InsertionSortThreshold = 32;

    /// <summary>Sort in place, ascending per <paramref name="compare"/>.</summary>
    public static void Sort<T>(IList<T> a, System.Comparison<T> compare) =>
      DoSort(a, 0, a.Count - 1, compare);

    /// <summary>
    /// An empty list arrives with right = -1 and takes the insertion path, doing nothing.
    /// </summary>
    private static void DoSort<T>(IList<T> a, int left, int right, System.Comparison<T> compare) {
      // right - left is one less than the range length, so ranges of up to 33 elements take this
      // path.
      if (right - left <= InsertionSortThreshold) {
        InsertionSort(a, left, right, compare);
        return;
      }

      // Equal keys may move, so the result must be reproduced statement for
      // statement, swaps and all.
      DualPivotQuicksort(a, left, right, compare);
    }

    /// <summary>
    /// Straight insertion sort for short ranges.
    /// </summary>
    private static void InsertionSort<T>(
        IList<T> a, int left, int right, System.Comparison<T> compare) {
      for (var i = left + 1; i <= right; i++) {
        var ai = a[i];
        int j;
        // Items shift right only while they compare strictly greater, so equal items keep their
        // relative order.
        for (j = i; j > left && compare(a[j - 1], ai) > 0; j--) a[j] = a[j - 1];
        a[j] = ai;
      }
    }

    private static void Swap<T>(ref T x, ref T y) {
      var t = x;
      x = y;
      y = t;
    }

    // Dual-pivot quicksort, statement for statement.
    private static void DualPivotQuicksort<T>(
        IList<T> a, int left, int right, System.Comparison<T> compare) {
      var length = right - left + 1;

      // Five sample positions sit a sixth of the range apart around the middle. Example: left 0
      // and right 59 give sixth 10 and positions 10, 19, 29, 39, 49.
      var sixth = length / 6;
      var e1 = left + sixth;
      var e5 = right - sixth;
      var e3 = (left + right) / 2;
      var e2 = e3 - sixth;
      var e4 = e3 + sixth;

      var ae1 = a[e1];
      var ae2 = a[e2];
      var ae3 = a[e3];
      var ae4 = a[e4];
      var ae5 = a[e5];

      // These nine compare-and-swaps put the five samples in ascending order; the second and
      // fourth become the pivots.
      if (compare(ae1, ae2) > 0) Swap(ref ae1, ref ae2);
      if (compare(ae4, ae5) > 0) Swap(ref ae4, ref ae5);
      if (compare(ae1, ae3) > 0) Swap(ref ae1, ref ae3);
      if (compare(ae2, ae3) > 0) Swap(ref ae2, ref ae3);
      if (compare(ae1, ae4) > 0) Swap(ref ae1, ref ae4);
      if (compare(ae3, ae4) > 0) Swap(ref ae3, ref ae4);
      if (compare(ae2, ae5) > 0) Swap(ref ae2, ref ae5);
      if (compare(ae2, ae3) > 0) Swap(ref ae2, ref ae3);
      if (compare(ae4, ae5) > 0) Swap(ref ae4, ref ae5);

      var pivot1 = ae2;
      var pivot2 = ae4;

      // The sorted outer samples go back to their positions. The pivot positions take the two end
      // elements, because the ends are reserved for the pivots until partitioning finishes.
      a[e1] = ae1;
      a[e3] = ae3;
      a[e5] = ae5;
      a[e2] = a[left];
      a[e4] = a[right];

      var less = left + 1;
      var great = right - 1;

      // With equal pivots the range splits three ways around one value: smaller items move below
      // less, larger ones above great, and equal ones stay between.
      var pivotsDiffer = compare(pivot1, pivot2) != 0;
      if (!pivotsDiffer) {
        for (var k = less; k <= great; k++) {
          var ak = a[k];
          var cmp = compare(ak, pivot1);
          if (cmp == 0) continue;

          if (cmp < 0) {
            if (k != less) {
              a[k] = a[less];
              a[less] = ak;
            }

            less++;
          } else {
            while (true) {
              cmp = compare(a[great], pivot1);
              if (cmp <= 0) break;
              great--;
            }

            if (cmp < 0) {
              a[k] = a[less];
              a[less++] = a[great];
              a[great--] = ak;
            } else {
              a[k] = a[great];
              a[great--] = ak;
            }
          }
        }
      } else {
        // Items below pivot1 join the left block and items above pivot2 the right block, while the
        // rest stay in the middle. The scan for a right-hand partner stops once great reaches k.
        for (var k = less; k <= great; k++) {
          var ak = a[k];

          if (compare(ak, pivot1) < 0) {
            if (k != less) {
              a[k] = a[less];
              a[less] = ak;
            }

            less++;
          } else if (compare(ak, pivot2) > 0) {
            while (true) {
              if (compare(a[great], pivot2) <= 0) {
                if (compare(a[great], pivot1) < 0) {
                  a[k] = a[less];
                  a[less++] = a[great];
                  a[great--] = ak;
                } else {
                  a[k] = a[great];
                  a[great--] = ak;
                }

                break;
              } else {
                if (great-- == k) break;
              }
            }
          }
        }
      }

      // Moves each pivot between its blocks, then sorts the two outer blocks.
      a[left] = a[less - 1];
      a[less - 1] = pivot1;
      a[right] = a[great + 1];
      a[great + 1] = pivot2;

      DoSort(a, left, less - 2, compare);
      DoSort(a, great + 2, right, compare);

      // With equal pivots the middle holds only that one value, so nothing is left to sort.
      if (!pivotsDiffer) return;

      // When the middle spans beyond both outer samples, items equal to either pivot are first
      // gathered at its edges, so the recursive sort covers a smaller range.
      if (less < e1 && e5 < great) {
        while (compare(a[less], pivot1) == 0) less++;
        while (compare(a[great], pivot2) == 0) great--;

        for (var k = less; k <= great; k++) {
          var ak = a[k];
          if (compare(ak, pivot1) == 0) {
            if (k != less) {
              a[k] = a[less];
              a[less] = ak;
            }

            less++;
          } else if (compare(ak, pivot2) == 0) {
            while (true) {
              if (compare(a[great], pivot2) != 0) {
                if (compare(a[great], pivot1) < 0) {
                  a[k] = a[less];
                  a[less++] = a[great];
                  a[great--] = ak;
                } else {
                  a[k] = a[great];
                  a[great--] = ak;
                }

                break;
              } else {
                if (great-- == k) break;
              }
            }
          }
        }

        DoSort(a, less, great, compare);
      } else {
        DoSort(a, less, great, compare);
      }
    }
  }
}
