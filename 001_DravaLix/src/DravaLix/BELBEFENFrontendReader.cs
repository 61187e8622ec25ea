using System;
using System.IO;
using System.Reflection;
using System.Xml;
using DataTypes;
using log4net;

namespace DravaLix
{
    /// <summary>
    /// Reads and writes the language of the user interface in the start-up settings file
    /// BELBEFENFrontend.xml in the root directory, element &lt;Language Code="EN" /&gt; below the root
    /// element (beside &lt;StartUp&gt;, &lt;Graphics&gt; and &lt;Program&gt;, which DravaLixControl reads).
    /// </summary>
    public static class BELBEFENFrontendReader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        const string FileName = "BELBEFENFrontend.xml";
        const string LanguageElement = "Language";
        const string LanguageAttribute = "Code";

        static string FilePath
        {
            get { return Path.Combine(Blackboard.Instance.RootDirectory ?? "", FileName); }
        }

        /// <summary>
        /// file: the full path of the settings file; language: the two-letter code stored there
        /// (e.g. "EN", "DE"), or "" when the file or the entry is missing or unreadable.
        /// </summary>
        public static void ReadLanguage(out string file, out string language)
        {
            file = FilePath;
            language = "";
            try
            {
                if (!File.Exists(file))
                    return;
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(file);
                XmlElement element = doc.DocumentElement?[LanguageElement];
                if (element != null)
                    language = element.GetAttribute(LanguageAttribute);
            }
            catch (Exception ex)
            {
                log.Error("Failed to read the language from " + file + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Stores language in the settings file (created when missing); the other settings are kept.
        /// It takes effect at the next start.
        /// </summary>
        public static void UpdateLanguage(string language)
        {
            ComCentral.Instance.UpdateStartupXMLFile(LanguageElement, LanguageAttribute, language);
        }
    }
}
