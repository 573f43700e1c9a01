// The library's example: checks the update server for a newer release of the install folder given on the
// command line, downloads it and installs it. Usage: mono Example.exe INSTALL_FOLDER
using System;
using System.IO;
using SixerUpdates;

namespace SixerUpdates.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                string root = args[0];
                Core.Recover(root);
                Console.WriteLine("Installed version: " + Core.CurrentVersion(root));
                string manifest = Core.FetchManifest();
                Release release = Core.VerifyEnvelope(manifest);
                if (release == null) { Console.WriteLine("No update is available."); return 0; }
                string job = Core.NewJob(root);
                File.WriteAllText(Path.Combine(job, "release.json"), manifest);
                Core.Download(release, Path.Combine(job, "package.zip"), percent => Console.Write("\rDownloading " + percent + "%"));
                Console.WriteLine();
                Core.Apply(root, job, null);
                Console.WriteLine("Installed version: " + Core.CurrentVersion(root));
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
