using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Provides a set of static (Shared in Visual Basic) methods for
    /// querying <see cref="T:System.Windows.DependencyObject" />.
    /// </summary>
    /// <seealso cref="System.Windows.Media.VisualTreeHelper" />
    /// <seealso cref="System.Windows.LogicalTreeHelper" />
    public static class VisualTreeLinq
    {
        /// <summary>
        /// Returns an <see cref="T:System.Collections.Generic.IEnumerable`1" />
        /// that contains the <paramref name="node" /> and its
        /// descendants in the visual tree, in pre-ordering.
        /// </summary>
        /// <param name="node">The starting point of the tree traversal.</param>
        /// <param name="includeNode">if set to <c>false</c>, it would not include the starting point in the result sequence.</param>
        /// <returns>A pre-ordered sequence from the starting node.</returns>
        /// <exception cref="T:System.ArgumentNullException">
        /// Value cannot be null.
        /// <paramref name="node" />
        /// </exception>
        /// <seealso cref="VisualTreeLinq.PostorderVisualTreeTraversal(System.Windows.DependencyObject,System.Boolean)" />
        /// <seealso cref="VisualTreeLinq.ReversePreorderVisualTreeTraversal(System.Windows.DependencyObject,System.Boolean)" />
        /// <seealso cref="VisualTreeLinq.ReversePostorderVisualTreeTraversal(System.Windows.DependencyObject,System.Boolean)" />
        public static IEnumerable<DependencyObject> PreorderVisualTreeTraversal(
            this DependencyObject node,
            bool includeNode = true)
        {
            if (node == null)
                throw new ArgumentNullException(nameof(node));
            if (includeNode)
                yield return node;
            // The child count is read again on every pass, so the tree should not change while the
            // sequence is being enumerated.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(node, i);
                // Each recursive call keeps its default includeNode of true, so includeNode=false
                // drops only the starting node itself, never a child. Nested iterators make the
                // cost grow with depth.
                foreach (DependencyObject descendant in VisualTreeLinq.PreorderVisualTreeTraversal(child))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Returns an <see cref="T:System.Collections.Generic.IEnumerable`1" />
        /// that contains the <paramref name="node" /> and its
        /// descendants in the visual tree, in post-ordering.
        /// </summary>
        /// <param name="node">The starting point of the tree traversal.</param>
        /// <param name="includeNode">if set to <c>false</c>, it would not include the starting point in the result sequence.</param>
        /// <returns>A post-ordered sequence from the starting node.</returns>
        /// <exception cref="T:System.ArgumentNullException">
        /// Value cannot be null.
        /// <paramref name="node" />
        /// </exception>
        /// <seealso cref="VisualTreeLinq.PreorderVisualTreeTraversal(System.Windows.DependencyObject,System.Boolean)" />
        /// <seealso cref="VisualTreeLinq.ReversePreorderVisualTreeTraversal(System.Windows.DependencyObject,System.Boolean)" />
        /// <seealso cref="VisualTreeLinq.ReversePostorderVisualTreeTraversal(System.Windows.DependencyObject,System.Boolean)" />
        public static IEnumerable<DependencyObject> PostorderVisualTreeTraversal(
            this DependencyObject node,
            bool includeNode = true)
        {
            if (node == null)
                throw new ArgumentNullException(nameof(node));
            // Children come first, left to right, and the node itself comes last; for root R with
            // children A(A1) and B the order is A1, A, B, R.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(node, i);
                foreach (DependencyObject descendant in VisualTreeLinq.PostorderVisualTreeTraversal(child))
                    yield return descendant;
            }

            if (includeNode)
                yield return node;
        }

        /// <summary>
        /// Returns an <see cref="T:System.Collections.Generic.IEnumerable`1" />
        /// that contains the <paramref name="node" /> and its
        /// descendants in the visual tree, in reverse pre-ordering.
        /// </summary>
        /// <param name="node">The starting point of the tree traversal.</param>
        /// <param name="includeNode">if set to <c>false</c>, it would not include the starting point in the result sequence.</param>
        /// <returns>A reverse pre-ordered sequence from the starting node.</returns>
        /// <exception cref="T:System.ArgumentNullException">
        /// Value cannot be null.
        /// <paramref name="node" />
        /// </exception>
        /// <seealso cref="VisualTreeLinq.PreorderVisualTreeTraversal(System.Windows.DependencyObject,System.Boolean)" />
        /// <seealso cref="VisualTreeLinq.PostorderVisualTreeTraversal(System.Windows.DependencyObject,System.Boolean)" />
        /// <seealso cref="VisualTreeLinq.ReversePostorderVisualTreeTraversal(System.Windows.DependencyObject,System.Boolean)" />
        public static IEnumerable<DependencyObject> ReversePreorderVisualTreeTraversal(
            this DependencyObject node,
            bool includeNode = true)
        {
            if (node == null)
                throw new ArgumentNullException(nameof(node));
            if (includeNode)
                yield return node;
            int cnt = VisualTreeHelper.GetChildrenCount(node);
            // Visits children from the last index to the first; for R with A(A1) and B the order
            // is R, B, A, A1.
            for (int i = cnt - 1; i >= 0; i--)
            {
                DependencyObject child = VisualTreeHelper.GetChild(node, i);
                foreach (DependencyObject descendant in VisualTreeLinq.ReversePreorderVisualTreeTraversal(child))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Returns an <see cref="T:System.Collections.Generic.IEnumerable`1" />
        /// that contains the <paramref name="node" /> and its
        /// descendants in the visual tree, in reverse post-ordering.
        /// </summary>
        /// <param name="node">The starting point of the tree traversal.</param>
        ///  <param name="includeNode">if set to <c>false</c>, it would not include the starting point in the result sequence.</param>
        /// <returns>A reverse post-ordered sequence from the starting node.</returns>
        /// <exception cref="T:System.ArgumentNullException">
        /// Value cannot be null.
        /// <paramref name="node" />
        /// </exception>
        /// <seealso cref="VisualTreeLinq.PreorderVisualTreeTraversal(System.Windows.DependencyObject,System.Boolean)" />
        /// <seealso cref="VisualTreeLinq.ReversePreorderVisualTreeTraversal(System.Windows.DependencyObject,System.Boolean)" />
        /// <seealso cref="VisualTreeLinq.PostorderVisualTreeTraversal(System.Windows.DependencyObject,System.Boolean)" />
        public static IEnumerable<DependencyObject> ReversePostorderVisualTreeTraversal(
            this DependencyObject node,
            bool includeNode = true)
        {
            if (node == null)
                throw new ArgumentNullException(nameof(node));
            int cnt = VisualTreeHelper.GetChildrenCount(node);
            int i = cnt - 1;
            // For R with A(A1) and B the order is B, A1, A, R.
            for (; i >= 0; i--)
            {
                DependencyObject child = VisualTreeHelper.GetChild(node, i);
                foreach (DependencyObject descendant in VisualTreeLinq.ReversePostorderVisualTreeTraversal(child))
                    yield return descendant;
            }

            if (includeNode)
                yield return node;
        }

        /// <summary>
        /// Returns an <see cref="T:System.Collections.Generic.IEnumerable`1" />
        /// that contains the <paramref name="node" /> and its
        /// descendants in the visual tree, in breadth-first traversal.
        /// </summary>
        /// <param name="node">The starting point of the tree traversal.</param>
        /// <returns>A breadth-first sequence from the starting point.</returns>
        /// <exception cref="T:System.ArgumentNullException">
        /// Value cannot be null.
        /// <paramref name="node" />
        /// </exception>
        /// <seealso cref="VisualTreeLinq.ReverseBreadthFirstTraversal(System.Windows.DependencyObject)" />
        public static IEnumerable<DependencyObject> BreadthFirstTraversal(
            this DependencyObject node)
        {
            if (node == null)
                throw new ArgumentNullException(nameof(node));
            // The starting node is never yielded.
            int cnt = VisualTreeHelper.GetChildrenCount(node);
            int i;
            Queue<DependencyObject> queue = new Queue<DependencyObject>();
            // Yields all direct children first, then the children of each queued node in turn.
            // Every level is therefore listed before the next deeper one, so for R with
            // A(A1,A2) and B(B1) the order is A, B, A1, A2, B1.
            for (i = 0; i < cnt; i++)
            {
                DependencyObject dependencyObject = VisualTreeHelper.GetChild(node, i);
                queue.Enqueue(dependencyObject);
                yield return dependencyObject;
            }

            while (queue.Count > 0)
            {
                DependencyObject current = queue.Dequeue();
                for (i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
                {
                    DependencyObject descendant = VisualTreeHelper.GetChild(current, i);
                    queue.Enqueue(descendant);
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Returns an <see cref="T:System.Collections.Generic.IEnumerable`1" />
        /// that contains the <paramref name="node" /> and its
        /// descendants in the visual tree, in reverse breadth-first traversal.
        /// </summary>
        /// <param name="node">The starting point of the tree traversal.</param>
        /// <returns>
        /// A reverse breadth-first sequence from the starting point.
        /// </returns>
        /// <exception cref="T:System.ArgumentNullException">
        /// Value cannot be null.
        /// <paramref name="node" />
        /// </exception>
        /// <seealso cref="VisualTreeLinq.BreadthFirstTraversal(System.Windows.DependencyObject)" />
        public static IEnumerable<DependencyObject> ReverseBreadthFirstTraversal(
            this DependencyObject node)
        {
            if (node == null)
                throw new ArgumentNullException(nameof(node));
            int cnt = VisualTreeHelper.GetChildrenCount(node);
            int i;
            Queue<DependencyObject> queue = new Queue<DependencyObject>();
            // Same shape as BreadthFirstTraversal, with children taken from the last index to the
            // first.
            for (i = cnt - 1; i >= 0; i--)
            {
                DependencyObject dependencyObject = VisualTreeHelper.GetChild(node, i);
                queue.Enqueue(dependencyObject);
                yield return dependencyObject;
            }

            while (queue.Count > 0)
            {
                DependencyObject current = queue.Dequeue();
                for (i = VisualTreeHelper.GetChildrenCount(current) - 1; i >= 0; i--)
                {
                    DependencyObject descendant = VisualTreeHelper.GetChild(current, i);
                    queue.Enqueue(descendant);
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Determines whether the <paramref name="node" /> is a descendant
        /// of the specified <paramref name="parent" /> in the visual tree.
        /// </summary>
        /// <param name="parent">The parent node.</param>
        /// <param name="node">The node that is to be tested.</param>
        /// <returns>
        /// 	<c>true</c> if the specified <paramref name="node" /> is descendant of
        /// the parent; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsAncestorOf(
            this DependencyObject parent,
            DependencyObject node)
        {
            if (node == null)
                return false;
            return VisualTreeLinq.PreorderVisualTreeTraversal(parent).Contains(node);
        }

        /// <summary>
        /// Returns an <see cref="T:System.Collections.Generic.IEnumerable`1" /> that
        /// contains the ancestral chain from the given <paramref name="leaf" />,
        /// according to the visual matrix.
        /// </summary>
        /// <param name="leaf">The starting point of the ancestral chain.</param>
        /// <returns>
        /// A sequence representing the ancestral chain from the given <paramref name="leaf" />,
        /// ending with the root of the visual tree.
        /// </returns>
        public static IEnumerable<DependencyObject> GetVisualAncestry(
            this DependencyObject leaf)
        {
            // The leaf itself is yielded first; the chain stops when VisualTreeHelper.GetParent
            // returns null.
            while (leaf != null)
            {
                yield return leaf;
                leaf = VisualTreeHelper.GetParent(leaf);
            }
        }

        /// <summary>
        /// Returns an <see cref="T:System.Collections.Generic.IEnumerable`1" /> that
        /// contains the ancestral chain from the given <paramref name="leaf" />,
        /// according to the logical matrix.
        /// </summary>
        /// <param name="leaf">The starting point of the ancestral chain.</param>
        /// <returns>
        /// A sequence representing the ancestral chain from the given <paramref name="leaf" />,
        /// ending with the root of the logical tree.
        /// </returns>
        public static IEnumerable<DependencyObject> GetLogicalAncestry(
            this DependencyObject leaf)
        {
            // The leaf itself is yielded first; the chain stops when LogicalTreeHelper.GetParent
            // returns null.
            while (leaf != null)
            {
                yield return leaf;
                leaf = LogicalTreeHelper.GetParent(leaf);
            }
        }

        /// <summary>
        /// Determines whether the <paramref name="leaf" /> is a descendant
        /// of the specified <paramref name="ancestor" /> in the logical or visual tree.
        /// </summary>
        /// <param name="leaf">The node that is to be tested.</param>
        /// <param name="ancestor">The ancestor node.</param>
        /// <returns>
        /// 	<c>true</c> if the specified <paramref name="leaf" /> is descendant of
        /// the specified <paramref name="ancestor" />; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsDescendantOf(
            this DependencyObject leaf,
            DependencyObject ancestor)
        {
            DependencyObject dependencyObject = null;
            foreach (DependencyObject visual in leaf.GetVisualAncestry())
            {
                if (object.Equals(visual, ancestor))
                    return true;
                dependencyObject = visual;
            }

            // dependencyObject holds the last element of the visual chain, which is the visual
            // root.
            return dependencyObject.GetLogicalAncestry().Contains<DependencyObject>(ancestor);
        }


        /// <summary>
        /// Finds the visual children.
        /// </summary>
        /// <typeparam name="dependencyObjectSubClass">The type of the dependency Object sub class.</typeparam>
        /// <param name="parent">The parent.</param>
        /// <returns>List of all the children</returns>
        public static IEnumerable<dependencyObjectSubClass> FindVisualChildren<dependencyObjectSubClass>(this DependencyObject parent) where dependencyObjectSubClass : DependencyObject
        {
            // A null parent yields an empty sequence instead of throwing, unlike the traversals
            // above.
            if (parent == null) yield break;
            int i = 0;
            while (i < VisualTreeHelper.GetChildrenCount(parent))
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                // Matching children are yielded before their own descendants, giving pre-order.
                // Recursion goes into every child, matching or not, so matches nested under
                // non-matching elements are still found.
                if (child != null && child is dependencyObjectSubClass match)
                    yield return match;
                foreach (dependencyObjectSubClass childOfChild in FindVisualChildren<dependencyObjectSubClass>(child))
                    yield return childOfChild;
                i++;
            }
        }


        /// <summary>
        /// Returns an <see cref="T:System.Collections.Generic.IEnumerable`1" />
        /// that contains the descendants (ordered with
        /// pre-ordering) in the visual tree, starting
        /// from the given <paramref name="node" />. The starting point itself is
        /// not included in the resulting sequence.
        /// </summary>
        /// <param name="node">The starting point of the descendant traversal.</param>
        /// <returns>
        /// A sequence containing the descendants of the starting node, ordered with
        /// pre-ordering.
        /// </returns>
        public static IEnumerable<DependencyObject> VisualTreeDescendants(
            this DependencyObject node)
        {
            // The same as PreorderVisualTreeTraversal with includeNode false; a null node throws
            // on first enumeration.
            return VisualTreeLinq.PreorderVisualTreeTraversal(node, false);
        }

        /// <summary>
        /// Returns an <see cref="T:System.Collections.Generic.IEnumerable`1" />
        /// that contains the descendants (ordered with
        /// pre-ordering) in the visual tree, starting
        /// from the given <paramref name="node" />. The starting point is included
        /// in the resulting sequence.
        /// </summary>
        /// <param name="node">The starting point of the descendant traversal.</param>
        /// <returns>
        /// A sequence containing the descendants of the starting node, ordered with
        /// pre-ordering.
        /// </returns>
        public static IEnumerable<DependencyObject> VisualTreeDescendantsAndSelf(
            this DependencyObject node)
        {
            return VisualTreeLinq.PreorderVisualTreeTraversal(node, true);
        }
    }
}
