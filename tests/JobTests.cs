using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

// The tests rewrite appsettings.json and redirect Console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    const string Password = "secret";

    // Writes appsettings.json where the program looks for it (beside the built program), runs the
    // program's own entry point and returns what it printed.
    static string RunProgram(string endpoint, string username, string password, string connectionString)
    {
        var settings = new
        {
            Endpoint = endpoint,
            Credentials = new { Username = username, Password = password },
            Database = new { ConnectionString = connectionString }
        };
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), JsonSerializer.Serialize(settings));

        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            // The program is loaded by assembly name and given no arguments, so appsettings.json
            // is its only input; an exception it throws reaches the test wrapped in a
            // TargetInvocationException, after the finally block has restored Console.
            Assembly.Load("Program").EntryPoint.Invoke(null, new object[] { new string[0] });
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    // Makes a fresh data folder with the sample catalog, the working directory, and starts both
    // stand-ins on free loopback ports. Returns the folder, the endpoint and a connection string
    // without a catalog.
    static (string folder, string endpoint, string server) StartLab()
    {
        string folder = Path.Combine(Path.GetTempPath(), "lab-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The working directory is the data folder, which is why the validation test finds
        // Validation_Download.pdf there.
        Environment.CurrentDirectory = folder;
        using (var catalog = new SqliteConnection("Data Source=" + Path.Combine(folder, "Lab.mdf")))
        using (var command = catalog.CreateCommand())
        {
            catalog.Open();
            command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Lab.sql"));
            command.ExecuteNonQuery();
        }

        int sqlPort = FreePort();
        int webPort = FreePort();
        string endpoint = $"http://127.0.0.1:{webPort}/";
        Start("SqlServer", sqlPort, folder, sqlPort.ToString());
        Start("LabWeb", webPort, endpoint, "lab", Password);
        return (folder, endpoint, $"Server=127.0.0.1,{sqlPort};User Id=sa;Password=sa;Encrypt=false;");
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Each start loads its own copy of the stand-in, so that no static state is shared between
    // tests, and waits until it accepts connections.
    static void Start(string name, int port, params string[] args)
    {
        Assembly standIn = new AssemblyLoadContext(null).LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name + ".dll"));
        // The thread is a background thread so that the endless accept loop does not keep the test
        // host alive.
        new Thread(() => standIn.EntryPoint.Invoke(null, new object[] { args })) { IsBackground = true }.Start();
        // Connection attempts repeat every 100 ms; on the hundredth failure the filter no longer
        // matches, and the SocketException fails the test after roughly ten seconds.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return;
                }
            }
            catch (SocketException) when (attempt < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Opens a new connection for each call and returns every row as an object array; for a
    /// statement with no result set, such as the UPDATE below, the list is empty.
    /// </summary>
    static List<object[]> Query(string connectionString, string sql)
    {
        var rows = new List<object[]>();
        using (var connection = new SqlConnection(connectionString))
        {
            connection.Open();
            using (var command = new SqlCommand(sql, connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
        }
        return rows;
    }

    [Fact]
    public void ConfigurationCheckStopsBeforeAnyWork()
    {
        // The connection string points at a closed port: any database work would print an error.
        string output = RunProgram("", "lab", "lab", "Server=127.0.0.1,1;Database=Lab;Encrypt=false");

        // An equality check rather than Contains proves that nothing else was printed, so no
        // connection to the closed port was attempted.
        Assert.Equal("Please configure the endpoint, username, password, and database connection string in appsettings.json." + Environment.NewLine, output);
    }

    [Fact]
    public void ExportStoresEachValidatedRequestOnceAndARerunReplacesIt()
    {
        var (folder, endpoint, server) = StartLab();

        string first = RunProgram(endpoint, "lab", Password, server + "Database=Lab");
        Assert.Contains("'pdfExported' column added successfully.", first);
        Assert.True(File.Exists(Path.Combine(folder, "Lab_PDFS.mdf")));
        AssertExported(server);

        // Exported requests are flagged and skipped; one whose flag is reset is exported again.
        Query(server + "Database=Lab", "UPDATE l_requests SET pdfExported = 0 WHERE id = 2");
        string second = RunProgram(endpoint, "lab", Password, server + "Database=Lab");
        Assert.Contains("'pdfExported' column already exists in 'l_requests' table.", second);
        Assert.Contains("RequestID 2 processed", second);
        Assert.DoesNotContain("RequestID 1 processed", second);
        AssertExported(server);
    }

    static void AssertExported(string server)
    {
        var rows = Query(server + "Database=Lab_PDFS", @"
            SELECT e.Id, e.ReceptionNoteID, e.LastName, e.FirstName, e.BirthDate, e.Sex, e.ContractName, e.RequestDate, f.FileName, f.FileContent
            FROM ExportedRequests e JOIN PdfFiles f ON f.Id = e.PdfFileId ORDER BY e.Id");

        // Request 3 is not validated; request 4 has no reception note, so no contract or date.
        Assert.Equal(new object[] { 1, 10, "Popescu", "Ana", new DateTime(1980, 5, 12), false, "CAS Bucuresti", new DateTime(2026, 11, 2, 8, 30, 0), "Report_1.pdf" }, rows[0].Take(9));
        Assert.Equal(new object[] { 2, 20, "Ionescu", "Mihai", new DateTime(1975, 11, 3), true, "Private", new DateTime(2026, 11, 3, 9, 15, 0), "Report_2.pdf" }, rows[1].Take(9));
        Assert.Equal(new object[] { 4, DBNull.Value, "Georgescu", "Elena", new DateTime(1992, 2, 28), false, DBNull.Value, DBNull.Value, "Report_4.pdf" }, rows[2].Take(9));
        Assert.Equal(3, rows.Count);
        foreach (object[] row in rows)
        {
            string pdf = Encoding.ASCII.GetString((byte[])row[9]);
            Assert.StartsWith("%PDF", pdf);
            // The closing parenthesis makes the match exact: "RequestID 1)" does not occur in the
            // report for request 10, which reads "RequestID 10)".
            Assert.Contains($"RequestID {row[0]})", pdf);
        }
        // Earlier copies are deleted, not left beside the new ones.
        Assert.Equal(3, Query(server + "Database=Lab_PDFS", "SELECT COUNT(*) FROM PdfFiles")[0][0]);
    }

    [Fact]
    public void ValidationDownloadWritesTheFirstStoredPdfAfterTheFirstOnly()
    {
        var (folder, endpoint, server) = StartLab();

        string output = RunProgram(endpoint, "lab", Password, server + "Database=Lab");

        int validation = output.IndexOf("Performing validation download...");
        // The validation line must sit between the lines for requests 1 and 2, so the download
        // happens right after the first export.
        Assert.InRange(validation, output.IndexOf("RequestID 1 processed"), output.IndexOf("RequestID 2 processed"));
        // IndexOf equals LastIndexOf only when the line occurs once.
        Assert.Equal(validation, output.LastIndexOf("Performing validation download..."));
        byte[] firstPdf = (byte[])Query(server + "Database=Lab_PDFS", "SELECT FileContent FROM PdfFiles WHERE FileName = 'Report_1.pdf'")[0][0];
        Assert.Equal(firstPdf, File.ReadAllBytes(Path.Combine(folder, "Validation_Download.pdf")));
    }

    [Fact]
    public void RefusedLoginAndMissingCatalogStopTheRun()
    {
        var (_, endpoint, server) = StartLab();

        string refused = RunProgram(endpoint, "lab", "wrong", server + "Database=Lab");
        Assert.Contains("Login failed. Please check your credentials.", refused);
        // Both counts are summed in one query, so a result of 0 means neither table gained a row
        // after the refused web login.
        Assert.Equal(0, Query(server + "Database=Lab_PDFS", "SELECT (SELECT COUNT(*) FROM PdfFiles) + (SELECT COUNT(*) FROM ExportedRequests)")[0][0]);

        string noCatalog = RunProgram(endpoint, "lab", Password, server);
        // Without Database= in the connection string, the program reports an empty database name.
        Assert.Contains("Could not determine the file path for the database ''.", noCatalog);
    }
}
