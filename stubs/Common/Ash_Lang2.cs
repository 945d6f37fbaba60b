// Stand-in for the maker's language library (Ash_Lang2): the texts of the language files
// <module>.<language-id>.xml (root <language>, entries <text id="...">text</text>); en-us is the
// code's default texts. Only Lang._to touches WPF, so Lang._ runs without it.

using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using LangID2.Interop;

namespace Ash_Lang2
{
    public static class AshLangManager
    {
        #region Members

        private const string DefaultLanguage = "en-us";

        private static readonly ILog Log = LogfileManager.Instance.GetCurrentClassLogger();

        private static readonly object s_lock = new object();
        private static readonly List<KeyValuePair<string, string>> s_modules = new List<KeyValuePair<string, string>>();
        private static LanguageID s_currentLanguage = new LanguageID(DefaultLanguage);
        // replaced as a whole on each change, so readers on other threads need no lock
        private static volatile Dictionary<string, string> s_texts = new Dictionary<string, string>();

        #endregion Members

        public static event EventHandler LanguageChanged;

        /// <summary>
        /// Registers a module's language files in the folder (a file URI string) and loads its
        /// texts for the current language.
        /// </summary>
        public static void AddEx(string languageFolder, string module)
        {
            string folder = Peru.Pathes.UriToNativePath(new Peru.Uri(languageFolder));
            lock (s_lock)
            {
                s_modules.Add(new KeyValuePair<string, string>(folder, module));
                var texts = new Dictionary<string, string>(s_texts);
                LoadTexts(texts, folder, module, s_currentLanguage);
                s_texts = texts;
            }
        }

        /// <summary>
        /// Setting it loads every registered module's texts for the language and raises
        /// LanguageChanged.
        /// </summary>
        public static LanguageID CurrentLanguage
        {
            get { return s_currentLanguage; }
            set
            {
                lock (s_lock)
                {
                    s_currentLanguage = value;
                    var texts = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, string> module in s_modules)
                    {
                        LoadTexts(texts, module.Key, module.Value, value);
                    }
                    s_texts = texts;
                }
                Log.Info("language " + value.FullID);

                if (LanguageChanged != null)
                {
                    LanguageChanged(null, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The file prefix + middle + language id + extension in the folder for the current
        /// language, or null when there is none.
        /// </summary>
        public static Peru.Uri FindLocalizedFile(Peru.Uri folder, string prefix, string middle, string extension)
        {
            var file = new Peru.Uri(folder, new Peru.Uri(prefix + middle + s_currentLanguage.FullID + extension));
            if (Peru.System.FileExists(file))
            {
                return file;
            }
            file.Dispose();
            return null;
        }

        /// <summary>
        /// en-us and every language that has a file of the module.
        /// </summary>
        internal static List<LanguageID> GetLanguages(string module)
        {
            var languages = new List<LanguageID> { new LanguageID(DefaultLanguage) };
            var ids = new HashSet<string> { DefaultLanguage };
            lock (s_lock)
            {
                foreach (KeyValuePair<string, string> registered in s_modules)
                {
                    if (registered.Value != module || !Directory.Exists(registered.Key))
                    {
                        continue;
                    }
                    foreach (string file in Directory.GetFiles(registered.Key, module + ".*.xml"))
                    {
                        // "<module>.<id>.xml" without module and extension
                        string name = Path.GetFileNameWithoutExtension(file);
                        var language = new LanguageID(name.Substring(module.Length + 1));
                        if (ids.Add(language.FullID))
                        {
                            languages.Add(language);
                        }
                    }
                }
            }
            return languages;
        }

        internal static string GetText(string id, string defaultText)
        {
            string text;
            return s_texts.TryGetValue(id, out text) ? text : defaultText;
        }

        private static void LoadTexts(Dictionary<string, string> texts, string folder, string module, LanguageID language)
        {
            string file = Path.Combine(folder, module + "." + language.FullID + ".xml");
            if (!File.Exists(file))
            {
                return;
            }
            try
            {
                foreach (XElement text in XDocument.Load(file).Root.Elements("text"))
                {
                    string id = (string)text.Attribute("id");
                    if (id != null)
                    {
                        texts[id] = text.Value;
                    }
                }
            }
            catch (XmlException ex)
            {
                // a broken file leaves its texts at the defaults
                Log.Exception(ex);
            }
        }
    }
}

namespace Ash_Lang2.Interop
{
    public static class Lang
    {
        /// <summary>
        /// The current language's text for the id, else the default.
        /// </summary>
        public static string _(string id, string defaultText)
        {
            return AshLangManager.GetText(id, defaultText);
        }

        /// <summary>
        /// Sets the target's property to the text now and after each language change; returns
        /// the text. A later call for the same target and property replaces this one.
        /// </summary>
        public static string _to(string id, string defaultText, DependencyObject target, DependencyProperty property)
        {
            string text = _(id, defaultText);
            target.SetValue(property, text);
            LangTargets.Add(id, defaultText, target, property);
            return text;
        }
    }

    /// <summary>
    /// The targets of Lang._to; kept apart so that Lang itself holds no WPF type.
    /// </summary>
    internal static class LangTargets
    {
        private static readonly List<Target> s_targets = new List<Target>();
        private static bool s_bListening;

        internal static void Add(string id, string defaultText, DependencyObject target, DependencyProperty property)
        {
            lock (s_targets)
            {
                s_targets.RemoveAll(t => t.Object == target && t.Property == property);
                s_targets.Add(new Target { Id = id, DefaultText = defaultText, Object = target, Property = property });
                if (!s_bListening)
                {
                    AshLangManager.LanguageChanged += AshLangManager_LanguageChanged;
                    s_bListening = true;
                }
            }
        }

        private static void AshLangManager_LanguageChanged(object sender, EventArgs e)
        {
            Target[] targets;
            lock (s_targets)
            {
                targets = s_targets.ToArray();
            }
            foreach (Target target in targets)
            {
                string text = Lang._(target.Id, target.DefaultText);
                target.Object.Dispatcher.Invoke(new Action(() => target.Object.SetValue(target.Property, text)));
            }
        }

        private class Target
        {
            public string Id;
            public string DefaultText;
            public DependencyObject Object;
            public DependencyProperty Property;
        }
    }
}
