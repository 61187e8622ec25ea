   /// <summary>
   /// Reads the .NET Framework 4.x "Release" value from the 32-bit view of the local machine
   /// registry and maps it to a version label. GetReleaseKey returns 0 when the key or value is
   /// missing, and TranslateToVersion turns 0 into the "No 4.5 or later" text.
   /// </summary>
   public class GetDotNetVersion
   {
       public static int GetReleaseKey()
       {
           int releaseKey = 0;
           // The 32-bit registry view is opened explicitly, so a 64-bit process reads the same
           // location as a 32-bit one.
           using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
           {
               if (regKey != null && regKey.GetValue("Release") != null)
               {
                   // The value is unboxed straight to int, so it must be stored as an integer
                   // value.
                   releaseKey = (int)regKey.GetValue("Release");
               }
           }
           return releaseKey;
       }
       public static string TranslateToVersion(int releaseKey)
       {
           // Thresholds are tested from highest to lowest and the first match wins; e.g. 461814
           // fails 528040 but passes 461808 and gives "4.7.2", while 0 falls through every branch.
           if (releaseKey >= 528040)
           {
               return "4.8 or later";
           }
           else if (releaseKey >= 461808)
           {
               return "4.7.2";
           }
           else if (releaseKey >= 461308)
           {
               return "4.7.1";
           }
           else if (releaseKey >= 460798)
           {
               return "4.7";
           }
           else if (releaseKey >= 394802)
           {
               return "4.6.2";
           }
           else if (releaseKey >= 394254)
           {
               return "4.6.1";
           }
           else if (releaseKey >= 393295)
           {
               return "4.6";
           }
           else if (releaseKey >= 379893)
           {
               return "4.5.2";
           }
           else if (releaseKey >= 378675)
           {
               return "4.5.1";
           }
           else if (releaseKey >= 378389)
           {
               return "4.5";
           }
           else
           {
               return "No 4.5 or later version detected";
           }
       }
   }
