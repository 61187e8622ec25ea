using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml;
using DataTypes;
using log4net;

namespace DravaLix
{
    /// <summary>
    /// Reads and writes the language of the user interface in the start-up settings file
    /// BELBEFENFrontend.xml in the root directory, element &lt;Language Code="EN" /&gt; below the root
    /// element (beside &lt;StartUp&gt;, &lt;Graphics&gt; and &lt;Program&gt;, which DravaLixControl reads),
    /// and reads the addresses of the remote-control server and the cloud broker there.
    /// </summary>
    public static class BELBEFENFrontendReader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        const string FileName = "BELBEFENFrontend.xml";
        const string LanguageElement = "Language";
        const string LanguageAttribute = "Code";
        const string ServerElement = "CRIServer";
        const string ServerIPAttribute = "IPAddress";
        const string BrokerElement = "CloudBroker";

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
                XmlElement element = ReadElement(file, LanguageElement);
                if (element != null)
                    language = element.GetAttribute(LanguageAttribute);
            }
            catch (Exception ex)
            {
                log.Error("Failed to read the language from " + file + ": " + ex.Message);
            }
        }

        /// <summary>
        /// The address the remote-control server listens on, &lt;CRIServer IPAddress="127.0.0.1" /&gt;, or
        /// IPAddress.None (the server then chooses one itself) when the file or the entry is missing or
        /// unreadable.
        /// </summary>
        public static IPAddress ReadServerIPAddress()
        {
            string file = FilePath;
            try
            {
                XmlElement element = ReadElement(file, ServerElement);
                if (element != null)
                    return IPAddress.Parse(element.GetAttribute(ServerIPAttribute));
            }
            catch (Exception ex)
            {
                log.Error("Failed to read the server address from " + file + ": " + ex.Message);
            }
            return IPAddress.None;
        }

        /// <summary>
        /// The MQTT broker of the cloud link and the file of the CA certificate that signed its TLS
        /// certificate, &lt;CloudBroker Host="localhost" Port="8883" CACertificate="/etc/mosquitto/certs/ca.crt" /&gt;;
        /// an attribute that is missing keeps the value passed in.
        /// </summary>
        public static void ReadBroker(ref string host, ref int port, ref string caCertificate)
        {
            string file = FilePath;
            try
            {
                XmlElement element = ReadElement(file, BrokerElement);
                if (element == null)
                    return;
                if (element.HasAttribute("Host"))
                    host = element.GetAttribute("Host");
                if (element.HasAttribute("Port"))
                    port = Int32.Parse(element.GetAttribute("Port"), CultureInfo.InvariantCulture);
                if (element.HasAttribute("CACertificate"))
                    caCertificate = element.GetAttribute("CACertificate");
            }
            catch (Exception ex)
            {
                log.Error("Failed to read the cloud broker from " + file + ": " + ex.Message);
            }
        }

        /// <summary>
        /// The element name below the root element of the settings file, or null when the file or the
        /// element is missing; throws when the file is unreadable.
        /// </summary>
        static XmlElement ReadElement(string file, string name)
        {
            if (!File.Exists(file))
                return null;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(file);
            return doc.DocumentElement?[name];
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
