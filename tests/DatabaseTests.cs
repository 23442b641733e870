/*
 * Checks what opening the projects and library services does to a database that Db.Create has just
 * rebuilt. The constructor rebuilds it before every fact, so each fact starts from the same
 * schema. The first fact seeds rows that the upgrades must rewrite, opens the service twice and
 * compares schema and data after each open. The other facts set up a state that the open must
 * refuse and check the exception type it throws.
 */
using System;
using System.Data;
using System.Linq;
using cxnHost;
using ILStandardLIB;
using Xunit;

/// <summary>Opening the projects and library databases: the upgrades of CheckDB and the refusals.</summary>
public class DatabaseTests
{
    /// <summary>
    /// M1 is linked to WP, which has a tree row; M2 is linked to Orphan, which has none.
    /// </summary>
    static readonly Guid Proj = Guid.NewGuid(), WP = Guid.NewGuid(), Orphan = Guid.NewGuid(), M1 = Guid.NewGuid(), M2 = Guid.NewGuid();
    static readonly Guid Drawing = Guid.NewGuid(), BlankDrawing = Guid.NewGuid();

    public DatabaseTests()
    {
        // xUnit builds a new instance for each fact, so this rebuild keeps one fact's upgrades
        // from leaking into the next.
        Db.Create();
    }

    [Fact]
    public void FirstOpenRunsEveryUpgradeAndTheSecondNone()
    {
        Db.Project(Proj, "P1", "Project");
        Db.Tree(WP, "A202", Proj, Proj, 1);
        Db.Exec("Insert Into alcPMMeasurementWPs Values (@p0, @p1), (@p2, @p3)", M1, WP, M2, Orphan);
        Db.Exec("Insert Into alcPMDrawings Values (@p0, @p1, @p0), (@p2, @p1, @p3)", Drawing, Proj, BlankDrawing, Guid.Empty);
        ilLIB.ApplicationGlobalObject.SplitDrawings = true;

        Assert.NotNull(Db.Projects(Db.Spec("")).Datastore);

        Assert.False(ilLIB.ApplicationGlobalObject.SplitDrawings);
        Assert.Equal(2, Db.Scalar("Select DBVersionEXN From alcDBStatus"));
        Assert.Equal("1.008", Db.Scalar("Select exnDBVersion From alcDBStatus"));
        DataTable links = Db.Query("Select * From alcPMMeasurementWPs");
        Assert.Equal(new object[] { M1, WP, Proj }, links.Rows.Cast<DataRow>().Single().ItemArray);
        // After the upgrade each of the two constraints covers three columns.
        Assert.Equal(3L, Db.Scalar("Select count(*) From information_schema.key_column_usage Where constraint_name = 'alcpmmeasurementwps_i00'"));
        Assert.Equal(3L, Db.Scalar("Select count(*) From information_schema.key_column_usage Where constraint_name = 'alcpmmeasurementwps_i01'"));
        Assert.Equal(1, Db.Scalar("Select DRNGOperationMode From alcPMDrawings Where DRNGGID = @p0", Drawing));
        Assert.Equal(0, Db.Scalar("Select DRNGOperationMode From alcPMDrawings Where DRNGGID = @p0", BlankDrawing));
        Assert.Equal(2L, Db.Scalar("Select count(*) From information_schema.columns Where column_name in ('miparamsused', 'msrmntstrcrlelmntlibid')"));
        Assert.Equal(5L, Db.Scalar("Select count(*) From information_schema.tables Where table_name in " +
                                   "('alcpmfolders', 'alctmtreesex', 'alcpmmsrmntparams', 'alcpmmsrmntformulae', 'alcpmmsrmntrebarelements')"));
        Assert.Equal(Proj, Db.Scalar("Select FldrProjId From alcPMFolders"));

        // The drawings are reset to 0 and the flag to true, so the second open can show it changes
        // neither: no upgrade reruns and alcPMFolders still holds one row.
        Db.Exec("Update alcPMDrawings Set DRNGOperationMode = 0");
        ilLIB.ApplicationGlobalObject.SplitDrawings = true;
        Assert.NotNull(Db.Projects(Db.Spec("")).Datastore);
        Assert.True(ilLIB.ApplicationGlobalObject.SplitDrawings);
        Assert.Equal(0L, Db.Scalar("Select count(*) From alcPMDrawings Where DRNGOperationMode <> 0"));
        Assert.Equal(1L, Db.Scalar("Select count(*) From alcPMFolders"));
        Assert.Equal("1.008", Db.Scalar("Select exnDBVersion From alcDBStatus"));
    }

    [Fact]
    public void AnOlderDatabaseVersionIsRefused()
    {
        Db.Exec("Update alcDBStatus Set DBVersion = '1.183'");
        // A DBVersion of 1.183 is refused, and the message names the version it found.
        ApplicationException e = Assert.Throws<ApplicationException>(() => Db.Projects(Db.Spec("")).Datastore);
        Assert.Contains("1.183", e.Message);
    }

    [Fact]
    public void AMissingProjectsDatabaseIsRefused()
    {
        Assert.Throws<InvalidOperationException>(() => Db.Projects(Db.Spec("", "cxnmissing")).Datastore);
    }

    [Fact]
    public void LibraryOpensOnlyAnExistingDatabase()
    {
        cxnLibHostServices library = new cxnLibHostServices(Db.Spec(""));
        // Reading Datastore twice returns the same instance, so the store is kept after the first
        // read.
        Assert.Same(library.Datastore, library.Datastore);

        Assert.Throws<ApplicationException>(() => new cxnLibHostServices(Db.Spec("", "cxnmissing")).Datastore);
    }
}
