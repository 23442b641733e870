// Stand-in for the host program's base classes (exnServerHost). The host program is not rebuilt: these hold
// only what cxnHost overrides or calls, plus the WBS save that runs the plug-in's Wp statements.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using HostServices;
using ILStandardLIB;
using ILVSLib.Datastores;

namespace exnServerHost
{
    public delegate void exnDBUpdate();

    public enum ApplicationMode { Full }

    public abstract class exnServerHostServices
    {
        protected DatastoreSpec dsSpec;
        protected Datastore m_Datastore;

        protected exnServerHostServices(DatastoreSpec dsSpec)
        {
            this.dsSpec = dsSpec;
        }

        protected string ConStr { get { return SQLServerDatastore.PrepareConnectionString(dsSpec); } }
    }

    public abstract class exnServerLibHostServices : exnServerHostServices
    {
        protected exnServerLibHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }

        public abstract Datastore Datastore { get; }

        protected abstract string LibraryDBName { get; }

        protected void PrepareDB()
        {
            if (!m_Datastore.DBExists(LibraryDBName))
                ilLIB.ThrowException(string.Format("The library database '{0}' does not exist", LibraryDBName));
        }
    }

    public abstract class exnServerApplicationManagementHostServices : exnServerHostServices
    {
        protected exnServerApplicationManagementHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }

        public abstract Datastore Datastore { get; }

        protected abstract Datastore ControlAccessDatastore { get; }

        public virtual void Initialize()
        {
            CheckDB();
        }

        /// <summary>Removes the user's login row from alcInfo.</summary>
        public virtual void UserLogout()
        {
            ControlAccessDatastore.ExecScript("Delete From alcUserLogins Where UserGID = @UserGID",
                new Dictionary<string, object> { { "@UserGID", new Guid(ilLIB.AppFlags.UserGID) } });
        }

        protected abstract void CheckDB();

        /// <summary>The host's own first schema step; its schema is not part of this stand-in.</summary>
        protected void Ver000To001() { }
    }

    public abstract class exnServerProjectsHostServices : exnServerHostServices
    {
        static readonly string[] TreeStatements =
        {
            "Insert Into alcTMTrees (ObjGID,ObjType,ObjParentGID,ObjTreeRootGID,ObjPos,ObjTreeModificationCntr) Values (@WPGID,@ObjType,@ObjParentGID,@TreeRootGID,@ObjPos,1)",
            "Update alcTMTrees Set ObjType = @ObjType, ObjParentGID = @ObjParentGID, ObjPos = @ObjPos Where ObjGID = @WPGID_OLD",
            "Delete From alcTMTrees Where ObjGID = @WPGID_OLD"
        };

        protected string Module = "";
        protected bool CheckingDB;
        protected string[] DBVersions;
        protected exnDBUpdate[] exnDBUpdateMethods;
        protected int m_MsrmntNoBase;

        protected exnServerProjectsHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }

        public Datastore Datastore
        {
            get
            {
                if (m_Datastore == null)
                {
                    m_Datastore = Datastores.CreateDatastore(ConStr, ConnectionType.StandAlone);
                    InitializeProjectsDatabase(m_Datastore);
                    PrepareDB();
                }
                return m_Datastore;
            }
        }

        protected abstract ApplicationMode AppMode { get; }

        protected string ProjGID { get; private set; }

        protected void SetProjGID(Guid projGID)
        {
            ProjGID = projGID.ToString();
        }

        protected string GuidToStr(Guid g)
        {
            return "'" + g + "'";
        }

        /// <summary>The T-SQL script of the schema parts that the upgrades create, in parts ending with GO.</summary>
        protected string DBScript
        {
            get
            {
                using (StreamReader reader = new StreamReader(typeof(exnServerProjectsHostServices).Assembly.GetManifestResourceStream("DBScript.sql")))
                    return reader.ReadToEnd();
            }
        }

        public abstract bool InitializeProjectsDatabase(Datastore dstr);

        protected void PrepareDB()
        {
            CheckDB();
        }

        protected abstract void CheckDB();

        protected abstract string DBVersionFieldname { get; }

        protected abstract void SetDBUpdateInfo();

        /// <summary>Runs exnDBUpdateMethods[i] for each DBVersions[i] newer than the database's and stores the last.</summary>
        protected bool DBUpdate()
        {
            SetDBUpdateInfo();
            string version = Datastore.CreateAndLoadDatatable("ver", "Select * From alcDBStatus").Rows[0][DBVersionFieldname].ToString();
            bool ran = false;
            for (int i = 0; i < DBVersions.Length; i++)
                if (string.CompareOrdinal(DBVersions[i], version) > 0)
                {
                    exnDBUpdateMethods[i]();
                    version = DBVersions[i];
                    ran = true;
                }
            if (ran)
                Datastore.ExecScript(string.Format("Update alcDBStatus Set {0} = @version", DBVersionFieldname),
                                     new Dictionary<string, object> { { "@version", version } });
            return ran;
        }

        // The host's own schema steps; its schema is not part of this stand-in.
        protected bool exnDBVer001To002() { return false; }
        protected void exnDBVer1_004To1_005() { }
        protected void exnDBVer1_005To1_006() { }
        protected void exnDBVer1_006To1_007() { }
        protected void exnDBVer1_007To1_008() { }
        protected void exnDBVer1_009To1_010() { }
        protected void exnDBVer1_011To1_012() { }
        protected void exnDBVer1_012To1_013() { }
        protected void exnDBVer1_014To1_015() { }

        protected bool exnDBVer002To003()
        {
            if (Datastore.ColumnExists("alcPMDrawings", "DRNGOperationMode"))
                return false;
            dbUpdateV2_00_01();
            return true;
        }

        protected abstract void dbUpdateV2_00_01();

        /// <summary>Adds a root folder for the project (every project for Guid.Empty) that has none.</summary>
        protected void BuildFoldersDrawingsMsrmntsTree(Guid projGID)
        {
            Datastore.ExecScript("Insert Into alcPMFolders (FldrGID,FldrProjId,FldrParentGID,FldrName) " +
                                 "Select newid(), ProjGID, @empty, ProjTitle From alcPMProjects " +
                                 "Where (@projGID = @empty or ProjGID = @projGID) and ProjGID Not In (Select FldrProjId From alcPMFolders)",
                                 new Dictionary<string, object> { { "@projGID", projGID }, { "@empty", Guid.Empty } });
        }

        public abstract string ModuleGID(string ProjGID, string mdl);
        public abstract void AddingWP(DataRow dr);
        public abstract Guid MSRMNTOwnerGID { get; }
        public abstract bool SetupNewProject(Guid projGID, string fname, string code, string title, object txn);
        public abstract Guid InitProject(Guid operationId, Guid projGID);
        public abstract Guid SelectProject(Guid operationId, string projSpec = null);
        public abstract void ExportMeasurements(DataTable msrmntsTable);
        public abstract DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null);
        public abstract DataTable LoadWBS(Guid operationId, object prms, object txn = null);
        public abstract DataTable LoadRTInfo(Guid userId, Guid projId, Guid refId, string code);
        public abstract bool AllowMoveLeft(DataTable dt, object CurRowWPGID);
        public abstract object GetGroupParent(DataTable dt);
        protected abstract string WpInsertStatement(RowUpdatingEventArgs e);
        protected abstract string WpUpdateStatement(RowUpdatingEventArgs e);
        protected abstract string WpDeleteStatement(RowUpdatingEventArgs e);

        /// <summary>
        /// Saves the changed rows of a LoadWBS table: each row's alcTMTrees row, then the plug-in's Wp statement
        /// for it; a row whose statement is empty is left alone.
        /// </summary>
        public void SaveWBS(Guid operationId, DataTable dt, object prms, object txn)
        {
            foreach (DataRow dr in dt.Select(null, null, DataViewRowState.Added | DataViewRowState.ModifiedCurrent | DataViewRowState.Deleted))
            {
                StatementType type = dr.RowState == DataRowState.Added ? StatementType.Insert
                    : dr.RowState == DataRowState.Modified ? StatementType.Update : StatementType.Delete;
                if (type == StatementType.Insert)
                    AddingWP(dr);
                RowUpdatingEventArgs e = new RowUpdatingEventArgs(dr, null, type, new DataTableMapping());
                string sql = type == StatementType.Insert ? WpInsertStatement(e) : type == StatementType.Update ? WpUpdateStatement(e) : WpDeleteStatement(e);
                if (sql == "")
                    continue;
                Dictionary<string, object> rowParams = Datastore.RowParams(dr);
                rowParams["@TreeRootGID"] = new Guid(ProjGID);
                Datastore.ExecScript(TreeStatements[type - StatementType.Insert], rowParams, null, txn);
                Datastore.ExecScript(sql, rowParams, null, txn);
            }
            dt.AcceptChanges();
        }

        public virtual void SaveMeasurementWPs(Guid operationId, DataTable dt, object prms, object txn)
        {
            SaveTable(dt, "alcPMMeasurementWPs", "MSRMNTGID,WPGID", txn);
        }

        public virtual void SaveMsrmntRebarElements(Guid operationId, DataTable dt, object prms, object txn)
        {
            SaveTable(dt, "alcPMMsrmntRebarElements", "MREGID", txn);
        }

        void SaveTable(DataTable dt, string table, string keys, object txn)
        {
            string[] columns = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            string where = string.Join(" and ", keys.Split(',').Select(k => k + " = @" + k + "_OLD"));
            Datastore.UpdateDB(dt, table, new string[]
            {
                string.Format("Insert Into {0} ({1}) Values (@{2})", table, string.Join(",", columns), string.Join(",@", columns)),
                string.Format("Update {0} Set {1} Where {2}", table, string.Join(",", columns.Select(c => c + " = @" + c)), where),
                string.Format("Delete From {0} Where {1}", table, where)
            }, txn);
        }
    }
}
