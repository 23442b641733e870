/*
 * Checks the flags that Initialize copies into the global ilLIB.AppFlags from the spec's flag
 * string, and whether UserLogout removes the user's alcUserLogins row from alcInfo. The
 * constructor rebuilds the databases and inserts one login row for User, which Logins counts.
 */
using System;
using cxnHost;
using HostServices;
using ILStandardLIB;
using Xunit;

/// <summary>The application flags that Initialize sets, and the logout from alcInfo.</summary>
public class ManagementTests
{
    static readonly Guid User = Guid.NewGuid();

    public ManagementTests()
    {
        Db.Create();
        // ScalarIn serves for this insert because it is the only helper that takes a database
        // name.
        Db.ScalarIn("alcInfo", "Insert Into alcUserLogins (UserGID) Values (@p0)", User);
    }

    static cxnApplicationManagementHostServices Initialized(DatastoreSpec spec)
    {
        cxnApplicationManagementHostServices management = new cxnApplicationManagementHostServices(spec);
        management.Initialize();
        return management;
    }

    static long Logins()
    {
        return (long)Db.ScalarIn("alcInfo", "Select count(*) From alcUserLogins Where UserGID = @p0", User);
    }

    [Fact]
    public void RunFromCxnIsNotStandAloneAndKeepsTheLogin()
    {
        // RunFromCxn=1 gives a service that is not stand-alone, has login and is-alive checks
        // disabled, and uses Guid.Empty as UserGID.
        cxnApplicationManagementHostServices management = Initialized(Db.Spec("NoWPs=1;CalcInTrees=1;RunFromCxn=1"));

        ilAppFlags flags = ilLIB.AppFlags;
        Assert.Equal(new[] { false, true, false, true, true }, new[] { flags.EnableWPs, flags.CalcInTrees, flags.IsStandAlone, flags.DisableUserLogin, flags.DisableUserIsAlive });
        Assert.Equal(Guid.Empty.ToString(), flags.UserGID);
        Assert.True(flags.DisableNewProject && flags.DisableDeleteProject && flags.ShowWPCode && flags.ShowWPId && flags.DisableUsersEdit &&
                    flags.DisableExportProject && flags.DisableImportProject && !flags.ShowServerName);
        // This logout leaves the login row, so the count stays at 1.
        management.UserLogout();
        Assert.Equal(1L, Logins());
    }

    [Fact]
    public void StandAloneLogsTheUserOutOfAlcInfo()
    {
        DatastoreSpec spec = Db.Spec("UserGID=" + User);
        cxnApplicationManagementHostServices management = Initialized(spec);

        ilAppFlags flags = ilLIB.AppFlags;
        Assert.Equal(new[] { true, false, true, false, false }, new[] { flags.EnableWPs, flags.CalcInTrees, flags.IsStandAlone, flags.DisableUserLogin, flags.DisableUserIsAlive });
        Assert.Equal(User.ToString(), flags.UserGID);
        management.UserLogout();
        // A stand-alone logout deletes the row, and the spec's DBName is left unchanged.
        Assert.Equal(0L, Logins());
        Assert.Equal(Db.Name, spec.DBName);
    }
}
