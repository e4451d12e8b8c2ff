// Stand-in for Unity's UnityEngine.UIElements queries (Unity is not on this machine): Q and Query by type, name and class, in tree order.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            foreach (T match in e.Query<T>(name, className).Matches())
            {
                return match;
            }
            return null;
        }

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Q<VisualElement>(name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            return new UQueryBuilder<T>(e, name, className);
        }

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className);
    }

    // Matches the root itself and every element below it, depth first.
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;
        private readonly string _className;

        public UQueryBuilder(VisualElement visualElement, string name, string className)
        {
            _root = visualElement;
            _name = name;
            _className = className;
        }

        /// <summary>
        /// Only ToList and ForEach are offered here; Unity's UQueryBuilder also has First, Last,
        /// AtIndex, Where, Name and Class.
        /// </summary>
        public List<T> ToList() => new List<T>(Matches());

        public void ForEach(Action<T> funcCall)
        {
            foreach (T match in ToList())
            {
                funcCall(match);
            }
        }

        internal IEnumerable<T> Matches()
        {
            var stack = new Stack<VisualElement>();
            stack.Push(_root);
            while (stack.Count > 0)
            {
                VisualElement e = stack.Pop();
                if (e is T match && (_name == null || e.name == _name) && (_className == null || e.ClassListContains(_className)))
                {
                    yield return match;
                }
                List<VisualElement> children = e.HierarchyChildren;
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    stack.Push(children[i]);
                }
            }
        }
    }
}
