/*
 * Builds a tree of selectable items for one project from datastore queries, shows it in a tree
 * list, and hands the chosen node's Id and Type back through OwnerGID and OwnerType. The
 * constructor first fills the flat Owners list through InitOwners, GetRecs and AddNode, and only
 * then does init bind that list to the tree. Nodes whose Type is empty are headings, and they
 * cannot be chosen.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;

using ILVSLib;

namespace cxnHost
{
    public partial class SelOwnerFrm : ilForm
    {
        /// <summary>
        /// Created on first use by Owners. It is a flat list in which each entry points to its
        /// parent only through ParentId.
        /// </summary>
        BindingList<Owner> fOwners = null;
        BindingList<Owner> Owners { get { if (fOwners == null) fOwners = new BindingList<Owner>(); return fOwners; } }
        ILVSLib.Datastores.Datastore fDatastore = null;
        cxnProjectsHostServices fHostServices = null;
        public string OwnerGID { get; set; }
        public string OwnerType { get; set; }
        public SelOwnerFrm(ILVSLib.Datastores.Datastore dataStore, string aProjGID,cxnProjectsHostServices hostService)
        {
            InitializeComponent();
            fDatastore = dataStore;
            fHostServices = hostService;
            PrepareControls(null, null, null, false);
            // This must run before init, because init binds Owners to the tree only once.
            InitOwners(aProjGID);
            init();
        }
        static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// Returns the Id it was given, so callers can use the result as the ParentId of child
        /// nodes.
        /// </summary>
        string AddNode(string Id, string ParentId, int No, string Type, string Description)
        {
            Owner aOwner = new Owner();
            aOwner.Id          = Id;
            aOwner.ParentId    = ParentId;
            aOwner.No          = No;
            aOwner.Type        = Type;
            aOwner.Description = Description;
            Owners.Add(aOwner);
            return Id;
        }
        /// <summary>
        /// Queries alcFnTreeOfRoot for the given root and ObjType, joined to TableName on IdName.
        /// If no rows come back, nothing is added, not even the heading. Otherwise it adds a
        /// heading with a new Guid under mdlhdr, then one node per row ordered by LnNo.
        /// </summary>
        void GetRecs(string aProjGID, string mdlhdr, string hdrDescr, string FieldToShow, string ObjType,string TableName, string IdName)
        {
            string SQL = String.Format("Select LnNo,{0},{4} From dbo.alcFnTreeOfRoot('{1}','{2}','',0,0,'') as T Inner Join alcTMTrees On alcTMTrees.ObjGID = T.ObjGID Inner Join  {3} On alcTMTrees.ObjGID = {3}.{4} ", FieldToShow, SqlText(aProjGID), ObjType, TableName, IdName);
            DataTable atable = fDatastore.CreateAndLoadDatatable("t", SQL);
            if (atable.Rows.Count == 0) return;
            string tgid = AddNode(Guid.NewGuid().ToString(), mdlhdr,1,"", hdrDescr);
            foreach (DataRow aRow in atable.Rows)
            {
                string w = aRow[FieldToShow].ToString();
                if (ObjType == "A131")
                    w = "ΠΠΑΕ " + w;
                // The Id from the row becomes the parent for any rows nested under this node.
                w = AddNode(aRow[IdName].ToString(), tgid, Convert.ToInt32(aRow["LnNo"].ToString()), ObjType, w);
                // With grps[1] = "A1", the "14" call passes "A114", so each of those rows gets its
                // own "Αναθεωρήσεις" heading with A130 rows under it. In the same way, "31" gives
                // "A131", which triggers the prefix above.
                if (ObjType == "A114"){
                    GetRecs(aRow[IdName].ToString(),w,"Αναθεωρήσεις", "BLUPDescr", "A130", "alcPMBillUptdPrcs", "BLUPGID");
                }
            }
        }
        void InitOwners(string aProjGID)
        {
            String SQL = String.Format("Select * From alcPMProjects Where ProjGID = '{0}'", SqlText(aProjGID));
            DataTable aTable = fDatastore.CreateAndLoadDatatable("proj", SQL);
            // The project node is the only one whose parent is Guid.Empty.ToString(), so it is the
            // single root.
            AddNode(aProjGID, Guid.Empty.ToString(), 1, "",  aTable.Rows[0]["ProjTitle"].ToString());
            string[] grps = new string[] { "A2", "A1" };
            // Type codes are built by joining strings: k = 0 gives "A2" + "04" = "A204", and k = 1
            // gives "A104".
            for(int k = 0; k < grps.Length; k++){
                string agid = AddNode(Guid.NewGuid().ToString(), aProjGID, 1, "",  k == 0 ? "Μελέτη" : "Υλοποίηση");
                AddNode(fHostServices.ModuleGID(aProjGID, grps[k]), agid, 1, grps[k] + "01", "Προυπολογισμός");
                GetRecs(aProjGID, agid, k == 0 ? "Προμετρήσεις" : "Επιμετρήσεις","WDNDescr", grps[k] + "04", "alcPMWDN", "WDNGID");
                // Only the second group, "A1", gets these four extra branches.
                if (k == 1)
                {
                    GetRecs(aProjGID, agid, "ΠΠΑΕ", "PPNo", grps[k] + "31", "alcPMPPAE", "PPGID");
                    GetRecs(aProjGID, agid, "Λοιπές ποσότητες", "GPQCDescr", grps[k] + "29", "alcPMGPQntClmns", "GPQCGID");
                    GetRecs(aProjGID, agid, "Λογαριασμοί", "BLDescr", grps[k] + "14", "alcPMBills", "BLGID");
                    GetRecs(aProjGID, agid, "ΑΠ", "UBDescr", grps[k] + "32", "alcPMUpdtBgts", "UBGID");

                }
            }
        }
        void init()
        {
            tlOwners.BeginUpdate();
            ilUIUtils.AssignDataSource(tlOwners, null);
            tlOwners.ClearNodes();
            tlOwners.KeyFieldName = "Id";
            tlOwners.ParentFieldName = "ParentId";
            // Root nodes carry Guid.Empty.ToString() as ParentId, and the root value must be that
            // same string: a value of another type never equals it.
            tlOwners.RootValue = Guid.Empty.ToString();
            ilUIUtils.AssignDataSource(tlOwners, Owners);
            tlOwners.ForceInitialize();
            // "No" is sorted on even though it is not a visible column, so siblings appear in LnNo
            // order.
            tlOwners.Columns["No"].SortOrder = System.Windows.Forms.SortOrder.Ascending;
            tlOwners.ExpandAll();
            tlOwners.EndUpdate();
        }
        /// <summary>
        /// Returns false when no node is focused or the node is a heading, and the dialog then
        /// stays open. OwnerGID is set only on success.
        /// </summary>
        bool GetOwner()
        {
            if (tlOwners.FocusedNode == null)
                return false;
            OwnerType = tlOwners.FocusedNode.GetValue("Type").ToString();
            if (OwnerType == "")
                return false;
            OwnerGID = tlOwners.FocusedNode.GetValue("Id").ToString();
            return true;
        }
        private void tlOwners_DoubleClick(object sender, EventArgs e){
            if (GetOwner())
                this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Both this handler and the double-click handler close the dialog with OK only when a
        /// selectable node is focused.
        /// </summary>
        private void sbSelect_Click(object sender, EventArgs e){
            if (GetOwner())
                this.DialogResult = DialogResult.OK;
        }

        private void SelOwnerFrm_Load(object sender, EventArgs e)
        {
            this.tlOwners.OptionsMenu.ShowExpandCollapseItems = false;
        }
    }

    /// <summary>
    /// The property names must match the tree's KeyFieldName, ParentFieldName and column FieldName
    /// values.
    /// </summary>
    class Owner {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Description { get; set; }
        public int No { get; set; }
        public string Type { get; set; }
    }
}
