/*
 * Checks whether an IPv4 address lies in the same network as NetworkAddress, or, with NotEqual, in
 * a different one. Setting NetworkAddress parses it once into a 32-bit value and a prefix length.
 * Validate parses its input the same way, builds a mask from the longer of the two prefixes and
 * compares both addresses under that mask. Unparsable input, or an address whose masked value is
 * zero, is rejected before the comparison.
 */
using log4net;
using System;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit.Validation
{
    class ValidationRule_IPNetworkEqual : ValidationRule
    {
        public string NetworkAddress
        {
            get
            {
                return NetworkAddressString;
            }
            set
            {
                // The address is reparsed only when it changes. The backing string starts empty,
                // so assigning an empty string leaves the parsed address at 0, and every nonempty
                // value then fails the zero check in Validate.
                if (NetworkAddressString != value)
                {
                    NetworkAddressString = value;
                    NetworkAddressInt = ParseIpAddress(NetworkAddressString, out NetworkMaskLength);
                }
            }
        }
        public bool NotEqual { get; set; }
        public bool AllowEmpty { get; set; } = true;

        private uint NetworkAddressInt;
        private int NetworkMaskLength;
        private String NetworkAddressString = "";

        /// <param name="ipAddressStr">automatic appending of "/24" - if unset</param>
        private uint ParseIpAddress(String ipAddressStr, out int maskLength)
        {
            // Returns 0 for anything that does not split into four integer parts, and Validate
            // treats that as invalid. A prefix that is missing, unparsable or outside 1 to 30 ends
            // up as 24.
            maskLength = 0;
            String[] octets = ipAddressStr.Split('.');
            if (octets.Length != 4)
            {
                return 0;
            }
            String[] lastOctet = octets[3].Split('/');
            bool success1 = Int32.TryParse(octets[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int a);
            bool success2 = Int32.TryParse(octets[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int b);
            bool success3 = Int32.TryParse(octets[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int c);
            bool success4 = Int32.TryParse(lastOctet[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int d);
            if (!(success1 && success2 && success3 && success4)) { return 0; }

            int ipAddress = (a << 24) | (b << 16) | (c << 8) | d;
            if (lastOctet.Length > 1)
            {
                Int32.TryParse(lastOctet[1], out maskLength);
                if (maskLength < 0 || maskLength > 30)
                {
                    maskLength = 0;
                }
            }
            if (maskLength == 0)
            {
                maskLength = 24;
            }            
            return (uint)ipAddress;
        }

        private uint CreateNetworkMask(int maskLength)
        {
            uint netMask = 0;
            // Sets the top maskLength bits. A length of 24 gives 0xFFFFFF00, and 0 gives 0.
            for (int i=0; i<maskLength; i++)
            {
                netMask |= ((uint)1) << (31 - i);
            }
            return netMask;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value != null)
            {
                var s = (String)value;
                if (s.Length == 0)
                {
                    if (AllowEmpty)
                    {
                        return new ValidationResult(true, "");
                    }
                    return new ValidationResult(false, App.LoadString("ValidationRule_MustNotBeEmpty"));
                }

                uint valueInt = ParseIpAddress(s, out int valueMaskLength);

                if (valueInt == 0)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_InvalidIP"));
                }

                uint valueNetMask = CreateNetworkMask(Math.Max(valueMaskLength, NetworkMaskLength));
                if (valueNetMask == 0)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_InvalidIPNetmask"));
                }

                uint masked1 = valueInt & valueNetMask;
                uint masked2 = NetworkAddressInt & valueNetMask;

                // A zero after masking, on either side, counts as no usable network.
                if (masked1 == 0 || masked2 == 0)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_InvalidNetwork"));
                }

                if (NotEqual && masked1 == masked2)
                {                    
                    return new ValidationResult(false, App.LoadString("ValidationRule_DifferentNetwork", NetworkAddressString));
                }

                if (!NotEqual && masked1 != masked2)
                {
                    return new ValidationResult(false, App.LoadString("ValidationRule_SameNetwork", NetworkAddressString));
                }
            }
            return new ValidationResult(true, "");
        }
    }
}
