// The example's placeholder content: asset bundles seeded into the storage stand-in, CSV sheets served by the sheets stand-in.
using System.IO;
using Firebase;
using GoogleSheets;
using UnityEngine;

namespace Example
{
    /// <summary>Seeds the shared Firebase folder and serves the sheets.</summary>
    public static class Content
    {
        /// <summary>The shipped content folder (Content/ beside the program).</summary>
        public static string Folder => Path.Combine(System.AppContext.BaseDirectory, "Content");

        /// <summary>Copies the shipped storage files that the storage folder lacks, and serves the sheets on this machine.</summary>
        public static void Seed(string _home)
        {
            string from = Path.Combine(Folder, "storage");
            string to = Path.Combine(FirebaseApp.DataFolder, "storage");
            foreach (string file in Directory.Exists(from) ? Directory.GetFiles(from, "*", SearchOption.AllDirectories) : new string[0])
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                if (!File.Exists(target))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
            }
            if (SheetsServer.BaseUrl == null)
            {
                WWW.HostOverrides["docs.google.com"] = SheetsServer.Start(Path.Combine(Folder, "sheets"));
            }
        }
    }
}
