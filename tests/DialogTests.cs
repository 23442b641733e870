/*
 * Drives SelectProject through its real dialogs with Dialogs.Answer: the first step picks P1 in
 * the project grid, and the second works in the owners tree. The constructor builds an upgraded
 * database with two projects, owner rows of several tree types under P, and a bill with a
 * revision, so the tree has nodes in every branch the asserts check. After each pick the test
 * reads back the flags that SelectProject wrote into the service's spec.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using cxnHost;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using HostServices;
using Xunit;

/// <summary>SelectProject through its two dialogs: the project, then its quantity owner.</summary>
public class DialogTests
{
    static readonly Guid P = Guid.NewGuid(), Bill = Guid.NewGuid();
    readonly DatastoreSpec spec = Db.Spec("");
    readonly cxnProjectsHostServices projects;

    public DialogTests()
    {
        Db.CreateUpgraded();
        Db.Project(Guid.NewGuid(), "P0", "Other project");
        Db.Project(P, "P1", "Project");
        // Sheet B is inserted at position 3 before Sheet A at position 2, and the outline expects
        // Sheet A first, so the tree follows position rather than insertion order.
        Owner("A204", 3, "alcPMWDN", "Sheet B");
        Owner("A204", 2, "alcPMWDN", "Sheet A");
        Owner("A104", 4, "alcPMWDN", "Sheet C");
        Owner("A131", 5, "alcPMPPAE", "7");
        Owner("A129", 6, "alcPMGPQntClmns", "Other");
        Owner("A132", 8, "alcPMUpdtBgts", "AP1");
        // The bill sits at position 7 and is the parent of the revision added below.
        Db.Tree(Bill, "A114", P, P, 7);
        Db.Exec("Insert Into alcPMBills Values (@p0, 'Bill')", Bill);
        Guid revision = Guid.NewGuid();
        Db.Tree(revision, "A130", Bill, P, 1);
        Db.Exec("Insert Into alcPMBillUptdPrcs Values (@p0, 'Revision')", revision);
        projects = Db.Projects(spec);
    }

    /// <summary>
    /// Each owner is a tree node under P plus a two-column row, keyed by that node's GID, in the
    /// given table.
    /// </summary>
    static void Owner(string type, int pos, string table, string text)
    {
        Guid gid = Guid.NewGuid();
        Db.Tree(gid, type, P, P, pos);
        Db.Exec(string.Format("Insert Into {0} Values (@p0, @p1)", table), gid, text);
    }

    static void PickProject(Form form)
    {
        DataGridView grid = form.Controls.OfType<DataGridView>().Single();
        // The row is found by its first cell being P1 rather than by index, because "Other
        // project" is listed too.
        grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => "P1".Equals(r.Cells[0].Value)).Cells[0];
        form.AcceptButton.PerformClick();
    }

    static void PickOwner(Form form, params string[] path)
    {
        TreeList tree = Dialogs.Find<TreeList>(form, "tlOwners");
        TreeNodeCollection nodes = tree.Nodes;
        foreach (string text in path)
        {
            // Each name is matched only among the children of the previous pick, and Single throws
            // if a name is missing or appears twice at that level.
            tree.SelectedNode = nodes.Cast<TreeNode>().Single(n => n.Text == text);
            nodes = tree.SelectedNode.Nodes;
        }
        Dialogs.Find<Button>(form, "sbSelect").PerformClick();
    }

    static string Outline(TreeNodeCollection nodes)
    {
        // Children are shown in brackets, and "+[" marks a collapsed node that has children; the
        // expected outline has no "+", so every branch must already be expanded when the dialog
        // opens.
        return string.Join(", ", nodes.Cast<TreeNode>().Select(n => n.Text + (n.Nodes.Count == 0 ? "" : (n.IsExpanded ? "[" : "+[") + Outline(n.Nodes) + "]")));
    }

    [Fact]
    public void PickingABillSetsItsModuleAndOwner()
    {
        string outline = null;
        bool projectIsRoot = false;
        Guid picked = Dialogs.Answer(() => projects.SelectProject(Guid.NewGuid()), PickProject, form =>
        {
            TreeList tree = Dialogs.Find<TreeList>(form, "tlOwners");
            outline = Outline(tree.Nodes);
            // This is true when the first node's ParentId equals the tree's RootValue, that is,
            // when the project node is at the top level.
            projectIsRoot = Equals(tree.RootValue, ((TreeListNode)tree.Nodes[0]).GetValue("ParentId"));
            PickOwner(form, "Project", "Υλοποίηση", "Λογαριασμοί", "Bill");
        });

        Assert.Equal("Project[Μελέτη[Προυπολογισμός, Προμετρήσεις[Sheet A, Sheet B]], Υλοποίηση[Προυπολογισμός, Επιμετρήσεις[Sheet C], " +
                     "ΠΠΑΕ[ΠΠΑΕ 7], Λοιπές ποσότητες[Other], Λογαριασμοί[Bill[Αναθεωρήσεις[Revision]]], ΑΠ[AP1]]]", outline);
        Assert.True(projectIsRoot);
        Assert.Equal(P, picked);
        // Picking the bill sets Module to A1 and sets both the owner and the quantity column to
        // the bill's GID.
        Assert.Equal(new[] { "A1", Bill.ToString(), Bill.ToString() }, new[] { "Module", "MSRMNTOwnerGID", "QntClmnGID" }.Select(f => Db.Flag(spec, f)));
    }

    [Fact]
    public void AGroupCannotBePickedAndABudgetKeysQuantitiesByTheProject()
    {
        DialogResult groupPicked = DialogResult.OK;
        Guid picked = Dialogs.Answer(() => projects.SelectProject(Guid.NewGuid()), PickProject, form =>
        {
            // Picking a group leaves DialogResult at None and the dialog open, so the same form
            // can then accept the budget below it.
            PickOwner(form, "Project", "Μελέτη");
            groupPicked = form.DialogResult;
            PickOwner(form, "Project", "Μελέτη", "Προυπολογισμός");
        });

        Assert.Equal(DialogResult.None, groupPicked);
        Assert.Equal(P, picked);
        // A budget gives module A2, with the project's A2 module GID as owner and the project
        // itself as quantity column.
        Assert.Equal(new[] { "A2", projects.ModuleGID(P.ToString(), "A2"), P.ToString() }, new[] { "Module", "MSRMNTOwnerGID", "QntClmnGID" }.Select(f => Db.Flag(spec, f)));
    }

    [Fact]
    public void CancelInEitherDialogSelectsNothing()
    {
        // With only one step here, Answer's empty-queue check also proves that cancelling the
        // first dialog stops the second from opening.
        Assert.Equal(Guid.Empty, Dialogs.Answer(() => projects.SelectProject(Guid.NewGuid()), form => form.CancelButton.PerformClick()));
        Assert.Equal(Guid.Empty, Dialogs.Answer(() => projects.SelectProject(Guid.NewGuid()), PickProject, form => Dialogs.Find<Button>(form, "sbCancel").PerformClick()));
        // The shared spec's flags stay empty after both cancels.
        Assert.Equal("", spec.ServiceSpecificFlags);
    }
}
