using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

// Main, the form and WizardLang.En are shared by the whole process, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Builds installed folders and .update packages in temporary folders, and runs Main.</summary>
static class Pkg
{
    public const string NewCore = "new core\n";
    public const string Extras = "extras\n";

    public static string TempDir(string name)
    {
        string d = Path.Combine(Path.GetTempPath(), "uw_" + Guid.NewGuid().ToString("N"), name);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>An installed folder at 9.1 with src/core.py, src/legacy.py and SHA256SUMS.txt.</summary>
    public static string Target(string name = "Android-Helper")
    {
        string d = TempDir(name);
        Directory.CreateDirectory(Path.Combine(d, "src"));
        File.WriteAllText(Path.Combine(d, "src", "core.py"), "old core\n");
        File.WriteAllText(Path.Combine(d, "src", "legacy.py"), "legacy\n");
        File.WriteAllText(Path.Combine(d, "version.txt"), "9.1\n");
        File.WriteAllText(Path.Combine(d, "SHA256SUMS.txt"), "");
        return d;
    }

    public static string Sha(string text)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    public static string FileJson(string path, string content)
    {
        return "{\"path\":\"" + path + "\",\"sha256\":\"" + Sha(content) + "\",\"size\":" + Encoding.UTF8.GetByteCount(content) + "}";
    }

    /// <summary>Version 9.2: replaces src/core.py, adds src/extras.py and deletes src/legacy.py.</summary>
    public static string Manifest(string platform = "win-x64", string files = null, string delete = "[\"src/legacy.py\"]",
        string format = "android-helper-update-v1")
    {
        return "{\"format\":\"" + format + "\",\"version\":\"9.2\",\"min_version\":\"9.1\",\"platform\":\"" + platform + "\","
            + "\"changelog_ru\":\"Новое ядро\",\"changelog_en\":\"New core\",\"files\":"
            + (files ?? "[" + FileJson("src/core.py", NewCore) + "," + FileJson("src/extras.py", Extras) + "]")
            + ",\"delete\":" + delete + "}";
    }

    /// <summary>A zip with manifest.json (left out when null) and the payload of Manifest().</summary>
    public static string Package(string manifest)
    {
        string path = Path.Combine(TempDir("pkg"), "test.update");
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            var entries = new Dictionary<string, string> { { "payload/src/core.py", NewCore }, { "payload/src/extras.py", Extras } };
            if (manifest != null) entries.Add("manifest.json", manifest);
            foreach (var e in entries)
                using (var w = new StreamWriter(zip.CreateEntry(e.Key).Open(), new UTF8Encoding(false)))
                    w.Write(e.Value);
        }
        return path;
    }

    /// <summary>Every file below dir with its SHA-256, to see that a folder was left as it was.</summary>
    public static string Snapshot(string dir)
    {
        var lines = new List<string>();
        foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            lines.Add(f + " " + Sha(File.ReadAllText(f)));
        lines.Sort(StringComparer.Ordinal);
        return string.Join("\n", lines);
    }

    /// <summary>Runs the program's Main with these arguments; output gets what it printed.</summary>
    public static int Run(out string output, params string[] args)
    {
        var sw = new StringWriter();
        TextWriter o = Console.Out, e = Console.Error;
        Console.SetOut(sw);
        Console.SetError(sw);
        try
        {
            MethodInfo main = typeof(UpdateWizardForm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }
        finally
        {
            Console.SetOut(o);
            Console.SetError(e);
            output = sw.ToString();
        }
    }
}
