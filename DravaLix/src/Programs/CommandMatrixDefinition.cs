/*
 * Builds grids of robot poses and reads single poses out of them. A MatrixDefinition command takes
 * three stored positions A, B and C, records the position and orientation differences from A to B
 * and from A to C together with the grid size, and stores the result under a name in program
 * memory. A MatrixQuery command later looks that name up, turns an index variable into a column
 * and a row, and writes the interpolated pose plus that column and row back into memory variables.
 * Both commands finish within one Interpolate call and save themselves as XML elements.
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


namespace Programs
{
  /// <summary>
  /// Grid description shared through program memory: A is the corner pose, B the far end of the X
  /// direction and C the far end of the Y direction, with StepX and StepY the fraction of those
  /// spans per column or row.
  /// </summary>
  public class MatrixDefinition
  {
    public RobotState A;   // pos + ori
    public Vector3 DirPosAB;    // pos only     (or other absolute point in space)
    public Vector3 DirPosAC;    // pos only     (or other absolute point in space)
    /// <summary>
    /// Orientation differences are plain per-component differences of the A, B, C angles, so a
    /// query interpolates each angle linearly.
    /// </summary>
    public Vector3 DirOriAB;    // ori difference between A and B
    public Vector3 DirOriAC;    // ori difference between A and C         
    public int CntX;
    public int CntY;
    public double StepX;
    public double StepY;

    /// <summary>
    /// Only the counts are set here; CommandMatrixDefinition.Interpolate fills in the rest.
    /// </summary>
    public MatrixDefinition(int cntX, int cntY)
    {
      this.CntX = cntX;
      this.CntY = cntY;
    }
  }

  public class CommandMatrixDefinition : Command
  {
    /// <summary>
    /// Definition of a matrix
    /// Use a base point A and two further points in X and Y directions.
    /// Requires the matrix position and orientation base and vectors stored in class level
    /// on a run or calculation.
    /// </summary>

    public int CntX = 0;
    public int CntY = 0;
    /// <summary>
    /// Memory key under which the definition is stored and later found by CommandMatrixQuery.
    /// </summary>
    public string MatrixName = "MyMatrix";
    /// <summary>
    /// Names of the position variables read as points A, B and C when the command runs.
    /// </summary>
    public string varPointA = "myPosVar1";
    public string varPointB = "myPosVar2";
    public string varPointC = "myPosVar3";

    public CommandMatrixDefinition()
    {
      // Logic type; the command moves nothing.
      cmdType = CommandType.cmdTypeLogic;
    }

    public CommandMatrixDefinition(XmlTextReader reader, bool silent)
    {
      cmdType = CommandType.cmdTypeLogic;
      ReadXML(reader, silent);
    }

    /// <summary>
    /// Reads the three variables at run time, so the grid follows their values at that moment, and
    /// returns Successor at once.
    /// </summary>
    public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
    {
      MatrixDefinition def = new MatrixDefinition(CntX, CntY);
      RobotState pointA = Memory.GetPosition(varPointA);
      RobotState pointB = Memory.GetPosition(varPointB);
      RobotState pointC = Memory.GetPosition(varPointC);
      def.A = pointA;
      // Differences of the translation column (column 3) of the pose matrices.
      def.DirPosAB = new Vector3(pointB.mat[0, 3] - pointA.mat[0, 3], pointB.mat[1, 3] - pointA.mat[1, 3], pointB.mat[2, 3] - pointA.mat[2, 3]);
      def.DirPosAC = new Vector3(pointC.mat[0, 3] - pointA.mat[0, 3], pointC.mat[1, 3] - pointA.mat[1, 3], pointC.mat[2, 3] - pointA.mat[2, 3]);
      def.DirOriAB = new Vector3(pointB.A - pointA.A, pointB.B - pointA.B, pointB.C - pointA.C);
      def.DirOriAC = new Vector3(pointC.A - pointA.A, pointC.B - pointA.B, pointC.C - pointA.C);
      // With CntX columns, the last index CntX-1 times StepX is 1, so that column lands on B; e.g.
      // CntX 3 gives StepX 0.5 and columns at A, midway and B. A count of 1 or less gives 0,
      // putting every column at A.
      def.StepX = def.CntX > 1 ? 1.0 / (def.CntX - 1) : 0.0;
      def.StepY = def.CntY > 1 ? 1.0 / (def.CntY - 1) : 0.0;
      // The third argument tells the memory whether the interpolator is of Logic type.
      Memory.StoreMatrixDefinition(MatrixName, def, pIPO.Type == Interpolator.IpoType.Logic);
      return Successor;
    }

    public override void ReadXML(XmlTextReader reader, bool silent)
    {
      valid = false;
      Description = "";
      try
      {
        // A missing Nr, CntX or CntY makes int.Parse throw, and missing names throw
        // ArgumentNullException; both end in the catch with valid still false.
        cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
        MatrixName = reader.GetAttribute("Name");
        varPointA = reader.GetAttribute("VarPointA");
        varPointB = reader.GetAttribute("VarPointB");
        varPointC = reader.GetAttribute("VarPointC");
        CntX = int.Parse(reader.GetAttribute("CntX"), CultureInfo.InvariantCulture);
        CntY = int.Parse(reader.GetAttribute("CntY"), CultureInfo.InvariantCulture);
        if (MatrixName == null || varPointA == null || varPointB == null || varPointC == null)
          throw new ArgumentNullException();
        valid = true;
        // Description is read only after valid is set and defaults to empty further down.
        Description = reader.GetAttribute("Descr");
        if (!silent)
          log.InfoFormat("line {0} - MatrixDefinition: '{1}', A: {2}, B: {3}, C: {4}, {5}", reader.LineNumber, MatrixName, varPointA, varPointB, varPointC, Description);
      }
      catch
      {
        string errorMsg = "Could not read Matrix command correctly (line ";
        errorMsg += (reader.LineNumber - 4).ToString();
        errorMsg += ")";
        log.ErrorFormat(errorMsg);
        throw new Exception(errorMsg);
      }
      if (Description == null) Description = "";
    }

    public override bool WriteToXml(XmlTextWriter writer)
    {
      try
      {
        writer.WriteStartElement("MatrixDefinition");
        writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("Name", MatrixName);
        writer.WriteAttributeString("CntX", CntX.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("CntY", CntY.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("VarPointA", varPointA);
        writer.WriteAttributeString("VarPointB", varPointB);
        writer.WriteAttributeString("VarPointC", varPointC);
        writer.WriteAttributeString("Descr", Description);
        writer.WriteEndElement();
        return true;
      }
      catch (Exception) { return false; }
    }

    public override int WriteXML(List<Command> cmdList, StreamWriter sw)
    {
      string line = "\t<MatrixDefinition Nr=\"" + cmdNr.ToString() + "\" Name=\"" + EscapeXml(MatrixName) + "\" CntX=\"" + CntX.ToString() + "\" CntY=\"" + CntY.ToString() + 
        "\" VarPointA=\"" + EscapeXml(varPointA) + "\" VarPointB=\"" + EscapeXml(varPointB) + "\" VarPointC=\"" + EscapeXml(varPointC) + "\" Descr=\"" + EscapeXml(Description) + "\"";
      // In debug mode all three successors are written too.
      if (flagDebugSuccessor)
      {
        line += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " "
          + Successor3.ToString() + "\"";
      }
      line += "/>";

      sw.WriteLine(line);
      int ln = 1;
      // Returns this line plus every line of the successor chain; a Successor of 0 or less ends
      // the chain.
      if (Successor > 0) ln += cmdList[Successor].WriteXML(cmdList, sw);
      return ln;
    }
    public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
  }




  /// <summary>
  /// Computes one grid pose from a stored MatrixDefinition and an index variable.
  /// </summary>
  public class CommandMatrixQuery : Command
  {
    public string MatrixName = "MyMatrix";
    public string varIndex = "Index";
    public string varTargetPos = "myTargetPos";
    public string varCntX = "myCounterX";
    public string varCntY = "myCounterY";

    public CommandMatrixQuery()
    {
      cmdType = CommandType.cmdTypeLogic;
    }

    public CommandMatrixQuery(XmlTextReader reader, bool silent)
    {
      cmdType = CommandType.cmdTypeLogic;
      ReadXML(reader, silent);
    }

    /// <summary>
    /// Throws if the matrix name or the index variable is unknown or if the index lies outside the
    /// grid.
    /// </summary>
    public override int Interpolate(TimeSpan dt, double ovr, ref RobotState cp, ReplayMode mode)
    {
      MatrixDefinition def = Memory.GetMatrixDefinition(MatrixName);
      if (def == null)
        throw new Exception(DravaLix.App.LoadString("CommandMatrixQuery_UndefinedMatrix", MatrixName));
      MemoryPosition indexPosition = Memory.GetNumberVariable(varIndex);
      if (indexPosition == null)
        throw new Exception(DravaLix.App.LoadString("CommandMatrixQuery_UndefinedMatrix", varIndex, MatrixName));

      // Convert.ToInt32 rounds to the nearest integer with halves going to even, so 2.5 becomes 2.
      int index = System.Convert.ToInt32(indexPosition.Number);
      // The index runs row by row with X fastest; e.g. CntX 3 and CntY 2 turn index 4 into column
      // 1, row 1, and allow indices 0 to 5.
      int cntX = index % def.CntX;
      int cntY = index / def.CntX;
      // With a positive CntX and a non-negative index only the row test can fail; negative indices
      // are caught by the first test.
      if (index < 0 || cntX >= def.CntX || cntY >= def.CntY)
      {
        string badIndex;
        // Chooses the message wording: too large for the grid size, otherwise negative.
        if (index >= def.CntX * def.CntY) badIndex = string.Format("{0} >= {1}x{2}", index, def.CntX, def.CntY);
        else badIndex = string.Format("{0} < 0", index);
        throw new Exception(DravaLix.App.LoadString("CommandMatrixQuery_IndexOutOfBounds", varIndex, MatrixName, badIndex));
      }
      // Starting from a copy of cp keeps every field not set below, including joint values and the
      // rotation held in mat.
      RobotState target = new RobotState(cp);
      RobotState A = def.A;
      Vector3 p_ab = def.DirPosAB;
      Vector3 p_ac = def.DirPosAC;
      Vector3 o_ab = def.DirOriAB;
      Vector3 o_ac = def.DirOriAC;
      double stepX = def.StepX;
      double stepY = def.StepY;

      // Position is A plus the column fraction of AB plus the row fraction of AC; e.g. with StepX
      // 0.5 and column 1 the point lies halfway along AB.
      target.mat[0, 3] = A.mat[0, 3] + (p_ab.x * cntX * (float)stepX) + (p_ac.x * cntY * (float)stepY);
      target.mat[1, 3] = A.mat[1, 3] + (p_ab.y * cntX * (float)stepX) + (p_ac.y * cntY * (float)stepY);
      target.mat[2, 3] = A.mat[2, 3] + (p_ab.z * cntX * (float)stepX) + (p_ac.z * cntY * (float)stepY);
      // Only the A, B, C fields get the grid orientation; the rotation part of mat stays as
      // copied.
      target.A = A.A + cntX * stepX * o_ab.x + cntY * stepY * o_ac.x;
      target.B = A.B + cntX * stepX * o_ab.y + cntY * stepY * o_ac.y;
      target.C = A.C + cntX * stepX * o_ab.z + cntY * stepY * o_ac.z;

      // Results go into three variables, overwriting any earlier values under those names.
      Memory.Store(new MemoryPosition(varTargetPos, target), ProgramMemory.StoreContentType.PositionCartesian);
      Memory.Store(new MemoryPosition(varCntX, (double)cntX), ProgramMemory.StoreContentType.Number);
      Memory.Store(new MemoryPosition(varCntY, (double)cntY), ProgramMemory.StoreContentType.Number);
      return Successor;
    }

    public override void ReadXML(XmlTextReader reader, bool silent)
    {
      valid = false;
      Description = "";
      try
      {
        // Every attribute except Descr is required; a missing one throws into the catch, leaving
        // valid false.
        cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
        MatrixName = reader.GetAttribute("Name");
        varIndex = reader.GetAttribute("VarIndex");
        varTargetPos = reader.GetAttribute("VarTargetPos");
        varCntX = reader.GetAttribute("VarCntX");
        varCntY = reader.GetAttribute("VarCntY");
        if (MatrixName == null || varIndex == null || varTargetPos == null || varCntX == null || varCntY == null)
          throw new ArgumentNullException();
        valid = true;
        Description = reader.GetAttribute("Descr");
        if (!silent)
          log.InfoFormat("line {0} - Matrix: '{1}', Target: {2}, cntX: {3}, cntY: {4}, {5}", reader.LineNumber, MatrixName, varTargetPos, varCntX, varCntY, Description);
      }
      catch
      {
        string errorMsg = "Could not read Matrix command correctly (line ";
        errorMsg += (reader.LineNumber - 4).ToString();
        errorMsg += ")";
        log.ErrorFormat(errorMsg);
        throw new Exception(errorMsg);
      }
      if (Description == null) Description = "";
    }

    public override bool WriteToXml(XmlTextWriter writer)
    {
      try
      {
        writer.WriteStartElement("MatrixQuery");
        writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("Name", MatrixName);
        writer.WriteAttributeString("VarIndex", varIndex);
        writer.WriteAttributeString("VarTargetPos", varTargetPos);
        writer.WriteAttributeString("VarCntX", varCntX);
        writer.WriteAttributeString("VarCntY", varCntY);
        writer.WriteAttributeString("Descr", Description);
        writer.WriteEndElement();
        return true;
      }
      catch (Exception) { return false; }
    }

    public override int WriteXML(List<Command> cmdList, StreamWriter sw)
    {
      string line = "\t<MatrixQuery Nr=\"" + cmdNr.ToString() + "\" Name=\"" + EscapeXml(MatrixName) + "\" VarIndex=\"" + EscapeXml(varIndex) + "\" VarTargetPos=\"" + EscapeXml(varTargetPos) + "\" VarCntX=\"" + EscapeXml(varCntX) + "\" VarCntY=\"" + EscapeXml(varCntY) + "\" Descr=\"" + EscapeXml(Description) + "\"";
      // In debug mode all three successors are written too.
      if (flagDebugSuccessor)
      {
        line += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " "
          + Successor3.ToString() + "\"";
      }
      line += "/>";

      sw.WriteLine(line);
      int ln = 1;
      // Returns this line plus every line of the successor chain, as in the definition command.
      if (Successor > 0) ln += cmdList[Successor].WriteXML(cmdList, sw);
      return ln;
    }

    public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
  }


}
