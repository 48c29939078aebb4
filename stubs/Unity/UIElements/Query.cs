// Stand-in for UI Toolkit's queries: Q / Query by type, name and class over an element and its descendants.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unity's UQueryBuilder also chains filters such as Name, Class and Children; this stub
    /// filters only by the type, name and classes given when it is made.
    /// </summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name;
        readonly string[] classes;

        internal UQueryBuilder(VisualElement root, string name, string[] classes) { this.root = root; this.name = name; this.classes = classes; }

        IEnumerable<T> Matches()
        {
            string n = name;
            var cls = classes ?? Array.Empty<string>();
            return root.SelfAndDescendants().OfType<T>().Where(e => (n == null || e.name == n) && cls.All(c => c == null || e.ClassListContains(c)));
        }

        public T First() => Matches().FirstOrDefault();
        public List<T> ToList() => Matches().ToList();
        public void ForEach(Action<T> funcCall) { foreach (var e in Matches().ToList()) funcCall(e); }
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, new[] { className }).First();

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => Q<VisualElement>(e, name, className);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null)
            => new UQueryBuilder<VisualElement>(e, name, new[] { className });

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, new[] { className });
    }
}
