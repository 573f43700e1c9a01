/*
 * xUnit tests of Core's update steps, each run in a fresh Scratch install folder: reading the
 * installed version, checking release envelopes, inspecting and extracting zip packages against
 * their listed files, downloading over a local HTTP listener, reading the status file, pruning
 * jobs and the path rules. InstallTests then checks that Apply and Recover stop at the signature
 * check before they touch the install. Packages come from Fixture's Pack and envelopes from
 * ForeignEnvelope, which signs with a key made on the spot, so every signature check here is
 * expected to fail and no test reaches a successful Apply. The tests call ln and /bin/sleep, so
 * they need a Unix-like system.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SixerUpdates;
using Xunit;

namespace SixerUpdates.Tests
{
    public class CoreTests : Scratch
    {
        [Fact]
        public void CurrentVersionReadsTheVersionFile()
        {
            // Root has no sixer-version.json yet at this point, and in that case CurrentVersion is
            // expected to give 1.1.04.
            Assert.Equal("1.1.04", Core.CurrentVersion(Root));
            string file = Path.Combine(Root, "sixer-version.json");
            File.WriteAllText(file, "{\"product\":\"Sixer\",\"version\":\"2.3.4\"}");
            Assert.Equal("2.3.4", Core.CurrentVersion(Root));
            // A two-part version such as 2.3 is refused, so versions must have three dot-separated
            // parts.
            File.WriteAllText(file, "{\"product\":\"Sixer\",\"version\":\"2.3\"}");
            Assert.Equal("Invalid release version.", Assert.Throws<InvalidDataException>(() => Core.CurrentVersion(Root)).Message);
        }

        [Fact]
        public void VerifyEnvelopeRefusesWhatTheCodesKeyDidNotSign()
        {
            // A manifest that says available is false gives null, which Program treats as no
            // update.
            Assert.Null(Core.VerifyEnvelope("{\"available\":false}"));
            Assert.Equal("Update signature is invalid.", Assert.Throws<InvalidDataException>(() => Core.VerifyEnvelope(ForeignEnvelope(new Release()))).Message);
            // The input is 65537 spaces, one more than 64 KiB. The size message comes back rather
            // than a parse error, so the length limit is checked before the JSON is read.
            Assert.Equal("Release manifest is too large.", Assert.Throws<InvalidDataException>(() => Core.VerifyEnvelope(new string(' ', 65537))).Message);
        }

        [Fact]
        public void InspectPackageReturnsTheListedFiles()
        {
            string zip = Path.Combine(Root, "package.zip");
            // Pack returns the Release that describes the zip it just wrote, so InspectPackage
            // sees a consistent size and hash.
            Package package = Core.InspectPackage(zip, Pack(zip, Files()));
            // Both sides are sorted because only the set of listed paths is asserted, not their
            // order.
            Assert.Equal(Files().Keys.OrderBy(x => x), package.files.Select(x => x.path).OrderBy(x => x));
        }

        [Fact]
        public void InspectPackageRefusesBadPackages()
        {
            // Removing resources/sixer/menus.qss makes the update incomplete, so that path is
            // among the files a package must contain.
            var missing = Files(); missing.Remove("resources/sixer/menus.qss");
            // A file named pyqt5/proxy.json is refused even though it is listed and hashed
            // correctly.
            var protectedFile = Files(); protectedFile["pyqt5/proxy.json"] = "{}";
            string zip = Path.Combine(Root, "a.zip");
            Assert.Equal("Incomplete Sixer update.", Assert.Throws<InvalidDataException>(() => Core.InspectPackage(zip, Pack(zip, missing))).Message);
            zip = Path.Combine(Root, "b.zip");
            Assert.Equal("Invalid or protected package file: pyqt5/proxy.json", Assert.Throws<InvalidDataException>(() => Core.InspectPackage(zip, Pack(zip, protectedFile))).Message);
            zip = Path.Combine(Root, "c.zip");
            // A zip entry that sixer-package.json does not list is refused, even when every listed
            // file is correct.
            Assert.Equal("Unexpected archive entry.", Assert.Throws<InvalidDataException>(() => Core.InspectPackage(zip, Pack(zip, Files(), "numpy/extra.pyd"))).Message);
            zip = Path.Combine(Root, "d.zip");
            // Only the release's size is changed, by one byte. The zip itself is intact, so the
            // mismatch against the release alone fails verification.
            Release release = Pack(zip, Files()); release.size++;
            Assert.Equal("Update package verification failed.", Assert.Throws<InvalidDataException>(() => Core.InspectPackage(zip, release)).Message);
        }

        [Fact]
        public void ExtractStagesTheFilesAndChecksExecutables()
        {
            string zip = Path.Combine(Root, "good.zip"), stage = Path.Combine(Root, "stage");
            // Extract writes each listed file under stage at its relative path, and the contents
            // are compared as text.
            Core.Extract(zip, Core.InspectPackage(zip, Pack(zip, Files())), stage);
            foreach (var file in Files()) Assert.Equal(file.Value, File.ReadAllText(Path.Combine(stage, file.Key)));
            // The fixture's executables begin with MZ. Here that is replaced by XX, and the hashes
            // still match, so InspectPackage accepts the package and only Extract rejects it.
            var bad = Files(); bad["Sixer.exe"] = "XX app";
            zip = Path.Combine(Root, "bad.zip");
            Package package = Core.InspectPackage(zip, Pack(zip, bad));
            Assert.Equal("Invalid Sixer executable.", Assert.Throws<InvalidDataException>(() => Core.Extract(zip, package, Path.Combine(Root, "stage2"))).Message);
        }

        [Fact]
        public void DownloadWritesTheServedBytesAndChecksThem()
        {
            // The bytes are i*7 truncated to a byte, so the 300000-byte body is not uniform and
            // any misplaced chunk would show.
            byte[] served = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
            // Binding to port 0 lets the system choose a free port, which is read and released so
            // that HttpListener can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                // Each request gets the same served bytes with a Content-Length, whatever path it
                // asks for.
                Task.Run(() => { while (server.IsListening) { HttpListenerContext c = server.GetContext(); c.Response.ContentLength64 = served.Length; c.Response.OutputStream.Write(served, 0, served.Length); c.Response.Close(); } });
                Release release = new Release { package_url = "http://127.0.0.1:" + port + "/updates/p.zip", size = served.Length, sha256 = Core.Hash(served) };
                int last = 0;
                Core.Download(release, Path.Combine(Root, "p.zip"), percent => last = percent);
                Assert.Equal(served, File.ReadAllBytes(Path.Combine(Root, "p.zip")));
                // The progress callback's last report is 100 once the whole body has arrived.
                Assert.Equal(100, last);
                release.sha256 = new string('0', 64);
                // Sixty-four zeros as the hash cannot match the served bytes, so the download is
                // refused after it is written.
                Assert.Equal("Update download checksum does not match.", Assert.Throws<InvalidDataException>(() => Core.Download(release, Path.Combine(Root, "q.zip"), null)).Message);
                release.size++;
                // The hash is still wrong here, yet the error is about length, so Download
                // compares the size before the checksum.
                Assert.Equal("Incomplete update download.", Assert.Throws<InvalidDataException>(() => Core.Download(release, Path.Combine(Root, "r.zip"), null)).Message);
            }
        }

        [Fact]
        public void FailedBeforeReadsTheStatusFile()
        {
            // With no status file present, no version counts as failed.
            Assert.False(Core.FailedBefore(Root, "2.4.0"));
            File.WriteAllText(Path.Combine(Root, ".sixer-update-status.json"), "{\"version\":\"2.4.0\",\"success\":false}");
            Assert.True(Core.FailedBefore(Root, "2.4.0"));
            // The failure record names 2.4.0 only, so another version is not treated as failed.
            Assert.False(Core.FailedBefore(Root, "2.5.0"));
        }

        [Fact]
        public void PruneCompletedRemovesOnlyFinishedJobs()
        {
            // Keep and done both get completed.txt, while pending has none and so counts as
            // unfinished.
            string keep = Core.NewJob(Root), done = Core.NewJob(Root), pending = Core.NewJob(Root);
            File.WriteAllText(Path.Combine(keep, "completed.txt"), "2.4.0");
            File.WriteAllText(Path.Combine(done, "completed.txt"), "2.4.0");
            Directory.CreateDirectory(Path.Combine(done, "backup", "numpy"));
            File.WriteAllText(Path.Combine(done, "backup", "numpy", "core.pyd"), "old");
            // Keep is passed as the job to spare, so only done is removed, together with its
            // backup folder.
            Core.PruneCompleted(Root, keep);
            Assert.False(Directory.Exists(done));
            Assert.True(Directory.Exists(keep) && Directory.Exists(pending));
        }

        [Fact]
        public void PathRules()
        {
            // Refused here are a path with a .. segment, an empty path, and one using the Windows
            // reserved device name con, even with an extension.
            foreach (string bad in new[] { "a/../b", "", "data/con.txt" }) Assert.Throws<InvalidDataException>(() => Core.SafePath(Root, bad));
            // A forward-slash relative path is joined under the root with the platform's
            // separators.
            Assert.Equal(Path.Combine(Root, "resources", "sixer", "menus.qss"), Core.SafePath(Root, "resources/sixer/menus.qss"));
            Assert.True(Core.Allowed("yaml/x.py") && Core.Allowed("data/train_list.enc"));
            // A proxy.json is refused in yaml as well, and an .exe is refused under resources.
            Assert.False(Core.Allowed("yaml/proxy.json") || Core.Allowed("resources/sixer/a.exe"));
            string target = Path.Combine(Root, "target"), link = Path.Combine(Root, "link");
            Directory.CreateDirectory(target);
            Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"").WaitForExit();
            // A path through a real folder passes even though a.txt does not exist.
            Core.NoLinks(Path.Combine(target, "a.txt"));
            // The same file reached through the symbolic link made by ln -s throws IOException.
            Assert.Throws<IOException>(() => Core.NoLinks(Path.Combine(link, "a.txt")));
        }
    }

    public class InstallTests : Scratch
    {
        readonly string job;

        /// <summary>
        /// Each test gets an install whose Sixer.exe holds "MZ old", plus a job holding a packed
        /// 2.4.0 zip and a release.json signed by a foreign key.
        /// </summary>
        public InstallTests()
        {
            File.WriteAllText(Path.Combine(Root, "Sixer.exe"), "MZ old");
            job = Core.NewJob(Root);
            Release release = Pack(Path.Combine(job, "package.zip"), Files());
            File.WriteAllText(Path.Combine(job, "release.json"), ForeignEnvelope(release));
        }

        [Fact]
        public void ApplyStopsAtTheSignatureAndLeavesTheInstall()
        {
            Assert.Equal("Update signature is invalid.", Assert.Throws<InvalidDataException>(() => Core.Apply(Root, job, null)).Message);
            // The old executable is unchanged and no journal exists, so the signature is checked
            // before anything is written to the install.
            Assert.Equal("MZ old", File.ReadAllText(Path.Combine(Root, "Sixer.exe")));
            Assert.False(File.Exists(Path.Combine(Root, Core.JournalName)));
        }

        [Fact]
        public void ApplyRefusesAnotherInstallsJobAndARunningEngine()
        {
            string other = Path.Combine(Root, "other");
            Directory.CreateDirectory(other);
            // A job made for Root is refused when applied to another install folder.
            Assert.Equal("Invalid update staging folder.", Assert.Throws<IOException>(() => Core.Apply(other, job, null)).Message);
            // Dispose removes only Cache(Root) and Root, so the cache for the other folder is
            // deleted here. Directory.Delete throws if that cache is absent.
            Directory.Delete(Core.Cache(other), true);
            string engine = Path.Combine(Root, "Sixer.Engine.exe");
            // A copy of /bin/sleep named Sixer.Engine.exe stands running for 60 seconds, and Apply
            // must refuse while it runs.
            File.Copy("/bin/sleep", engine);
            using (Process running = Process.Start(new ProcessStartInfo(engine, "60") { UseShellExecute = false }))
            {
                // The finally block kills the process even when the assertion fails, so no sleeper
                // outlives the test.
                try { Assert.Equal("Close Sixer before installing updates.", Assert.Throws<IOException>(() => Core.Apply(Root, job, null)).Message); }
                finally { running.Kill(); running.WaitForExit(); }
            }
        }

        [Fact]
        public void RecoverChecksTheJournalsEnvelope()
        {
            // With no journal present, Recover returns without error.
            Core.Recover(Root);
            string journal = Path.Combine(Root, Core.JournalName);
            File.WriteAllText(journal, Core.Serialize(new Journal { job = job, envelope = File.ReadAllText(Path.Combine(job, "release.json")) }));
            Assert.Equal("Update signature is invalid.", Assert.Throws<InvalidDataException>(() => Core.Recover(Root)).Message);
            // After the signature failure the journal is still there, so Recover keeps it rather
            // than dropping a journal it cannot verify.
            Assert.True(File.Exists(journal));
        }
    }
}
