/*
 * Keeps a single startup log file, opened on first use of Instance, whose constructor writes a
 * header of build, operating system and .NET details. Callers append lines with Write until Close;
 * once the writer is null, after Close or a failed header, Write does nothing.
 */
using System;
using System.IO;

namespace DravaLix {
    public class StartUpLog {
        // Declarations
        private static readonly string fileName = @"..\..\startUp.log";
        private StreamWriter writer;
        private static StartUpLog instance = null;

        public static StartUpLog Instance {
            get {
                // Close never resets this, so a closed instance stays closed.
                instance = instance ?? new StartUpLog();
                return instance;
            }
        }

        private StartUpLog() {
            try {
                writer = new StreamWriter(fileName);

                this.Write("Robot Programming Environment - Fabrikam Motion Ltd");

                this.Write("Date: " + DateTime.Now.ToString());

                this.Write("");

                this.Write("Software Version: " + App.SWVersion);
                this.Write("Software Version Hash: " + DravaLix.Git.GitInfo.Hash);
                this.Write("Software Date: " + App.SWDate.ToString());

                this.Write("");

                this.Write("OS Version: " + Environment.OSVersion?.ToString());
                this.Write("Version: " + Environment.Version?.ToString());
                this.Write("64bit OS: " + Environment.Is64BitOperatingSystem.ToString());
                this.Write("Current Directory: " + Environment.CurrentDirectory);

                this.Write("");

                // Find out which version of .Net is installed
        var netReleaseKey = GetDotNetVersion.GetReleaseKey();
        // A key of zero or less means no .NET Framework was found.
        if (netReleaseKey <= 0) {
          this.Write(".Net Framework not found");
        }
        else
        {
          this.Write(".Net Release: " + netReleaseKey+", Version: "+ GetDotNetVersion.TranslateToVersion(netReleaseKey));
        }

        this.Write("");

      } catch (Exception) {
                // A failed header leaves the log silent instead of throwing.
                this.Close();
            }
        }

        public void Write(string line) {
            if (writer != null) {
                writer.WriteLine(line);
                // Flushing each line keeps the file complete if the process dies.
                writer.Flush();
            }
        }

        /// <summary>
        /// For example, Write("Motor", "ready") logs "Motor - ready".
        /// </summary>
        public void Write(string className, string line) {
            this.Write(className + " - " + line);
        }

        public void Close() {
            // Repeated Close calls are harmless because of this null check.
            if (writer != null) {
                this.Write("Closing log");
                writer.Close();
                writer = null;
            }
        }
    }

}
