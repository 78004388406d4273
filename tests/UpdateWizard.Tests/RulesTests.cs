/*
 * Checks that apply refuses a bad package before changing anything in the target, and checks the
 * UpdateEngine helpers that recognise a target folder and choose the default one. Each refusal
 * case builds one faulty manifest, takes a snapshot of the target, runs --apply-headless and
 * expects exit code 1, an "ERROR: " prefix, the given message and an unchanged snapshot.
 */
using System;
using System.IO;
using Xunit;

/// <summary>The package and target rules that the jobs rest on.</summary>
public class RulesTests
{
    [Theory]
    [InlineData("no manifest", "manifest.json missing")]
    [InlineData("format", "Unsupported update format")]
    [InlineData("sha", "SHA-256 mismatch for src/core.py")]
    [InlineData("size", "Size mismatch for src/core.py")]
    [InlineData("missing", "Missing payload entry: payload/src/missing.py")]
    [InlineData("unsafe", "Unsafe path rejected: ../x")]
    [InlineData("macos", "for macOS")]
    [InlineData("win-arm64", "built for Windows ARM64")]
    [InlineData("win-x64", "built for Windows x64")]
    public void RefusedPackageLeavesTheTargetAsItWas(string fault, string message)
    {
        // For the win-x64 case the target folder's name contains ARM64, and a package built for
        // x64 is refused there. The win-arm64 case is refused with the plain folder name.
        string target = Pkg.Target(fault == "win-x64" ? "Android-Helper-v9.1-ARM64" : "Android-Helper");
        string manifest;
        switch (fault)
        {
            case "no manifest": manifest = null; break;
            case "format": manifest = Pkg.Manifest(format: "android-helper-update-v2"); break;
            // "new c0re\n" and "new core\n" are both 9 bytes long, so the size matches and only
            // the hash differs from the payload.
            case "sha": manifest = Pkg.Manifest(files: "[" + Pkg.FileJson("src/core.py", "new c0re\n") + "]"); break;
            // The hash is empty and the size is 1, but the expected message is the size error. So
            // for this entry the size mismatch is what gets reported.
            case "size": manifest = Pkg.Manifest(files: "[{\"path\":\"src/core.py\",\"sha256\":\"\",\"size\":1}]"); break;
            case "missing": manifest = Pkg.Manifest(files: "[" + Pkg.FileJson("src/missing.py", "x") + "]"); break;
            case "unsafe": manifest = Pkg.Manifest(delete: "[\"../x\"]"); break;
            default: manifest = Pkg.Manifest(platform: fault); break;
        }
        // Snapshot lists every file with its hash, sorted, so any write, addition or deletion
        // changes the string.
        string before = Pkg.Snapshot(target);

        string output;
        Assert.Equal(1, Pkg.Run(out output, "--apply-headless", Pkg.Package(manifest), target));
        Assert.StartsWith("ERROR: ", output);
        Assert.Contains(message, output);
        Assert.Equal(before, Pkg.Snapshot(target));
    }

    [Fact]
    public void TargetIsKnownByItsFilesAndVersion()
    {
        string dir = Pkg.TempDir("Android-Helper");
        // An empty folder and a path that does not exist are both rejected, and the version of a
        // non-target reads "—".
        Assert.False(UpdateEngine.IsValidTarget(dir));
        Assert.False(UpdateEngine.IsValidTarget(Path.Combine(dir, "absent")));
        Assert.Equal("—", UpdateEngine.ReadInstalledVersion(dir));

        // An empty AndroidHelper.exe is enough to make the folder a valid target. Without
        // version.txt its version reads "9.x".
        File.WriteAllText(Path.Combine(dir, "AndroidHelper.exe"), "");
        Assert.True(UpdateEngine.IsValidTarget(dir));
        Assert.Equal("9.x", UpdateEngine.ReadInstalledVersion(dir));

        File.WriteAllText(Path.Combine(dir, "version.txt"), "v10.0\n");
        // The leading "v" and the trailing newline are dropped, so "v10.0\n" reads as "10.0".
        Assert.Equal("10.0", UpdateEngine.ReadInstalledVersion(dir));
    }

    [Fact]
    public void DefaultTargetIsANamedInstallBesideTheWizardElseItsOwnFolder()
    {
        // With no named install beside it, the default target is the wizard's own base folder with
        // any trailing separators trimmed.
        string self = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        Assert.Equal(self, UpdateEngine.DetectDefaultTarget());

        // A folder of this name holding START.bat, placed beside the wizard, is chosen as the
        // default instead. It is deleted in finally so that later tests see the plain default
        // again.
        string named = Path.Combine(self, "Android-Helper-v9.1-ARM64");
        Directory.CreateDirectory(named);
        File.WriteAllText(Path.Combine(named, "START.bat"), "");
        try
        {
            Assert.Equal(named, UpdateEngine.DetectDefaultTarget());
        }
        finally
        {
            Directory.Delete(named, true);
        }
    }
}
