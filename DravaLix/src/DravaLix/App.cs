using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using log4net;

namespace DravaLix
{
    /// <summary>
    /// The start of the program. A plain class, so that the core that calls LoadString and the
    /// software information runs without WPF; Main (App.Start.cs) creates the WPF application.
    /// </summary>
    public partial class App
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static readonly string SWName = "DravaLix Robot Programming Environment";
        public static readonly string SWNameShort = "DravaLix";
        public static readonly int SWProductID = 1;
        public static readonly int SWVersionMajor = typeof(App).Assembly.GetName().Version.Major;
        public static readonly int SWVersionMinor = typeof(App).Assembly.GetName().Version.Minor;
        public static readonly string SWVersion = SWVersionMajor + "." + SWVersionMinor;
        public static readonly DateTime SWDate = new DateTime(2026, 12, 14);
        public static readonly string SWVendor = "Fabrikam Motion Ltd";
        public static readonly string SWCopyright = "Copyright © " + SWDate.Year + " " + SWVendor;
        public static readonly string SWContactInfo = "support@fabrikam-motion.example";

        /// <summary>
        /// Culture of the string table; set by the start from the language the user chose.
        /// </summary>
        public static CultureInfo Culture = CultureInfo.InvariantCulture;

        /// <summary>
        /// Text of the string table under key, formatted with args. An unknown key is logged and
        /// returned as it is.
        /// </summary>
        public static string LoadString(string key, params object[] args)
        {
            string text = Properties.Resources.ResourceManager.GetString(key, Culture);
            if (text == null)
            {
                log.Warn("String table has no entry " + key);
                return key;
            }
            return string.Format(text, args ?? new object[0]);
        }

        static TimeSpan m_LastCPUTime;
        static DateTime m_LastCPURead = DateTime.MinValue;
        static float m_LastCPUUsage;

        /// <summary>
        /// Share (0..1) of all processors this program used since the previous read.
        /// </summary>
        public static float LastCPUUsage
        {
            get
            {
                lock (log)
                {
                    TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime;
                    DateTime now = DateTime.UtcNow;
                    double wall = (now - m_LastCPURead).TotalMilliseconds * Environment.ProcessorCount;
                    if (m_LastCPURead != DateTime.MinValue && wall > 0)
                        m_LastCPUUsage = (float)Math.Min(1.0, (cpu - m_LastCPUTime).TotalMilliseconds / wall);
                    m_LastCPUTime = cpu;
                    m_LastCPURead = now;
                    return m_LastCPUUsage;
                }
            }
        }

        /// <summary>
        /// Shuts this computer down (PLC command).
        /// </summary>
        public static void ShutdownComputer()
        {
            log.Info("Shutting down the computer");
            Process.Start(new ProcessStartInfo("shutdown", "/s /t 0") { CreateNoWindow = true, UseShellExecute = false });
        }
    }
}
