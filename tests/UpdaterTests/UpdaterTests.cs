/*
 * Builds each case in a fresh UpdaterFolder, with a SqlServerStandIn when a database is needed:
 * backup.sys holds the connection string, the metadata lists packages by script number and
 * Update/pkgN holds each package's scripts and files. After Run the checks read the SQLite file
 * and the folder, ending with AssertFinished.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test runs the updater to its end and checks what the run shows.
public class UpdaterTests
{
    const string MetaData = "Update/_MetaData.xml";

    /// <summary>
    /// One MetaRecord per number, e.g. Records(1, 2) lists pkg1.zip with script 1 and pkg2.zip with
    /// script 2.
    /// </summary>
    static string Records(params int[] numbers)
    {
        string xml = "<MetaData>";
        foreach (int n in numbers) xml += $"<MetaRecord><fPath>pkg{n}.zip</fPath><number_script>{n}</number_script></MetaRecord>";
        return xml + "</MetaData>";
    }

    static void AssertFinished(UpdaterFolder folder, bool backedUp)
    {
        // A finished run leaves args.txt holding just "-update" and a newline, removes the
        // updater's exe and the Update folder, and leaves newsiktsoftwareUpdaterRes.exe only when
        // backedUp says so.
        Assert.Equal("-update\n", File.ReadAllText(folder.In("args.txt")));
        Assert.False(File.Exists(folder.In("newsiktsoftwareUpdater.exe")));
        Assert.Equal(backedUp, File.Exists(folder.In("newsiktsoftwareUpdaterRes.exe")));
        Assert.False(Directory.Exists(folder.In("Update")));
    }

    [Fact]
    public void WithoutMetaDataClosesTheServerProcessAndStartsTheMainProgram()
    {
        using (var folder = new UpdaterFolder())
        {
            // A copy of sleep named elvetroUpdater, running for 600 seconds, is the server process
            // the updater must close within 5 seconds of its run.
            File.Copy("/bin/sleep", folder.In("elvetroUpdater"));
            using (Process server = Process.Start(folder.In("elvetroUpdater"), "600"))
            {
                try
                {
                    Assert.Equal(0, folder.Run());
                    Assert.True(server.WaitForExit(5000));
                }
                finally { if (!server.HasExited) server.Kill(); }
            }
            AssertFinished(folder, backedUp: false);
        }
    }

    [Fact]
    public void RunsPendingScriptsOnceAndInstallsThePackagesFiles()
    {
        using (var db = new SqlServerStandIn())
        using (var folder = new UpdaterFolder())
        {
            db.Query("INSERT INTO sys_upd (id_upd_script) VALUES (1), (1)"); // the highest number counts, not the rows
            folder.Write("backup.sys", db.ConnectionString);
            folder.Write(MetaData, Records(1, 2, 3));
            folder.Write("Update/pkg1/1.sql", "CREATE TABLE t1 (x INTEGER);");
            folder.Write("Update/pkg2/2.sql", "CREATE TABLE t2 (x INTEGER);\nINSERT INTO t2 VALUES (2);");
            folder.Write("Update/pkg2/pkg2-readme.txt", "readme of 2");
            folder.Write("Update/pkg2/pkg2-sub/lib.txt", "lib of 2");
            folder.Write("Update/pkg2/pkg2-sub/2sub.sql", "CREATE TABLE t2sub (x INTEGER);");
            folder.Write("Update/pkg3/3.sql", "CREATE TABLE t3 (x INTEGER); INSERT INTO t3 VALUES (3);");

            Assert.Equal(0, folder.Run());

            // LIKE 't_' matches t plus one character: t1 is absent because script 1 does not
            // exceed the recorded highest number 1, and t2sub is checked separately below.
            Assert.Equal("t2,t3", db.Query("SELECT name FROM sqlite_master WHERE name LIKE 't_' ORDER BY name"));
            Assert.Equal("2", db.Query("SELECT x FROM t2"));
            Assert.Equal("3", db.Query("SELECT x FROM t3"));
            Assert.Equal("t2sub", db.Query("SELECT name FROM sqlite_master WHERE name = 't2sub'"));
            // The seeded rows stay and packages 2 and 3 are recorded once each, although pkg2
            // holds two scripts.
            Assert.Equal("1,1,2,3", db.Query("SELECT id_upd_script FROM sys_upd ORDER BY id"));
            // Package files land in the updater folder keeping their subfolders, without .sql
            // files, and nothing under the filesystem root.
            Assert.Equal("readme of 2", File.ReadAllText(folder.In("pkg2-readme.txt")));
            Assert.Equal("lib of 2", File.ReadAllText(folder.In("pkg2-sub/lib.txt")));
            Assert.False(File.Exists(folder.In("pkg2-sub/2sub.sql")));
            Assert.False(File.Exists("/pkg2-readme.txt") || Directory.Exists("/pkg2-sub"));
            AssertFinished(folder, backedUp: true);
        }
    }

    [Fact]
    public void AFailingScriptIsRolledBackAndStopsTheUpdate()
    {
        using (var db = new SqlServerStandIn())
        using (var folder = new UpdaterFolder())
        {
            folder.Write("backup.sys", db.ConnectionString);
            folder.Write(MetaData, Records(1, 2));
            // Script 1 fails on its second statement, so its CREATE TABLE must be rolled back and
            // package 2 never runs.
            folder.Write("Update/pkg1/1.sql", "CREATE TABLE t1 (x INTEGER);\nINSERT INTO missing VALUES (1);");
            folder.Write("Update/pkg1/pkg1-readme.txt", "readme of 1");
            folder.Write("Update/pkg2/2.sql", "CREATE TABLE t2 (x INTEGER);");

            Assert.Equal(0, folder.Run());

            Assert.Equal("", db.Query("SELECT name FROM sqlite_master WHERE name LIKE 't_'"));
            Assert.Equal("", db.Query("SELECT id_upd_script FROM sys_upd"));
            Assert.False(File.Exists(folder.In("pkg1-readme.txt")));
            AssertFinished(folder, backedUp: false);
        }
    }

    [Fact]
    public void WithoutTheDatabaseNothingIsCopied()
    {
        using (var folder = new UpdaterFolder())
        {
            // A free port with nothing listening and a 1-second timeout make the connection fail;
            // the run must still exit with 0 and copy nothing.
            folder.Write("backup.sys", $"Data Source=127.0.0.1,{UpdaterFolder.FreePort()};User ID=sa;Password=sa;Connect Timeout=1");
            folder.Write(MetaData, Records(1));
            folder.Write("Update/pkg1/1.sql", "CREATE TABLE t1 (x INTEGER);");
            folder.Write("Update/pkg1/pkg1-readme.txt", "readme of 1");

            Assert.Equal(0, folder.Run());

            Assert.False(File.Exists(folder.In("pkg1-readme.txt")));
            AssertFinished(folder, backedUp: false);
        }
    }
}
