// Stand-in for Squirrel.Windows' Utility helpers, with the client's own process and web component helpers
// (IsRunningProcess, KillProcessByName, ExtractWebComponent) that the program calls through the same class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using log4net;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace Squirrel
{
    public static class Utility
    {
        // The ISO OID namespace of RFC 4122, appendix C
        public static readonly Guid IsoOidNamespace = new Guid("6ba7b812-9dad-11d1-80b4-00c04fd430c8");

        public static string PackageDirectoryForAppDir(string rootAppDirectory)
        {
            return Path.Combine(rootAppDirectory, "packages");
        }

        public static string AppDirForRelease(string rootAppDirectory, ReleaseEntry entry)
        {
            return Path.Combine(rootAppDirectory, "app-" + entry.Version);
        }

        public static IEnumerable<ReleaseEntry> LoadLocalReleases(string rootAppDirectory)
        {
            var file = Path.Combine(PackageDirectoryForAppDir(rootAppDirectory), "RELEASES");
            return File.Exists(file) ? ReleaseEntry.ParseReleaseFile(File.ReadAllText(file)) : new List<ReleaseEntry>();
        }

        public static ReleaseEntry FindCurrentVersion(IEnumerable<ReleaseEntry> localReleases)
        {
            // This stub takes the highest version of any entry, delta packages included, whereas
            // Squirrel skips delta entries and returns the newest full release.
            return localReleases.OrderByDescending(e => e.Version).FirstOrDefault();
        }

        // Name-based GUID of RFC 4122 section 4.3, with SHA-1 (version 5)
        public static Guid CreateGuidFromHash(byte[] data, Guid nameSpace)
        {
            var ns = nameSpace.ToByteArray();
            SwapByteOrder(ns);
            byte[] hash;
            using (var sha1 = SHA1.Create())
            {
                hash = sha1.ComputeHash(ns.Concat(data).ToArray());
            }
            var guid = new byte[16];
            Array.Copy(hash, guid, 16);
            guid[6] = (byte)((guid[6] & 0x0F) | 0x50);
            guid[8] = (byte)((guid[8] & 0x3F) | 0x80);
            SwapByteOrder(guid);
            return new Guid(guid);
        }

        // Guid's byte array keeps its first three fields little-endian; RFC 4122 wants network order
        private static void SwapByteOrder(byte[] guid)
        {
            Array.Reverse(guid, 0, 4);
            Array.Reverse(guid, 4, 2);
            Array.Reverse(guid, 6, 2);
        }

        public static bool IsRunningProcess(string name)
        {
            return Process.GetProcessesByName(name).Length > 0;
        }

        public static void KillProcessByName(string name)
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                process.Kill();
            }
        }

        public static void ExtractWebComponent(ILog log, string sevenZipFilepath, string extractFolderPath)
        {
            var extractOk = Path.Combine(extractFolderPath, ".ExtractOK");
            if (!File.Exists(sevenZipFilepath) || File.Exists(extractOk))
            {
                log.Info("Web component: nothing to extract from " + sevenZipFilepath);
                return;
            }
            log.Info("Extract " + sevenZipFilepath + " to " + extractFolderPath);
            Directory.CreateDirectory(extractFolderPath);
            using (var archive = SevenZipArchive.Open(sevenZipFilepath))
            {
                foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
                {
                    entry.WriteToDirectory(extractFolderPath, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                }
            }
            File.WriteAllText(extractOk, "");
            log.Info("Web component extracted");
        }
    }
}
