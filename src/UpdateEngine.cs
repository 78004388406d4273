/*
 * Installs zip-based update packages into an installation folder and can undo the most recent one.
 * InspectAndVerify parses manifest.json and checks each listed payload entry by size and SHA-256
 * before anything is written. ValidatePlatform rejects packages built for another platform, and
 * StopRunningTargets ends matching processes before files are replaced. ApplyUpdate takes the
 * returned manifest, reopens the same archive and copies its payload over the folder. It records
 * every overwritten or deleted file in a timestamped backups subfolder together with
 * backup_meta.json, which FindLatestBackup and RollbackLatest later read to reverse the update.
 * Paths from manifests and from backup metadata both pass through SafeRelPath before being joined
 * to the folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms; /* Application.DoEvents for pump-based download wait */

/// <summary>Platform-specific .update update engine for Android Helper (no UI).</summary>
static class UpdateEngine
{
    /// <summary>
    /// Shared by manifest parsing, backup metadata writing and rollback reading.
    /// </summary>
    static readonly JavaScriptSerializer Json;

    static UpdateEngine()
    {
        Json = new JavaScriptSerializer();
        // Raises the serializer's JSON length cap to 16 × 1024 × 1024 = 16,777,216 characters, so
        // manifests with long file lists or changelogs still deserialize.
        Json.MaxJsonLength = 16 * 1024 * 1024;
    }

    /// <summary>
    /// Tries the executable's own base directory, then its parent, then each listed subfolder name
    /// under the base directory and under the parent, and returns the first folder IsValidTarget
    /// accepts. If none matches it still returns the base directory, so callers must check the
    /// result with IsValidTarget themselves.
    /// </summary>
    public static string DetectDefaultTarget()
    {
        // Trailing separators are trimmed because Directory.GetParent on a path ending in a
        // separator returns that same folder, not its parent.
        string self = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        if (IsValidTarget(self)) return self;

        // Parent is empty at a drive root; the loop below skips empty roots.
        string parent = Directory.GetParent(self) != null ? Directory.GetParent(self).FullName : "";
        if (!string.IsNullOrEmpty(parent) && IsValidTarget(parent)) return parent;

        // Names are tried in this order, and for each name the base directory comes before the
        // parent, so an earlier name wins even if a later name also exists.
        foreach (string name in new[] {
            "Android-Helper-v10", "Android-Helper-v9.1",
            "Android-Helper-v9.1-ARM64", "Android-Helper-v9" })
        {
            foreach (string root in new[] { self, parent })
            {
                if (string.IsNullOrEmpty(root)) continue;
                string cand = Path.Combine(root, name);
                if (IsValidTarget(cand)) return cand;
            }
        }
        return self;
    }

    /// <summary>
    /// A folder counts as an installation if it exists and holds at least one of three marker
    /// files; no version is checked.
    /// </summary>
    public static bool IsValidTarget(string dir)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
        return File.Exists(Path.Combine(dir, "AndroidHelper.exe"))
            || File.Exists(Path.Combine(dir, "src", "core.py"))
            || File.Exists(Path.Combine(dir, "START.bat"));
    }

    /// <summary>
    /// Architecture is inferred only from the folder's last path segment: a name containing "arm64"
    /// in any case, such as one ending "-ARM64", counts as ARM64, and ValidatePlatform treats every
    /// other folder as x64.
    /// </summary>
    public static bool IsTargetArm64(string dir)
    {
        if (string.IsNullOrEmpty(dir)) return false;
        string name = Path.GetFileName(dir.TrimEnd('\\', '/')).ToLowerInvariant();
        return name.Contains("arm64");
    }

    public static string ReadInstalledVersion(string dir)
    {
        string vTxt = Path.Combine(dir, "version.txt");
        if (File.Exists(vTxt))
        {
            // Example: a file holding "v10.2\r\n" is trimmed to "v10.2" and returns "10.2". A file
            // with only whitespace or only 'v' characters falls through to the checks below.
            string v = File.ReadAllText(vTxt, Encoding.UTF8).Trim().TrimStart('v', 'V');
            if (!string.IsNullOrEmpty(v)) return v;
        }
        // "9.x" marks an install found only by its executable and "—" marks no version at all;
        // RollbackLatest never writes "—" back into version.txt.
        if (File.Exists(Path.Combine(dir, "AndroidHelper.exe"))) return "9.x";
        return "—";
    }

    /// <summary>
    /// Normalizes to forward slashes with no leading slash and throws on blank input, any colon, or
    /// a ".." segment. Example: "\\src\\core.py" becomes "src/core.py", while "src/../x" and "C:/x"
    /// throw.
    /// </summary>
    public static string SafeRelPath(string rel)
    {
        if (string.IsNullOrWhiteSpace(rel)) throw new Exception("Empty relative path in manifest.");
        string r = rel.Replace('\\', '/').TrimStart('/');
        if (r.Contains(":") || r.StartsWith("../") || r == ".." || r.Contains("/../") || r.EndsWith("/.."))
            throw new Exception("Unsafe path rejected: " + rel);
        return r;
    }

    /// <summary>
    /// Returns the digest as 64 lowercase hex characters, the same form InspectAndVerify lowercases
    /// manifest hashes to and RefreshShaSums writes.
    /// </summary>
    public static string Sha256File(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (var fs = File.OpenRead(path))
        {
            byte[] hash = sha.ComputeHash(fs);
            var sb = new StringBuilder(64);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Same hex encoding as Sha256File, for payload bytes already held in memory.
    /// </summary>
    public static string Sha256Bytes(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(data);
            var sb = new StringBuilder(64);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Starts WebClient's asynchronous download, then blocks by polling a ManualResetEvent every 40
    /// ms, calling Application.DoEvents between polls so the message loop keeps running while the
    /// progress and completion handlers fire. An error reported on completion is rethrown to the
    /// caller after the wait. onPct may be null.
    /// </summary>
    public static void DownloadUrl(string url, string destPath, Action<int> onPct)
    {
        // Adds TLS 1.2 and 1.1 to the process-wide protocol set without removing protocols already
        // enabled, so every later request in the process is affected.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
        using (var wc = new WebClient())
        {
            wc.Headers[HttpRequestHeader.UserAgent] = "AndroidHelper-UpdateWizard/1.0";
            wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
            {
                if (onPct != null) onPct(e.ProgressPercentage);
            };
            var done = new ManualResetEvent(false);
            Exception err = null;
            wc.DownloadFileCompleted += delegate(object s, AsyncCompletedEventArgs e)
            {
                // err is stored before done.Set, so it is visible when the polling loop exits.
                err = e.Error;
                done.Set();
            };
            wc.DownloadFileAsync(new Uri(url), destPath);
            while (!done.WaitOne(40)) Application.DoEvents();
            done.Close();
            if (err != null) throw err;
        }
    }

    /// <summary>Read manifest.json from .update, verify SHA-256 for every payload file.</summary>
    public static UpdateManifest InspectAndVerify(string updateZipPath)
    {
        if (!File.Exists(updateZipPath)) throw new FileNotFoundException("Update file not found.", updateZipPath);

        // Opened read-only, and every check below runs before anything is written, so a failure
        // here leaves the target folder untouched.
        using (ZipArchive zipFile = ZipFile.OpenRead(updateZipPath))
        {
            ZipArchiveEntry mEntry = zipFile.GetEntry("manifest.json");
            if (mEntry == null) throw new Exception("Invalid .update archive: manifest.json missing.");

            string json;
            using (var sr = new StreamReader(mEntry.Open(), Encoding.UTF8))
                json = sr.ReadToEnd();

            // Missing keys fall back to defaults: version "?", platform "all", the rest empty. An
            // absent format therefore fails the exact format comparison below.
            var raw = Json.Deserialize<Dictionary<string, object>>(json);
            var m = new UpdateManifest
            {
                Format = raw.ContainsKey("format") ? Convert.ToString(raw["format"]) : "",
                Version = raw.ContainsKey("version") ? Convert.ToString(raw["version"]) : "?",
                MinVersion = raw.ContainsKey("min_version") ? Convert.ToString(raw["min_version"]) : "",
                Platform = raw.ContainsKey("platform") ? Convert.ToString(raw["platform"]) : "all",
                ChangelogRu = raw.ContainsKey("changelog_ru") ? Convert.ToString(raw["changelog_ru"]) : "",
                ChangelogEn = raw.ContainsKey("changelog_en") ? Convert.ToString(raw["changelog_en"]) : "",
            };

            if (m.Format != "android-helper-update-v1")
                throw new Exception("Unsupported update format: " + m.Format);

            // Each file object must carry "path" and "sha256"; "size" is optional and is recorded
            // as -1 when absent. Entries that are not JSON objects are skipped.
            if (raw.ContainsKey("files") && raw["files"] is System.Collections.ArrayList)
            {
                foreach (object fo in (System.Collections.ArrayList)raw["files"])
                {
                    var fd = fo as Dictionary<string, object>;
                    if (fd == null) continue;
                    string rel = SafeRelPath(Convert.ToString(fd["path"]));
                    string sha = Convert.ToString(fd["sha256"]).ToLowerInvariant();
                    long sz = fd.ContainsKey("size") ? Convert.ToInt64(fd["size"]) : -1;

                    ZipArchiveEntry ze = zipFile.GetEntry("payload/" + rel);
                    if (ze == null) throw new Exception("Missing payload entry: payload/" + rel);
                    // The whole entry is read into memory before hashing, so memory use grows with
                    // the largest payload file.
                    using (var ms = new MemoryStream())
                    {
                        using (Stream es = ze.Open()) es.CopyTo(ms);
                        var bytes = ms.ToArray();
                        // Size is checked first, so a truncated entry fails with a size error
                        // before hashing. An empty manifest hash skips the digest comparison, but
                        // the file is still listed.
                        if (sz >= 0 && bytes.Length != sz) throw new Exception("Size mismatch for " + rel);
                        string actual = Sha256Bytes(bytes);
                        if (!string.IsNullOrEmpty(sha) && actual != sha)
                            throw new Exception("SHA-256 mismatch for " + rel);
                    }
                    // The first failed check throws, so a returned manifest lists only files that
                    // passed.
                    m.Files.Add(new UpdateManifestFile { Path = rel, Sha256 = sha, Size = sz });
                }
            }

            // Delete paths get the same SafeRelPath check but need no payload entry.
            if (raw.ContainsKey("delete") && raw["delete"] is System.Collections.ArrayList)
                foreach (object d in (System.Collections.ArrayList)raw["delete"])
                    m.Delete.Add(SafeRelPath(Convert.ToString(d)));

            return m;
        }
    }

    /// <summary>Reject obviously wrong platform packages.</summary>
    public static void ValidatePlatform(UpdateManifest m, string targetDir)
    {
        // Only macOS names and an explicit ARM64/x64 mismatch with the folder name are rejected;
        // "all", null or any other value passes. Example: "win-arm64" with a folder name lacking
        // "arm64" throws.
        string mp = (m.Platform ?? "all").Trim().ToLowerInvariant();
        if (mp == "mac" || mp == "macos" || mp == "darwin")
            throw new Exception("This .update package is for macOS, not Windows.");

        bool targetArm = IsTargetArm64(targetDir);
        if (mp == "win-arm64" && !targetArm)
            throw new Exception("Target folder is Windows x64, but package is built for Windows ARM64.");
        if (mp == "win-x64" && targetArm)
            throw new Exception("Target folder is Windows ARM64, but package is built for Windows x64.");
    }

    /// <summary>Terminate any known Android Helper EXE running from targetDir.</summary>
    public static bool StopRunningTargets(string targetDir)
    {
        // The separator appended to this prefix below stops a sibling folder whose name merely
        // starts with the same text from matching.
        string full = Path.GetFullPath(targetDir).TrimEnd('\\', '/').ToLowerInvariant();
        var procs = new List<Process>();
        foreach (string name in new[] { "AndroidHelper", "AndroidWorker" })
        {
            foreach (Process p in Process.GetProcessesByName(name))
            {
                try
                {
                    string exe = p.MainModule != null ? Path.GetFullPath(p.MainModule.FileName).ToLowerInvariant() : "";
                    // A process whose module path is empty or cannot be read (the catch) is also
                    // queued, so such processes with these names are stopped even if they run from
                    // another folder.
                    if (string.IsNullOrEmpty(exe) || exe.StartsWith(full + Path.DirectorySeparatorChar)) procs.Add(p);
                }
                catch { procs.Add(p); }
            }
        }
        if (procs.Count == 0) return true;
        // Each queued process is killed and given up to 3.5 s to exit, with errors ignored,
        // followed by a 200 ms pause. Returns true whether or not anything was found or stopped.
        foreach (Process p in procs)
        {
            try
            {
                if (!p.HasExited) p.Kill();
                p.WaitForExit(3500);
            }
            catch { }
        }
        Thread.Sleep(200);
        return true;
    }

    /// <summary>Backup replaced files, extract payload, refresh version.txt + SHA256SUMS.txt.</summary>
    public static string ApplyUpdate(string updateZipPath, string targetDir, UpdateManifest manifest, Action<string, int> progress)
    {
        // Read before anything is written, so the metadata records the version being replaced.
        string prevVersion = ReadInstalledVersion(targetDir);
        // The folder name starts with a local yyyyMMdd_HHmmss stamp, so FindLatestBackup's name
        // sort orders backups by time. Two updates to the same version within one second share a
        // folder.
        string backupRoot = Path.Combine(targetDir, "backups", DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_before_" + manifest.Version);
        string backupFiles = Path.Combine(backupRoot, "files");
        Directory.CreateDirectory(backupFiles);

        var added = new List<string>();
        var backedUp = new List<string>();

        // Math.Max keeps the divisor at least 1 for an empty manifest. Copies and deletes share
        // 0–90%: with 3 files and 1 delete, total is 4, and the second item reports 2*90/4 = 45.
        int total = Math.Max(1, manifest.Files.Count + manifest.Delete.Count);
        int done = 0;

        // The meta is written in finally, so a copy that fails midway still leaves a backup that
        // RollbackLatest can find and restore.
        try
        {
            using (ZipArchive zipFile = ZipFile.OpenRead(updateZipPath))
            {
                foreach (UpdateManifestFile f in manifest.Files)
                {
                    done++;
                    if (progress != null) progress("Copying " + f.Path, (done * 90) / total);

                    string target = Path.Combine(targetDir, f.Path.Replace('/', Path.DirectorySeparatorChar));
                    // Existing files are copied to the backup before being overwritten and listed
                    // in backedUp; new files go in added so rollback deletes them.
                    if (File.Exists(target))
                    {
                        string bkp = Path.Combine(backupFiles, f.Path.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(bkp));
                        File.Copy(target, bkp, true);
                        backedUp.Add(f.Path);
                    }
                    else added.Add(f.Path);

                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Entries are looked up with the same "payload/" prefix that InspectAndVerify
                    // checked in this archive.
                    ZipArchiveEntry ze = zipFile.GetEntry("payload/" + f.Path);
                    // Up to 10 attempts 250 ms apart for IO or access errors, such as a file still
                    // locked by a process that was just stopped. The tenth failure, or any other
                    // exception type, propagates. File.Create truncates, so a partial write from a
                    // failed attempt is overwritten.
                    for (int attempt = 0; attempt < 10; attempt++)
                    {
                        try
                        {
                            using (Stream es = ze.Open())
                            using (var fs = File.Create(target))
                                es.CopyTo(fs);
                            break;
                        }
                        catch (Exception ex)
                        {
                            if ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 9)
                            {
                                Thread.Sleep(250);
                                continue;
                            }
                            throw;
                        }
                    }
                }

                // Deleted files are backed up the same way as overwritten ones, so rollback
                // restores them from backed_up. Paths that no longer exist are skipped and not
                // recorded.
                foreach (string rel in manifest.Delete)
                {
                    done++;
                    if (progress != null) progress("Removing " + rel, (done * 90) / total);
                    string t = Path.Combine(targetDir, rel.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(t))
                    {
                        string bkp = Path.Combine(backupFiles, rel.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(bkp));
                        File.Copy(t, bkp, true);
                        backedUp.Add(rel);
                        File.Delete(t);
                    }
                }
            }
        }
        finally
        {
            // Paths are stored relative with forward slashes. created_at is round-trip UTC, while
            // the folder name uses local time.
            var meta = new Dictionary<string, object> {
                { "previous_version", prevVersion },
                { "applied_version", manifest.Version },
                { "created_at", DateTime.UtcNow.ToString("o") },
                { "backed_up", backedUp.ToArray() },
                { "added", added.ToArray() }
            };
            File.WriteAllText(Path.Combine(backupRoot, "backup_meta.json"),
                Json.Serialize(meta), new UTF8Encoding(false));
        }

        // Runs only if the finally block completes without an exception, so a failed copy leaves
        // the old version.txt in place.
        if (!string.IsNullOrEmpty(manifest.Version))
            File.WriteAllText(Path.Combine(targetDir, "version.txt"), manifest.Version + "\n", new UTF8Encoding(false));

        // The checksum list is regenerated only if the installation already has one.
        string shaPath = Path.Combine(targetDir, "SHA256SUMS.txt");
        if (File.Exists(shaPath))
        {
            if (progress != null) progress("Updating SHA256SUMS.txt…", 95);
            RefreshShaSums(targetDir, shaPath);
        }

        if (progress != null) progress("Done!", 100);
        return backupRoot;
    }

    /// <summary>
    /// Hashes every file under rootDir into lines of the form "hash  path" (two spaces). It skips
    /// the list itself, the backups/ and temporary-build/ trees, nested __pycache__ folders and
    /// .pyc files, so backup copies never enter the sums.
    /// </summary>
    static void RefreshShaSums(string rootDir, string shaPath)
    {
        var lines = new List<string>();
        foreach (string full in Directory.GetFiles(rootDir, "*", SearchOption.AllDirectories))
        {
            // The relative path is cut at rootDir's length, which assumes every enumerated path
            // begins with rootDir exactly as passed.
            string rel = full.Substring(rootDir.Length).TrimStart('\\', '/').Replace('\\', '/');
            if (rel == "SHA256SUMS.txt" || rel.StartsWith("backups/") || rel.StartsWith("temporary-build/")
                || rel.Contains("/__pycache__/") || rel.EndsWith(".pyc")) continue;
            lines.Add(Sha256File(full) + "  " + rel);
        }
        // Sorting whole lines orders them by hash, not by path.
        lines.Sort(StringComparer.Ordinal);
        File.WriteAllText(shaPath, string.Join("\n", lines) + "\n", new UTF8Encoding(false));
    }

    /// <summary>
    /// Returns the newest folder that has backup_meta.json and whose name does not end in
    /// "_restored", or null if there is none. The timestamp prefix makes an ordinal name sort
    /// chronological.
    /// </summary>
    public static string FindLatestBackup(string targetDir)
    {
        string backups = Path.Combine(targetDir, "backups");
        if (!Directory.Exists(backups)) return null;
        string[] dirs = Directory.GetDirectories(backups);
        if (dirs.Length == 0) return null;
        Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
        for (int i = dirs.Length - 1; i >= 0; i--)
            if (!dirs[i].EndsWith("_restored") && File.Exists(Path.Combine(dirs[i], "backup_meta.json"))) return dirs[i];
        return null;
    }

    /// <summary>
    /// Deletes files the update added, copies backed-up files back, restores version.txt and
    /// refreshes checksums. It then renames the backup with a "_restored" suffix so a second call
    /// reverts the next older update. Throws a localized message when no backup exists.
    /// </summary>
    public static void RollbackLatest(string targetDir)
    {
        string bk = FindLatestBackup(targetDir);
        if (string.IsNullOrEmpty(bk)) throw new Exception(WizardLang.Get("noBackup"));

        var meta = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(bk, "backup_meta.json"), Encoding.UTF8));

        if (meta.ContainsKey("added") && meta["added"] is System.Collections.ArrayList)
            foreach (object a in (System.Collections.ArrayList)meta["added"])
            {
                // Paths read from metadata are checked again with SafeRelPath before being joined
                // to the folder.
                string rel = SafeRelPath(Convert.ToString(a));
                string fp = Path.Combine(targetDir, rel.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(fp)) File.Delete(fp);
            }

        string srcFiles = Path.Combine(bk, "files");
        if (meta.ContainsKey("backed_up") && meta["backed_up"] is System.Collections.ArrayList)
            foreach (object bkObj in (System.Collections.ArrayList)meta["backed_up"])
            {
                string rel = SafeRelPath(Convert.ToString(bkObj));
                string from = Path.Combine(srcFiles, rel.Replace('/', Path.DirectorySeparatorChar));
                string to = Path.Combine(targetDir, rel.Replace('/', Path.DirectorySeparatorChar));
                // Entries whose backup copy is missing are skipped without error.
                if (File.Exists(from))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(from, to, true);
                }
            }

        if (meta.ContainsKey("previous_version"))
        {
            string pv = Convert.ToString(meta["previous_version"]);
            if (!string.IsNullOrEmpty(pv) && pv != "—")
                File.WriteAllText(Path.Combine(targetDir, "version.txt"), pv + "\n", new UTF8Encoding(false));
        }

        string shaPath = Path.Combine(targetDir, "SHA256SUMS.txt");
        if (File.Exists(shaPath)) RefreshShaSums(targetDir, shaPath);

        // The rename comes last, so if an earlier step throws, the backup stays eligible and
        // rollback can be run again.
        Directory.Move(bk, bk + "_restored");
    }
}
