/*
 * Drives the robot tool along a circular arc that starts at the current position, passes a helper
 * point and ends at an end point. Both points, the end orientation and the external axes come
 * either from stored values or from named position variables in program memory. Interpolate does
 * the motion tick by tick: its first call resolves the points, builds the circle and picks one
 * tick count shared by arc, orientation and external axes, and later calls advance all three by
 * fixed steps until the arc angle reaches its target. InterpolateLogic evaluates the abort
 * condition separately, and GetTargetPosition reports the pose at the arc's end, while ReadXML,
 * WriteToXml and WriteXML load and save the command as a Circular element.
 */
using System;
using System.Windows;
using System.Globalization;
using System.Xml;
using log4net;
using System.Reflection;
using System.IO;
using DataTypes;
using Kinematic;
using System.Collections.Generic;
using System.Linq;
using BooleanLogicParser;
using DravaLix;

namespace Programs
{
  public class CommandCircular : Command
  {
    /// <summary>
    /// When true, helper and end come at run time from the position variables named by
    /// VariableHelperName and VariableEndName, and PosHelper, PosEnd, OriTarget and ExtTarget are
    /// not used.
    /// </summary>
    public bool FromVariable = false;
    /// <summary>
    /// When true, Angle is passed to CircleParameters as a fourth argument; otherwise only the
    /// three points are.
    /// </summary>
    public bool UseAngle = false;
    public double Angle = 0;
    public CircleParameters Parameters = null;
    /// <summary>
    /// Arc increment per tick; set from velocity on the first tick and shrunk there when
    /// orientation or external axes need more ticks.
    /// </summary>
    public double StepAnglePosition = 0;
    /// <summary>
    /// Arc progress from the start point, running from 0 toward Parameters.TargetAngle; reset at
    /// the start of each motion.
    /// </summary>
    public double CurrentAngle = 0;
    public Vector3 PosEnd = new Vector3();
    public Vector3 PosHelper = new Vector3();
    public Vector3 OriTarget = new Vector3();
    public Vector3 ExtTarget = new Vector3();
    /// <summary>
    /// Rotation applied about OriAxis on every tick, so the orientation change builds up over the
    /// tick count chosen on the first tick.
    /// </summary>
    public double StepOri = 0;
    /// <summary>
    /// Per-tick increment added to axes 6, 7 and 8; set only on the first tick of a motion.
    /// </summary>
    public Vector3 StepExtAxes = null;
    private Vector3 OriStart = null;
    private Vector3 ExtStart = null;
    /// <summary>
    /// Axis of the rotation from the start orientation to the target orientation, found on the
    /// first tick.
    /// </summary>
    private Vector3 OriAxis = null;
    public string VariableHelperName = "Position1";
    public string VariableEndName = "Position2";
    /// <summary>
    /// Condition text evaluated by InterpolateLogic; ReadXML replaces it only with strings longer
    /// than two characters.
    /// </summary>
    public string AbortCondition = "false";
    private readonly BooleanLogicParserFrontend booleanParser = new BooleanLogicParserFrontend();

    /// <summary>
    /// Helper and end both start at the current tool point, with the current orientation and
    /// external axes as targets, so the two points coincide until changed.
    /// </summary>
    public CommandCircular(RobotState dp, double vel)
    {
      cmdType = CommandType.cmdTypeMotionCartesian;
      PosHelper = dp.mat.GetTranslation();
      PosEnd = dp.mat.GetTranslation();
      OriTarget = new Vector3(dp.A, dp.B, dp.C);
      ExtTarget = new Vector3(dp.axis[6], dp.axis[7], dp.axis[8]);
      velMms = vel;
    }
    public CommandCircular(XmlTextReader reader, bool silent)
    {
      cmdType = CommandType.cmdTypeMotionCartesian;
      ReadXML(reader, silent);
    }
    public static readonly ILog log = 
      LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Setting flagFirstTime makes the next Interpolate call redo the setup for a fresh motion.
    /// </summary>
    public override void Init(ReplayMode mode)
    {
      flagFirstTime = true;
      base.Init(mode);
    }

    /// <summary>
    /// Parameters is shared by GetTargetPosition and Interpolate, which both rebuild it from the
    /// current start point before use.
    /// </summary>
    private void CalculateCircleParameters(Vector3 p1, Vector3 p2, Vector3 p3)
    {
      if (UseAngle)
      {
        Parameters = new CircleParameters(p1, p2, p3, Angle);
      }
      else
      {
        Parameters = new CircleParameters(p1, p2, p3);
      }
    }

    /// <summary>
    /// Reports the pose the arc ends at rather than a single step: position at
    /// Parameters.TargetAngle, the target orientation and external axes, plus this command's speed,
    /// acceleration and smoothing. The circle is rebuilt from currentPosition, so the result
    /// depends on where the robot stands when this is called.
    /// </summary>
    public override void GetTargetPosition(RobotState currentPosition, ref RobotState targetPosition, ref float velMms, ref float velPercent, ref float acc, ref float smooth)
    {
      // Column 3 of the pose matrix holds the translation.
      Vector3 PosStart = currentPosition.mat.GetColumnVector(3);

      // These locals shadow the fields of the same names; the constant branch copies the fields in
      // through this.
      Vector3 PosHelper, PosEnd;
      Vector3 OriTarget;
      if (FromVariable)
      {
        // Variables are read at call time, so changing them between commands changes the arc.
        RobotState stateHelper = Memory.GetPosition(VariableHelperName);
        RobotState stateEnd = Memory.GetPosition(VariableEndName);
        PosHelper = stateHelper.mat.GetColumnVector(3);
        PosEnd = stateEnd.mat.GetColumnVector(3);
        OriTarget = new Vector3(stateEnd.A, stateEnd.B, stateEnd.C);
        targetPosition.axis[6] = stateEnd.axis[6];
        targetPosition.axis[7] = stateEnd.axis[7];
        targetPosition.axis[8] = stateEnd.axis[8];
      }
      else
      {
        PosHelper = this.PosHelper;
        PosEnd = this.PosEnd;
        OriTarget = this.OriTarget;
        targetPosition.axis[6] = ExtTarget[0];
        targetPosition.axis[7] = ExtTarget[1];
        targetPosition.axis[8] = ExtTarget[2];
      }
      CalculateCircleParameters(PosStart, PosHelper, PosEnd);

      // set orientation and extaxes to the target values
      targetPosition.mat.SetRotationABCDeg2(OriTarget.x, OriTarget.y, OriTarget.z);
      // The A, B, C fields are kept in step with the rotation written into the matrix.
      targetPosition.A = OriTarget.x;
      targetPosition.B = OriTarget.y;
      targetPosition.C = OriTarget.z;

      // calculate position according to current Angle parameter
      Vector3 posCurrent = Parameters.CalculatePosition(Parameters.TargetAngle);

      // calculate next target position
      targetPosition.mat.SetColumnVector(3, posCurrent);

      // update velocity and acceleration
      velMms = (float)this.velMms;
      velPercent = (float)this.velPercent;
      acc = accelerationPercent;
      smooth = smoothness;

      EliminateNonexistentJoints(ref targetPosition);
    }


    /// <summary>
    /// True until the first Interpolate call of a motion has done its setup; reset by Init and when
    /// the arc finishes.
    /// </summary>
    bool flagFirstTime = true;
    /// <summary>
    /// Returns Successor as soon as the abort condition is true, ending the motion early; -1 means
    /// keep going.
    /// </summary>
    public override int InterpolateLogic(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
    {
      try
      {
        // The parser gets the current memory on every call so variables in the condition are read
        // with their present values.
        booleanParser.Memory = Memory;
        return booleanParser.GetCurrentResult(Memory, cp.digitalIn, GlobalSignalsSingleton.Instance.GetSignals(), cp, false) ? Successor : -1;
      }
      catch (BooleanLogicParserFrontend.BooleanLogicException ex)
      {
        // Parser errors are rethrown with the 1-based command number and the inner message,
        // keeping the inner exception as cause.
        throw new Exception(App.LoadString("CommandCircular_ErrInAbortCond", cmdNr + 1, ex.InnerException.Message), ex.InnerException);
      }
    }
    /// <summary>
    /// Moves cp one tick along the arc and returns Successor on the tick that reaches the end
    /// angle, -1 otherwise. The first call of a motion fixes every step size, so changes to
    /// override or velocity during the motion take effect only on the next one.
    /// </summary>
    public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
    {
      Vector3 p = cp.mat.GetColumnVector(3);
      // Setup runs once per motion: it captures the start pose, resolves the target points and
      // sizes all steps.
      if (flagFirstTime)
      {
        flagFirstTime = false;
        CurrentAngle = 0;
        OriStart = new Vector3();
        cp.mat.GetABCDeg(out OriStart.x, out OriStart.y, out OriStart.z);
        ExtStart = new Vector3(cp.axis[6], cp.axis[7], cp.axis[8]);

        Vector3 PosHelper, PosEnd;
        Vector3 OriTarget, ExtTarget;
        // this is the start position


        if (FromVariable)
        {
          RobotState stateHelper = Memory.GetPosition(VariableHelperName);
          RobotState stateEnd = Memory.GetPosition(VariableEndName);
          PosHelper = stateHelper.mat.GetColumnVector(3);
          PosEnd = stateEnd.mat.GetColumnVector(3);
          OriTarget = new Vector3(stateEnd.A, stateEnd.B, stateEnd.C);
          ExtTarget = new Vector3(stateEnd.axis[6], stateEnd.axis[7], stateEnd.axis[8]);
        }
        else
        {
          PosHelper = this.PosHelper;
          PosEnd = this.PosEnd;
          OriTarget = this.OriTarget;
          ExtTarget = this.ExtTarget;
        }
        // The current point p is the arc's first point.
        CalculateCircleParameters(p, PosHelper, PosEnd);
        // The arc step grows with speed, tick length and override and shrinks with the radius;
        // e.g. velMms 100, a 10 ms tick, ovr 1 and radius 50 give 100*10*1/(2000*50) = 0.01 per
        // tick.
        StepAnglePosition = velMms * dt.Milliseconds * ovr / (2000 * Parameters.CircleRadius);

        // Ticks the arc needs at that step; with the 0.01 step, a TargetAngle of 1.57 gives 157.
        double stepCountCart = Math.Abs(Parameters.TargetAngle / StepAnglePosition);

        // Zeroing the translation leaves only the current rotation; its inverse times the target
        // rotation is the rotation still to be made.
        Matrix44 relative = new Matrix44(cp.mat);
        relative.SetColumnVector(3, new Vector3());
        Matrix44 inverse = relative.Inverse();

        Matrix44 tmpOri = new Matrix44();
        tmpOri.SetRotationABCDeg2(OriTarget.x, OriTarget.y, OriTarget.z);
        Matrix44 tmp = inverse * tmpOri;
        OriAxis = new Vector3(); double OriAngle = 0; tmp.GetAxisAngle(ref OriAxis, ref OriAngle);
        // Ticks needed to turn OriAngle at velDegree per second.
        double stepCountOri = OriAngle / (velDegree * dt.TotalMilliseconds / 1000);

        // Ticks for the slowest external axis; axes with a max velocity of zero are skipped and
        // never limit the motion. Example: a delta of 90 at 45 per second with 10 ms ticks moves
        // 0.45 per tick and needs 200 ticks.
        double stepCountExt = 0;
        Vector3 delta = ExtTarget - ExtStart;
        for (int i = 0; i < 3; i++)
        {
          if (Math.Abs(jointMaxVelocities[6 + i]) > 0)
          {
            double stepCount = Math.Abs(delta[i] / (jointMaxVelocities[6 + i] * dt.TotalMilliseconds / 1000));
            if (stepCount > stepCountExt) stepCountExt = stepCount;
          }
        }

        // The largest of the three tick counts wins, so the slowest part moves at its limit and
        // the other two are scaled to finish on the same tick; e.g. 157 arc ticks against 200
        // external-axis ticks takes the last branch and shrinks the arc step to TargetAngle/200.
        if (stepCountCart >= stepCountOri && stepCountCart >= stepCountExt)
        {
          // The arc keeps its speed; orientation and external axes are spread over stepCountCart
          // ticks.
          StepOri = OriAngle / stepCountCart;
          StepExtAxes = (ExtTarget - ExtStart) / stepCountCart;
        }
        else if (stepCountOri >= stepCountExt)
        {
          // Orientation is the slowest, so it moves at velDegree and the arc step is shrunk to
          // finish in stepCountOri ticks. The step is a size; the direction comes from the target
          // angle's sign below.
          StepOri = velDegree * dt.TotalMilliseconds / 1000;
          StepAnglePosition = Math.Abs(Parameters.TargetAngle) / stepCountOri;
          StepExtAxes = delta / stepCountOri;
        }
        else
        {
          // External axes are slowest; arc, orientation and external axis steps are rescaled to
          // stepCountExt ticks, and an axis with no usable max velocity gets no step.
          StepExtAxes = ExtTarget - ExtStart;
          for (int i = 0; i < 3; i++)
          {
            if (jointMaxVelocities[6 + i] > 0.0001)
            {
              StepExtAxes[i] = StepExtAxes[i] / (float)stepCountExt;
            }
            else StepExtAxes[i] = 0;
          }
          StepAnglePosition = Math.Abs(Parameters.TargetAngle) / stepCountExt;
          StepOri = OriAngle / stepCountExt;
        }

      }

      // calculate next target position
      if (Parameters.TargetAngle > 0)
      {
        // Clamping to TargetAngle makes the last step land exactly on the end angle even when that
        // angle is not a whole number of steps.
        CurrentAngle = Math.Min(CurrentAngle + StepAnglePosition, Parameters.TargetAngle);
      }
      else
      {
        CurrentAngle = Math.Max(CurrentAngle - StepAnglePosition, Parameters.TargetAngle);
      }
      Vector3 posCurrent = Parameters.CalculatePosition(CurrentAngle);

      // set next target position
      cp.mat.SetColumnVector(3, posCurrent);

      // rotate axis by ori step
      cp.mat.RotateAxisAngle(OriAxis, StepOri);

      // External axes are added to, not clamped, so they reach ExtTarget only through the tick
      // count fixed on the first call.
      cp.axis[6] += StepExtAxes[0];
      cp.axis[7] += StepExtAxes[1];
      cp.axis[8] += StepExtAxes[2];

      // check if last step reached
      if (Parameters.TargetAngle > 0 && CurrentAngle > Parameters.TargetAngle - 0.001
        || Parameters.TargetAngle < 0 && CurrentAngle < Parameters.TargetAngle + 0.001)
      {
        // Resetting here lets the same command run again as a new motion.
        flagFirstTime = true;
        return Successor;
      }
      return -1;
    }

    public override void ReadXML(XmlTextReader reader, bool silent)
    {
      // valid stays false unless parsing reaches the end of either branch.
      valid = false;
      try
      {
        Description = reader.GetAttribute("Descr");
        var abortConditionString = reader.GetAttribute("AbortCondition");
        // A missing, empty or short attribute leaves AbortCondition as it was.
        if (abortConditionString != null && abortConditionString.Length > 2) AbortCondition = abortConditionString;
        booleanParser.SetExpression(AbortCondition);
        cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
        velMms = double.Parse(reader.GetAttribute("vel"), CultureInfo.InvariantCulture);
        // Caps speed at the active robot's Cartesian maximum; with no active robot the nullable
        // cast throws, and the catch reports a read error.
        velMms = Math.Min(velMms, (double)(float)(KinematicsManager.Instance.GetActiveRobot()?.kinematic.cartMaxVelocity));
        accelerationPercent = float.Parse(reader.GetAttribute("acc"), CultureInfo.InvariantCulture);
        smoothness = float.Parse(reader.GetAttribute("smooth"), CultureInfo.InvariantCulture);

        // bool.Parse accepts the True/False text that WriteToXml writes.
        UseAngle = bool.Parse(reader.GetAttribute("useAngle"));
        Angle = double.Parse(reader.GetAttribute("angle"), CultureInfo.InvariantCulture);
        string source = reader.GetAttribute("Source");
        // Any Source other than "variable", in any letter case, selects constant points; a missing
        // Source throws inside the try.
        FromVariable = source.ToLower() == "variable";
        if (FromVariable)
        {
          this.VariableHelperName = reader.GetAttribute("VariableHelperName");
          this.VariableEndName = reader.GetAttribute("VariableEndName");
          // Missing names become empty, which leaves valid false.
          if (this.VariableHelperName == null) VariableHelperName = "";
          if (this.VariableEndName == null) this.VariableEndName = "";

          if (!silent)
          {
            if (UseAngle)
            log.InfoFormat("line {0} - Circ var helper=\"{1}\", var target=\"{2}\", angle {3}, vel {4}",
                      reader.LineNumber,
                      VariableHelperName, VariableEndName, Angle, velMms);
            else
              log.InfoFormat("line {0} - Circ var helper=\"{1}\", var target=\"{2}\", vel {3}",
                      reader.LineNumber,
                      VariableHelperName, VariableEndName, velMms);
          }
          valid = VariableHelperName != "" && VariableEndName != "";
        }
        else
        {
          // Every coordinate attribute is required; a missing one makes double.Parse throw, and
          // the catch turns that into the read error.
          double p1x = double.Parse(reader.GetAttribute("p1x"), CultureInfo.InvariantCulture);
          double p1y = double.Parse(reader.GetAttribute("p1y"), CultureInfo.InvariantCulture);
          double p1z = double.Parse(reader.GetAttribute("p1z"), CultureInfo.InvariantCulture);
          double p2x = double.Parse(reader.GetAttribute("p2x"), CultureInfo.InvariantCulture);
          double p2y = double.Parse(reader.GetAttribute("p2y"), CultureInfo.InvariantCulture);
          double p2z = double.Parse(reader.GetAttribute("p2z"), CultureInfo.InvariantCulture);
          double a = double.Parse(reader.GetAttribute("a"), CultureInfo.InvariantCulture);
          double b = double.Parse(reader.GetAttribute("b"), CultureInfo.InvariantCulture);
          double c = double.Parse(reader.GetAttribute("c"), CultureInfo.InvariantCulture);
          double e1 = double.Parse(reader.GetAttribute("e1"), CultureInfo.InvariantCulture);
          double e2 = double.Parse(reader.GetAttribute("e2"), CultureInfo.InvariantCulture);
          double e3 = double.Parse(reader.GetAttribute("e3"), CultureInfo.InvariantCulture);
          PosHelper = new Vector3(p1x, p1y, p1z);          
          PosEnd = new Vector3(p2x, p2y, p2z);
          OriTarget = new Vector3(a, b, c);
          ExtTarget = new Vector3(e1, e2, e3);

          if (!silent)
          {
            if (UseAngle)
              log.InfoFormat("line {0} - Circ {1} {2} {3}, {4} {5} {6}, ori {7} {8} {9}, ext {10} {11} {12}, angle {13}, vel {14}",
              reader.LineNumber, p1x, p1y, p1z, p2x, p2y, p2z, a, b, c, e1, e2, e3, Angle, velMms);
            else
              log.InfoFormat("line {0} - Circ {1} {2} {3}, {4} {5} {6}, ori {7} {8} {9}, ext {10} {11} {12}, vel {13}",
              reader.LineNumber, p1x, p1y, p1z, p2x, p2y, p2z, a, b, c, e1, e2, e3, velMms);
          }
          valid = true;
        }
      }
      catch
      {
        // Any failure above, whatever its kind, is logged and rethrown as one generic exception
        // carrying the line number.
        string errorMsg = "Could not read Circular command correctly (line " + (reader.LineNumber - 4).ToString() + ")";
        log.ErrorFormat(errorMsg);
        throw new Exception(errorMsg);
      }
      // Description defaults to empty so the writers never get null.
      if (Description == null) Description = "";
    }
    /// <summary>
    /// Returns false instead of throwing when writing fails. Numbers use the invariant culture;
    /// "0.#" keeps one decimal for speed, acceleration and smoothing and "0.##" keeps two for
    /// coordinates, so 12.345 is saved as 12.35 and reloads that way.
    /// </summary>
    public override bool WriteToXml(XmlTextWriter writer)
    {
      try
      {
        writer.WriteStartElement("Circular");
        writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("vel", velMms.ToString("0.#", CultureInfo.InvariantCulture));
        writer.WriteAttributeString("acc", accelerationPercent.ToString("0.#", CultureInfo.InvariantCulture));
        writer.WriteAttributeString("smooth", smoothness.ToString("0.#", CultureInfo.InvariantCulture));
        writer.WriteAttributeString("AbortCondition", AbortCondition);
        if (FromVariable)
        {
          writer.WriteAttributeString("Source", "Variable");
          writer.WriteAttributeString("VariableHelperName", VariableHelperName);
          writer.WriteAttributeString("VariableEndName", VariableEndName);
        }
        else
        {
          writer.WriteAttributeString("Source", "Constant");
          writer.WriteAttributeString("p1x", PosHelper.x.ToString("0.##", CultureInfo.InvariantCulture));
          writer.WriteAttributeString("p1y", PosHelper.y.ToString("0.##", CultureInfo.InvariantCulture));
          writer.WriteAttributeString("p1z", PosHelper.z.ToString("0.##", CultureInfo.InvariantCulture));
          writer.WriteAttributeString("p2x", PosEnd.x.ToString("0.##", CultureInfo.InvariantCulture));
          writer.WriteAttributeString("p2y", PosEnd.y.ToString("0.##", CultureInfo.InvariantCulture));
          writer.WriteAttributeString("p2z", PosEnd.z.ToString("0.##", CultureInfo.InvariantCulture));
          writer.WriteAttributeString("a", OriTarget.x.ToString("0.##", CultureInfo.InvariantCulture));
          writer.WriteAttributeString("b", OriTarget.y.ToString("0.##", CultureInfo.InvariantCulture));
          writer.WriteAttributeString("c", OriTarget.z.ToString("0.##", CultureInfo.InvariantCulture));
          writer.WriteAttributeString("e1", ExtTarget[0].ToString("0.##", CultureInfo.InvariantCulture));
          writer.WriteAttributeString("e2", ExtTarget[1].ToString("0.##", CultureInfo.InvariantCulture));
          writer.WriteAttributeString("e3", ExtTarget[2].ToString("0.##", CultureInfo.InvariantCulture));
        }
        // bool.ToString writes True or False.
        writer.WriteAttributeString("useAngle", UseAngle.ToString());
        writer.WriteAttributeString("angle", Angle.ToString("0.##", CultureInfo.InvariantCulture));
        writer.WriteAttributeString("Descr", Description);
        writer.WriteEndElement();
      }
      catch (Exception)
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Writes this command and then, recursively, its successor chain; returns the number of lines
    /// written. Numbers use the current culture here, which WriteProgram sets to the invariant one.
    /// </summary>
    public override int WriteXML(List<Command> cmdList, StreamWriter sw)
    {
      string str = "\t<Circular Nr=\"" + this.cmdNr.ToString() + "\"  vel=\"" + this.velMms.ToString("0.#") + "\" acc=\"" + this.accelerationPercent.ToString("0.#") + "\" smooth=\"" + this.smoothness.ToString("0.#") + "\" AbortCondition=\"" + EscapeXml(this.AbortCondition) + "\" Descr=\"" + EscapeXml(this.Description) + "\"";
      if (FromVariable)
      {
        str += " Source=\"Variable\" VariableHelperName=\"" + VariableHelperName + "\" VariableEndName=\"" + VariableEndName + "\"";
      }
      else
      {
        str +=
          " Source=\"Constant\" p1x=\"" + PosHelper.x.ToString("0.##") + "\" p1y=\"" + PosHelper.y.ToString("0.##") + "\" p1z=\"" + PosHelper.z.ToString("0.##") +
          "\" p2x=\"" + PosEnd.x.ToString("0.##") + "\" p2y=\"" + PosEnd.y.ToString("0.##") + "\" p2z=\"" + PosEnd.z.ToString("0.##") +
          "\" a=\"" + OriTarget.x.ToString("0.##") + "\" b=\"" + OriTarget.y.ToString("0.##") + "\" c=\"" + OriTarget.z.ToString("0.##") +
          "\" e1=\"" + ExtTarget[0].ToString("0.##") + "\" e2=\"" + ExtTarget[1].ToString("0.##") + "\" e3=\"" + ExtTarget[2].ToString("0.##") + "\"";
      }
      str += " useAngle=\"" + this.UseAngle.ToString() + "\" angle=\"" + this.Angle.ToString("0.##") + "\"";
      str += "/>";
      sw.WriteLine(str);
      int num = 0;
      // A Successor of 0 or less ends the chain.
      if (this.Successor > 0)
      {
        num = cmdList[this.Successor].WriteXML(cmdList, sw);
      }
      ++num;
      return num;
    }


    public override string ToString()
    {
      // Shows the command number, predecessor and successor, the last two formatted with ##0.
      return "--- " + cmdNr.ToString() + " Circ:   " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
    }

  }
}
