/*
 * Supplies localized unit labels and numeric format patterns for the user interface, and formats
 * joint values and durations with them. One instance is created lazily. Its constructor loads each
 * label through App.LoadString, then builds the value patterns by appending those labels to fixed
 * numeric specifiers. The three joint methods share the same index checks and choose a result by
 * index: 6 to 8 get the generic units, and lower indices get one based on the kinematic's joint
 * type. DurationFormatter joins localized parts from days down to the requested precision.
 */
using Kinematic;
using DataTypes;
using System;

namespace DravaLix.PkgUserInterface {
  class UnitsProvider {
    /// <summary>
    /// Created on the first read of Instance and reused for every later call.
    /// </summary>
    private static UnitsProvider instance;
    public static UnitsProvider Instance {
      get {
        if (instance == null) {
          instance = new UnitsProvider();
        }
        return instance;
      }
    }

    /// <summary>
    /// The constructor runs after these initializers and replaces every value, so these literals
    /// are never visible through Instance.
    /// </summary>
    public string NA { get; private set; } = "n/a";
    public string UnitM { get; private set; } = "m";
    public string UnitMM { get; private set; } = "mm";
    public string UnitDegree { get; private set; } = "°";
    public string UnitUnits { get; private set; } = "units";
    public string UnitCelsius { get; private set; } = "°C";
    public string UnitMilliAmps { get; private set; } = "mA";

    public string FormatM { get; private set; } = "{0:F2} m";
    public string FormatMM { get; private set; } = "{0:F1} mm";
    public string FormatDegree { get; private set; } = "{0:F1}°";
    public string FormatUnits { get; private set; } = "{0:F1} units";
    public string FormatCelsius { get; private set; } = "{0:F0} °C";
    public string FormatMilliAmps { get; private set; } = "{0:F0} mA";
    public string Format1Day { get; private set; } = "1 day";
    public string FormatNDays { get; private set; } = "{0} days";
    public string Format1Hour { get; private set; } = "1 hour";
    public string FormatNHours { get; private set; } = "{0} hours";
    public string Format1Minute { get; private set; } = "1 minute";
    public string FormatNMinutes { get; private set; } = "{0} minutes";
    public string Format1Second { get; private set; } = "1 second";
    public string FormatNSeconds { get; private set; } = "{0} seconds";
    public string FormatNMillisecondsShort { get; private set; } = "{0} ms";

    private UnitsProvider() {
      NA = App.LoadString("UnitNA");
      UnitM = App.LoadString("UnitM");
      UnitMM = App.LoadString("UnitMM");
      UnitDegree = App.LoadString("UnitDegree");
      UnitUnits = App.LoadString("UnitUnits");
      UnitCelsius = App.LoadString("UnitCelsius");
      UnitMilliAmps = App.LoadString("UnitMilliAmps");

      // Each pattern is built from the label just loaded. For example, a loaded UnitMM of "mm"
      // gives "{0:F1} mm". The degree pattern has no space before its label.
      FormatM = "{0:F2} " + UnitM;
      FormatMM = "{0:F1} " + UnitMM;
      FormatDegree = "{0:F1}" + UnitDegree;
      FormatUnits = "{0:F1} " + UnitUnits;
      FormatCelsius = "{0:F0} " + UnitCelsius;
      FormatMilliAmps = "{0:F0} " + UnitMilliAmps;

      Format1Day = App.LoadString("Format1Day");
      FormatNDays = App.LoadString("FormatNDays");
      Format1Hour = App.LoadString("Format1Hour");
      FormatNHours = App.LoadString("FormatNHours");
      Format1Minute = App.LoadString("Format1Minute");
      FormatNMinutes = App.LoadString("FormatNMinutes");
      Format1Second = App.LoadString("Format1Second");
      FormatNSeconds = App.LoadString("FormatNSeconds");
      FormatNMillisecondsShort = App.LoadString("FormatNMillisecondsShort");
    }

    /// <summary>
    /// Returns only a numeric specifier such as "F2", without a unit, for callers that add the unit
    /// themselves.
    /// </summary>
    public string JointFormatString(RobotKinematic kin, int joint) {
      if (joint < 0)
        throw new ArgumentOutOfRangeException();
      if (joint >= 9)
        throw new ArgumentOutOfRangeException();
      // Indices 0 to 5 are checked against the axis count of the Blackboard's active robot, not
      // against kin. Indices 6 to 8 skip this check.
      if (joint < 6 && joint >= KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.nrOfRobotAxis)
        throw new ArgumentException();

      // Indices 6 to 8 never consult kin and always use two decimals.
      if (joint >= 6) {
        return "F2";
      }

      // Angular joints get two decimals and linear joints one. Any other joint type throws.
      switch (kin.GetJointType(joint)) {
        case JointType.Angular:
          return "F2";
        case JointType.Linear:
          return "F1";
        default:
          throw new NotImplementedException();
      }
    }

    /// <summary>
    /// Uses the same checks as JointFormatString, but returns a full string.Format pattern that
    /// includes the unit label.
    /// </summary>
    public string JointFormat(RobotKinematic kin, int joint) {
      if (joint < 0)
        throw new ArgumentOutOfRangeException();
      if (joint >= 9)
        throw new ArgumentOutOfRangeException();
      if (joint < 6 && joint >= KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.nrOfRobotAxis)
        throw new ArgumentException();

      if (joint >= 6) {
        return FormatUnits;
      }

      switch (kin.GetJointType(joint)) {
        case JointType.Angular:
          return FormatDegree;
        case JointType.Linear:
          return FormatMM;
        default:
          throw new NotImplementedException();
      }
    }

    /// <summary>
    /// Uses the same checks again and returns only the unit label for the joint.
    /// </summary>
    public string JointUnits(RobotKinematic kin, int joint) {
      if (joint < 0)
        throw new ArgumentOutOfRangeException();
      if (joint >= 9)
        throw new ArgumentOutOfRangeException();
      if (joint < 6 && joint >= KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.nrOfRobotAxis)
        throw new ArgumentException();

      if (joint >= 6) {
        return UnitUnits;
      }

      switch (kin.GetJointType(joint)) {
        case JointType.Angular:
          return UnitDegree;
        case JointType.Linear:
          return UnitMM;
        default:
          throw new NotImplementedException();
      }
    }

    /// <summary>
    /// Listed from finest to coarsest, and used by DurationFormatter to decide how far down the
    /// seconds part goes.
    /// </summary>
    public enum TimePrecision {
      HundredthSeconds,
      TenthSeconds,
      Seconds,
      Minutes
    }

    public string DurationFormatter(TimeSpan time, TimePrecision precision) {
      string str = "";
      
      // Every part except the last ends with ", ". For example, 1 day, 0 h, 5 min, 3 s at Seconds
      // gives "1 day, 0 hours, 5 minutes, 3 seconds".
      if ((int)time.TotalDays==1) {
        str += Format1Day + ", ";
      } else if ((int)time.TotalDays>0) {
        str += string.Format(FormatNDays, (int)time.TotalDays) + ", ";
      }
      if (time.Hours == 1) {
        str += Format1Hour + ", ";
      } else if (time.Hours > 0 || (int)time.TotalDays > 0) {
        str += string.Format(FormatNHours, time.Hours) + ", ";
      }     
      switch (precision) {
        case TimePrecision.HundredthSeconds:
          if (time.Minutes == 1) {
            str += Format1Minute + ", ";
          } else if (time.Minutes > 0 || time.Hours > 0 || (int)time.TotalDays > 0) {
            str += string.Format(FormatNMinutes, time.Minutes) + ", ";
          }
          // Milliseconds are cut to hundredths by integer division. 1 s 234 ms passes 1 + 0.01 ×
          // 23 to FormatNSeconds. The singular form is used only at exactly 1 s with no
          // hundredths.
          if (time.Seconds == 1 && (time.Milliseconds / 10) == 0) {
            str += Format1Second;
          } else {
      str += string.Format(FormatNSeconds, time.Seconds + (0.01 * (time.Milliseconds / 10)));
   }
          break;
        case TimePrecision.TenthSeconds:
          if (time.Minutes == 1) {
            str += Format1Minute + ", ";
          } else if (time.Minutes > 0 || time.Hours > 0 || (int)time.TotalDays > 0) {
            str += string.Format(FormatNMinutes, time.Minutes) + ", ";
          }
          // Works like the hundredths case but cuts to tenths, so 1 s 234 ms passes 1 + 0.1 × 2.
          if (time.Seconds == 1 && (time.Milliseconds / 100) == 0) {
            str += Format1Second;
          } else {
      str += string.Format(FormatNSeconds, time.Seconds + (0.1 * (time.Milliseconds / 100))); 
   }
     break;
        case TimePrecision.Seconds:
          if (time.Minutes == 1) {
            str += Format1Minute + ", ";
          } else if (time.Minutes > 0 || time.Hours > 0 || (int)time.TotalDays > 0) {
            str += string.Format(FormatNMinutes, time.Minutes) + ", ";
          }     
          // Milliseconds are dropped entirely here, so 1 s 999 ms still reads as the singular
          // second.
          if (time.Seconds == 1) {
            str += Format1Second;
          } else {
      str += string.Format(FormatNSeconds, time.Seconds);
   }
          break;
        // Minutes are always written here, even at zero. Seconds are omitted, so this part has no
        // trailing separator.
        case TimePrecision.Minutes:
          if (time.Minutes == 1) {
            str += Format1Minute;
          } else {
            str += string.Format(FormatNMinutes, time.Minutes);
          }
          break;
      }
      // The string has no leading or trailing separator, because the final part in each precision
      // is added without one.
      return str;

    }

  }
}
