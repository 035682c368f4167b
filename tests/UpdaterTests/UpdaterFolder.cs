/*
 * Copies the updater's build output and main-program.sh into a fresh temporary folder, runs the
 * updater there under Mono and deletes the folder on Dispose. SqlServerStandIn starts the SQL
 * Server imitation as its own process on a free loopback port and reads its SQLite file directly.
 * Both locate build output through Root and Configuration, worked out once from the test
 * assembly's location.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

// The updater's build output in a folder of its own, with the main program's stand-in beside it,
// run as its users run it: `MONO_IOMAP=all mono newsiktsoftwareUpdater.exe` (under the tests' Xvfb).
class UpdaterFolder : IDisposable
{
    /// <summary>
    /// The folder above the test assembly's, e.g. Debug for bin/Debug/net10.0, so the updater and
    /// the server are taken from the same configuration.
    /// </summary>
    public static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
    public static readonly string Root = FindRoot();
    public readonly string Path = Directory.CreateTempSubdirectory("updater").FullName;

    public UpdaterFolder()
    {
        foreach (string file in Directory.GetFiles(System.IO.Path.Combine(Root, "src", "bin", Configuration, "net48")))
            File.Copy(file, In(System.IO.Path.GetFileName(file)));
        // The script is copied under the main program's exe name, beside the updater.
        File.Copy(System.IO.Path.Combine(Root, "stubs", "main-program.sh"), In("newsiktsoftware.exe"));
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(System.IO.Path.Combine(dir.FullName, "src", "newsiktsoftwareUpdater.csproj"))) dir = dir.Parent;
        return dir.FullName;
    }

    public string In(string relative) => System.IO.Path.Combine(Path, relative);

    public void Write(string relative, string content)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(In(relative)));
        File.WriteAllText(In(relative), content);
    }

    public int Run()
    {
        var info = new ProcessStartInfo("mono", "newsiktsoftwareUpdater.exe") { WorkingDirectory = Path };
        info.Environment["MONO_IOMAP"] = "all";
        using (Process updater = Process.Start(info))
        {
            // Waits at most two minutes; a hung updater is killed and the test fails with a
            // timeout instead of blocking.
            if (!updater.WaitForExit(120000)) { updater.Kill(); throw new TimeoutException("the updater did not end"); }
            return updater.ExitCode;
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick an unused port; the listener is stopped before returning so
        // the server process can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose() => Directory.Delete(Path, true);
}

// The SQL Server stand-in of stubs/SqlServer on a free port, with the shipped schema, on a SQLite file.
class SqlServerStandIn : IDisposable
{
    public readonly string DatabaseFile = System.IO.Path.GetTempFileName();
    public readonly int Port = UpdaterFolder.FreePort();
    readonly Process server;

    public SqlServerStandIn()
    {
        string root = UpdaterFolder.Root;
        server = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { System.IO.Path.Combine(root, "stubs", "SqlServer", "bin", UpdaterFolder.Configuration, "net10.0", "SqlServer.dll"),
                Port.ToString(), DatabaseFile, System.IO.Path.Combine(root, "src", "sys_upd.sql") },
            RedirectStandardOutput = true,
        });
        // Blocks until the first output line, which Main prints only after loading the schema and
        // starting to listen, so the updater never connects too early.
        if (!server.StandardOutput.ReadLine().StartsWith("Listening")) throw new InvalidOperationException("the stand-in did not start");
    }

    /// <summary>
    /// The server ignores the catalog and credentials; only address and port matter.
    /// </summary>
    public string ConnectionString => $"Data Source=127.0.0.1,{Port};Initial Catalog=updater;User ID=sa;Password=sa";

    public string Query(string sql)
    {
        using (var db = new SqliteConnection("Data Source=" + DatabaseFile + ";Pooling=False"))
        {
            db.Open();
            var rows = new System.Collections.Generic.List<string>();
            using (SqliteDataReader reader = new SqliteCommand(sql, db).ExecuteReader())
                while (reader.Read()) rows.Add(reader.GetValue(0).ToString());
            return string.Join(",", rows);
        }
    }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
        File.Delete(DatabaseFile);
    }
}
