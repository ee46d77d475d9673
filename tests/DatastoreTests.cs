using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;
using Jobs = InstallerDatabaseFunctions.InstallerDatabaseFunctions;

// Starts the SQL Server stand-in for the named instance the code uses, with the sa password the
// code holds and an empty data folder.
public sealed class SqlServerInstance : IDisposable
{
    public readonly string DataFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly Process Server;

    public SqlServerInstance()
    {
        string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServerStandIn.exe");
        Server = Process.Start(new ProcessStartInfo("mono", String.Format("\"{0}\" {1} \"{2}\" \"{3}\"", program, Jobs.SQLINSTANCENAME, Jobs.SAPASSWORD, DataFolder))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        Server.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        Server.Kill();
        Server.WaitForExit();
    }
}

public class DatastoreTests : IClassFixture<SqlServerInstance>
{
    const string MariaDb = "Host=localhost;User Id=installer;Password=installer";
    readonly SqlServerInstance Instance;
    readonly string SqlServer = String.Format(@"Data Source=localhost\{0};User ID=sa;Password={1}", Jobs.SQLINSTANCENAME, Jobs.SAPASSWORD);

    public DatastoreTests(SqlServerInstance instance)
    {
        Instance = instance;
    }

    static Tuple<string, string> Test(string datastoreType, string connectionString)
    {
        // The job returns 0 whether or not the connection works; only the box's text and icon tell
        // the outcomes apart.
        return Helpers.MessageBoxOf(() => Assert.Equal(0, Jobs.TestDataStoreConnectionVariant(datastoreType, connectionString)));
    }

    static Tuple<string, string> Result(string connectionString, string outcome, string icon)
    {
        return Tuple.Create(connectionString + "\n\n" + outcome + "         ", icon);
    }

    [Fact]
    public void CreateDefaultDatabaseCreatesItOnceThenLogsTheServerError()
    {
        var start = DateTime.Now;
        Assert.Equal(1, Jobs.CreateDefaultDatabase());
        Assert.True(Directory.Exists(Path.Combine(Instance.DataFolder, Jobs.DATABASENAME)));

        Assert.Equal(1, Jobs.CreateDefaultDatabase());
        Assert.Contains(Helpers.EventLogMessagesSince(start), message => message.Contains("Database '" + Jobs.DATABASENAME + "' already exists."));
    }

    [Fact]
    public void SqlServerConnectionSucceedsAndFailsOnAWrongPassword()
    {
        Assert.Equal(Result(SqlServer, "Connection successful.", "Information"), Test("SqlServer", SqlServer));

        string wrong = SqlServer + "x";
        Assert.Equal(Result(wrong, "Connection failed.", "Error"), Test("SqlServer", wrong));
    }

    [Fact]
    public void MySqlConnectionToMariaDbSucceeds()
    {
        Assert.Equal(Result(MariaDb, "Connection successful.", "Information"), Test("MySql", MariaDb));
    }

    [Fact]
    public void OracleConnectionSucceedsOnlyWhileTheListenerRuns()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string oracle = String.Format("Data Source=localhost:{0}/ORCL;User Id=system;Password=manager", ((IPEndPoint)listener.LocalEndpoint).Port);
        Assert.Equal(Result(oracle, "Connection successful.", "Information"), Test("Oracle", oracle));

        listener.Stop();
        Assert.Equal(Result(oracle, "Connection failed.", "Error"), Test("Oracle", oracle));
    }

    [Fact]
    public void OleDbCannotBeCreatedUnderMonoAndIsLogged()
    {
        var start = DateTime.Now;
        const string oleDb = "Provider=SQLOLEDB;Data Source=db1";
        Assert.Equal(Result(oleDb, "Connection creation failed.", "Error"), Test("OleDb", oleDb));
        Assert.Contains(Helpers.EventLogMessagesSince(start), message => message.StartsWith("Testing connection string: Creating connection"));
    }

    [Fact]
    public void AnUnknownDatastoreTypeFailsToConnect()
    {
        // The type is matched by exact spelling: lowercase sqlserver counts as unknown even with a
        // working connection string.
        Assert.Equal(Result(SqlServer, "Connection failed.", "Error"), Test("sqlserver", SqlServer));
    }
}
