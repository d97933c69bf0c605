/*
 * Provides a small generic node graph: Node<T> holds a value and a NodeList<T> of neighbours, and
 * BinaryTreeNode<T> reuses that neighbour list as a two-slot array where slot 0 is the left child
 * and slot 1 the right. NodeList<T> is a collection of nodes that can be prefilled with empty
 * slots so indexed assignment works, and it can search by value. The Left and Right setters create
 * the neighbour list lazily when it is absent.
 */
using System;

namespace Fennedor.Reactiv.Controls.Scatter
{
    public class NodeList<T> : System.Collections.ObjectModel.Collection<Node<T>>
    {
        public NodeList() : base() { }
        /// <summary>
        /// Prefills with default(Node&lt;T&gt;), which is null for this class type. A list built
        /// with 2 therefore has Count 2, and slots 0 and 1 can be assigned by index, because the
        /// Collection indexer only replaces existing items.
        /// </summary>
        public NodeList(int initialSize)
        {
            // Add the specified number of items
            for (int i = 0; i < initialSize; i++)
                Items.Add(default(Node<T>));
        }

        /// <summary>
        /// Linear scan that returns the first node whose Value.Equals the argument, or null when
        /// none matches; every entry reached, and its Value, must be non-null for the call to
        /// succeed.
        /// </summary>
        public Node<T> FindByValue(T value)
        {
            // search the list for the value
            foreach (Node<T> node in Items)
                if (node.Value.Equals(value))
                    return node;

            // if we reached here, we didn't find a matching node
            return null;
        }
    }


    public class Node<T>
    {
        private T data;
        private NodeList<T> neighbors = null;

        public Node() { }

        public Node(T data) : this(data, null) { }

        public Node(T data, NodeList<T> neighbors)
        {
            this.data = data;
            this.neighbors = neighbors;
        }
        public T Value
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
            }
        }

        /// <summary>
        /// Protected, so only subclasses read or replace the list; it stays null until a
        /// constructor or a setter supplies one.
        /// </summary>
        protected NodeList<T> Neighbors
        {
            get
            {
                return neighbors;
            }
            set
            {
                neighbors = value;
            }
        }
    }

    public class BinaryTreeNode<T> : Node<T>
    {
        public BinaryTreeNode() : base(){}

        public BinaryTreeNode(T data) : base(data, null){}

        /// <summary>
        /// Builds the two-slot list directly; a null left or right simply stays as an empty slot.
        /// </summary>
        public BinaryTreeNode(T data, BinaryTreeNode<T> left, BinaryTreeNode<T> right)
        {
            Value = data;

            NodeList<T> nodes = new NodeList<T>(2);
            nodes[0] = left;
            nodes[1] = right;

            Neighbors = nodes;
        }

        public BinaryTreeNode<T> Left
        {
            get
            {
                // Returns null when no list exists yet, otherwise casts slot 0 back to the binary
                // node type.
                return (Neighbors == null) ? null : (BinaryTreeNode<T>)Neighbors[0];
            }
            set
            {
                // Creates the two-slot list on first assignment, so setting only Right leaves Left
                // as null.
                if (Neighbors == null)
                    Neighbors = new NodeList<T>(2);
                Neighbors[0] = value;
            }
        }

        public BinaryTreeNode<T> Right
        {
            get
            {
                return (Neighbors == null) ? null : (BinaryTreeNode<T>)Neighbors[1];
            }
            set
            {
                if (Neighbors == null)
                    Neighbors = new NodeList<T>(2);
                Neighbors[1] = value;
            }
        }
    }
}
