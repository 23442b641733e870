// Test helpers: the databases recreated on the local PostgreSQL server, service specs, rows put in with
// parameters, and answers to the dialogs that a service opens.
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using cxnHost;
using HostServices;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// All helpers work on the one database named by Name, which is why the assembly attribute turns
/// off test parallelization.
/// </summary>
static class Db
{
    public const string Name = "cxntest";
    /// <summary>
    /// Each setting comes from the usual libpq environment variable when it is set, otherwise from
    /// a local default; Password also reaches psql through PGPASSWORD.
    /// </summary>
    static readonly string Server = Env("PGHOST", "localhost"), User = Env("PGUSER", "postgres"), Password = Env("PGPASSWORD", "postgres");

    static string Env(string name, string fallback)
    {
        return Environment.GetEnvironmentVariable(name) ?? fallback;
    }

    /// <summary>Recreates the projects database (as the other program leaves it) and alcInfo with stubs/cxn.sql.</summary>
    public static void Create()
    {
        // Clearing the Npgsql pools first keeps idle pooled connections from earlier tests from
        // staying attached to the database the script rebuilds.
        NpgsqlConnection.ClearAllPools();
        // psql runs quietly with -v db=cxntest, so the script can use the name as a variable;
        // cxn.sql is looked up next to the test binaries, and standard error is redirected so its
        // text becomes the assertion message.
        ProcessStartInfo psql = new ProcessStartInfo("psql", string.Format("-q -h {0} -U {1} -v db={2} -f \"{3}\"", Server, User, Name,
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cxn.sql"))) { UseShellExecute = false, RedirectStandardError = true };
        psql.EnvironmentVariables["PGPASSWORD"] = Password;
        using (Process process = Process.Start(psql))
        {
            // Standard error is read to the end before WaitForExit, so psql cannot block on a full
            // pipe while the test waits for it to exit.
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, error);
        }
    }

    /// <summary>A fresh database that the projects service has opened once, so every upgrade has run.</summary>
    public static void CreateUpgraded()
    {
        Create();
        // Reading Datastore is what opens the database, and DatabaseTests shows that the first
        // open runs every upgrade.
        Assert.NotNull(Projects(Spec("")).Datastore);
    }

    /// <summary>
    /// flags becomes ServiceSpecificFlags, a ';'-separated key=value string; services write values
    /// back into it, and Flag reads them.
    /// </summary>
    public static DatastoreSpec Spec(string flags, string dbName = Name)
    {
        return new DatastoreSpec { ServerName = Server, DBName = dbName, UserName = User, Password = Password, ServiceSpecificFlags = flags };
    }

    public static cxnProjectsHostServices Projects(DatastoreSpec spec)
    {
        return new cxnProjectsHostServices(spec);
    }

    static T Run<T>(string sql, object[] values, Func<NpgsqlCommand, T> work, string dbName = Name)
    {
        using (NpgsqlConnection con = new NpgsqlConnection(string.Format("Host={0};Username={1};Password={2};Database={3}", Server, User, Password, dbName)))
        using (NpgsqlCommand cmd = new NpgsqlCommand(sql, con))
        {
            con.Open();
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            return work(cmd);
        }
    }

    /// <summary>Runs sql with values as @p0, @p1, ...</summary>
    public static void Exec(string sql, params object[] values)
    {
        Run(sql, values, cmd => cmd.ExecuteNonQuery());
    }

    /// <summary>
    /// ScalarIn targets another database, such as alcInfo. Like Scalar, it returns the first column
    /// of the first row, so count(*) comes back as a long (the tests compare with 3L).
    /// </summary>
    public static object ScalarIn(string dbName, string sql, params object[] values)
    {
        return Run(sql, values, cmd => cmd.ExecuteScalar(), dbName);
    }

    public static DataTable Query(string sql, params object[] values)
    {
        // The adapter copies the rows into a DataTable, so the table stays usable after the
        // connection closes.
        return Run(sql, values, cmd => { DataTable table = new DataTable(); new NpgsqlDataAdapter(cmd).Fill(table); return table; });
    }

    public static object Scalar(string sql, params object[] values)
    {
        return Run(sql, values, cmd => cmd.ExecuteScalar());
    }

    public static void Tree(Guid gid, string type, Guid parent, Guid root, int pos)
    {
        // The six columns are the GID, type, parent, root and position, then a constant 1.
        Exec("Insert Into alcTMTrees Values (@p0, @p1, @p2, @p3, @p4, 1)", gid, type, parent, root, pos);
    }

    public static void Project(Guid gid, string code, string title)
    {
        // A project is a tree root of type A001 with parent Guid.Empty and itself as root, plus a
        // project row with an empty ProjXtraData.
        Tree(gid, "A001", Guid.Empty, gid, 1);
        Exec("Insert Into alcPMProjects (ProjGID, ProjCode, ProjTitle, ProjXtraData) Values (@p0, @p1, @p2, '')", gid, code, title);
    }

    public static string Flag(DatastoreSpec spec, string key)
    {
        // The key is looked up in the spec's flags with ';' as the separator; the tests use this
        // to read what a service wrote back, such as Module=A1.
        return ILStandardLIB.ilLIB.ReadToken(key, spec.ServiceSpecificFlags, ";");
    }
}

/// <summary>Answers the dialogs that a call opens, one step a dialog in the order they open.</summary>
static class Dialogs
{
    /// <summary>
    /// call runs on the test thread, and the 300 ms WinForms timer fires only while a modal dialog
    /// pumps messages; that is how the steps run during call. Each tick gives the next step to the
    /// last visible form not yet answered.
    /// </summary>
    public static T Answer<T>(Func<T> call, params Action<Form>[] steps)
    {
        Queue<Action<Form>> queue = new Queue<Action<Form>>(steps);
        List<Form> answered = new List<Form>();
        Exception error = null;
        using (Timer timer = new Timer { Interval = 300 })
        {
            timer.Tick += delegate
            {
                // The last open form is the one most recently shown, and answered forms are
                // skipped so that a form still closing is not handled twice.
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !answered.Contains(f));
                if (form == null || queue.Count == 0)
                    return;
                answered.Add(form);
                try
                {
                    queue.Dequeue()(form);
                }
                catch (Exception e)
                {
                    // Only the first failure is kept, and the form is cancelled so its modal loop
                    // ends and call returns instead of hanging.
                    error = error ?? e;
                    form.DialogResult = DialogResult.Cancel;
                }
            };
            timer.Start();
            T result = call();
            // The failure is rethrown only after call has returned; Assert.Empty then fails if any
            // expected dialog never opened.
            if (error != null)
                throw new Exception("A dialog step failed", error);
            Assert.Empty(queue);
            return result;
        }
    }

    public static T Find<T>(Form form, string name) where T : Control
    {
        // Find searches nested controls, and Single fails unless exactly one control has that
        // name.
        return (T)form.Controls.Find(name, true).Single();
    }
}
