// The host's part, as the host program that loads cxnHost does it: creates the three services, selects and opens a
// project, prints its WBS and measurements, and logs out.
// Usage: example.exe [server] [database] [service flags]; user and password from PGUSER and PGPASSWORD.
using System;
using System.Data;
using System.Linq;
using cxnHost;
using HostServices;

static class Program
{
    static DatastoreSpec Spec(string[] args)
    {
        return new DatastoreSpec
        {
            ServerName = args.Length > 0 ? args[0] : "localhost",
            DBName = args.Length > 1 ? args[1] : "cxn",
            ServiceSpecificFlags = args.Length > 2 ? args[2] : "",
            UserName = Environment.GetEnvironmentVariable("PGUSER") ?? "postgres",
            Password = Environment.GetEnvironmentVariable("PGPASSWORD") ?? "postgres"
        };
    }

    static void Print(DataTable table)
    {
        Console.WriteLine("{0}: {1} rows", table.TableName, table.Rows.Count);
        Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
        foreach (DataRow row in table.Rows)
            Console.WriteLine(string.Join("\t", row.ItemArray));
    }

    [STAThread]
    static void Main(string[] args)
    {
        cxnApplicationManagementHostServices management = new cxnApplicationManagementHostServices(Spec(args));
        cxnLibHostServices library = new cxnLibHostServices(Spec(args));
        cxnProjectsHostServices projects = new cxnProjectsHostServices(Spec(args));

        management.Initialize();
        Console.WriteLine("Library opened: {0}", library.Datastore != null);
        Guid projGID = projects.SelectProject(Guid.NewGuid());
        if (projGID == Guid.Empty)
            Console.WriteLine("No project selected");
        else
        {
            projects.InitProject(Guid.NewGuid(), projGID);
            Print(projects.LoadWBS(Guid.NewGuid(), null));
            Print(projects.LoadWBSMeasurementsTree(Guid.NewGuid(), null));
        }
        management.UserLogout();
    }
}
