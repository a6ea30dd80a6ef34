using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Xunit;

// The tests rewrite appsettings.json and redirect Console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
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
            Assembly.Load("Program").EntryPoint.Invoke(null, new object[] { new string[0] });
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    [Fact]
    public void ConfigurationCheckStopsBeforeAnyWork()
    {
        // The connection string points at a closed port: any database work would print an error.
        string output = RunProgram("", "lab", "lab", "Server=127.0.0.1,1;Database=Lab;Encrypt=false");

        Assert.Equal("Please configure the endpoint, username, password, and database connection string in appsettings.json." + Environment.NewLine, output);
    }
}
