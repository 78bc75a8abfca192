/*
 * Visual-tree searches and an in-place sort for observable collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using harmony;

namespace kid.text {
    /// <summary>
    /// tool
    /// </summary>
    public static partial class tool {
        /// <summary>
        /// 親要素を辿って，指定した型の最初の要素を返す
        /// </summary>
        /// <typeparam name="T">探索する型</typeparam>
        /// <param name="dependencyObject">探索の起点要素</param>
        /// <returns>指定した型で最初に見つかった要素または null</returns>
        public static T FindAncestor<T>(DependencyObject dependencyObject)
            where T : DependencyObject {

            // The search starts at the parent, so the start element itself is never returned, even
            // when it is a T.
            var parent = VisualTreeHelper.GetParent(dependencyObject);

            if (parent == null)
                return null;

            var parentT = parent as T;
            return parentT ?? FindAncestor<T>(parent);
        }

        public static bool FindAncestor(DependencyObject targetParent, DependencyObject dependencyObject) {

            // Unlike the generic version, this loop tests the start element too, so an element
            // counts as its own ancestor.
            for (var d = dependencyObject; d != null; d = VisualTreeHelper.GetParent(d)) {
                if (d == targetParent) {
                    return true;
                }
            }

            return false;
        }

        public static void Sort<T>(this ObservableCollection<T> collection, Comparison<T> comparison) {
            var sortableList = new List<T>(collection);
            sortableList.Sort(comparison);

            // Example: [b, a, b] sorts to [a, b, b]. At i = 0, a is found at 1 and moved to 0. The
            // two b items are then found at 1 and 2, already in place. Moving items rather than
            // clearing the collection raises move notifications.
            for (int i = 0; i < sortableList.Count; i++) {
                // Items before i are in place; an equal item among them must not be taken.
                collection.Move(new List<T>(collection).IndexOf(sortableList[i], i), i);
            }
        }
    }
}
