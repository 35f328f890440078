// Stand-in for UI Toolkit queries: Q and Query find the element itself and its descendants, in tree
// order, by type and name.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public static class UQueryExtensions
    {
        /// <summary>
        /// Unity's Q and Query also take a class name to match; this stub filters only by type and
        /// name.
        /// </summary>
        public static T Q<T>(this VisualElement e, string name = null) where T : VisualElement
        {
            return e.Query<T>(name).First();
        }

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null) where T : VisualElement
        {
            return new UQueryBuilder<T>(e, name);
        }
    }

    public readonly struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;

        public UQueryBuilder(VisualElement root, string name)
        {
            _root = root;
            _name = name;
        }

        public T First()
        {
            List<T> all = ToList();
            return all.Count > 0 ? all[0] : null;
        }

        public List<T> ToList()
        {
            var result = new List<T>();
            Collect(_root, result);
            return result;
        }

        private void Collect(VisualElement element, List<T> result)
        {
            if (element is T match && (_name == null || element.name == _name))
            {
                result.Add(match);
            }

            foreach (VisualElement child in element.ChildList)
            {
                Collect(child, result);
            }
        }
    }
}
