/*
 * Keeps the premium state in static fields shared by the whole process. loadKey reads a key file
 * beside the executing assembly and passes its text to setLicenseKey, which stores the key only if
 * isKeyValid accepts it and can write it back through saveKey. isPremium is true when the current
 * culture's two-letter language is in freeFremiumLanguageCodes, or when a key has been accepted.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace WPFExplorer
{
    class LicensingInfo
    {
        /// <summary>
        /// Stays null until setLicenseKey accepts a key; isPremium only checks whether it is
        /// non-null.
        /// </summary>
        static string licenseKey = null;

        /// <summary>
        /// Compared with the two-letter ISO language name of the current thread's culture.
        /// </summary>
        static string[] freeFremiumLanguageCodes = { "vi", "vn", "zh", "cn", "ru" };

        public static bool loadKey()
        {
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string licenseFile = directory + Path.DirectorySeparatorChar + "ImmersiveExplorerActivation";
            if (!File.Exists(licenseFile))
                return false;

            // The whole file content is used as the key, so any extra character, such as a
            // trailing newline, makes the length differ from 10 and the key is rejected.
            FileStream fs = File.Open(licenseFile,
                FileMode.Open, FileAccess.Read);
            StreamReader sw = new StreamReader(fs);
            string key = sw.ReadToEnd();
            sw.Close();
            fs.Close();
            // save is false because the key was just read from that same file.
            if (setLicenseKey(key, false))
                return true;
            return false;
        }

        public static bool saveKey()
        {
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string licenseFile = directory + Path.DirectorySeparatorChar + "ImmersiveExplorerActivation";
            // Returns true in every case that reaches the end; failures opening or writing the
            // file surface as exceptions.
            FileStream fs = File.Open(licenseFile,
                FileMode.OpenOrCreate, FileAccess.ReadWrite);
            StreamWriter sw = new StreamWriter(fs);
            sw.Write(licenseKey);
            sw.Close();
            fs.Close();
            return true;
        }

        public static bool isPremiumFree()
        {
            // Reads CurrentCulture, the formatting culture, rather than the UI culture.
            string currentLanguage = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            if (freeFremiumLanguageCodes.Contains(currentLanguage))
                return true;
            return false;
        }

        public static bool isPremium()
        {
            if (isPremiumFree())
                return true;
            if (licenseKey != null)
                return true;
            return false;
        }

        public static bool isKeyValid(string key)
        {
            try
            {
                // A key must be exactly ten characters. The last two characters are parsed as a
                // number, which must equal 50 plus the sum of the first eight characters read as
                // single digits. A null key or any non-digit throws, and the catch turns that into
                // false.
                if (key.Length != 10)
                    return false;
                int check = int.Parse(key.Substring(8));
                int cSum = 50;
                for (int i = 0; i < 8; i++)
                {
                    cSum += int.Parse(key[i].ToString());
                }
                if (cSum == check)
                    return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool setLicenseKey(string key, bool save)
        {
            if (isKeyValid(key))
            {
                // The key is kept in memory even if saving it later throws.
                licenseKey = key;
                if (save)
                    saveKey();
                return true;
            }
            return false;
        }

    }
}
