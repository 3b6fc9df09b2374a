/*
 * Generic tree whose nodes carry an ID, a Type code and a Value. Parent and Children stay in step:
 * TreeNodeList.Add sets the child's Parent, and the Parent setter removes the node from its old
 * parent's Children and adds it to the new one if it is missing. Tree is the root node and finds
 * nodes by ID with a depth-first search. ParametrizedSql keys nodes by expression tag and detaches
 * them with RemoveChildByID as it folds them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ParametrizedQuery
{
    public class TreeNode<T>
    {
        public int ID { get; set; }
        public int Type { get; set; }

        private TreeNode<T> _Parent;
 
        public TreeNode<T> Parent
        {
            get { return _Parent; }
            // The early return for the same parent, and the Contains check, keep a node from being
            // listed twice when Add has already put it in Children.
            set
            {
                if (value == _Parent) return;

                if (_Parent != null) 
                    _Parent.Children.Remove(this);

                if (value != null && !value.Children.Contains(this))
                    value.Children.Add(this);

                _Parent = value;
            }
        }

        public TreeNode<T> Root { get { return Parent == null ? this : Parent.Root; } }
        public TreeNodeList<T> Children { get; private set; }

        public T Value { get; set; }

        public int Depth 
        { 
            get
            {
                int result = 0;
                TreeNode<T> tmpParent = this;
                while (tmpParent.Parent != null)
                {
                    tmpParent = tmpParent.Parent;
                    result++;
                }
                return result;
            }
        }
        public TreeNode(T Value, int id ,int type)
        {
            this.Value = Value;
            this.ID = id;
            this.Type = type;
            // Set before Children exists; both values are null here, so the setter returns at once
            // without touching any list.
            this.Parent = null;
            this.Children = new TreeNodeList<T>(this);
        }

        public TreeNode()
        {
            this.Value = default(T);
            // An ID and Type of int.MinValue and a default Value mark a node not yet filled;
            // ParametrizedSql tests Value for null.
            this.ID = int.MinValue;
            this.Type = int.MinValue;
            this.Parent = null;
            this.Children = new TreeNodeList<T>(this);
        }

        /// <summary>
        /// Pre-order search that returns the first node with the ID, or null when none matches.
        /// </summary>
        public TreeNode<T> GetValueByNodeId(int id, TreeNode<T> node)
        {
            if (node.ID == id)
            {
                return node;
            }
            else
            {
                foreach (TreeNode<T> subnode in node.Children)
                {
                    TreeNode<T> tmpresult = GetValueByNodeId(id, subnode);
                    if (tmpresult != null)
                    {
                       return tmpresult;
                    }
                    
                }
                return null;
            }
        }

        public void RemoveChildByID(int id)
        {
            for (int i = 0; i < this.Children.Count; i++)
           {
                if ( this.Children[i].ID == id)
                {
                   // The Parent setter takes the node out of Children as well.
                   this.Children[i].Parent = null;
                   // Setting Parent to null shifts the list, so the loop stops after the first
                   // match.
                   break;
                }
              
           }
       }

    }

    public class Tree<T> : TreeNode<T>
    {

        public Tree() : base()
        {
        }

        public Tree(T RootValue, int id, int type) : base(RootValue, id, type) { }

        public  TreeNode<T> GetValueByNodeId(int id)
        {
            
                return GetValueByNodeId(id, this);
        }
    }

    public class TreeNodeList<T> : List<TreeNode<T>>
    {
        public TreeNode<T> Parent;
        public TreeNodeList(TreeNode<T> Parent)
        {
            this.Parent = Parent;
        }

        public new TreeNode<T> Add(TreeNode<T> Node)
        {
            base.Add(Node);
            Node.Parent = Parent;
            return Node;
        }

        public TreeNode<T> Add(T Value, int id ,int type)
        {
            return Add(new TreeNode<T>(Value, id, type ));
        }
    }
}
