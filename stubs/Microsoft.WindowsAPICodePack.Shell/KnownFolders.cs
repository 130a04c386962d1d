// Stand-in replacement for the Windows API Code Pack's Shell library, written from its callers in
// 003_WPFExplorer: the known folders it asks for, taken from the .NET special folders.
using System;
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class KnownFolder
    {
        internal KnownFolder(string canonicalName, string path)
        {
            CanonicalName = canonicalName;
            Path = path;
        }

        public string CanonicalName { get; }

        public string Path { get; }
    }

    public static class KnownFolders
    {
        public static KnownFolder Desktop
        {
            get { return new KnownFolder("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); }
        }

        /// <summary>
        /// The folder that holds the shared Documents folder.
        /// </summary>
        public static KnownFolder Public
        {
            get { return new KnownFolder("Public", System.IO.Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments))); }
        }

        public static KnownFolder Downloads
        {
            get { return new KnownFolder("Downloads", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")); }
        }

        public static KnownFolder PublicDownloads
        {
            get { return new KnownFolder("PublicDownloads", System.IO.Path.Combine(Public.Path, "Downloads")); }
        }
    }

    public static class KnownFolderHelper
    {
        public static KnownFolder FromCanonicalName(string canonicalName)
        {
            switch (canonicalName)
            {
                case "Desktop": return KnownFolders.Desktop;
                case "Public": return KnownFolders.Public;
                case "Downloads": return KnownFolders.Downloads;
                case "PublicDownloads": return KnownFolders.PublicDownloads;
            }
            throw new ArgumentException("Unknown known folder: " + canonicalName);
        }
    }
}
