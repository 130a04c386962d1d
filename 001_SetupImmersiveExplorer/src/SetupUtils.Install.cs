using SetupImmersiveExplorer.Properties;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace SetupImmersiveExplorer
{
    // The setup's own install step: it unzips the embedded programs, so it is built into the setup only.
    partial class SetupUtils
    {
        public static void Install()
        {


            String localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);



            String expectedFolderPath = localAppDataPath + "\\product-site.example";
            if (!Directory.Exists(expectedFolderPath))
            {
                Directory.CreateDirectory(expectedFolderPath);
            }

           

            MemoryStream bytes = new MemoryStream(Resources.ImmersiveExplorer);

            ZipArchive archive = new ZipArchive(bytes);

            // Entries are written flat under their file name, so folder structure inside the zip
            // is dropped and two entries with the same name leave only the last one.
            foreach (var e in archive.Entries)
            {
                string name = e.Name;


                FileStream fs = File.Create(expectedFolderPath + "\\" + name);

                Stream inStream = e.Open();

                // e.Length is the uncompressed size. Read may return fewer bytes than asked, hence
                // the loop.
                byte[] buff = new byte[e.Length];

                int offset = 0;
                while (offset < buff.Length)
                {
                    int read = inStream.Read(buff, offset, buff.Length - offset);
                    if (read == 0) break;
                    offset += read;
                }



                fs.Write(buff, 0, buff.Length);

                fs.Close();

            }

     
            archive.Dispose();
            bytes.Close();


            

            // Waits for the /FirstStart run to exit before copying settings, so the carried-over
            // files replace whatever is at the destination by then.
            ProcessStartInfo startInfo =
                new ProcessStartInfo(localAppDataPath + "\\product-site.example\\Immersive Explorer.exe", "/FirstStart");

            startInfo.UseShellExecute = false;
            Process.Start(startInfo).WaitForExit();



            // Settings are taken from the folder holding this setup executable, and each file is
            // copied only if present.
            String setupPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            String settingsPath = setupPath + "\\ImmersiveExplorerSettings.conf";
            String favoritesPath = setupPath + "\\ImmersiveExplorerFavoriteFolders.conf";
            if (File.Exists(settingsPath))
            {
                FileCopy(settingsPath, expectedFolderPath + "\\ImmersiveExplorerSettings.conf");
            }
            if (File.Exists(favoritesPath))
            {
                FileCopy(favoritesPath, expectedFolderPath + "\\ImmersiveExplorerFavoriteFolders.conf");
            }



        }
    }
}
