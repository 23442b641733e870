// Stand-in for the host program's ILVSLib forms: the form base, a data-source helper and the pick-a-row dialog.
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraTreeList;
using ILStandardLIB;

namespace ILVSLib
{
    public class ilForm : Form
    {
        protected ToolTipController ttcCommon = new ToolTipController();

        /// <summary>Applies the common font; the stand-in ignores the other arguments.</summary>
        protected void PrepareControls(object arg1, object arg2, object arg3, bool arg4)
        {
            if (ttcCommon.Appearance.Options.UseFont)
                Font = ttcCommon.Appearance.Font;
        }
    }

    public static class ilUIUtils
    {
        public static void AssignDataSource(TreeList treeList, object dataSource)
        {
            treeList.DataSource = dataSource;
        }
    }

    /// <summary>Lists the fields of a table's rows; Res is the key of the row chosen with OK or a double click.</summary>
    public class ilSelFromDT : Form
    {
        readonly DataGridView grid = new DataGridView();
        readonly string keyField;

        public string Res { get; private set; }

        public ilSelFromDT(Guid id, DataTable dt, string name, string fields, string keyField, string caption, object owner, string captions)
        {
            this.keyField = keyField;
            Name = name;
            Text = caption;
            grid.Dock = DockStyle.Fill;
            grid.AutoGenerateColumns = false;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            foreach (string field in fields.Split(','))
            {
                string header = ilLIB.ReadToken("FN_" + field, captions, ";");
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = field, DataPropertyName = dt.Columns[field].ColumnName, HeaderText = header == "" ? field : header });
            }
            grid.DataSource = dt;
            grid.DoubleClick += delegate { Choose(); };
            Button ok = new Button { Text = "OK", Dock = DockStyle.Bottom };
            ok.Click += delegate { Choose(); };
            Button cancel = new Button { Text = "Cancel", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { grid, ok, cancel });
        }

        void Choose()
        {
            if (grid.CurrentRow == null)
                return;
            Res = ((DataRowView)grid.CurrentRow.DataBoundItem)[keyField].ToString();
            DialogResult = DialogResult.OK;
        }
    }
}
