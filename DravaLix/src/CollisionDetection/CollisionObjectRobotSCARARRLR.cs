using System;
using System.Reflection;
using System.Collections.Generic;

namespace CollisionDetection {
  /// <summary>
  /// CollisionObjectRobotSCARARRLR example implementation for a SCARA type robot.
  /// </summary>
  public class CollisionObjectRobotSCARARRLR : CollisionObject {
    
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
    
    /// <summary>
    /// Five link offsets along z. In transMat only entries 0 to 4 are ever filled, so transMat[5]
    /// stays null.
    /// </summary>
    private DataTypes.Vector3[] dist = new DataTypes.Vector3[5];
    private DataTypes.Matrix44[] transMat = new DataTypes.Matrix44[6];
    private DataTypes.RobotState robPos = new DataTypes.RobotState();
    

    /// <summary>
    /// Create object.
    /// </summary>
    /// <param name="nm">object name</param>
    /// <param name="ty">type string</param>
    public CollisionObjectRobotSCARARRLR(string nm, string ty) {
      name = nm;
      type = ty;
      position = new DataTypes.RobotState();
      
      // The order of primitives is fixed: indices 0 to 4 are arm parts and index 5 is the tool.
      // Init, SetPosition and TestIntersectionSegment all address them by index.
      for (int i=0;i<5;i++) {
        CollisionPrimitiveMesh pp = new CollisionPrimitiveMesh();
        pp.name = name+"_A"+i.ToString();
        primitives.Add(pp);
      }
      CollisionPrimitiveMesh pt = new CollisionPrimitiveMesh();
      pt.name = name+"_Tool";
      primitives.Add(pt);
      
      dist[0] = new DataTypes.Vector3(0,0,130);
      dist[1] = new DataTypes.Vector3(0,0,62.5);
      dist[2] = new DataTypes.Vector3(0,0,190);
      dist[3] = new DataTypes.Vector3(0,0,220);
      dist[4] = new DataTypes.Vector3(0,0,48);
      for (int i=0;i<5;i++) {
        transMat[i]=new DataTypes.Matrix44();
        transMat[i].SetColumnVector(3,dist[i]);
      }
    }
    
    /// <summary>
    /// Read initialisation file. Load polygon models for collision detection and
    /// load models for visualisation.
    /// </summary>
    /// <param name="fn">name of .ini file</param>
    public override void Init(string fn) {
      try {
        // read ini file for kinematics values
        System.Xml.XmlTextReader textReader = new System.Xml.XmlTextReader(fn);
        // With no resolver set, the reader does not fetch external DTDs or entities named in the
        // file.
        textReader.XmlResolver = null;
        textReader.MoveToContent();
        while (textReader.Read()) {
          if ((textReader.NodeType == System.Xml.XmlNodeType.Element)) {
            if (textReader.Name == "Kinematic") {
              // The invariant culture makes "62.5" parse the same on any system locale. A missing
              // attribute throws, and the catch below logs it.
              dist[0].z = float.Parse(textReader.GetAttribute("lz0"), System.Globalization.CultureInfo.InvariantCulture);
              dist[0].x = float.Parse(textReader.GetAttribute("lx1"), System.Globalization.CultureInfo.InvariantCulture);
              // Every transMat entry gets the same translation, taken from dist[0] (lz0, lx1).
              // This replaces the per-link offsets set in the constructor.
              for (int i=0;i<5;i++) {
                transMat[i]=new DataTypes.Matrix44();
                transMat[i].SetColumnVector(3,dist[0]); 
              }
            }
          }
        }
        textReader.Close();
        
        // strip off file name part
        string[] tk = fn.Split('\\');
        // Only a backslash counts as a separator. For a bare file name the whole string is
        // removed, and the meshes are then loaded relative to the working directory.
        int slen = tk[tk.Length-1].Length;
        string pth = fn.Remove(fn.Length-slen);
        
        // load polygon data into collision primitives
		    string cfn = pth + "Joint0.obj";
        ((CollisionPrimitiveMesh)(primitives[0])).LoadFromFile(cfn);
		    // Primitives 1, 2 and 3 share the Joint1 mesh. The tool primitive (index 5) gets no
		    // mesh here.
		    cfn = pth + "Joint1.obj";
        ((CollisionPrimitiveMesh)(primitives[1])).LoadFromFile(cfn);
		    ((CollisionPrimitiveMesh)(primitives[2])).LoadFromFile(cfn);
		    ((CollisionPrimitiveMesh)(primitives[3])).LoadFromFile(cfn);
		    cfn = pth + "Joint3.obj";
        ((CollisionPrimitiveMesh)(primitives[4])).LoadFromFile(cfn);
        
        // log total polygon count
        int count = 0;
        for (int i=0;i<5;i++) {
          count += ((CollisionPrimitiveMesh)(primitives[i])).trisOriginal.Count;
		    }
        log.InfoFormat(DravaLix.App.LoadString("RobotCollisionObject_PolygonCount", new string[] {count.ToString()}));
      } catch (Exception e) {
        // A failure in parsing or mesh loading is only logged. base.Init below still runs, so the
        // visualisation loads even without collision meshes.
        log.Error(DravaLix.App.LoadString("RobotCollisionObject_NoIniFile", new string[] {"CollisionObjectRobotSCARARRLR"}));    
        log.ErrorFormat(e.Message);
      }
  
      // call base class init for loading visualisation model files
      base.Init(fn);
    }
    

    /// <summary>
    /// Not implemented.
    /// </summary>
    /// <param name="co">other collision object</param>
    /// <returns>always 0</returns>
    public override int TestCollision(CollisionObject co) {
      return 0;
    }
    

    /// <summary>
    /// Compute intersection between a line segment and the object primitives (axis 0, 1, 2, 3).
    /// </summary>
    /// <param name="start">start point</param>
    /// <param name="end">end point</param>
    /// <param name="intsectp">return value, set to the robot position</param>
    /// <returns>-1 - no collision, 1 - axis 0, 2 - axis 1, 3 - axis 2, 4 - axis 3</returns>
    public override int TestIntersectionSegment(DataTypes.Vector3 start, DataTypes.Vector3 end, ref DataTypes.Vector3 intsectp) {
      int returnValue = -1;
      
      // The lock keeps the primitive loop and the position read consistent for callers that also
      // lock on this object.
      lock (this) {
        // loop over robot axis, the last hit wins
        for (int i=0;i<4;i++) {
          if (primitives[i].TestIntersectionWithSegment(start,end,ref intsectp)>=0) {
            returnValue = i+1;
          }
        }

        // The hit point from the primitive test is always overwritten with the robot's translation
        // column, whether or not anything was hit.
        intsectp = new DataTypes.Vector3(position.mat.GetColumnVector(3));      
      }
      return returnValue;
    }


    /// <summary>
    /// Set the robot position and place the collision meshes of the joints accordingly.
    /// </summary>
    /// <param name="p">robot state with joint angles</param>
    public override void SetPosition(DataTypes.RobotState p) {
      // The state is copied, so later changes by the caller to p do not move the meshes.
      position = new DataTypes.RobotState(p);

      // World
      DataTypes.Matrix44 m = new DataTypes.Matrix44(offsetPos,offsetOri);  // rotation with respect to World
      
      // Base
      ((CollisionPrimitiveMesh)primitives[0]).SetPosition(m);

      // Base + Joint1
      transMat[0].SetRotationDeg("y",90-p.axis[0]);
      // Each joint matrix is composed directly with the world matrix m, not with the previous
      // joint's matrix.
      DataTypes.Matrix44 mj1 = transMat[0]*m;      
      ((CollisionPrimitiveMesh)primitives[1]).SetPosition(mj1);

      // Joint1 + Joint2
      DataTypes.Matrix44 tran=new DataTypes.Matrix44();
      // Joint 2 is turned -120 degrees about z and joint 3 +120 degrees, placing them on different
      // sides.
      tran.SetRotationDeg("z",-120);
      transMat[1].SetRotationDeg("y",90-p.axis[1]);
      // Primitives 4 and 5 are not repositioned here and keep their last placement.
      DataTypes.Matrix44 mj2 = transMat[1]*tran*m;      
      ((CollisionPrimitiveMesh)primitives[2]).SetPosition(mj2);

      // Joint2 + Joint3
      transMat[2].SetRotationDeg("y",90-p.axis[2]);
      tran.SetRotationDeg("z",120);
      DataTypes.Matrix44 mj3 = transMat[2]*tran*m;        
      ((CollisionPrimitiveMesh)primitives[3]).SetPosition(mj3);
    }    
    
    
    /// <summary>
    /// Call graphics update for each collision object primitive
    /// </summary>
    public override void UpdateGraphics(bool vizAlwaysOn) {
      for (int i=0;i<primitives.Count;i++) {
        primitives[i].UpdateGraphics(vizAlwaysOn);
      }
    }
    
    
    /// <summary>
    /// Set up oriented bounding box sizes for the primitives.
    /// </summary>
    private void InitBBs() {
      // A box of half-extent z = dist.z/2 centred at dist.z/2 spans the link from 0 to its full
      // length. For example, 130 gives a centre at 65 with a half-extent of 65.
      dist[0] = new DataTypes.Vector3(0,0,130);
      dist[1] = new DataTypes.Vector3(0,70,62);
      dist[2] = new DataTypes.Vector3(0,-140,190);
      dist[3] = new DataTypes.Vector3(0,70,220);
      dist[4] = new DataTypes.Vector3(0,0,48);
      for (int i=0;i<4;i++) {
        transMat[i]=new DataTypes.Matrix44();
        transMat[i].SetColumnVector(3,dist[i]);
      }
      ((CollisionPrimitiveOBB)primitives[0]).c = new DataTypes.Vector3(0,0,dist[0].z/2);
      ((CollisionPrimitiveOBB)primitives[0]).e.x = 70;
      ((CollisionPrimitiveOBB)primitives[0]).e.y = 70;
      ((CollisionPrimitiveOBB)primitives[0]).e.z = dist[0].z/2;
      
      ((CollisionPrimitiveOBB)primitives[1]).e.x = 70;
      ((CollisionPrimitiveOBB)primitives[1]).e.y = 70;
      ((CollisionPrimitiveOBB)primitives[1]).e.z = dist[1].z/2;
      ((CollisionPrimitiveOBB)primitives[2]).e.x = 60;
      ((CollisionPrimitiveOBB)primitives[2]).e.y = 20;
      ((CollisionPrimitiveOBB)primitives[2]).e.z = dist[2].z/2;
      
      ((CollisionPrimitiveOBB)primitives[3]).e.x = 60;
      ((CollisionPrimitiveOBB)primitives[3]).e.y = 20;
      ((CollisionPrimitiveOBB)primitives[3]).e.z = dist[3].z/2;
      
      ((CollisionPrimitiveOBB)primitives[4]).e.x = 60;
      ((CollisionPrimitiveOBB)primitives[4]).e.y = 70;
      ((CollisionPrimitiveOBB)primitives[4]).e.z = dist[4].z/2;
    }
  }
}
