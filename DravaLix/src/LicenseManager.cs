/*
 * Loads a license file, checks its CMS signature against an embedded CA certificate, and turns the
 * signed XML inside into a LicenseData that the program queries for enabled features. The lazily
 * created singleton records its start time, builds a hashed device ID from hardware and OS
 * identifiers, and then reads the license. Reading runs ReadLicense, which splits the MIME file
 * with MimeSplitParts and MimeGetSignatureB64 and verifies the signature, and then ParseLicense,
 * which accepts only a Device entry whose ID equals this machine's ID. Feature checks can also
 * pass during a 30-minute evaluation window counted from the start time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Text;
using DeviceId;
using DeviceId.Formatters;
using DeviceId.Encoders;


/// <summary>
/// Class for reading and parsing the license
/// </summary>
public class LicenseManager
{
    // Class for license data
    public class LicenseData
    {
        /// <summary>
        /// NoLicense comes from the default constructor, and StandardLicense comes from a matching
        /// product in ParseLicense.
        /// </summary>
        public enum LicenseType
        {
            NoLicense,
            DemoLicense,
            StandardLicense
        };

        /// <summary>
        /// ValidNotExceeded is not an option flag: IsFeatureEnabled returns true for it whenever
        /// the license is valid, so it works as a plain validity check.
        /// </summary>
        public enum Feature
        {
            ValidNotExceeded,
            CANopen,
            ModbusServer,
            CollisionDetection
        };

        /// <summary>
        /// All data fields are readonly and set only in a constructor, so a license is replaced as
        /// a whole object and never edited.
        /// </summary>
        public readonly bool Valid;
        public readonly LicenseType Type;
        public readonly string Date;

        public readonly string Company;
        public readonly string Contact;
        public readonly string ShortName;
        public readonly string ProgramID;
        public readonly string ProgramVersion;

        /// <summary>
        /// The option flags are private and can be read only through IsFeatureEnabled and the two
        /// GetFeatures strings.
        /// </summary>
        readonly bool OptionCollisionDetection;
        readonly bool OptionCANopen;
        readonly bool OptionModbusServer;

        /// <summary>
        /// The invalid default: Valid stays false, every option is off, and the text fields read
        /// "n/a".
        /// </summary>
        public LicenseData()
        {
            Date = Company = Contact = ShortName = ProgramID = ProgramVersion = "n/a";
            Type = LicenseType.NoLicense;
        }

        /// <summary>
        /// The three option flags come last, in the order collDetect, CANopen, modbusServer, which
        /// differs from the order in which they are stored; callers must pass them in this order.
        /// </summary>
        public LicenseData(bool valid, LicenseType type, string company, string contact, string shortName, string programID, string programVersion, string date, bool collDetect, bool CANopen, bool modbusServer)
        {
            Valid = valid;
            Type = type;
            Company = company;
            Contact = contact;
            ShortName = shortName;
            ProgramID = programID;
            ProgramVersion = programVersion;
            Date = date;
            OptionModbusServer = modbusServer;
            OptionCANopen = CANopen;
            OptionCollisionDetection = collDetect;
        }

        /// <summary>
        /// Appends each enabled option followed by ";" and then cuts the last separator; e.g.
        /// CANopen and Modbus give "CANopen;Modbus", and no options give an empty string.
        /// </summary>
        public string GetFeaturesCRI()
        {
            string result = "";

            if (OptionCANopen) result += "CANopen;";
            if (OptionCollisionDetection) result += "CollisionDetection;";
            if (OptionModbusServer) result += "Modbus;";

            if (result.Length < 1) return "";

            return result.Substring(0, result.Length - 1);
        }
        /// <summary>
        /// Works like GetFeaturesCRI but joins with ", " for display, so two characters are cut
        /// from the end; e.g. CANopen and CollisionDetection give "CANopen, CollisionDetection".
        /// </summary>
        public string GetFeaturesUI()
        {
            string result = "";

            if (OptionCANopen) result += "CANopen, ";
            if (OptionCollisionDetection) result += "CollisionDetection, ";
            if (OptionModbusServer) result += "Modbus, ";

            if (result.Length < 2) return "";

            return result.Substring(0, result.Length - 2);
        }

        /// <summary>
        /// When allowEvaluation is set, any feature counts as enabled until the singleton's
        /// evaluation window has passed, even if the license is invalid. After that, or without the
        /// flag, an invalid license disables every feature.
        /// </summary>
        public bool IsFeatureEnabled(Feature feature, bool allowEvaluation = false)
        {
            if (allowEvaluation && !Instance.IsTestDurationExpired()) return true;

            if (!Valid) return false;
            switch (feature)
            {
                case Feature.ValidNotExceeded: return true;
                case Feature.CANopen: return OptionCANopen;
                case Feature.ModbusServer: return OptionModbusServer;
                case Feature.CollisionDetection: return OptionCollisionDetection;

                default: return false;
            }
        }
    }

    static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Created on first access; that first access runs the constructor, which computes the device
    /// ID and reads the license file.
    /// </summary>
    public static LicenseManager Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new LicenseManager();
            }
            return instance;
        }
    }

    static LicenseManager instance = null;

    /// <summary>
    /// Null only until the constructor's UpdateLicense finishes; after that it always holds an
    /// object.
    /// </summary>
    public LicenseData License { get; private set; } = null;

    /// <summary>
    /// Installs the invalid default license.
    /// </summary>
    public void ResetLicense()
    {
        License = new LicenseData();
    }

    /// <summary>
    /// Empty when ReadDeviceID failed; an empty ID never matches a Device entry in ParseLicense.
    /// </summary>
    public readonly string DeviceID;

    public bool IsDeviceIDAvailable => DeviceID.Length > 0;

    /// <summary>
    /// Captured once in the constructor; the evaluation window is measured from this instant and
    /// not from the license date.
    /// </summary>
    readonly DateTime StartTime;
    /// <summary>
    /// Length of the evaluation window in minutes.
    /// </summary>
    const int EvaluationTime = 30;

    /// <summary>
    /// Base64 DER certificate that ReadLicense uses as the trust anchor; a license must carry this
    /// exact certificate and be signed against it.
    /// </summary>
    const string CAData = 
        @"MIIFiTCCA3GgAwIBAgIUfkg9ULgK73Ilzs6yG954745s2kkwDQYJKoZIhvcNAQEL
BQAwVDELMAkGA1UEBhMCREUxDDAKBgNVBAgMA05EUzETMBEGA1UEBwwKQmlzc2Vu
ZG9yZjEiMCAGA1UECgwZQ29tbW9ucGxhY2UgUm9ib3RpY3MgR21iSDAeFw0yMDEw
MjExMDI1MDVaFw0yNTEwMjAxMDI1MDVaMFQxCzAJBgNVBAYTAkRFMQwwCgYDVQQI
DANORFMxEzARBgNVBAcMCkJpc3NlbmRvcmYxIjAgBgNVBAoMGUNvbW1vbnBsYWNl
IFJvYm90aWNzIEdtYkgwggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQDL
d1ujQPYr74faD3w2Y286C7EHj1ONLLCPQij70nayGhUTe+ZH1545sMhYr1iQHFpl
AHXvAYP4c5k0ONcCeuFAHogjZyKfO+24ZOQtujww3UIirRNi4lyZEBEz6N0sNQdm
wBjJgVZG+V995EQBgopDGqvo1EYniqsoUocU7Y7nlnSMqds3ZK4UR1dw0/e8Az/Y
g3uAawdKj8TBF5TodxVXmd4sMUX/uouqK2Arbab5nM1sHOtccsMWKdLZDBTlrT4l
Add2RwjQg06Nj7UZvuqBVyRXj1nDXunyQndgdrR/knlyJ7f1ARP3TS5rGibpgG4E
DM7ui3gEy1/ixJUeHyokVfQAn5jvm5kP4gUaQrifDERDuEBamPCIC7JGgCTujnLw
5uB5OMrs+DEp5l9msOsdlDQRp9zGEAxwvkB9s3HdQ58E6kTBUKAOE9vTfjngr/eA
HD1c1BY/Ujzl/r3FQwHNUCKMBIdPyA/O6sbH03kUwcCws2GGgdVgM8B+xUR4/328
GCOPT58XOp/4AlxwzwwRIU13GFUaX3jemQ0a/he65D0lsyHw49anCdREx6jnQb+E
poMJuJKd9vE4XGDJVM+H0zY8WDz05cgFLC1sWaX52FQn+P9v+/Ow1c4eSmt20qi1
U/i7/B+9Una+B9L4YVuNvdXChtS1obuQTwEWI820IwIDAQABo1MwUTAdBgNVHQ4E
FgQULHq5Mg+PWvvrjJOcKJbFoWEIAcswHwYDVR0jBBgwFoAULHq5Mg+PWvvrjJOc
KJbFoWEIAcswDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOCAgEAWcqD
EAkOUpXMcCTQOaF4tJxwvtvpTrx/HymRwitroULJX09u9urUyAAvlgv9e4KOSS3B
Z/fIrZflD+Xm02ndhFqCdPEpjY0gl4dEVDpzvQYNcHJclDJ2AQt/ajGkAKHdYEbe
U2pk1GH8lZTNY+NXF5BiLcgqc5j4Q9m/WdVk2z4GXBXKnx40/hcZXrJCCzLLYO+y
mI1Dd99nkH1EpLtdoPyBOrF1MajSM78H4Zz/36A2YTyJ/dA7Qj/LeLulYqyOolD9
CeBSMKIG1wVyJxDpr7Xgt5wNGjxAHQxnIs4PB9i/MCHrlu1yvTuFCy2Xd9zaTFGV
2LWNyf6mXklLNzUpn1LrR9WSl1GiFY6UfcWvcUfpTL4rliq5xO1PyyXHJoW9iIdI
/ERbSRdodIljDp+u3jy22doDjPAemnyI91l1pLCBpLuQzmzYOvcsx+oEo6Y3GHkS
qJJyFH0Ne6q8e14ga7yqgY5mO/JBj0LtlWqEKk52/5gSMEuMw9E0YCkjlzA639Ba
+0Sj2PPdRR06YVYHu8BvdB06/bai1FslhmVkFSvInyeBuTkR60MPmd3InpmsSb3G
4taaBt/S9K2EfuB7MfWPeqheHECYckv+xUNafg5F9UN85bvqWpK48m324epCXOP1
ktD9BCYTWsUutybS4Z/8dCJf/tCQQE0nxHqA4k0=
";

    /// <summary>
    /// Reads and validates the license file
    /// </summary>
    private LicenseManager()
    {
        // Store start time of application to evaluate license expiration date
        StartTime = DateTime.Now;

        // Read device ID
        DeviceID = ReadDeviceID();
        // DeviceID has to be set before UpdateLicense runs, because ParseLicense compares Device
        // entries against it.
        if (DeviceID.Length > 0) log.Info("Device ID: " + DeviceID);

        // Read license
        UpdateLicense();
    }

    /// <summary>
    /// Reads License\License under the data directory and may be called again later to pick up a
    /// replaced file.
    /// </summary>
    public void UpdateLicense()
    {
        // Standard data directory
        string licenseFilePath = DataTypes.Blackboard.Instance.DataDirectory + "\\License\\License";

        UpdateLicense(licenseFilePath);
    }

    /// <summary>
    /// If the file is missing or fails verification, ReadLicense returns an empty string and
    /// parsing is skipped; an existing License object then stays as it is, and only a null one is
    /// replaced by the default.
    /// </summary>
    private void UpdateLicense(string licenseFile)
    {
        log.Info("Reading license from " + licenseFile);

        // Read license, if possible
        string licenseData = ReadLicense(licenseFile);
        if (licenseData != null && licenseData.Length > 0)
        {
            ParseLicense(licenseData);
        }

        // if no valid license was found or license is outdated, insert default License object
        if (License == null) License = new LicenseData();
    }

    /// <summary>
    /// The ammount of test time that is remaining in an evaluation environment.
    /// </summary>
    public TimeSpan GetRemainingTestDuration()
    {
        // The result is clamped at zero: 20 minutes after start it returns 10 minutes, and 45
        // minutes after start it returns zero rather than a negative span.
        DateTime now = DateTime.Now;
        DateTime expiration = StartTime.AddMinutes(EvaluationTime);
        if (expiration > now) return expiration - now;
        return new TimeSpan(0);
    }

    /// <summary>
    /// Checks if the testing time is running out
    /// </summary>
    /// <returns>The current state of the evaluation time</returns>
    public bool IsTestDurationExpired()
    {
        // The comparison is strict, so at exactly 30 minutes the window has not yet expired.
        return DateTime.Now > StartTime.AddMinutes(EvaluationTime);
    }

    /// <summary>
    /// Extracts the MIME boundary parameter from MIME data
    /// </summary>
    /// <param name="mimeData">MIME data</param>
    /// <returns>MIME boundary</returns>
    private string MimeGetBoundary(string mimeData)
    {
        // Find MIME boundary
        int keyStart = mimeData.IndexOf("boundary=\"");
        // A missing boundary parameter yields an empty string, which MimeSplitParts treats as an
        // error.
        if (keyStart < 0) return "";

        // Cut beginning
        keyStart += "boundary=\"".Length;

        // Find last " after boundary start
        int keyEnd = mimeData.IndexOf('"', keyStart);
        // Covers both a missing closing quote (-1) and an empty quoted boundary (keyEnd equal to
        // keyStart).
        if (keyEnd <= keyStart) return "";

        // Return MIME boundary
        return mimeData.Substring(keyStart, keyEnd - keyStart);
    }

    /// <summary>
    /// Splits MIME data into two strings: One containing the actual data and the second containing the signature
    /// </summary>
    /// <param name="mimeData">MIME data to be split</param>
    /// <returns>Array of two strings containing the license data</returns>
    private string[] MimeSplitParts(string mimeData)
    {
        string[] licenseParts = new string[2];

        string boundary = MimeGetBoundary(mimeData);
        if (boundary.Length == 0) throw new Exception("Could not find MIME boundary");

        // Define boundary bytes and file ending bytes
        string mimeBoundary = "--" + boundary + "\r\n";
        // Both delimiters include CRLF, so the file must use CRLF line endings; with LF-only
        // endings the delimiters are not found and an exception is thrown.
        string mimeFileEnd = "--" + boundary + "--\r\n";

        // Find first boundary starting point
        int licenseDataStart = mimeData.IndexOf(mimeBoundary);
        if (licenseDataStart < 0) throw new Exception("Could not find MIME data part");

        // Skip boundary
        licenseDataStart += mimeBoundary.Length;

        // Find second boundary and start of signature
        int licenseDataEnd = mimeData.IndexOf(mimeBoundary, licenseDataStart);
        // The signature part starts right after the second delimiter line.
        int signatureStart = licenseDataEnd + mimeBoundary.Length;

        if (licenseDataEnd < 0) throw new Exception("Could not find MIME signature part");

        // Find end of signature
        int signatureEnd = mimeData.IndexOf(mimeFileEnd, signatureStart);
        // The data length subtracts 2 to drop the CRLF before the second delimiter; e.g. data
        // starting at 100 with the delimiter at 150 gives 48 characters.
        if (signatureEnd < 0) throw new Exception("Could not find MIME signature end");

        // Extract license data
        licenseParts[0] = mimeData.Substring(licenseDataStart, licenseDataEnd - licenseDataStart - 2);

        // Extract signature part
        licenseParts[1] = mimeData.Substring(signatureStart, signatureEnd - signatureStart);

        // Index 0 holds the data part and index 1 holds the signature part, headers included.
        return licenseParts;
    }

    /// <summary>
    /// Extract signature from signature part
    /// </summary>
    /// <param name="signaturePart">The signature part to be extracted</param>
    /// <returns></returns>
    private string MimeGetSignatureB64(string signaturePart)
    {
        // Try to get header and type data from signature part
        int headerStart = signaturePart.IndexOf("\r\n\r\n");
        // The first blank line ends the headers of the signature part.
        if (headerStart < 0) throw new Exception("Could not find start of signature data");

        // Cut header
        headerStart += "\r\n\r\n".Length;

        // Get actual signature content by finding next empty line
        int headerEnd = signaturePart.IndexOf("\r\n\r\n", headerStart);
        // The next blank line ends the base64 body, so the body must be followed by an empty line.
        if (headerEnd < 0) throw new Exception("Could not find end of signature data");

        string signatureB64 = signaturePart.Substring(headerStart, headerEnd - headerStart);

        // Remove CRLF characters
        int crlf;
        // Removes each CRLF pair until none is left, which joins the wrapped base64 lines into one
        // string; a lone LF is kept.
        while ((crlf = signatureB64.IndexOf("\r\n")) >= 0)
        {
            signatureB64 = signatureB64.Remove(crlf, 2);
        }
        return signatureB64;
    }

    /// <summary>
    /// Reads the license file
    /// </summary>
    /// <returns>License data</returns>
    private string ReadLicense(string licenseFile)
    {
        // Every failure below is caught and logged, so callers get an empty string instead of an
        // exception.
        try
        {
            // Check if license file exists
            if (!File.Exists(licenseFile))
            {
                log.Warn("No license file found");
                // A missing file is only a warning and produces the same empty result as a failed
                // check.
                return "";
            }

            // Read license file
            string licenseMime = File.ReadAllText(licenseFile);

            // Split license file into data and signature part
            string[] licenseParts = MimeSplitParts(licenseMime);

            // Extract signature from signature part
            string signatureB64 = MimeGetSignatureB64(licenseParts[1]);

            // Read CA certificate
            X509Certificate2 caCertificate = new X509Certificate2(Convert.FromBase64String(CAData));

            // Try to decode license signature data
            SignedCms cms = new SignedCms();
            try
            {
                // The decoded signature is an attached CMS message: the license text is read from
                // its content, not from the MIME data part.
                cms.Decode(Convert.FromBase64String(signatureB64));
            }
            catch (CryptographicException ex)
            {
                throw new Exception("Could not decode CMS data: " + ex.Message, ex);
            }

            // Validate license signature
            try
            {
                // With verifySignatureOnly set to true, only the signature is verified and the
                // certificates are not validated; the Contains check then requires the embedded CA
                // certificate itself to be among the certificates carried in the message.
                cms.CheckSignature(new X509Certificate2Collection(caCertificate), true);

                // Check if the root certificate is contained in the signature
                if (!cms.Certificates.Contains(caCertificate))
                {
                    throw new Exception("Wrong certificate");
                }
            }
            catch (CryptographicException ex)
            {
                throw new Exception("Could not validate CMS data: " + ex.Message, ex);
            }

            // Return found license file
            return Encoding.UTF8.GetString(cms.ContentInfo.Content);
        }
        catch (Exception e)
        {
            // Clean exception string
            string message = e.Message;
            // Trims one trailing line break so the log entry ends cleanly; CRLF is tested first so
            // both characters are removed.
            if (message.EndsWith("\r\n")) message = message.Substring(0, message.Length - 2);
            else if (message.EndsWith("\n")) message = message.Substring(0, message.Length - 1);

            log.Error("Could not read license: " + message);
        }
        // Reached only through the catch block.
        return "";
    }

    /// <summary>
    /// Parses the license file (which is in XML format) and extracts all contained data
    /// </summary>
    /// <param name="licenseXML">License data in XML format</param>
    private void ParseLicense(string licenseXML)
    {
        // Resetting first means that any exception below leaves the invalid default license, not
        // an earlier valid one.
        ResetLicense();

        try
        {
            XmlDocument licenseDoc = new XmlDocument();

            licenseDoc.LoadXml(licenseXML);

            string owner;
            XmlNodeList nodes = licenseDoc.GetElementsByTagName("Owner");
            // Only the first Owner and Date elements are used; if either is missing, parsing stops
            // and the default stays.
            if (nodes.Count > 0)
                owner = nodes.Item(0).InnerText;
            else throw new Exception("Owner missing");

            string date;
            nodes = licenseDoc.GetElementsByTagName("Date");
            if (nodes.Count > 0)
                date = nodes.Item(0).InnerText;
            else throw new Exception("Date missing");

            // Get all device data from license file
            XmlNodeList deviceNodes = licenseDoc.GetElementsByTagName("Device");

            // Iterate over all devices contained in file
            for (int i = 0; i < deviceNodes.Count; i++)
            {
                XmlNode device = deviceNodes[i];

                string deviceID = device.Attributes.GetNamedItem("DeviceID").InnerText;
                // An empty device ID never matches, so a machine whose ID could not be read never
                // gets a valid license.
                if (DeviceID.Length > 0 && DeviceID == deviceID)
                {
                    foreach (XmlNode product in device.ChildNodes)
                    {
                        // The ID attribute is read before the element name is checked, so every
                        // child of a matching Device needs an ID attribute, or the whole parse
                        // stops.
                        string productID = product.Attributes.GetNamedItem("ID").InnerText;
                        if (product.Name == "Product")
                        {
                            // Product IDs are compared case-insensitively with two accepted names;
                            // if several products match, each one overwrites License and the last
                            // one wins.
                            if (productID.ToLower() == "dravalix" || productID.ToLower() == "irc")
                            {
                                string version = product.Attributes.GetNamedItem("Version").InnerText;

                                bool optCollDetect = false, optCANopen = false, optModbusServer = false;

                                // Iterate over product children
                                foreach (XmlNode node in product.ChildNodes)
                                {
                                    // If child is a feature
                                    if (node.Name == "FeatureSet")
                                    {
                                        foreach (XmlNode feature in node.ChildNodes)
                                        {
                                            if (feature.Name == "Feature")
                                            {
                                                // Get feature attributes
                                                string featureID = feature.Attributes.GetNamedItem("ID").InnerText;
                                                // bool.Parse accepts only true or false, ignoring
                                                // case; any other text throws and stops the whole
                                                // parse.
                                                bool featureEnabled = bool.Parse(feature.Attributes.GetNamedItem("Enabled").InnerText);

                                                // Unknown feature IDs are ignored, and a repeated ID
                                                // keeps its last value.
                                                switch (featureID.ToLower())
                                                {
                                                    case "canopen": optCANopen = featureEnabled; break;
                                                    case "collisiondetection": optCollDetect = featureEnabled; break;
                                                    case "modbus": optModbusServer = featureEnabled; break;
                                                }
                                            }
                                        }
                                    }
                                }

                                // This is the only place where a valid license is created; contact
                                // and short name are left empty.
                                License = new LicenseData(
                                    true,
                                    LicenseData.LicenseType.StandardLicense,
                                    owner,
                                    "",
                                    "",
                                    productID,
                                    version,
                                    date,
                                    optCollDetect, optCANopen, optModbusServer);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            // After a failure, License keeps the default set by ResetLicense, or a product that
            // matched before the exception.
            log.Error("Could not parse license XML: " + e.Message);
        }
    }

    /// <summary>
    /// Reads device ID from PC
    /// </summary>
    /// <returns>The Device ID</returns>
    private string ReadDeviceID()
    {
        try
        {
            // Combines machine name, processor ID, motherboard and system drive serials, system
            // UUID and OS installation ID, and hashes them with SHA-256 into a hex string; a
            // change in any of them gives a new ID that no longer matches the license.
            return new DeviceIdBuilder()
                .AddMachineName()
                .AddProcessorId()
                .AddMotherboardSerialNumber()
                .AddSystemDriveSerialNumber()
                .AddSystemUUID()
                .AddOSInstallationID()
                .UseFormatter(new HashDeviceIdFormatter(() => SHA256.Create(), new HexByteArrayEncoder()))
                .ToString();
        }
        catch (Exception e)
        {
            log.Error("Failed to read device ID: " + e.Message);
        }
        // The empty string signals failure, which IsDeviceIDAvailable reports.
        return "";
    }
}
