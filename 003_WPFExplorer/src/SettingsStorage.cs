/*
 * Keeps application settings as a string dictionary stored in a key=value text file beside the
 * executable. The constructor fixes the path, Load must run before either getter because it
 * creates the entries dictionary, and Save rewrites the whole file from entries. The getters write
 * the default back into entries on a miss, so the next Save persists it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace WPFExplorer
{
    public class SettingsStorage
    {
        private String path;
        /// <summary>
        /// Public and shared: other classes read and write it directly; Setup sets Version,
        /// InstallMode and LightMode before calling Save.
        /// </summary>
        public Dictionary<String, String> entries;

        public String GetValueOrDefault(string key, string defaultValue)
        {
            List<String> keys = entries.Keys.ToList();
            if (keys.Contains(key))
            {
                return entries[key];
            }
            entries[key] = defaultValue;
            return defaultValue;
        }

        public bool GetValueOrDefaultAsBool(string key, bool defaultValue)
        {
            List<String> keys = entries.Keys.ToList();
            if (keys.Contains(key))
            {
                // Case-insensitive: True, TRUE and true give true, while any other text, including
                // 1, gives false.
                string value = entries[key].ToLower();
                return value == "true";
            }
            // Stored as True or False, the same form Setup writes for LightMode.
            entries[key] = defaultValue ? "True" : "False";
            return defaultValue;
        }

        public void Load()
        {
            FileStream fs = null;
            try
            {
                // A missing file marks this as a first start on MainWindow.instance before
                // OpenOrCreate creates an empty file.
                if (!System.IO.File.Exists(path))
                {
                    MainWindow.instance.lastStartVersion = "FirstStart";
                }
                // Reset before reading, so a failed read leaves only the lines read before the
                // error.
                entries = new Dictionary<string, string>();
                fs = System.IO.File.Open(path, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
                StreamReader sr = new StreamReader(fs);
                while (true)
                {
                    String line = sr.ReadLine();
                    if (line == null)
                        break;
                    int index;
                    // Split at the first '=', so a value may itself contain '=': a=b=c gives key a
                    // and value b=c.
                    if ((index = line.IndexOf('=')) != -1)
                    {
                        string key = line.Substring(0, index);
                        string value = line.Substring(index + 1);
                        // A repeated key keeps the value of its last line.
                        entries[key] = value;
                    }
                }
                sr.Close();
                fs.Close();
            }
            catch (Exception ex)
            {
                if (fs != null)
                    fs.Close();
            }
        }

        public void Save()
        {
            try
            {
                FileStream fs = System.IO.File.Open(path, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                StreamWriter sw = new StreamWriter(fs);
                foreach (KeyValuePair<string, string> entry in entries)
                {
                    // Written in dictionary enumeration order; Load does not depend on line order
                    // except for repeated keys.
                    sw.WriteLine(entry.Key + "=" + entry.Value);
                }
                sw.Close();
                fs.Close();
            }
            catch (Exception ex)
            {
                
                // Any failure to open or write the file, such as a read-only folder, ends up here.
                System.Windows.MessageBox.Show("Immersive Explorer must be installed in a write-accessible location to be able to save settings.", "Settings can't be saved", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        public SettingsStorage()
        {
            // Setup's unhandled-exception handler deletes this same file.
            path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "ImmersiveExplorerSettings.conf";
        }

    }
}
