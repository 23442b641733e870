/*
 * Exercises the projects service against one project P whose work packages the constructor
 * inserts, each as a tree row plus an alcPMWP row. Initialize with an empty flag string sets the
 * global application flags, and then projects opens with Module=A1, owner O and quantity column Q.
 * Saves of O's measurements therefore recompute the alcPMQNTS rows keyed by Q. Opened builds
 * further services with other flags to show which flags each call reads, and the small helpers
 * read the tables directly to check results.
 */
using System;
using System.Data;
using System.Linq;
using cxnHost;
using HostServices;
using ILStandardLIB;
using Xunit;

/// <summary>The projects service's calls on a project with work packages G (group) > W1, W2 > W3, X (module A2), Z (module 00).</summary>
public class ProjectsTests
{
    /// <summary>
    /// O is the measurement owner and Q the quantity column GID; O has no tree row until a test
    /// adds one.
    /// </summary>
    static readonly Guid P = Guid.NewGuid(), G = Guid.NewGuid(), W1 = Guid.NewGuid(), W2 = Guid.NewGuid(), W3 = Guid.NewGuid(),
        X = Guid.NewGuid(), Z = Guid.NewGuid(), O = Guid.NewGuid(), Q = Guid.NewGuid(), M1 = Guid.NewGuid(), M2 = Guid.NewGuid();
    static readonly string Flags = string.Format("Module=A1;MSRMNTOwnerGID={0};QntClmnGID={1}", O, Q);
    readonly cxnProjectsHostServices projects;

    public ProjectsTests()
    {
        Db.CreateUpgraded();
        Db.Project(P, "P1", "Project");
        // Each entry is GID, type code, parent and position: W1 sits under group G, W3 under W2, X
        // has type A202 and Z has type 0002.
        foreach (object[] wp in new[] { new object[] { G, "A133", P, 1 }, new object[] { W1, "A102", G, 1 }, new object[] { W2, "A102", P, 2 },
                                        new object[] { W3, "A102", W2, 1 }, new object[] { X, "A202", P, 3 }, new object[] { Z, "0002", P, 4 } })
        {
            Db.Tree((Guid)wp[0], (string)wp[1], (Guid)wp[2], P, (int)wp[3]);
            Db.Exec("Insert Into alcPMWP (WPGID, WPDescr, WPPrice, WPCode) Values (@p0, 'wp', 1, 'code')", wp[0]);
        }
        // Initialize sets the global ilLIB.AppFlags, so running it here undoes flags such as NoWPs
        // that an earlier test left behind.
        new cxnApplicationManagementHostServices(Db.Spec("")).Initialize();
        projects = Opened(Flags);
    }

    static cxnProjectsHostServices Opened(string flags)
    {
        cxnProjectsHostServices service = Db.Projects(Db.Spec(flags));
        // InitProject is expected to return the project GID it was given.
        Assert.Equal(P, service.InitProject(Guid.NewGuid(), P));
        return service;
    }

    static void Measure(Guid msrmnt, Guid owner, double value, Guid wp)
    {
        // One command runs both inserts, and the link row repeats the project GID.
        Db.Exec("Insert Into alcPMMeasurements (MSRMNTGID, MSRMNTProjGID, MSRMNTOwnerGID, Value) Values (@p0, @p1, @p2, @p3);" +
                "Insert Into alcPMMeasurementWPs (MSRMNTGID, WPGID, ProjGID) Values (@p0, @p4, @p1)", msrmnt, P, owner, value, wp);
    }

    static Guid[] Ids(DataTable table, string column = "WPGID")
    {
        return Ids(table.Select(), column);
    }

    static Guid[] Ids(DataRow[] rows, string column)
    {
        // The GIDs are sorted so that comparisons don't depend on the row order the service
        // returns.
        return rows.Select(r => (Guid)r[column]).OrderBy(g => g).ToArray();
    }

    static Guid[] Sorted(params Guid[] ids)
    {
        return ids.OrderBy(g => g).ToArray();
    }

    static DataRow Row(DataTable table, Guid wp)
    {
        return table.Select(string.Format("WPGID = '{0}'", wp)).Single();
    }

    static string Quantities()
    {
        // This lists column Q's rows in order of quantity, naming W1 and W2 and showing any other
        // package as "?", for example "W2=2".
        return string.Join(";", Db.Query("Select WPGID, Quant From alcPMQNTS Where RefGID = @p0 Order By Quant", Q).Rows.Cast<DataRow>()
                                  .Select(r => (r[0].Equals(W1) ? "W1" : r[0].Equals(W2) ? "W2" : "?") + "=" + r[1]));
    }

    [Fact]
    public void SetupNewProjectWritesTheProjectAndItsModule()
    {
        Guid created = Guid.NewGuid();
        DatastoreSpec spec = Db.Spec("");

        Assert.True(Db.Projects(spec).SetupNewProject(created, "", "O'Neil", "It's", null));

        DataRow row = Db.Query("Select * From alcPMProjects Where ProjGID = @p0", created).Rows[0];
        Assert.Equal(new object[] { "O'Neil", "It's" }, new[] { row["ProjCode"], row["ProjTitle"] });
        Assert.Equal(created, Db.Scalar("Select ObjTreeRootGID From alcTMTrees Where ObjGID = @p0 and ObjParentGID = @p1", created, Guid.Empty));
        // The A2 module GID stored in ProjXtraData is also written into the spec's MSRMNTOwnerGID
        // flag, and QntClmnGID receives the new project.
        Assert.Equal(ilLIB.ReadToken("A2ModuleGID", row["ProjXtraData"].ToString(), ";"), Db.Flag(spec, "MSRMNTOwnerGID"));
        Assert.Equal(created.ToString(), Db.Flag(spec, "QntClmnGID"));
        Assert.Equal(Db.Flag(spec, "MSRMNTOwnerGID"), Db.Projects(spec).ModuleGID(created.ToString(), "A2"));
    }

    [Fact]
    public void InitProjectBuildsTheFolderOnceAndMovesRealDrawingsToMode1()
    {
        Guid drawing = Guid.NewGuid(), blank = Guid.NewGuid();
        Db.Exec("Insert Into alcPMDrawings Values (@p0, @p1, @p0, 0), (@p2, @p1, @p3, 0)", drawing, P, blank, Guid.Empty);

        Opened("");

        Assert.Equal(1L, Db.Scalar("Select count(*) From alcPMFolders Where FldrProjId = @p0", P));
        Assert.Equal(1, Db.Scalar("Select DRNGOperationMode From alcPMDrawings Where DRNGGID = @p0", drawing));
        Assert.Equal(0, Db.Scalar("Select DRNGOperationMode From alcPMDrawings Where DRNGGID = @p0", blank));
    }

    [Fact]
    public void ModuleGIDIsCreatedOnceAndNeedsTheProject()
    {
        string module = projects.ModuleGID(P.ToString(), "A1");

        Assert.Equal(module, projects.ModuleGID(P.ToString(), "A1"));
        Assert.Equal(module, ilLIB.ReadToken("A1ModuleGID", Db.Scalar("Select ProjXtraData From alcPMProjects").ToString(), ";"));
        // A project with no row makes ModuleGID throw IndexOutOfRangeException.
        Assert.Throws<IndexOutOfRangeException>(() => projects.ModuleGID(Guid.NewGuid().ToString(), "A1"));
    }

    [Fact]
    public void LoadWBSReadsTheModuleTreeOrOneItem()
    {
        // With Module=A1 the tree holds G and W1-W3 but not X (A202) or Z (0002); with no Module
        // it holds only Z; and after NoWPs=1 even the A1 service returns only Z, so the global
        // flag wins over the service's own flags.
        Assert.Equal(Sorted(G, W1, W2, W3), Ids(projects.LoadWBS(Guid.NewGuid(), null)));
        Assert.Equal(new[] { W2 }, Ids(projects.LoadWBS(Guid.NewGuid(), new WBSLoadParams { WPId = W2 })));
        Assert.Equal(new[] { Z }, Ids(Opened("").LoadWBS(Guid.NewGuid(), null)));
        new cxnApplicationManagementHostServices(Db.Spec("NoWPs=1")).Initialize();
        Assert.Equal(new[] { Z }, Ids(projects.LoadWBS(Guid.NewGuid(), null)));
    }

    [Fact]
    public void SaveWBSRunsTheWpStatements()
    {
        Guid added = Guid.NewGuid();
        DataTable wbs = projects.LoadWBS(Guid.NewGuid(), null);
        // The new package gets a null price and P as parent.
        wbs.Rows.Add(added, "new", "m", DBNull.Value, "", P, "A102", 5);
        Row(wbs, W1)["WPDescr"] = "changed";
        Row(wbs, W1)["WPPrice"] = DBNull.Value;
        Row(wbs, W3).Delete();

        projects.SaveWBS(Guid.NewGuid(), wbs, null, null);

        Assert.Equal(new object[] { "new", DBNull.Value }, Db.Query("Select WPDescr, WPPrice From alcPMWP Where WPGID = @p0", added).Rows[0].ItemArray);
        Assert.Equal(P, Db.Scalar("Select ObjParentGID From alcTMTrees Where ObjGID = @p0", added));
        Assert.Equal(new object[] { "changed", 0.0 }, Db.Query("Select WPDescr, WPPrice From alcPMWP Where WPGID = @p0", W1).Rows[0].ItemArray);
        // The total of 2 asserts that W3 still has one row in alcPMWP and one in alcTMTrees after
        // the save.
        Assert.Equal(2L, Db.Scalar("Select (Select count(*) From alcPMWP Where WPGID = @p0) + (Select count(*) From alcTMTrees Where ObjGID = @p0)", W3));
    }

    [Fact]
    public void MovingLeftAndTheGroupParentFollowTheTree()
    {
        DataTable wbs = projects.LoadWBS(Guid.NewGuid(), null);

        // Only W3, whose parent W2 is itself a package, can move left; W2 sits directly under P,
        // W1 sits under the group, and an unknown GID gives false.
        Assert.True(projects.AllowMoveLeft(wbs, W3));
        Assert.False(projects.AllowMoveLeft(wbs, W2));
        Assert.False(projects.AllowMoveLeft(wbs, W1));
        Assert.False(projects.AllowMoveLeft(wbs, Guid.NewGuid()));
        Assert.Equal(G, projects.GetGroupParent(wbs));
        wbs.Rows.Remove(Row(wbs, G));
        // Without the group row the parent comes back as P's string rather than as a Guid, so the
        // expected value must be a string.
        Assert.Equal(P.ToString(), projects.GetGroupParent(wbs));
    }

    [Fact]
    public void MeasurementsTreeSumsTheOwnersMeasurements()
    {
        Measure(M1, O, 2, W1);
        Measure(M2, O, 3, W1);
        // The third measurement has another owner, so W1's Qnt is 2 + 3 = 5, and W2, which has no
        // measurements, gets DBNull.
        Measure(Guid.NewGuid(), Guid.NewGuid(), 10, W1);

        DataTable tree = projects.LoadWBSMeasurementsTree(Guid.NewGuid(), null);

        Assert.Equal(5.0, Row(tree, W1)["Qnt"]);
        Assert.Equal(DBNull.Value, Row(tree, W2)["Qnt"]);
        DataRow[] measurements = tree.Select(string.Format("ObjType = '00MM' and ObjParentGID = '{0}'", W1));
        Assert.Equal(Sorted(M1, M2), Ids(measurements, "MSRMNTGID"));
        // The extra 4 rows are the packages G, W1, W2 and W3.
        Assert.Equal(tree.Rows.Count, measurements.Length + 4);
        Assert.Equal("measurementvisible;qnt;wpdescr", string.Join(";", tree.Columns.Cast<DataColumn>().Where(c => !c.ReadOnly).Select(c => c.ColumnName.ToLower()).OrderBy(n => n)));

        // Passing a measurement GID returns just that measurement's row.
        DataRow single = projects.LoadWBSMeasurementsTree(Guid.NewGuid(), M1.ToString()).Rows.Cast<DataRow>().Single();
        Assert.Equal(new object[] { 2.0, W1 }, new[] { single["Qnt"], single["ObjParentGID"] });
    }

    [Fact]
    public void SavingMeasurementsRecomputesTheQuantitiesOfOldAndNewPackages()
    {
        Measure(M1, O, 2, W1);
        Measure(M2, O, 3, W1);
        Measure(Guid.NewGuid(), Guid.NewGuid(), 10, W2);
        Db.Exec("Insert Into alcPMQNTS Values (@p0, @p1, 99)", W1, Q);
        DataTable links = Db.Query("Select * From alcPMMeasurementWPs Where WPGID = @p0", W1);
        // M1 moves to W2 and M2's link is deleted, so W1's 99 is dropped and W2 gets 2, from M1
        // only, since the 10 belongs to another owner.
        links.Select(string.Format("MSRMNTGID = '{0}'", M1))[0]["WPGID"] = W2;
        links.Select(string.Format("MSRMNTGID = '{0}'", M2))[0].Delete();

        projects.SaveMeasurementWPs(Guid.NewGuid(), links, null, null);

        Assert.Equal("W2=2", Quantities());
        DataTable rebar = Db.Query("Select * From alcPMMsrmntRebarElements");
        // A rebar element of 7 for M1 on W2 raises W2 to 2 + 7 = 9; the two remaining links are
        // M1's and the other owner's.
        rebar.Rows.Add(Guid.NewGuid(), P, M1, W2, 7.0);
        projects.SaveMsrmntRebarElements(Guid.NewGuid(), rebar, null, null);
        Assert.Equal("W2=9", Quantities());
        Assert.Equal(2L, Db.Scalar("Select count(*) From alcPMMeasurementWPs"));
    }

    [Fact]
    public void QuantitiesStayWithoutOwnerOrColumnOrForASheetOwner()
    {
        Measure(M1, O, 2, W1);
        Db.Exec("Insert Into alcPMQNTS Values (@p0, @p1, 99)", W1, Q);
        // O becomes a tree node of type A104, the type DialogTests gives to Sheet C.
        Db.Tree(O, "A104", P, P, 9);
        // With only Q, with only O, and with both while O has type A104, each save moves the link
        // between W1 and W2, yet W1=99 stays, so none of the three recomputes quantities.
        foreach (string flags in new[] { "QntClmnGID=" + Q, "MSRMNTOwnerGID=" + O, Flags })
        {
            DataTable links = Db.Query("Select * From alcPMMeasurementWPs");
            links.Rows[0]["WPGID"] = links.Rows[0]["WPGID"].Equals(W1) ? W2 : W1;
            Opened(flags).SaveMeasurementWPs(Guid.NewGuid(), links, null, null);
            Assert.Equal("W1=99", Quantities());
        }
    }

    [Fact]
    public void ExportMeasurementsFillsTheTempTable()
    {
        // The test creates the table itself, and the TempTable flag gives the service its name.
        Db.Exec("Create Table tmpexport (MSRMNTGID uuid)");
        DataTable table = new DataTable();
        table.Columns.Add("MSRMNTGID", typeof(Guid));
        table.Rows.Add(M1);
        table.Rows.Add(M2);

        Opened("TempTable=tmpexport").ExportMeasurements(table);

        Assert.Equal(Sorted(M1, M2), Ids(Db.Query("Select * From tmpexport"), "MSRMNTGID"));
    }

    [Fact]
    public void LoadRTInfoReadsTheUsersRowsOfRefAndCode()
    {
        Guid user = Guid.NewGuid(), reference = Guid.NewGuid();
        // Of the four rows only the first matches this user, reference and code c; each of the
        // others differs in one of the three.
        Db.Exec("Insert Into alcRTInfo Values (@p0, @p1, 'c', 'mine'), (@p0, @p1, 'd', 'code'), (@p2, @p1, 'c', 'user'), (@p0, @p2, 'c', 'ref')",
                user, reference, Guid.NewGuid());

        Assert.Equal("mine", projects.LoadRTInfo(user, P, reference, "c").Rows.Cast<DataRow>().Single()["RTInfo"]);
    }
}
