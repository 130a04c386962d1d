using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace SetupImmersiveExplorer
{
    // The explorer's own part of the setup's SetupUtils (001_SetupImmersiveExplorer/src/SetupUtils.cs,
    // compiled into both): the in-app Setup window and /FirstStart install from the program's folder.
    partial class SetupUtils
    {
        /// <summary>
        /// The files the program needs beside its exe. A copy started from inside the zip, without
        /// them, tells the user to extract it first and ends.
        /// </summary>
        private static String[] ProgramFiles = { "Microsoft.WindowsAPICodePack.Shell.dll", "NativeOp.dll",
            "TaskbarHelper.dll", "TagLibSharp.dll", "en.lang", "ImrsvExBackground.exe" };

        public static bool checkFiles()
        {
            String programPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            foreach (String f in ProgramFiles)
            {
                if (!File.Exists(programPath + "\\" + f))
                {
                    MessageBox.Show("Please extract all the files of ImmersiveExplorer.zip to a folder, then start Immersive Explorer from there.",
                        "", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Application.Current.Shutdown();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Whether the running exe stands in the install folder.
        /// </summary>
        public static bool runsFromInstallFolder()
        {
            String expectedFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\product-site.example";

            String programPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            return String.Equals(Path.GetFullPath(programPath).TrimEnd('\\', '/'), Path.GetFullPath(expectedFolderPath).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the program's files that stand beside the running exe into the install folder
        /// (a copy that already runs from there has nothing to copy), then writes the Start menu's
        /// shortcut to the installed exe.
        /// </summary>
        public static void Install()
        {
            String expectedFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\product-site.example";

            String programPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (!runsFromInstallFolder())
            {
                Directory.CreateDirectory(expectedFolderPath);

                foreach (String rf in RequiredFiles)
                {
                    if (File.Exists(programPath + "\\" + rf))
                    {
                        FileCopy(programPath + "\\" + rf, expectedFolderPath + "\\" + rf);
                    }
                }
            }

            writeShortcut(StartShortcut, "", null);
        }
    }
}
