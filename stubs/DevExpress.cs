// Stand-in for the DevExpress controls that SelOwnerFrm uses, on plain Windows Forms controls.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;

namespace DevExpress.Utils
{
    public class ToolTipController
    {
        public AppearanceObject Appearance { get; } = new AppearanceObject();
    }

    public class AppearanceObject
    {
        public Font Font { get; set; }
        public AppearanceOptions Options { get; } = new AppearanceOptions();
    }

    public class AppearanceOptions
    {
        public bool UseFont { get; set; }
    }
}

namespace DevExpress.XtraEditors
{
    public class PanelControl : Panel, ISupportInitialize
    {
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class SimpleButton : Button { }
}

namespace DevExpress.XtraTreeList
{
    public class TreeListOptionsBehavior
    {
        /// <summary>
        /// The value is only stored: nothing here reads it, and the nodes have no cells to edit,
        /// whereas in DevExpress false stops in-place editing of cells.
        /// </summary>
        public bool Editable { get; set; }
    }

    public class TreeListOptionsMenu
    {
        /// <summary>
        /// The value is only stored, since this tree has no context menu, whereas in DevExpress it
        /// shows or hides the Expand and Collapse items of the node menu.
        /// </summary>
        public bool ShowExpandCollapseItems { get; set; }
    }

    /// <summary>
    /// A tree of a bound list's rows, linked by KeyFieldName and ParentFieldName. A row is a root when its parent
    /// value is null, equals RootValue or matches no key; siblings follow the sorted column.
    /// </summary>
    public class TreeList : TreeView, ISupportInitialize
    {
        object dataSource;

        public TreeList()
        {
            Columns = new TreeListColumnCollection(this);
            HideSelection = false;
        }

        public TreeListColumnCollection Columns { get; private set; }
        public string KeyFieldName { get; set; }
        public string ParentFieldName { get; set; }
        public object RootValue { get; set; }
        public TreeListOptionsBehavior OptionsBehavior { get; } = new TreeListOptionsBehavior();
        public TreeListOptionsMenu OptionsMenu { get; } = new TreeListOptionsMenu();

        public object DataSource
        {
            get { return dataSource; }
            set { dataSource = value; ForceInitialize(); }
        }

        public TreeListNode FocusedNode
        {
            get { return SelectedNode as TreeListNode; }
            set { SelectedNode = value; }
        }

        /// <summary>
        /// Both methods are empty, so setting DataSource or a column's SortOrder between them
        /// rebuilds the nodes at once, whereas the DevExpress TreeList holds back its
        /// initialization until EndInit.
        /// </summary>
        public void BeginInit() { }
        public void EndInit() { }

        public void ClearNodes()
        {
            Nodes.Clear();
        }

        /// <summary>Builds the nodes from the data source.</summary>
        public void ForceInitialize()
        {
            Nodes.Clear();
            IList list = dataSource == null ? null : ListBindingHelper.GetList(dataSource) as IList;
            if (list == null)
                return;
            List<object> rows = list.Cast<object>().ToList();
            HashSet<object> keys = new HashSet<object>(rows.Select(r => GetValue(r, KeyFieldName)));
            AddNodes(Nodes, rows.Where(r =>
            {
                object parent = GetValue(r, ParentFieldName);
                return parent == null || Equals(parent, RootValue) || !keys.Contains(parent);
            }), rows);
        }

        void AddNodes(TreeNodeCollection nodes, IEnumerable<object> rows, List<object> all)
        {
            TreeListColumn sorted = Columns.FirstOrDefault(c => c.SortOrder != SortOrder.None);
            if (sorted != null)
                rows = sorted.SortOrder == SortOrder.Ascending ? rows.OrderBy(r => GetValue(r, sorted.FieldName)) : rows.OrderByDescending(r => GetValue(r, sorted.FieldName));
            foreach (object row in rows)
            {
                // Each node shows one line of text: the values of the visible columns, ordered by
                // VisibleIndex and joined with spaces, so a code column and a name column give "A1
                // Walls". DevExpress instead draws a separate cell for each column.
                TreeListNode node = new TreeListNode(row, string.Join(" ", Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex).Select(c => GetValue(row, c.FieldName))));
                nodes.Add(node);
                object key = GetValue(row, KeyFieldName);
                AddNodes(node.Nodes, all.Where(r => r != row && Equals(GetValue(r, ParentFieldName), key) && !Equals(key, RootValue)), all);
            }
        }

        internal static object GetValue(object row, string field)
        {
            PropertyDescriptor property = TypeDescriptor.GetProperties(row).Find(field, true);
            return property == null ? null : property.GetValue(row);
        }
    }
}

namespace DevExpress.XtraTreeList.Columns
{
    public class TreeListColumn
    {
        SortOrder sortOrder;

        internal TreeList TreeList { get; set; }
        public string Caption { get; set; }
        public string FieldName { get; set; }
        public string Name { get; set; }
        public bool Visible { get; set; }
        public int VisibleIndex { get; set; }

        /// <summary>Setting it re-sorts the tree's siblings.</summary>
        public SortOrder SortOrder
        {
            get { return sortOrder; }
            set
            {
                sortOrder = value;
                if (TreeList != null)
                    TreeList.ForceInitialize();
            }
        }
    }

    public class TreeListColumnCollection : Collection<TreeListColumn>
    {
        readonly TreeList treeList;

        public TreeListColumnCollection(TreeList treeList)
        {
            this.treeList = treeList;
        }

        public TreeListColumn this[string fieldName]
        {
            get { return this.FirstOrDefault(c => c.FieldName == fieldName); }
        }

        public void AddRange(TreeListColumn[] columns)
        {
            foreach (TreeListColumn column in columns)
                Add(column);
        }

        protected override void InsertItem(int index, TreeListColumn item)
        {
            item.TreeList = treeList;
            base.InsertItem(index, item);
        }
    }
}

namespace DevExpress.XtraTreeList.Nodes
{
    public class TreeListNode : TreeNode
    {
        readonly object row;

        public TreeListNode(object row, string text) : base(text)
        {
            this.row = row;
        }

        public object GetValue(string field)
        {
            return TreeList.GetValue(row, field);
        }
    }
}
