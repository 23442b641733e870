/*
 * Provides the host-service classes that connect this application's database work, project setup
 * and schema upgrades to the exnServer base classes. The library host and the
 * application-management host create their Datastore lazily from the connection string. The
 * library host also runs PrepareDB on that first creation. The projects host reads and writes
 * semicolon-separated tokens in the spec's ServiceSpecificFlags (Module, MSRMNTOwnerGID,
 * QntClmnGID, TempTable), so creating or selecting a project sets the state that the WBS and
 * measurement queries and the quantity rebuild read later. CheckDB chains the schema upgrade
 * steps. The save overrides collect the affected WBS ids before the base save and rebuild quantity
 * rows after it.
 */
using System.Data;
using System.Windows.Forms;

using ILVSLib;
using ILVSLib.Datastores;

using exnServerHost;
using HostServices;

using ILStandardLIB;
using System.Data.Common;
using System;

namespace cxnHost
{
    public class cxnLibHostServices : exnServerLibHostServices
    {
        public cxnLibHostServices(HostServices.DatastoreSpec dsSpec) :
            base(dsSpec) { }

        /// <summary>
        /// Builds the store on the first read only. m_Datastore is assigned before PrepareDB runs,
        /// so a read of Datastore during PrepareDB returns this store instead of creating another
        /// one.
        /// </summary>
        public override Datastore Datastore
        {
            get
            {
                if (m_Datastore == null)
                {
                    m_Datastore = Datastores.CreateDatastore(ConStr, ConnectionType.StandAlone);
                    PrepareDB();
                }
                return m_Datastore;
            }
        }

        protected override string LibraryDBName
        {
            get
            {
                // Takes the database name from the Initial Catalog entry of the
                // semicolon-separated connection string rather than from a separate setting.
                return ilLIB.ReadToken(@"Initial Catalog", ConStr, ";");
            }
        }
    }

    public class cxnProjectsHostServices : exnServerProjectsHostServices
    {
        protected override ApplicationMode AppMode { get { return ApplicationMode.Full; } }

        public cxnProjectsHostServices(HostServices.DatastoreSpec dsSpec) :
            base(dsSpec)
        {
            // Module is read from the flags once, at construction. SelectProject and
            // SetupNewProject overwrite it later, and the WBS queries use whatever value it holds
            // when they run.
            Module = ilLIB.ReadToken("Module", cxnSpecificFlags, ";");
        }

        /// <summary>
        /// Reads and writes go straight to dsSpec.ServiceSpecificFlags, so every WriteToken through
        /// this property changes the spec's flag string, not a local copy.
        /// </summary>
        private string cxnSpecificFlags
        {
            get { return dsSpec.ServiceSpecificFlags ; }
            set { dsSpec.ServiceSpecificFlags = value; }
        }

        /// <summary>
        /// Turns any value into text and doubles each single quote so the result can sit inside a
        /// '...' SQL literal; for example it's becomes it''s.
        /// </summary>
        private static string SqlText(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Checks only that the database named by the Initial catalog token of m_Datastore's
        /// connection string exists. It never creates one. When the database is missing,
        /// ThrowExceptionSNH is called and true is returned only if that call comes back.
        /// </summary>
        public override bool InitializeProjectsDatabase(Datastore dstr)
        {
            if (dstr.DBExists(ilLIB.ReadToken(@"Initial catalog", m_Datastore.conString, ";")))
                return true;

            ilLIB.ThrowExceptionSNH("Cannot create cxn db in exn");
            return true;
        }

        /// <summary>
        /// Reads the first alcDBStatus row, so the table must hold at least one row. When
        /// DBVersionEXN is 1, it disables split drawings and moves the value to 2. It returns false
        /// in every case, so this step alone never makes CheckDB clear the schema tables.
        /// </summary>
        bool cxnDBVer001To002()
        {
            DataTable dbStatus = Datastore.CreateAndLoadDatatable("ver", @"Select * From alcDBStatus");
            // The version is compared as a string with culture-sensitive rules, so "1.184" and
            // later values pass only while every version keeps the same "1.nnn" width.
            if (String.Compare(dbStatus.Rows[0]["DBVersion"].ToString(), "1.184") < 0)
                ilLIB.ThrowException(string.Format("ConstrAXION DB version problem ({0})", dbStatus.Rows[0]["DBVersion"].ToString()));
            // Convert.ToInt32 throws if DBVersionEXN holds non-numeric text, which stops the whole
            // CheckDB chain.
            if (Convert.ToInt32(dbStatus.Rows[0]["DBVersionEXN"].ToString()) == 1)
            {
                ilLIB.ApplicationGlobalObject.DisableSplitDrawings();
                Datastore.ExecScript(@"Update alcDBStatus Set DBVersionEXN = 2", null);
            }
            return false;
        }

        bool cxnDBVer002To003()
        {
            // The column check makes this step idempotent: once ProjGID exists, the step reports
            // no change.
            if (Datastore.ColumnExists("alcPMMeasurementWPs", "ProjGID"))
                return false;

            // The column is NOT NULL, so it needs a default. Existing rows start with the empty
            // Guid until the next statement fills them.
            Datastore.ExecScript(string.Format(@"Alter Table alcPMMeasurementWPs Add [ProjGID] [uniqueidentifier]  NOT NULL DEFAULT '{0}'", Guid.Empty), null);

            // Copies each link's project from the tree root of its work package. Links whose WPGID
            // has no tree node keep the empty Guid and are removed at the end of this step.
            Datastore.ExecScript(@"Update alcPMMeasurementWPs Set ProjGID = (Select ObjTreeRootGID From alcTMTrees Where alcTMTrees.ObjGID = alcPMMeasurementWPs.WPGID) Where WPGID in (Select ObjGID From alcTMTrees)", null);

            // Both constraints are dropped before the matching ADD CONSTRAINT parts from DBScript
            // run, because the new constraints reuse the same names.
            Datastore.ExecScript(@"ALTER TABLE [alcPMMeasurementWPs] DROP CONSTRAINT [alcPMMeasurementWPs_I00]", null);
            Datastore.ExecScript(@"ALTER TABLE [alcPMMeasurementWPs] DROP CONSTRAINT [alcPMMeasurementWPs_I01]", null);

            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, @"ALTERTABLE[dbo].[alcPMMeasurementWPs]ADDCONSTRAINT[alcPMMeasurementWPs_I00]", "GO"), null);
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, @"ALTERTABLE[dbo].[alcPMMeasurementWPs]ADDCONSTRAINT[alcPMMeasurementWPs_I01]", "GO"), null);

            // Deletes links that point to work packages missing from alcTMTrees, so only rows with
            // a real ProjGID remain.
            Datastore.ExecScript(@"Delete From alcPMMeasurementWPs Where WPGID Not In (Select ObjGID From alcTMTrees)", null);

            return true;
        }

        /// <summary>
        /// Same pattern as the step above: it adds the ntext column MIParamsUsed only when it is
        /// missing and returns true only when it changed the schema.
        /// </summary>
        bool cxnDBVer003To004()
        {
            if (Datastore.ColumnExists("alcPMMeasurementInstances", "MIParamsUsed"))
                return false;

            Datastore.ExecScript(@"Alter Table alcPMMeasurementInstances Add [MIParamsUsed] [ntext]", null);

            return true;
        }

        /// <summary>
        /// Adds exnDBVersion to alcDBStatus. DBVersionFieldname below names this same column, so
        /// this step must run before DBUpdate in CheckDB.
        /// </summary>
        bool cxnDBVer004To005()
        {
            if (Datastore.ColumnExists("alcDBStatus", "exnDBVersion"))
                return false;

            Datastore.ExecScript(@"Alter Table alcDBStatus Add [exnDBVersion] [nvarchar](50)", null);

            return true;
        }

        protected override string DBVersionFieldname { get { return @"exnDBVersion"; } }

        protected override void SetDBUpdateInfo()
        {
             // Both arrays hold eight entries, and the base update logic reads them.
             DBVersions = new string[] {@"1.001",@"1.002",@"1.003",@"1.004",@"1.005",@"1.006",@"1.007",@"1.008"};
                
             exnDBUpdateMethods = new exnDBUpdate[]
             {
                exnDBVer1_004To1_005,
                exnDBVer1_005To1_006,
                exnDBVer1_006To1_007,
                exnDBVer1_007To1_008,
                exnDBVer1_009To1_010,
                exnDBVer1_011To1_012,
                exnDBVer1_012To1_013,
                exnDBVer1_014To1_015
             };
        }

        /// <summary>
        /// Runs every upgrade step and then DBUpdate, and clears the schema tables only when at
        /// least one of them reports a change.
        /// </summary>
        protected override void CheckDB()
        {
            // The CheckingDB flag makes a nested call return at once. The finally block resets the
            // flag even when a step throws, so a later CheckDB can run again.
            if (CheckingDB)
                return;

            try
            {
                CheckingDB = true;

                bool update = cxnDBVer001To002();

                // Each step call is on the left of ||, so it always runs. Writing update || step()
                // would skip every later step once one had returned true.
                update = cxnDBVer002To003() || update;
                update = exnDBVer001To002() || update;
                update = exnDBVer002To003() || update;
                update = cxnDBVer003To004() || update;
                update = cxnDBVer004To005() || update;

                update = DBUpdate() || update;
                if (update)
                    Datastore.ClearSchemaTables();

            }
            finally
            {
                CheckingDB = false;
            }
        }

        /// <summary>
        /// Adding a work package needs no extra work in this host, so the override is empty.
        /// </summary>
        public override void AddingWP(DataRow dr)
        {
        }

        public override Guid MSRMNTOwnerGID
        {
            get
            {
                // A missing or empty token gives Guid.Empty. Any other text is parsed by new Guid,
                // which throws a FormatException if the text is malformed.
                string guid = ilLIB.ReadToken(@"MSRMNTOwnerGID", cxnSpecificFlags, ";");

                if (guid == "")
                    return Guid.Empty;
                
                return new Guid(guid);
            }
        }

        /// <summary>
        /// Creates a project's tree root and project row, gives it a new A2 module id, and points
        /// the measurement owner and quantity column tokens at that module and project.
        /// </summary>
        public override bool SetupNewProject(Guid projGID, string fname, string code, string title, object txn)
        {
            SetProjGID(projGID);

            string A2ModuleGID = Guid.NewGuid().ToString();

            Module = "A2";

            // The root node is its own tree root and has the empty Guid as parent.
            string script = string.Format(@"Insert Into alcTMTrees (ObjGID,ObjType,ObjParentGID,ObjTreeRootGID,ObjPos,ObjTreeModificationCntr) Values ('{0}','A001','{1}','{2}',1,1)", ProjGID, Guid.Empty.ToString(), ProjGID);

            string ProjXtraData = ilLIB.WriteToken("A2ModuleGID", "", A2ModuleGID,";");

            // Code and title pass through SqlText. ProjXtraData carries the A2ModuleGID token that
            // ModuleGID later reads back for mdl "A2".
            script += "\n" + string.Format(@"Insert Into alcPMProjects (ProjGID,ProjCode,ProjTitle,ProjOwner,ProjIsLarge,ProjIsPublic,ProjXtraData,ProjType) Values ('{0}','{1}','{2}','{3}',0,1,'{4}',0)", ProjGID, SqlText(code), SqlText(title), ilLIB.AppFlags.UserGID,ProjXtraData);

            // Both inserts go to the store as one newline-separated script.
            Datastore.ExecMultipleScripts(script);

            // From here on, MSRMNTOwnerGID returns the new A2 module id, and quantities are
            // written against the project id.
            cxnSpecificFlags = ilLIB.WriteToken("MSRMNTOwnerGID", cxnSpecificFlags, A2ModuleGID, ";");
            cxnSpecificFlags = ilLIB.WriteToken("QntClmnGID", cxnSpecificFlags, ProjGID, ";");

            return true;
        }

        /// <summary>
        /// Builds the folder, drawing and measurement tree only when the project has no folder rows
        /// yet. It then moves this project's drawings that have a real drawing id from operation
        /// mode 0 to 1, as the v2.00.01 upgrade does for all projects.
        /// </summary>
        private void CheckProject(Guid projGID)
        {
            DataTable dt = Datastore.CreateAndLoadDatatable(DataItem.WBSTable.ToString(),
                string.Format(@"Select * From alcPMFolders Where FldrProjId = '{0}'", projGID));

            if (dt.Rows.Count == 0)
                BuildFoldersDrawingsMsrmntsTree(projGID);

            Datastore.ExecScript(
                string.Format(@"update alcPMDrawings set DRNGOperationMode = 1 Where (DRNGProjGID = '{0}') and (DRNGDrawingGID <> '00000000-0000-0000-0000-000000000000') and (DRNGOperationMode = 0)",
                projGID));
        }

        public override Guid InitProject(Guid operationId, Guid projGID)
        {
            SetProjGID(projGID);
            // InitProject returns the id it was given after making it current and checking its
            // tree.
            CheckProject(projGID);

            return projGID;
        }

        /// <summary>
        /// Shows two dialogs in turn: a project list sorted by ProjCode, then an owner picker.
        /// Cancelling either one returns Guid.Empty. If the owner picker is cancelled, ProjGID has
        /// already been switched to the chosen project.
        /// </summary>
        public override Guid SelectProject(Guid operationId, string projSpec = null)
        {
            DataTable dt = Datastore.CreateAndLoadDatatable("Projects", @"Select * From alcPMProjects Order By ProjCode");

            using (ilSelFromDT sel = new ilSelFromDT(Guid.Empty, dt, dt.TableName + "Sel",
                                                     @"ProjCode,ProjTitle",
                                                     @"ProjGID",
                                                     ilStandardLIB.RsrcMngr.GetStrRsrc("SelectProject"), null,
                                                     string.Format(@"FN_ProjCode={0};FN_ProjTitle={1}", ilStandardLIB.RsrcMngr.GetStrRsrc("ProjectCode"), ilStandardLIB.RsrcMngr.GetStrRsrc("Title"))))
            {
                if (sel.ShowDialog() == DialogResult.OK)
                {
                    SetProjGID(new Guid(sel.Res));

                    using (SelOwnerFrm of = new SelOwnerFrm(Datastore, ProjGID, this))
                    {
                        if (of.ShowDialog() != DialogResult.OK)
                            return Guid.Empty;

                        // Module is the first two characters of OwnerType, so an OwnerType shorter
                        // than two characters throws here.
                        Module = of.OwnerType.Substring(0,2);
                        cxnSpecificFlags = ilLIB.WriteToken("Module", cxnSpecificFlags, Module, ";");
                        cxnSpecificFlags = ilLIB.WriteToken("MSRMNTOwnerGID", cxnSpecificFlags, of.OwnerGID, ";");

                        // The quantity column is the project itself only when the first "01" in
                        // OwnerType starts at index 2. For example, XY01 uses ProjGID, while 0101
                        // finds "01" at index 0 and uses the owner id.
                        if(of.OwnerType.IndexOf("01") == 2)
                            cxnSpecificFlags = ilLIB.WriteToken("QntClmnGID", cxnSpecificFlags, ProjGID, ";");
                        else
                            cxnSpecificFlags = ilLIB.WriteToken("QntClmnGID", cxnSpecificFlags, of.OwnerGID, ";");
                    }
                }
                else
                    return Guid.Empty;
            }
            return new Guid(ProjGID);
        }

        /// <summary>
        /// Returns the module id stored under mdl + "ModuleGID" in the project's ProjXtraData. On
        /// first use it creates a new Guid and saves it back, so later calls return the same id. If
        /// the project row is missing, Rows[0] throws.
        /// </summary>
        public override string ModuleGID(string ProjGID, string mdl)
        {
            DataTable dt = Datastore.CreateAndLoadDatatable("Proj", 
                string.Format(@"Select * From alcPMProjects Where ProjGID = '{0}'", SqlText(ProjGID)));

            // The ProjGID parameter hides the ProjGID property inside this method.
            string projectXtraData = dt.Rows[0]["ProjXtraData"].ToString();

            string moduleGID = ilLIB.ReadToken(mdl + "ModuleGID", projectXtraData, ";");

            if (moduleGID == "")
            {
                moduleGID = Guid.NewGuid().ToString();
                projectXtraData = ilLIB.WriteToken(mdl + "ModuleGID", projectXtraData, moduleGID, ";");

                Datastore.ExecScript(string.Format(@"Update alcPMProjects Set ProjXtraData = '{0}' Where ProjGID = '{1}'", SqlText(projectXtraData), SqlText(ProjGID)));
            }
            return moduleGID;
        }

        public override void ExportMeasurements(DataTable msrmntsTable)
        {
            // TempTable comes from the flags. UpdateDB receives only an insert command that writes
            // MSRMNTGID, with empty update and delete commands.
            string tempTable = ilLIB.ReadToken("TempTable", cxnSpecificFlags, ";");
            string tempInsertScript = string.Format("Insert Into {0} (MSRMNTGID) Values (@MSRMNTGID)", tempTable);

            Datastore.UpdateDB(msrmntsTable, tempTable, new string[] { tempInsertScript, "", "" });        
        }

        /// <summary>
        /// Returns the work packages together with their measurements in one table.
        /// </summary>
        public override DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null)
        {
            string selStr;

            bool WPProjGIDExists = Datastore.ColumnExists(@"alcPMWP", @"WPProjGID");

            // With prms set, only the links of the single measurement whose GID is prms are
            // loaded. Both project filters are forced on, whatever the column check found. ObjPos
            // for every row is m_MsrmntNoBase.
            if (prms != null)
            {
                WPProjGIDExists = true;

                selStr = string.Format(
                "Select NEWID() as WPGID, cast(MSRMNTDescr as nvarchar(500)) as WPDescr, cast('' as nvarchar(10)) as WPUnit, " +
                "cast (null as float) as WPPrice, WPGID as ObjParentGID, '00MM' as ObjType, {0} as ObjPos, Value as Qnt, " +
                "alcPMMeasurements.MSRMNTGID, alcPMMeasurements.MSRMNTDRNGGID as SheetGID, alcPMMeasurements.MSRMNTMCGID, alcPMMeasurements.MSRMNTOwnerGID, alcPMMeasurements.MSRMNTColor, 0 as MeasurementVisible, alcPMMeasurements.MSRMNTType, alcPMMeasurements.MSRMNTLabel, cast('' as nvarchar(20)) as WPId, cast('' as nvarchar(50)) as WPCode " +
                "From alcPMMeasurementWPs " +
                "Inner Join alcPMMeasurements On (alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID) {1}" +
                "Where (alcPMMeasurements.MSRMNTGID = '{2}') {3}",
                m_MsrmntNoBase,
                WPProjGIDExists ? string.Format(@"and (alcPMMeasurements.MSRMNTProjGID = '{0}')", ProjGID) : "",
                SqlText(prms),
                WPProjGIDExists ? string.Format(@" and (alcPMMeasurementWPs.ProjGID = '{0}')", ProjGID) : ""
                );
            }
            else
            {
                // Without prms, the WITH block has two parts joined by UNION ALL. The first part
                // lists tree work packages, each with Qnt summed from its linked measurements for
                // the current owner and project. The second part adds each such measurement as a
                // child row with type 00MM whose parent is the work package.
                selStr = "WITH WBSMeasurementsTree (WPGID,WPDescr,WPUnit,WPPrice,ObjParentGID,ObjType,ObjPos,Qnt,MSRMNTGID,SheetGID,MSRMNTMCGID,MSRMNTOwnerGID,MSRMNTColor,MeasurementVisible,MSRMNTType,MSRMNTLabel,WPId,WPCode) AS ( " +
                "Select WPGID,WPDescr,WPUnit,WPPrice,ObjParentGID,ObjType,ObjPos, " +
                string.Format(
                "(Select Sum(IsNull(Value,0)) From alcPMMeasurementWPs Inner Join alcPMMeasurements On (alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID) and (alcPMMeasurements.MSRMNTProjGID = '{0}') Where (alcPMMeasurementWPs.WPGID = alcPMWP.WPGID) and (alcPMMeasurementWPs.ProjGID = '{0}') and (alcPMMeasurements.MSRMNTOwnerGID = '{1}')) as Qnt, ",
                ProjGID, MSRMNTOwnerGID
                )
                +
                "cast(cast(0 as binary) as uniqueidentifier), cast(cast(0 as binary) as uniqueidentifier), cast(cast(0 as binary) as uniqueidentifier), cast(cast(0 as binary) as uniqueidentifier), 0, 0, 0, " +
                @"'' as MSRMNTLabel, WPId, dbo.alcFnWPCode2Descr(WPCode,1) as WPCode " +
                string.Format("From dbo.alcFnTreeOfRoot('{0}','{1}33,{1}02,{1}03','',0,0,'') as T  ", ProjGID, SqlText(Module)) +
                "Inner Join alcTMTrees On (alcTMTrees.ObjGID = T.ObjGID) "
                +
                "Inner Join  alcPMWP On (alcTMTrees.ObjGID = alcPMWP.WPGID) " +
                (WPProjGIDExists ? string.Format("and (alcPMWP.WPProjGID = '{0}')", ProjGID) : "") +
                "UNION ALL " +
                "Select NEWID(), cast(MSRMNTDescr as nvarchar(500)), cast('' as nvarchar(10)), null, alcPMMeasurementWPs.WPGID, '00MM',0, Value, alcPMMeasurements.MSRMNTGID, alcPMMeasurements.MSRMNTDRNGGID, alcPMMeasurements.MSRMNTMCGID, alcPMMeasurements.MSRMNTOwnerGID, alcPMMeasurements.MSRMNTColor, 0, alcPMMeasurements.MSRMNTType, alcPMMeasurements.MSRMNTLabel, cast('' as nvarchar(20)) as WPId, cast('' as nvarchar(50)) as WPCode " +
                "From alcPMMeasurementWPs " +
                string.Format("Inner Join dbo.alcFnTreeOfRoot('{0}','{1}33,{1}02,{1}03','',0,0,'') as T On T.ObjGID = alcPMMeasurementWPs.WPGID  ", ProjGID, SqlText(Module)) +
                string.Format("Inner Join alcPMMeasurements On (alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID) and (alcPMMeasurements.MSRMNTProjGID = '{0}') ", ProjGID) +
                string.Format("Where (alcPMMeasurements.MSRMNTOwnerGID = '{0}' and (alcPMMeasurementWPs.ProjGID = '{1}')) ", MSRMNTOwnerGID, ProjGID) +
                ") select * from WBSMeasurementsTree";
            }

            DataTable table = Datastore.CreateAndLoadDatatable(DataItem.WBSMeasurementsTable.ToString(), selStr, txn);

            // Only MeasurementVisible, Qnt and WPDescr are made editable in the returned table.
            ilLIB.SetColumnsToEditable(table, @"MeasurementVisible;Qnt;WPDescr");

            return table;
        }

        public override DataTable LoadWBS(Guid operationId, object prms, object txn = null)
        {
            string whpart = "";
            WBSLoadParams oprms = prms as WBSLoadParams;

            // A WBSLoadParams argument narrows the result to one work package. Any other prms,
            // including null, loads the whole tree.
            if (oprms != null)
                whpart = string.Format(" Where (WPGID = {0}) ", GuidToStr(oprms.WPId) );

            // The type prefix is "00" unless work packages are enabled and Module is non-empty.
            // For example, EnableWPs with Module A2 lists A233,A202,A203.
            string showWPsInModule = "00";
            if (ilLIB.AppFlags.EnableWPs)
            {
                showWPsInModule = Module;
                if (showWPsInModule == "")
                    showWPsInModule = "00";
            }
            
            string selExpr = string.Format(
                      "Select WPGID,WPDescr,WPUnit,WPPrice,WPId,ObjParentGID,ObjType,ObjPos,dbo.alcFnWPCode2Descr(WPCode,1) as WPCode, WPHyperlink From dbo.alcFnTreeOfRoot('{0}','{1}33,{1}02,{1}03','',0,0,'') as T Inner Join alcTMTrees On alcTMTrees.ObjGID = T.ObjGID Inner Join  alcPMWP On alcTMTrees.ObjGID = alcPMWP.WPGID " + whpart,
                      ProjGID, SqlText(showWPsInModule));

            return Datastore.CreateAndLoadDatatable(DataItem.WBSItemsTable.ToString(), selExpr);
        }

        protected override string WpInsertStatement(RowUpdatingEventArgs e)
        {
            // A null WPPrice is inserted as SQL null. Other prices are formatted by d2s and placed
            // in the SQL text, not passed as a parameter. New rows get WPType 0 and an empty
            // WPRefGID.
            return string.Format("Insert Into alcPMWP (WPGID,WPDescr,WPUnit,WPPrice,WPType,WPRefGID) Values (@WPGID,@WPDescr,@WPUnit,{0},0,'{1}')",
                                 (e.Row["WPPrice"] == DBNull.Value) ? "null" : ilLIB.d2s(Convert.ToDouble(e.Row["WPPrice"])), Guid.Empty);
        }

        protected override string WpUpdateStatement(RowUpdatingEventArgs e)
        {
            // Here a null price is written as 0, not null as on insert. The row is found by its
            // old WPGID.
            return string.Format("Update alcPMWP Set WPDescr = @WPDescr, WPUnit = @WPUnit, WPPrice = {0}, WPCode = @WPCode Where (WPGID = @WPGID_OLD)",
                                    (e.Row["WPPrice"] == DBNull.Value) ? "0" : ilLIB.d2s(Convert.ToDouble(e.Row["WPPrice"])));
        }

        protected override string WpDeleteStatement(RowUpdatingEventArgs e)
        {
            return "";

        }

        /// <summary>
        /// Moving left is refused when the row or its parent is not found exactly once, when the
        /// parent is the project root, or when the parent's type is A133.
        /// </summary>
        public override bool AllowMoveLeft(DataTable dt, object CurRowWPGID)
        {
            DataRow[] drArr = dt.Select(string.Format("(WPGID = '{0}')", CurRowWPGID));
            if (drArr.Length != 1)
                return false;

            if (ilLIB.IsEqual(drArr[0]["ObjParentGID"].ToString(), ProjGID))
                return false;

            drArr = dt.Select(string.Format("(WPGID = '{0}')", drArr[0]["ObjParentGID"]));
            if (drArr.Length != 1)
                return false;

            if (drArr[0]["ObjType"].ToString() == "A133")
                return false;

            return true;
        }

        /// <summary>
        /// Returns the WPGID of the first A133 row at position 1, or the project id when there is
        /// no such row.
        /// </summary>
        public override object GetGroupParent(DataTable dt)
        {
            DataRow[] drArr = dt.Select("(ObjType = 'A133') and (ObjPos = 1)");
            if (drArr.Length == 0)
                return ProjGID;
            return drArr[0]["WPGID"];
        }

        /// <summary>
        /// Rebuilds alcPMQNTS rows in the quantity column for the listed work packages, inside txn.
        /// The WPGIDs argument is the quoted, comma-separated list from GetAffectedWBSItems.
        /// </summary>
        private void UpdateWPClmnQnts(string WPGIDs, object txn)
        {
            if (WPGIDs == "")
                return;

            string QntClmnGID = ilLIB.ReadToken(@"QntClmnGID", cxnSpecificFlags, ";");

            // Nothing is written when there is no measurement owner or no quantity column.
            if (MSRMNTOwnerGID.Equals(Guid.Empty) || QntClmnGID == "")
                return;

            string sql = string.Format("Select * From alcTMTrees Where ObjGID = '{0}'",
                                      MSRMNTOwnerGID.ToString());

            DataTable dt = Datastore.CreateAndLoadDatatable("WDN", sql);

            // An owner tree node whose type has its first "04" at index 2 also skips the rebuild.
            if (dt.Rows.Count == 1 && dt.Rows[0]["ObjType"].ToString().IndexOf("04") == 2)
                return;

            // Old rows are deleted first so the insert cannot duplicate them. Listed work packages
            // that have neither measurements nor rebar end up with no row.
            sql = string.Format("Delete From alcPMQNTS Where (RefGID = '{0}') and (WPGID in ({1}))", QntClmnGID, WPGIDs);
            Datastore.ExecScript(sql, null, null, txn);

            // The full join keeps work packages that have only measurements or only rebar, and
            // IsNull fills in the missing side. For example, values 2.5 and 1.5 plus a rebar
            // weight of 10 give a Quant of 14.
            sql = string.Format(
                    "Insert Into alcPMQNTS (WPGID,RefGID,Quant) " +
                    "Select IsNull(tbl1.WPGID, tbl2.MREWBSId), '{0}' as RefGID, (IsNull(tbl1.Value1,0) + IsNull(tbl2.Value2,0)) as Value " +
                    "from ( " +
                    "Select WPGID, Sum(IsNull(Value, 0)) as Value1 " +
                    "From alcPMMeasurements " +
                    "Inner Join alcPMMeasurementWPs On (alcPMMeasurementWPs.MSRMNTGID = alcPMMeasurements.MSRMNTGID) " +
                    "Where (MSRMNTOwnerGID = '{1}') and (WPGID in ({2})) and (MSRMNTProjGID = '{3}') " +
                    "Group By WPGID, MSRMNTOwnerGID " +
                    ") as tbl1 Full Join " +
                    "( Select MREWBSId, Sum(IsNull(MREWeight, 0)) as Value2 " +
                    "From alcPMMeasurements " +
                    "Inner Join alcPMMsrmntRebarElements On (alcPMMsrmntRebarElements.MREProjId = alcPMMeasurements.MSRMNTProjGID) and (alcPMMsrmntRebarElements.MREMsrmntId = alcPMMeasurements.MSRMNTGID) " +
                    "Where (MSRMNTOwnerGID = '{1}') and (MREWBSId in ({2})) and (MREProjId = '{3}') " +
                    "Group By MREWBSId, MSRMNTOwnerGID " +
                    ") as tbl2 on tbl1.WPGID = tbl2.MREWBSId ",
                    QntClmnGID,
                    MSRMNTOwnerGID.ToString(),
                    WPGIDs,
                    ProjGID
            );
            Datastore.ExecScript(sql, null, null, txn);
        }

        /// <summary>
        /// Builds a list such as 'a','b' from changed rows. Deleted rows contribute only their
        /// original id, because their current version cannot be read. Modified rows contribute both
        /// ids, so moving a link from a to b recalculates both. Empty ids and the empty Guid are
        /// skipped, and ids already in the list are not added again.
        /// </summary>
        private string GetAffectedWBSItems(DataTable dt, string idFld)
        {
            string affWPGIDs = "";
            foreach (DataRow dr in dt.Rows)
            {
                if (dr.RowState == DataRowState.Unchanged)
                    continue;

                string[] ids = new string[2];
                if (dr.RowState == DataRowState.Deleted || dr.RowState == DataRowState.Modified)
                    ids[0] = dr[idFld,DataRowVersion.Original].ToString();
                if (dr.RowState == DataRowState.Added || dr.RowState == DataRowState.Modified)
                    ids[1] = dr[idFld].ToString();

                for (int i = 0; i < 2; i++)
                {
                    if (!(string.IsNullOrEmpty(ids[i]) || ids[i] == Guid.Empty.ToString()) && affWPGIDs.IndexOf(ids[i]) < 0)
                        affWPGIDs += string.Format(",'{0}'", SqlText(ids[i]));
                }
            }

            // Drops the leading comma that the first entry added.
            if (!string.IsNullOrEmpty(affWPGIDs))
                affWPGIDs = affWPGIDs.Remove(0,1);

            return affWPGIDs;
        }

        public override void SaveMeasurementWPs(Guid operationId, DataTable dt, object prms, object txn)
        {
            // The affected ids are collected before the base save, so the row states and original
            // versions read are the ones the caller passed in.
            string AffectedWPGIDs = GetAffectedWBSItems(dt, "WPGID");

            base.SaveMeasurementWPs(operationId, dt, prms, txn);

            UpdateWPClmnQnts(AffectedWPGIDs, txn);
        }

        public override void SaveMsrmntRebarElements(Guid operationId, DataTable dt, object prms, object txn)
        {
            // Same order as SaveMeasurementWPs, but it reads rebar elements through their MREWBSId
            // column.
            string AffectedWPGIDs = GetAffectedWBSItems(dt, "MREWBSId");

            base.SaveMsrmntRebarElements(operationId, dt, prms, txn);
            UpdateWPClmnQnts(AffectedWPGIDs, txn);
        }

        public override DataTable LoadRTInfo(Guid userId, Guid projId, Guid refId, string code)
        {
            // User and reference ids pass through GuidToStr, and the code text is escaped with
            // SqlText.
            return Datastore.CreateAndLoadDatatable("alcRTInfo",
                string.Format("Select * From alcRTInfo Where (RTUserGID = {0}) and (RTRefGID = {1}) and (RTCode = '{2}')",
                              GuidToStr(userId), GuidToStr(refId), SqlText(code)));
        }

        /// <summary>
        /// Adds the DRNGOperationMode column with default 0, then sets drawings that have a real
        /// drawing id to mode 1.
        /// </summary>
        protected override void dbUpdateV2_00_01()
        {
            // DRNGOperationMode Field added to alcPMDrawings
            Datastore.ExecScript(
               "Alter Table alcPMDrawings Add [DRNGOperationMode] [int] NOT NULL DEFAULT 0"
            );
            Datastore.ExecScript(
               "Update alcPMDrawings Set DRNGOperationMode = 1 Where DRNGDrawingGID <> '00000000-0000-0000-0000-000000000000'"
            );

            // Added MSRMNTStrcrlElmntLibId Field
            Datastore.ExecScript(
               "Alter Table alcPMMeasurements Add [MSRMNTStrcrlElmntLibId] [uniqueidentifier] NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000'"
            );

            // Added Build Folders Drawings Msrmnts Tree tables
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcPMFolders]", "GO"));
            // The folder and extra tree tables are created before BuildFoldersDrawingsMsrmntsTree
            // runs with the empty Guid.
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcTMTreesEx]", "GO"));

            // Build Trees
            BuildFoldersDrawingsMsrmntsTree(Guid.Empty);

            // Added Rebar Measure Tables
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcPMMsrmntParams]", "GO"));
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcPMMsrmntFormulae]", "GO"));
            Datastore.ExecScript(Datastore.GetScriptPart(DBScript, "CREATETABLE[dbo].[alcPMMsrmntRebarElements]", "GO"));
        }
    }

    public class cxnApplicationManagementHostServices : exnServerApplicationManagementHostServices
    {
        public cxnApplicationManagementHostServices(HostServices.DatastoreSpec dsSpec) :
        base(dsSpec) { }

        /// <summary>
        /// Creates the store lazily, without the PrepareDB step that the library host runs.
        /// </summary>
        public override Datastore Datastore
        {
            get
            {
                if (m_Datastore == null)
                    m_Datastore = Datastores.CreateDatastore(ConStr, ConnectionType.StandAlone);
                return m_Datastore;
            }
        }

        /// <summary>
        /// Cached store for the alcInfo database. If its creation throws, the field stays null and
        /// the next read tries again.
        /// </summary>
        Datastore m_ControlAccessDatastore = null;
        protected override Datastore ControlAccessDatastore
        {
            get
            {
                if (m_ControlAccessDatastore == null)
                {
                    string opDBname = dsSpec.DBName;
                    try
                    {
                        // The shared spec's DBName is switched to alcInfo only while the
                        // connection string is built. The finally block restores the operating
                        // name even if creation fails.
                        dsSpec.DBName = "alcInfo";
                        m_ControlAccessDatastore = Datastores.CreateDatastore(SQLServerDatastore.PrepareConnectionString(dsSpec), ConnectionType.StandAlone);

                    }
                    finally
                    {
                        dsSpec.DBName = opDBname;
                    }
                }
                return m_ControlAccessDatastore;
            }
        }

        public override void Initialize()
        {
            base.Initialize();

            // Work packages are enabled unless NoWPs is exactly "1".
            ilLIB.AppFlags.EnableWPs = ilLIB.ReadToken("NoWPs", dsSpec.ServiceSpecificFlags, ";") != "1";

            ilLIB.AppFlags.UserGID = ilLIB.ReadToken("UserGID", dsSpec.ServiceSpecificFlags, ";");

            // A missing UserGID falls back to the empty Guid text, so later SQL that embeds it
            // still gets a valid Guid.
            if (ilLIB.AppFlags.UserGID == "")
                ilLIB.AppFlags.UserGID = Guid.Empty.ToString();

            // Stand-alone unless RunFromCxn is "1"; stand-alone use has user login and alive checks
            // enabled.
            bool standAlone = ilLIB.ReadToken("RunFromCxn", dsSpec.ServiceSpecificFlags, ";") != "1";
            ilLIB.AppFlags.IsStandAlone = standAlone;
            // The chained assignment sets both project-creation and project-deletion switches to
            // true.
            ilLIB.AppFlags.DisableNewProject =
            ilLIB.AppFlags.DisableDeleteProject = true;
            ilLIB.AppFlags.DisableUserLogin = !standAlone;
            ilLIB.AppFlags.DisableUserIsAlive = !standAlone;
            ilLIB.AppFlags.ShowWPCode =
            ilLIB.AppFlags.ShowWPId =
            ilLIB.AppFlags.DisableUsersEdit =
            ilLIB.AppFlags.DisableExportProject =
            ilLIB.AppFlags.DisableImportProject = true;

            ilLIB.AppFlags.ShowServerName = false;

            // Calculation in trees is on only when CalcInTrees is exactly "1".
            ilLIB.AppFlags.CalcInTrees = ilLIB.ReadToken("CalcInTrees", dsSpec.ServiceSpecificFlags, ";") == "1";
        }

        public override void UserLogout()
        {
            // Log out only when running stand-alone
            if (ilLIB.AppFlags.IsStandAlone)
                base.UserLogout();
        }

        /// <summary>
        /// This host runs only the base Ver000To001 step, not the projects host's upgrade chain.
        /// </summary>
        protected override void CheckDB()
        {
            base.Ver000To001();
        }
    }
}
