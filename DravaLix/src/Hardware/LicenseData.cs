/*
 * Holds license details as public fields: owner, validity flag, date text, last update time,
 * enabled feature names and remaining test duration.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Hardware
{
    public class LicenseData
    {
        public DateTime lastUpdated;
        public String owner = "";
        public bool valid;
        public String date;
        public HashSet<String> features = new HashSet<string>();
        public int remainingTestDuration;
    }
}
