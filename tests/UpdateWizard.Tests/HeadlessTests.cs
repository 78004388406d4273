/*
 * Runs the program's Main through Pkg.Run with the --apply-headless and --rollback-headless
 * switches, then checks the exit code, the printed text and the files on disk. Every test starts
 * from a fresh 9.1 target made by Pkg.Target and, where it applies, a 9.2 package made by
 * Pkg.Package. A successful apply prints "APPLIED v9.2 files=2 backup=<folder>", and the tests
 * read the backup folder from that line. Rollback is only tested after an apply in the same
 * target, because that apply is what leaves the backup for rollback to restore.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>The two headless switches, as Main runs them.</summary>
public class HeadlessTests
{
    [Fact]
    public void ApplyFromFileWritesPayloadDeletesBacksUpAndRefreshesSums()
    {
        string target = Pkg.Target();
        string output;
        // The package replaces src/core.py, adds src/extras.py and deletes src/legacy.py, so
        // files=2 counts the two payload entries and leaves out the deletion.
        Assert.Equal(0, Pkg.Run(out output, "--apply-headless", Pkg.Package(Pkg.Manifest()), target));

        Assert.Matches(@"^APPLIED v9\.2 files=2 backup=", output);
        Assert.Equal(Pkg.NewCore, File.ReadAllText(Path.Combine(target, "src", "core.py")));
        Assert.Equal(Pkg.Extras, File.ReadAllText(Path.Combine(target, "src", "extras.py")));
        Assert.False(File.Exists(Path.Combine(target, "src", "legacy.py")));
        Assert.Equal("9.2\n", File.ReadAllText(Path.Combine(target, "version.txt")));

        // The output starts with "APPLIED", so Trim removes nothing at the front and the IndexOf
        // taken on the untrimmed text still lines up. The 7 skips the length of "backup=", and the
        // rest of the line is the backup folder.
        string backup = output.Trim().Substring(output.IndexOf("backup=") + 7);
        Assert.True(File.Exists(Path.Combine(backup, "backup_meta.json")));
        // The backup keeps the old copies under files/ with their relative paths. It holds both
        // the replaced file and the deleted one, which is what rollback restores from.
        Assert.Equal("old core\n", File.ReadAllText(Path.Combine(backup, "files", "src", "core.py")));
        Assert.Equal("legacy\n", File.ReadAllText(Path.Combine(backup, "files", "src", "legacy.py")));

        // Pkg.Target writes an empty SHA256SUMS.txt, so apply has to rewrite it. Each line is the
        // lowercase hash, two spaces, the forward-slash path and "\n". Nothing under backups/ may
        // be listed.
        string sums = File.ReadAllText(Path.Combine(target, "SHA256SUMS.txt"));
        Assert.Contains(Pkg.Sha(Pkg.Extras) + "  src/extras.py\n", sums);
        Assert.DoesNotContain("backups/", sums);
    }

    [Fact]
    public void ApplyFromUrlDownloadsFromLoopback()
    {
        byte[] data = File.ReadAllBytes(Pkg.Package(Pkg.Manifest()));
        // Binding port 0 makes the OS choose a free loopback port. The listener is stopped again
        // at once, so that HttpListener can take the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using (var http = new HttpListener())
        {
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            // Only one request is accepted. The callback answers with the package bytes and their
            // length whatever path was asked for, so the "/sample.update" in the URL is never
            // checked.
            http.BeginGetContext(ar =>
            {
                HttpListenerContext ctx = http.EndGetContext(ar);
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }, null);

            // Without SHA256SUMS.txt in the target, none is written.
            string target = Pkg.Target();
            File.Delete(Path.Combine(target, "SHA256SUMS.txt"));
            string output;
            Assert.Equal(0, Pkg.Run(out output, "--apply-headless", "http://127.0.0.1:" + port + "/sample.update", target));

            Assert.StartsWith("APPLIED v9.2 files=2", output);
            Assert.Equal(Pkg.NewCore, File.ReadAllText(Path.Combine(target, "src", "core.py")));
            Assert.False(File.Exists(Path.Combine(target, "SHA256SUMS.txt")));
        }
    }

    [Fact]
    public void RollbackRestoresTheLastUpdateAndFailsWithoutBackup()
    {
        string target = Pkg.Target();
        string output;
        // This apply only creates the backup that rollback needs, so its exit code is not checked
        // here.
        Pkg.Run(out output, "--apply-headless", Pkg.Package(Pkg.Manifest()), target);
        string backup = output.Trim().Substring(output.IndexOf("backup=") + 7);

        Assert.Equal(0, Pkg.Run(out output, "--rollback-headless", target));
        Assert.Equal("ROLLED_BACK", output.Trim());
        Assert.Equal("old core\n", File.ReadAllText(Path.Combine(target, "src", "core.py")));
        Assert.Equal("legacy\n", File.ReadAllText(Path.Combine(target, "src", "legacy.py")));
        Assert.False(File.Exists(Path.Combine(target, "src", "extras.py")));
        Assert.Equal("9.1\n", File.ReadAllText(Path.Combine(target, "version.txt")));
        // Rollback renames the backup folder by adding "_restored" rather than deleting it. That
        // rename is why the second rollback below finds nothing to restore.
        Assert.True(Directory.Exists(backup + "_restored"));
        Assert.False(Directory.Exists(backup));

        // The restored backup is not picked again.
        Assert.Equal(1, Pkg.Run(out output, "--rollback-headless", target));
        Assert.StartsWith("ERROR: ", output);
    }

    [Fact]
    public void ApplyThatFailsMidwayCanBeRolledBack()
    {
        // A folder where src/extras.py goes makes the second copy fail after src/core.py was replaced.
        string target = Pkg.Target();
        Directory.CreateDirectory(Path.Combine(target, "src", "extras.py"));
        string output;
        // The exit code is 1, but src/core.py already holds the new content, so a failed apply
        // does not undo what it already copied.
        Assert.Equal(1, Pkg.Run(out output, "--apply-headless", Pkg.Package(Pkg.Manifest()), target));
        Assert.Equal(Pkg.NewCore, File.ReadAllText(Path.Combine(target, "src", "core.py")));

        // Rollback succeeds here, which shows the backup was written before the first file was
        // replaced.
        Assert.Equal(0, Pkg.Run(out output, "--rollback-headless", target));
        Assert.Equal("old core\n", File.ReadAllText(Path.Combine(target, "src", "core.py")));
    }

    [Fact]
    public void ApplyStopsAndroidWorkerRunningFromTheTargetOnly()
    {
        string target = Pkg.Target();
        string inTarget = Path.Combine(target, "AndroidWorker.exe");
        string elsewhere = Path.Combine(Pkg.TempDir("other"), "AndroidWorker.exe");
        // Copying /bin/sleep under the name AndroidWorker.exe gives two processes with the same
        // name but different paths. This requires a host that has /bin/sleep.
        File.Copy("/bin/sleep", inTarget);
        File.Copy("/bin/sleep", elsewhere);
        Process a = Process.Start(new ProcessStartInfo(inTarget, "60") { UseShellExecute = false });
        Process b = Process.Start(new ProcessStartInfo(elsewhere, "60") { UseShellExecute = false });
        try
        {
            string output;
            Assert.Equal(0, Pkg.Run(out output, "--apply-headless", Pkg.Package(Pkg.Manifest()), target));
            // The copy inside the target must end within 5 seconds, while the copy elsewhere must
            // keep running. So apply picks the process by its path under the target, not by its
            // name alone.
            Assert.True(a.WaitForExit(5000));
            Assert.False(b.HasExited);
        }
        finally
        {
            // Both sleeps run for 60 seconds, so any still running are killed to keep them from
            // outliving the test.
            foreach (Process p in new[] { a, b })
                if (!p.HasExited) p.Kill();
        }
    }
}
