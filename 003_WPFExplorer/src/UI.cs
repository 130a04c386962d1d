/*
 * Loads translated texts from .lang files beside the executable into one static dictionary that
 * getText reads. init picks a file from the Language setting or the thread culture, falling back
 * to the culture's two-letter language name. It loads that file, then en.lang to fill any keys the
 * chosen file lacks, since loadLanguage never replaces a key. listInstalledLanguages lists the
 * .lang files in the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace WPFExplorer
{
    class UI
    {
        /// <summary>
        /// Only the first value loaded for a key is kept.
        /// </summary>
        private static Dictionary<string, string> currentLanguage = new Dictionary<string, string>();
        private static String culture = null;

        public static string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Stays en when no culture file is found, and en.lang then supplies every text.
        /// </summary>
        public static string loadedLanguageFile = "en";

        public static List<LanguageListBoxItem> listInstalledLanguages()
        {
            List<LanguageListBoxItem> list = new List<LanguageListBoxItem>();
            foreach(String s in Directory.EnumerateFiles(path, "*.lang"))
            {
                LanguageListBoxItem item = new LanguageListBoxItem();
                // FullName keeps the extension, for example fr.lang, while Code drops it, giving
                // fr.
                item.FullName = System.IO.Path.GetFileName(s);
                item.Code = Path.GetFileNameWithoutExtension(s);
                item.Installed = true;
                list.Add(item);
            }
            return list;
        }

        public static void init()
        {
            try { 
                culture = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
                // MainWindow.settingsStorage must already be loaded; any exception in this method
                // shows an error and shuts the application down.
                List<string> keys = MainWindow.settingsStorage.entries.Keys.ToList();
                if (keys.Contains("Language"))
                {
                    culture = MainWindow.settingsStorage.entries["Language"];
                }
                String customLangFile = null;
                String defaultFile = path + "\\" + "en" + ".lang";
                String cultureLangFile = path + "\\" + culture + ".lang";
                // Example: culture fr-FR with no fr-FR.lang but an existing fr.lang loads fr.lang,
                // and loadedLanguageFile becomes fr.
                String twoLetterLangFile = path + "\\" + System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName + ".lang";
                if (File.Exists(cultureLangFile))
                {
                    customLangFile = cultureLangFile;
                }
                else if (File.Exists(twoLetterLangFile))
                {
                    customLangFile = twoLetterLangFile;
                }
                if (customLangFile!=null)
                {
                    loadLanguage(customLangFile);
                    loadedLanguageFile = Path.GetFileNameWithoutExtension(customLangFile);
                }
                // Added before en.lang is read, so en.lang's revision never applies; with no
                // culture file the revision stays 0.
                if (!currentLanguage.ContainsKey("TRANSLATIONREVISION"))
                {
                    currentLanguage.Add("TRANSLATIONREVISION", "0");
                }
                loadLanguage(defaultFile);
            }
            catch(Exception ex)
            {
                System.Windows.MessageBox.Show("Unable to load the language file.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        private static void loadLanguage(string filePath)
        {
            StreamReader sr = File.OpenText(filePath);
            string input;
            while ((input = sr.ReadLine()) != null)
            {
                int index;
                if ((index = input.IndexOf("=")) != -1)
                {
                    string key = input.Substring(0, index);
                    string value = input.Substring(index + 1);
                    // A key already loaded keeps its value, which lets the earlier file override
                    // en.lang.
                    if (!currentLanguage.ContainsKey(key))
                    {
                        currentLanguage.Add(key, value);
                    }
                }
            }
            sr.Close();
        }

        public static string getText(string text)
        {
            // A missing key returns the key itself, so untranslated texts show their key names.
            String result = text;
            if (currentLanguage.ContainsKey(text))
            {
                result =  currentLanguage[text];
            }
            return result;
        }


    }
}
