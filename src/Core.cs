/*
 * Installs signed application updates into an install folder. VerifyEnvelope checks a fetched
 * manifest's signed payload, Download saves and hash-checks the package, and Apply re-verifies it
 * with InspectPackage, extracts it into a per-job stage folder under a per-user cache, and copies
 * each file into place. Each replaced file is backed up and recorded in a journal beside the
 * install before it is touched, so Rollback and Recover can undo an interrupted run. SafePath,
 * Allowed and NoLinks keep writes inside the install, stage and backup folders, and a status file
 * records whether the last attempted version installed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SixerUpdates {
public static class Core {
    /// <summary>
    /// FetchManifest appends its timestamp with "&amp;", so this address must already carry a query
    /// string.
    /// </summary>
    public const string ManifestUrl = "https://updates-host.example/version.php?client=desktop";
    /// <summary>
    /// Lives in the install root; while it exists, a transaction was started and not yet settled,
    /// and Recover acts on it.
    /// </summary>
    public const string JournalName = ".sixer-update-transaction.json";
    /// <summary>
    /// Caps input at 4 MiB and nesting at 32 levels for every Parse call.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4194304, RecursionLimit = 32 };
    /// <summary>
    /// Top-level folder names under which Allowed accepts package files.
    /// </summary>
    static readonly string[] Vendors = { "certifi","charset_normalizer","crypto","cryptodome","cryptography","markupsafe","numpy","numpy.libs","onnxruntime","pil","psutil","pyqt5","selenium","seleniumbase","tornado","websockets","yaml","zstandard" };

    public static T Parse<T>(string text) { return Json.Deserialize<T>(text); }
    public static string Serialize(object value) { return Json.Serialize(value); }
    /// <summary>
    /// Lowercase hex with no separators, 64 characters, the form the sha256 regex checks expect.
    /// </summary>
    public static string Hash(byte[] bytes) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    public static string HashFile(string path) { using (var f = File.OpenRead(path)) using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); }
    public static string Root(string root) { return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); }
    /// <summary>
    /// Uppercasing first gives folders that differ only in letter case the same id; 24 hex
    /// characters keep 96 bits of the hash.
    /// </summary>
    public static string RootId(string root) { return Hash(Encoding.UTF8.GetBytes(Root(root).ToUpperInvariant())).Substring(0, 24); }
    /// <summary>
    /// Creates the folder on every call, so callers may write into the result at once.
    /// </summary>
    public static string Cache(string root) { string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sixer", "Updates", RootId(root)); Directory.CreateDirectory(p); return p; }
    /// <summary>
    /// Object name in the session-local namespace, distinct for each install folder through its
    /// root id.
    /// </summary>
    public static string Gate(string root) { return @"Local\SixerUpdate_" + RootId(root); }
    public static string RunGate(string root) { return @"Local\SixerRun_" + RootId(root); }
    /// <summary>
    /// Logging failures are swallowed so a log problem can never abort an update or a rollback.
    /// </summary>
    public static void Log(string root, string message) { try { File.AppendAllText(Path.Combine(Cache(root), "updater.log"), DateTime.UtcNow.ToString("s") + "Z " + message + Environment.NewLine); } catch {} }

    public static Version VersionOf(string s) { if (s == null || !Regex.IsMatch(s, @"^\d{1,5}\.\d{1,5}\.\d{1,5}$")) throw new InvalidDataException("Invalid release version."); return new Version(s); }
    public static string CurrentVersion(string root) {
        string p = Path.Combine(root, "sixer-version.json");
        // With no version file a fixed fallback string is returned without validation.
        if (!File.Exists(p)) return "1.1.04";
        LocalVersion v = Parse<LocalVersion>(File.ReadAllText(p));
        if (v == null || v.product != "Sixer") throw new InvalidDataException("Invalid installed version file.");
        VersionOf(v.version);
        return v.version;
    }
    /// <summary>
    /// Matches by full executable path so a same-named process from another folder is ignored; a
    /// process whose module path cannot be read is counted as running, so the caller refuses to
    /// proceed.
    /// </summary>
    public static bool EngineRunning(string root) {
        string expected = Path.Combine(Root(root), "Sixer.Engine.exe");
        foreach (Process p in Process.GetProcessesByName("Sixer.Engine")) {
            using (p) {
                try { if (string.Equals(p.MainModule.FileName, expected, StringComparison.OrdinalIgnoreCase)) return true; }
                catch { return true; }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns null only when the envelope says no update is available and carries no payload;
    /// otherwise the signature is checked over the raw payload bytes before those bytes are parsed,
    /// and any failure throws.
    /// </summary>
    public static Release VerifyEnvelope(string text) {
        if (text.Length > 65536) throw new InvalidDataException("Release manifest is too large.");
        Envelope e = Parse<Envelope>(text);
        if (e == null) throw new InvalidDataException("Missing release manifest.");
        if (e.available == false && string.IsNullOrEmpty(e.payload)) return null;
        // Missing fields become empty arrays, which then fail signature verification rather than
        // being skipped.
        byte[] payload = Convert.FromBase64String(e.payload ?? ""), sig = Convert.FromBase64String(e.signature ?? "");
        using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(new CspParameters(24))) {
            // Keeps the imported public key from being saved to a key container.
            key.PersistKeyInCsp = false;
            key.FromXmlString("<RSAKeyValue><Modulus>mYEtGidkJSlCCapyMa/ocL2HwAX4LWpHDI3fqmYc5i5ae1gvWtSyago1NNnJdnYooEGCGoVV0jwuTi17CLR23q5CbsaXSVhEC84jSMdt4tICFoD4hrZoCsIrYgFQ6VpieSshahnsJqprPZjXDMR0HmDO6yjRZ4CmYSsTqV7FfyPsl5Zr3KCbTe8hZHkBzWVT2SRYsZeE1vTYhld61951gyoIaatTeuJRiQ0oATziVVLOuI4uOyDFxc9APqLpwiJy4PS00jsdo1BLyVP/Co169HHHp582WwNgKugPp8aLw8hwD+qS0TF8xhCYFGAaBrj1Qz2uU3gDhEPkTx7h0glp/i7vUjJFDNP9TLus92IjkMD42wp2H+3rjBwHZe2+ZCSCcwiLB51pGgQhxlSBCwJGlapwudXxe6aEVCQJJ0695g8RWNNSR5zJ61XVKIUF//UTBFps6egiKX554TfOp45Ky7nzafPvGRZI5pkqrydCqJj9++Z3KLHVq0PKNU5o33Sf</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            // Verifies a PKCS#1 v1.5 signature over the SHA-256 digest of the payload.
            if (!key.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new InvalidDataException("Update signature is invalid.");
        }
        Release r = Parse<Release>(Encoding.UTF8.GetString(payload));
        if (r == null || r.schema != 1 || r.product != "Sixer") throw new InvalidDataException("Unsupported update package.");
        VersionOf(r.version); VersionOf(r.engine_version);
        // The declared size must be between 1 byte and 1.5 GiB.
        if (!Regex.IsMatch(r.sha256 ?? "", "^[a-f0-9]{64}$") || r.size <= 0 || r.size > 1610612736) throw new InvalidDataException("Invalid download checksum or size.");
        // The package address must be plain https on the same fixed host as the manifest, default
        // port, no user info, query or fragment, and under the "/updates/" path.
        Uri u; if (!Uri.TryCreate(r.package_url, UriKind.Absolute, out u) || u.Scheme != "https" || u.Host != "updates-host.example" || u.Port != 443 || !string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Fragment) || !string.IsNullOrEmpty(u.Query) || !u.AbsolutePath.StartsWith("/updates/", StringComparison.Ordinal)) throw new InvalidDataException("Unexpected update download address.");
        return r;
    }

    /// <summary>
    /// Redirects are disabled, so any non-200 status, including a 3xx, throws here and the response
    /// is closed before returning.
    /// </summary>
    static HttpWebResponse Response(string url, int timeout) {
        // Sets the protocol for the whole process, not just this request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = timeout; req.ReadWriteTimeout = timeout; req.AllowAutoRedirect = false; req.UserAgent = "Sixer-Updater/1"; req.Headers[HttpRequestHeader.CacheControl] = "no-cache";
        HttpWebResponse res = (HttpWebResponse)req.GetResponse();
        if (res.StatusCode != HttpStatusCode.OK) { res.Close(); throw new IOException("Update server returned an unexpected response."); }
        return res;
    }
    public static string FetchManifest() {
        // The tick value makes each request address unique to bypass caches; the body is capped at
        // 64 KiB, the same limit VerifyEnvelope enforces.
        using (HttpWebResponse res = Response(ManifestUrl + "&t=" + DateTime.UtcNow.Ticks, 8000)) using (Stream s = res.GetResponseStream()) using (MemoryStream m = new MemoryStream()) { CopyLimited(s, m, 65536, null); return Encoding.UTF8.GetString(m.ToArray()); }
    }
    /// <summary>
    /// Throws as soon as the running total passes the limit instead of truncating; returns the byte
    /// count, which can fall short of the limit, so callers compare it themselves.
    /// </summary>
    static long CopyLimited(Stream input, Stream output, long limit, Action<long> progress) {
        byte[] buffer = new byte[131072]; long copied = 0; int n;
        while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
            copied += n; if (copied > limit) throw new InvalidDataException("Update content exceeds its declared size.");
            output.Write(buffer, 0, n); if (progress != null) progress(copied);
        }
        return copied;
    }
    public static void Download(Release r, string destination, Action<int> progress) {
        Stopwatch timer = Stopwatch.StartNew();
        using (HttpWebResponse res = Response(r.package_url, 30000)) {
            // ContentLength is -1 when the server sends no length; only a declared length is
            // checked early.
            if (res.ContentLength >= 0 && res.ContentLength != r.size) throw new InvalidDataException("Incomplete update download.");
            // CreateNew throws if the destination already exists, so a stale partial file is never
            // appended to.
            using (Stream input = res.GetResponseStream()) using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                // The 30-minute limit is checked only when a chunk arrives; progress is a
                // percentage, e.g. 50 MB copied of 200 MB gives 50*100/200 = 25.
                long total = CopyLimited(input, output, r.size, copied => { if (timer.Elapsed.TotalMinutes > 30) throw new IOException("Update download timed out."); if (progress != null) progress((int)(copied * 100 / r.size)); });
                output.Flush(true);
                if (total != r.size) throw new InvalidDataException("Incomplete update download.");
            }
        }
        // Hashed after the stream is closed so the whole flushed file is compared.
        if (HashFile(destination) != r.sha256) throw new InvalidDataException("Update download checksum does not match.");
    }

    /// <summary>
    /// Takes a forward-slash relative path; each segment must be non-empty, not "." or "..", not
    /// ending in a dot or space, free of invalid characters and not a reserved device name such as
    /// "nul" or "com1.txt". The resolved path must lie strictly below the root, so "bin/a.dll"
    /// under R yields R\bin\a.dll and the root itself is never returned.
    /// </summary>
    public static string SafePath(string root, string relative) {
        if (string.IsNullOrEmpty(relative) || relative.Contains("\\") || relative.Contains(":") || relative.StartsWith("/") || relative.EndsWith("/")) throw new InvalidDataException("Invalid update path.");
        foreach (string part in relative.Split('/')) if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe update path.");
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(Root(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update path leaves the application folder.");
        return full;
    }
    /// <summary>
    /// Case-insensitive allow-list: top-level files must be one of the named executables or version
    /// files, or a .dll/.pyd not starting with a dot; two data files; image and style files under
    /// the resources folder; or files in a vendor folder with no hidden segment except the keep
    /// marker and not named like a listed settings or credential file.
    /// </summary>
    public static bool Allowed(string path) {
        string p = path.ToLowerInvariant();
        if (!p.Contains("/")) return new[] { "sixer.exe", "sixer.engine.exe", "sixer_updater.exe", "sixer-version.json", "start-here.txt" }.Contains(p) || (!p.StartsWith(".") && (p.EndsWith(".dll") || p.EndsWith(".pyd")));
        if (p == "data/stations_by_code.enc" || p == "data/train_list.enc") return true;
        if (p.StartsWith("resources/sixer/")) return new[] { ".png", ".svg", ".ico", ".qss" }.Contains(Path.GetExtension(p));
        if (Vendors.Contains(p.Split('/')[0]) && !p.Split('/').Any(x => x.StartsWith(".") && x != ".keep_dir.txt") && !new[] { "bank.json", "irctc.json", "proxy.json", "browser_profile_settings.json", "cookies", "login data", "local state" }.Contains(Path.GetFileName(p))) return true;
        return false;
    }
    /// <summary>
    /// Walks from the path up through every ancestor to the drive root and throws on the first
    /// existing reparse point; parts that do not exist yet are skipped.
    /// </summary>
    public static void NoLinks(string full) {
        for (string cur = Path.GetFullPath(full); !string.IsNullOrEmpty(cur); cur = Path.GetDirectoryName(cur))
            if ((File.Exists(cur) || Directory.Exists(cur)) && (File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0) throw new IOException("Update folders cannot contain symbolic links or junctions.");
    }
    public static Package InspectPackage(string zip, Release release) {
        // Re-checks size and hash on disk because the zip may have sat in the cache since
        // Download.
        if (new FileInfo(zip).Length != release.size || HashFile(zip) != release.sha256) throw new InvalidDataException("Update package verification failed.");
        using (ZipArchive arc = ZipFile.OpenRead(zip)) {
            if (arc.Entries.Count > 10000) throw new InvalidDataException("Too many update files.");
            ZipArchiveEntry entry = arc.GetEntry("sixer-package.json"); if (entry == null || entry.Length > 4194304) throw new InvalidDataException("Missing package file list.");
            Package p; using (StreamReader r = new StreamReader(entry.Open())) p = Parse<Package>(r.ReadToEnd());
            if (p == null || p.schema != 1 || p.product != "Sixer" || p.version != release.version || p.files == null || p.files.Count == 0) throw new InvalidDataException("Package version mismatch.");
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            foreach (FileSpec s in p.files) {
                // Resolving against the temp folder only validates the path's shape; the result is
                // discarded.
                SafePath(Path.GetTempPath(), s.path);
                // Duplicates are detected case-insensitively, so "A.dll" and "a.dll" in one list
                // are rejected.
                if (!Allowed(s.path) || !paths.Add(s.path) || !Regex.IsMatch(s.sha256 ?? "", "^[a-f0-9]{64}$") || s.size < 0 || s.size > 805306368) throw new InvalidDataException("Invalid or protected package file: " + s.path);
                // Caps the combined uncompressed size at 3 GiB.
                total += s.size; if (total > 3221225472) throw new InvalidDataException("Update is too large.");
            }
            // Lookup is case-insensitive, so the required entries may appear in any letter case.
            foreach (string required in new[] { "Sixer.exe", "Sixer.Engine.exe", "Sixer_Updater.exe", "sixer-version.json", "resources/sixer/menus.qss" }) if (!paths.Contains(required)) throw new InvalidDataException("Incomplete Sixer update.");
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry e in arc.Entries) {
                SafePath(Path.GetTempPath(), e.FullName);
                // The high 16 bits of the external attributes hold Unix mode bits; file type
                // 0xA000 marks a symbolic link.
                if (!names.Add(e.FullName) || ((e.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("Duplicate or linked archive entry.");
                if (e.FullName != "sixer-package.json" && !paths.Contains(e.FullName)) throw new InvalidDataException("Unexpected archive entry.");
            }
            // Entries are unique and each is either the file list or a listed path, so equal
            // counts prove every listed path has an entry: 5 listed files need exactly 6 entries.
            if (names.Count != paths.Count + 1) throw new InvalidDataException("Package files are missing.");
            // Length is the uncompressed size, matched against the list before anything is
            // extracted.
            foreach (FileSpec s in p.files) { ZipArchiveEntry e = arc.GetEntry(s.path); if (e == null || e.Length != s.size) throw new InvalidDataException("Package file size mismatch."); }
            return p;
        }
    }
    /// <summary>
    /// Expects a package already passed by InspectPackage for this zip, so every listed entry
    /// exists.
    /// </summary>
    public static void Extract(string zip, Package package, string stage) {
        Directory.CreateDirectory(stage); NoLinks(stage);
        using (ZipArchive arc = ZipFile.OpenRead(zip)) foreach (FileSpec s in package.files) {
            string dest = SafePath(stage, s.path); NoLinks(dest); Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // CreateNew requires a fresh stage folder; a short copy or mismatched hash throws and
            // leaves that folder unfinished.
            using (Stream input = arc.GetEntry(s.path).Open()) using (FileStream output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { if (CopyLimited(input, output, s.size, null) != s.size) throw new InvalidDataException("Truncated update file."); output.Flush(true); }
            if (HashFile(dest) != s.sha256) throw new InvalidDataException("Update file checksum mismatch.");
        }
        // The staged version file must name the same version as the package list.
        LocalVersion v = Parse<LocalVersion>(File.ReadAllText(Path.Combine(stage, "sixer-version.json")));
        if (v.product != "Sixer" || v.version != package.version) throw new InvalidDataException("Installed version metadata mismatch.");
        // Each executable must start with the bytes 'M' 'Z', the standard executable header
        // signature.
        foreach (string exe in new[] { "Sixer.exe", "Sixer.Engine.exe", "Sixer_Updater.exe" }) using (FileStream f = File.OpenRead(Path.Combine(stage, exe))) if (f.ReadByte() != 77 || f.ReadByte() != 90) throw new InvalidDataException("Invalid Sixer executable.");
    }

    /// <summary>
    /// Job folders are 32 hex characters from a new GUID; the marker file stores the root id,
    /// binding the job to one install.
    /// </summary>
    public static string NewJob(string root) { string p = Path.Combine(Cache(root), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(p); File.WriteAllText(Path.Combine(p, "sixer-stage.json"), RootId(root)); return p; }
    public static void ValidateJob(string root, string job) {
        // Rejects a job unless it sits directly in this install's cache, has a 32-hex name and
        // holds the matching marker; a missing marker throws from the read.
        string full = Root(job); if (Path.GetDirectoryName(full) != Root(Cache(root)) || !Regex.IsMatch(Path.GetFileName(full), "^[a-f0-9]{32}$") || File.ReadAllText(Path.Combine(full, "sixer-stage.json")) != RootId(root)) throw new IOException("Invalid update staging folder."); NoLinks(full);
    }
    /// <summary>
    /// Deletes every completed job folder except the one to keep; a failure on one job is logged
    /// and that folder stays.
    /// </summary>
    public static void PruneCompleted(string root, string keep) {
        foreach (string dir in Directory.GetDirectories(Cache(root)))
            if (!string.Equals(Root(dir), Root(keep), StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(Path.GetFileName(dir), "^[a-f0-9]{32}$") && File.Exists(Path.Combine(dir, "completed.txt")))
                try {
                    // Never follow a junction/symlink below an otherwise valid update-cache job.
                    ValidateJob(root, dir);
                    // Iterative walk recording directories in discovery order, so parents always
                    // come before their children.
                    List<string> dirs = new List<string>(), files = new List<string>(); Stack<string> pending = new Stack<string>(); pending.Push(dir);
                    while (pending.Count > 0) { string d = pending.Pop(); NoLinks(d); dirs.Add(d); foreach (string item in Directory.GetFileSystemEntries(d)) { NoLinks(item); if (Directory.Exists(item)) pending.Push(item); else files.Add(item); } }
                    // Reversed order deletes children before parents; the non-recursive delete
                    // throws if anything new appeared.
                    foreach (string f in files) { NoLinks(f); File.Delete(f); } foreach (string d in Enumerable.Reverse(dirs)) Directory.Delete(d, false);
                } catch (Exception ex) { Log(root, "Old update cache retained: " + ex.Message); }
    }
    /// <summary>
    /// Writes a uniquely named temp file flushed to disk, then swaps it in, so readers see the old
    /// or the new content, never a partial file.
    /// </summary>
    public static void AtomicText(string path, string text) {
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (FileStream f = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { byte[] b = Encoding.UTF8.GetBytes(text); f.Write(b, 0, b.Length); f.Flush(true); }
            // Replace for an existing file with no backup copy, Move otherwise; the finally
            // removes the temp file if the swap failed.
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// Same temp-then-swap pattern as AtomicText, after refusing a target path that runs through a
    /// link.
    /// </summary>
    public static void AtomicCopy(string source, string target) {
        NoLinks(target); Directory.CreateDirectory(Path.GetDirectoryName(target));
        string tmp = target + "." + Guid.NewGuid().ToString("N") + ".sixer-tmp";
        try {
            using (FileStream i = File.OpenRead(source), o = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { i.CopyTo(o); o.Flush(true); }
            if (File.Exists(target)) File.Replace(tmp, target, null); else File.Move(tmp, target);
        } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    static void Status(string root, string version, bool success) { AtomicText(Path.Combine(root, ".sixer-update-status.json"), Serialize(new { version, success, timestamp = DateTime.UtcNow.ToString("o") })); }
    /// <summary>
    /// True only when the recorded version matches and success is false; a missing file, missing
    /// key or parse error yields false.
    /// </summary>
    public static bool FailedBefore(string root, string version) {
        try { Dictionary<string, object> s = Parse<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, ".sixer-update-status.json"))); return Convert.ToString(s["version"]) == version && !Convert.ToBoolean(s["success"]); } catch { return false; }
    }
    /// <summary>
    /// Undoes journal steps newest first, leaving each file as it was before the update wherever
    /// possible.
    /// </summary>
    static void Rollback(string root, Journal journal, Package package) {
        ValidateJob(root, journal.job); var lookup = package.files.ToDictionary(x => x.path, StringComparer.OrdinalIgnoreCase);
        foreach (Step step in journal.steps.AsEnumerable().Reverse()) {
            // Only steps matching a path and new hash in the verified package are acted on, so a
            // tampered journal cannot steer restores.
            if (!lookup.ContainsKey(step.path) || lookup[step.path].sha256 != step.new_sha256) throw new IOException("Invalid recovery record.");
            string dest = SafePath(root, step.path), backup = SafePath(Path.Combine(journal.job, "backup"), step.path); NoLinks(dest); NoLinks(backup);
            string cur = File.Exists(dest) ? HashFile(dest) : null;
            // If the file already has its old hash nothing is done; if it holds the new hash or is
            // gone, the verified backup is copied back; any other content throws and the backup is
            // kept.
            if (step.existed) { if (cur != step.old_sha256) { if (cur != null && cur != step.new_sha256) throw new IOException("A program file changed during recovery; backup retained."); if (!File.Exists(backup) || HashFile(backup) != step.old_sha256) throw new IOException("Recovery backup is missing or damaged."); AtomicCopy(backup, dest); } }
            else if (cur != null) { if (cur != step.new_sha256) throw new IOException("A new program file changed during recovery."); File.Delete(dest); }
        }
    }
    /// <summary>
    /// Does nothing without a journal; otherwise re-verifies the job, envelope and package before
    /// acting on the journal.
    /// </summary>
    public static void Recover(string root) {
        string durable = Path.Combine(root, JournalName); if (!File.Exists(durable)) return; if (EngineRunning(root)) throw new IOException("Close Sixer before recovering an interrupted update."); NoLinks(root);
        if (new FileInfo(durable).Length > 4194304) throw new IOException("Invalid recovery file.");
        Journal j = Parse<Journal>(File.ReadAllText(durable)); ValidateJob(root, j.job);
        Release r = VerifyEnvelope(j.envelope); Package p = InspectPackage(Path.Combine(j.job, "package.zip"), r);
        // A completed journal means every file was installed, so only the journal is removed.
        if (!j.completed) { Rollback(root, j, p); Status(root, r.version, false); }
        File.Delete(durable); Log(root, j.completed ? "Completed update transaction recovered." : "Interrupted update rolled back.");
    }
    /// <summary>
    /// The fault callback, if given, receives the count of files installed so far after each one.
    /// </summary>
    public static void Apply(string root, string job, Action<int> fault) {
        root = Root(root); NoLinks(root); ValidateJob(root, job); if (EngineRunning(root)) throw new IOException("Close Sixer before installing updates.");
        // Opening with FileShare.None acts as a lock for the whole install; a second Apply on the
        // same root fails here.
        using (new FileStream(Path.Combine(root, ".sixer-install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            Recover(root);
            string envelope = File.ReadAllText(Path.Combine(job, "release.json")); Release r = VerifyEnvelope(envelope);
            // Only strictly newer versions install: 1.2.0 over 1.1.9 proceeds, an equal or older
            // one throws.
            if (r == null || VersionOf(r.version) <= VersionOf(CurrentVersion(root))) throw new InvalidDataException("Update is not newer than the installed version.");
            Package package = InspectPackage(Path.Combine(job, "package.zip"), r);
            // Extract fills a new side folder that is renamed to the stage folder only once it is
            // complete, so an extraction that failed partway is done again on the next attempt.
            string stage = Path.Combine(job, "files"); if (!Directory.Exists(stage)) { string part = stage + "." + Guid.NewGuid().ToString("N") + ".tmp"; Extract(Path.Combine(job, "package.zip"), package, part); Directory.Move(part, stage); }
            // A complete stage folder may be left over from an earlier run, because Extract is
            // skipped when it exists. So every staged file is hashed again here.
            foreach (FileSpec s in package.files) { NoLinks(SafePath(stage, s.path)); if (HashFile(SafePath(stage, s.path)) != s.sha256) throw new IOException("Staged file was modified."); NoLinks(SafePath(root, s.path)); }
            // Requires twice the package size plus 64 MiB free: 100 MiB of files needs 264 MiB.
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(root)); long need = package.files.Sum(x => x.size);
            if (drive.AvailableFreeSpace < need * 2 + 64L * 1024 * 1024) throw new IOException("Not enough free disk space for a safe update.");
            // The journal exists on disk before any program file is touched.
            Journal journal = new Journal { job = job, envelope = envelope }; string durable = Path.Combine(root, JournalName); AtomicText(durable, Serialize(journal));
            try {
                int applied = 0;
                // The sort is stable, so other files keep their list order and the version file is
                // written last, after everything else.
                foreach (FileSpec s in package.files.OrderBy(x => x.path == "sixer-version.json" ? 1 : 0)) {
                    string dest = SafePath(root, s.path), backup = SafePath(Path.Combine(job, "backup"), s.path); NoLinks(dest); NoLinks(backup);
                    Step step = new Step { path = s.path, new_sha256 = s.sha256, existed = File.Exists(dest) };
                    // A backup left by an earlier failed attempt of this job is overwritten: Recover
                    // above has already settled any journal that still needed it.
                    if (step.existed) { step.old_sha256 = HashFile(dest); Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Copy(dest, backup, true); if (HashFile(backup) != step.old_sha256) throw new IOException("Backup verification failed."); }
                    // The step is saved before the copy, so a crash mid-copy still leaves a record
                    // Rollback can use.
                    journal.steps.Add(step); AtomicText(durable, Serialize(journal));
                    // Re-checks the target after the journal write in case it changed since the
                    // backup was taken.
                    if (step.existed && HashFile(dest) != step.old_sha256) throw new IOException("Program file changed during update.");
                    if (!step.existed && File.Exists(dest)) throw new IOException("A program file appeared during update.");
                    AtomicCopy(SafePath(stage, s.path), dest); if (HashFile(dest) != s.sha256) throw new IOException("Installed file verification failed.");
                    if (fault != null) fault(++applied);
                }
                // The completed flag is saved before the journal is deleted, so a crash in between
                // is settled by Recover without rolling back.
                journal.completed = true; AtomicText(durable, Serialize(journal)); Status(root, r.version, true);
                File.Delete(durable);
            } catch {
                try { Rollback(root, journal, package); Status(root, r.version, false); File.Delete(durable); Log(root, "Update failed; previous program restored."); }
                catch (Exception inner) { Log(root, "Recovery required: " + inner.Message); throw new IOException("Update interrupted. Recovery backup has been retained.", inner); }
                // Rethrows the original failure after a successful rollback.
                throw;
            }
            // Cleanup problems are only logged and do not fail an update that already installed.
            try { File.WriteAllText(Path.Combine(job, "completed.txt"), r.version); PruneCompleted(root, job); } catch (Exception ex) { Log(root, "Update installed; cache cleanup deferred: " + ex.Message); }
            Log(root, "Installed " + r.version + "; previous files retained in " + job);
        }
    }
}
}
