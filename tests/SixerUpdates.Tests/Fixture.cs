/*
 * Shared test helpers. Scratch gives each test its own temporary install folder and removes that
 * folder and its update cache in Dispose. Files is the standard 2.4.0 package content. Pack writes
 * that content into a zip whose manifest and Release describe it exactly, so a test can alter one
 * piece to trigger a single refusal. ForeignEnvelope wraps a Release in a signed envelope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SixerUpdates;

namespace SixerUpdates.Tests
{
    // A fresh install folder for each test; it and its update cache are removed afterwards.
    public abstract class Scratch : IDisposable
    {
        /// <summary>
        /// The N format gives 32 hex digits without hyphens, so tests running at the same time get
        /// separate folders.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "sixer-test-" + Guid.NewGuid().ToString("N"));

        protected Scratch() { Directory.CreateDirectory(Root); }

        public void Dispose() { Directory.Delete(Core.Cache(Root), true); Directory.Delete(Root, true); }

        /// <summary>
        /// A new dictionary is built on each call, so tests can change it freely. Its three
        /// executables start with MZ, and its version file says 2.4.0, matching the manifest and
        /// release that Pack writes.
        /// </summary>
        protected static Dictionary<string, string> Files()
        {
            return new Dictionary<string, string>
            {
                ["Sixer.exe"] = "MZ app", ["Sixer.Engine.exe"] = "MZ engine", ["Sixer_Updater.exe"] = "MZ updater",
                ["sixer-version.json"] = "{\"product\":\"Sixer\",\"version\":\"2.4.0\"}", ["resources/sixer/menus.qss"] = "QMenu {}", ["numpy/core.pyd"] = "pyd",
            };
        }

        // Writes the files and the unlisted names into a zip with sixer-package.json listing the files, and returns the matching release.
        protected static Release Pack(string zip, IDictionary<string, string> files, params string[] unlisted)
        {
            // Sizes are UTF-8 byte counts, matching what StreamWriter writes by default, which is
            // UTF-8 without a byte order mark.
            List<FileSpec> list = files.Select(f => new FileSpec { path = f.Key, sha256 = Core.Hash(Encoding.UTF8.GetBytes(f.Value)), size = Encoding.UTF8.GetByteCount(f.Value) }).ToList();
            using (ZipArchive arc = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                Dictionary<string, string> entries = new Dictionary<string, string>(files);
                // Unlisted names get content x and are left out of the file list, which makes them
                // unexpected entries.
                foreach (string name in unlisted) entries[name] = "x";
                // The manifest is set last, so it replaces any file of the same name.
                entries["sixer-package.json"] = Core.Serialize(new Package { schema = 1, product = "Sixer", version = "2.4.0", files = list });
                foreach (KeyValuePair<string, string> entry in entries) using (StreamWriter w = new StreamWriter(arc.CreateEntry(entry.Key).Open())) w.Write(entry.Value);
            }
            // The size and hash are taken after the using block has disposed the archive, since
            // the zip's bytes are complete only then.
            return new Release { schema = 1, product = "Sixer", version = "2.4.0", engine_version = "2.4.0", package_url = "https://updates-host.example/updates/sixer-2.4.0.zip", size = new FileInfo(zip).Length, sha256 = Core.HashFile(zip) };
        }

        // An envelope for the release signed by a key made here, not the code's.
        protected static string ForeignEnvelope(Release release)
        {
            // The signature covers the exact payload bytes that are base64-encoded into the
            // envelope, with SHA-256 and a new 3072-bit key on every call.
            byte[] payload = Encoding.UTF8.GetBytes(Core.Serialize(release));
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(3072))
                return Core.Serialize(new Envelope { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, "SHA256")) });
        }
    }
}
