/*
 * Models a three-axis Cartesian robot for collision checks as four axis meshes plus a tool mesh.
 * Init reads axis offsets from an XML file and loads the axis meshes from that file's folder.
 * SetPosition then stacks one translation per axis onto a base pose, so each mesh follows the axes
 * before it. TestCollision and TestIntersectionSegment run under a lock on the object and report
 * through primitive flags, the shared Blackboard and return codes.
 */
using System;
using System.Xml;
using log4net;
using DataTypes;

namespace CollisionDetection
{
	/// <summary>
	/// Summary description for CollisionObjectRobotCartesian.
	/// </summary>
	public class CollisionObjectRobotCartesian : CollisionObject
	{        
		private Vector3[] dist=new Vector3[8];
		/// <summary>
		/// Subtracted from the pose translation in SetPosition to get axis travel; it stays at 50
		/// per axis unless a Kinematic element sets it.
		/// </summary>
		private Vector3 cartOffset=new Vector3(50,50,50);
		/// <summary>
		/// Per-axis transforms; entries 0 to 2 get their translation rewritten on every SetPosition
		/// call.
		/// </summary>
		private Matrix44[] transMat=new Matrix44[6+1+6+1];
		private RobotState robPos=new RobotState();
		private static readonly log4net.ILog log=
			log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	
		public CollisionObjectRobotCartesian(string nm ,string ty)
		{
			name=nm;
			type=ty;
			position=new RobotState();

			CollisionPrimitive prim;
			// Primitives 0 to 3 are the axis meshes, matching Joint0 to Joint3 in Init; the tool
			// mesh follows at index 4.
			for(int i=0;i<4;i++)
			{
				prim=new CollisionPrimitiveMesh();
				prim.name=name+"_A"+i.ToString();
			
				primitives.Add(prim);
			}
			
			prim=new CollisionPrimitiveMesh();
			prim.name=name+"_Tool";
			
			primitives.Add(prim);
            
			dist[0]=new Vector3(0,0,205);
			dist[1]=new Vector3(0,0,0);
			dist[2]=new Vector3(0,0,350);
			dist[3]=new Vector3(0,0,0);
						
			for(int i=0;i<4;i++)
			{
				transMat[i]=new Matrix44();
				transMat[i].SetColumnVector(3,dist[i]);
			}
		
		}

		public override void Init(string fn)
		{
			try
			{

                XmlTextReader r = new XmlTextReader(fn);
				r.XmlResolver = null;
				r.MoveToContent();
				
				while (r.Read())
				{
					if(r.NodeType==XmlNodeType.Element)
						if(r.Name=="Kinematic")
					{			
						cartOffset.x=float.Parse(r.GetAttribute("xOffset"), System.Globalization.CultureInfo.InvariantCulture);
						cartOffset.y=float.Parse(r.GetAttribute("yOffset"), System.Globalization.CultureInfo.InvariantCulture);
						cartOffset.z=float.Parse(r.GetAttribute("zOffset"), System.Globalization.CultureInfo.InvariantCulture);
						
						// Replaces the matrices built in the constructor, so the dist translations
						// are not kept once a Kinematic element is read.
						for(int i=0;i<4;i++)
						{
							transMat[i]=new Matrix44();
						}
					}
				}
				r.Close();

				//Cut the filename, i'm dirty
				int len;

                // Strips the last backslash-separated segment so the meshes load from the XML
                // file's folder; for example, cfg\robot.xml gives cfg\.
                string[] hl = fn.Split(new char[] { '\\' });
				len=hl[hl.Length-1].Length;
			
				string path=fn.Remove(fn.Length-len);

				string tmp;
			
				tmp = path + "Joint0.obj";
				((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(tmp);
			
				tmp = path + "Joint1.obj";
				((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(tmp);
			
				tmp = path + "Joint2.obj";
				((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(tmp);

				tmp = path + "Joint3.obj";
				((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(tmp);
			
			
				int tris;
				tris=0;
			
				for(int i=0;i<4;i++)
				{
					tris+=((CollisionPrimitiveMesh)primitives[i]).trisOriginal.Count;
				}
				log.InfoFormat("Collision Shapes Robot: {0} polygons",tris);
			}
			catch(Exception e)
			{
				// Any failure lands here, whether from the file, an attribute or a mesh; values
				// set before the failure are kept, and base.Init still runs.
				log.Error("CollCart: Robot ini file not found. Using standard values");
				log.ErrorFormat(e.Message);
			}
			base.Init(fn);
		}


        //All robot elements (primitives) against obj
        public override int TestCollision(CollisionObject co)
		{
			lock(this)
			{

				int nPrim;
				nPrim=co.primitives.Count;
				bool self;self=false;
				if(co.Equals(this))
				{
					self=true;
				}
				for(int i=0;i<nPrim;i++)
				{
					for(int j=0;j<primitives.Count;j++)
					{
						// Against another object every pair is tested. In a self test, only own
						// parts 2 to 7 are checked, a part is never tested against itself, and
						// listed neighbouring pairs such as 2 with 3 are skipped.
						if(!self || (j>=2 && j<=7 && i!=j && !(
							(j==2 && (i==0 || i==1 || i==3 || i==4)) ||
							(j==3 && (i==0 || i==1 || i==2 || i==4)) ||
							(j==4 && (i==2 || i==3 || i==5)) ||
							(j==5 && (i==4 || i==6 || i==7)) ||
							(j==6 && (i==5 || i==7)) ||
							(j==7 && (i==5 || i==6)))))
						{
							// A hit flags the own primitive and posts one message per colliding
							// pair; the method still returns 0, so callers must read the flags or
							// the Blackboard.
							if(primitives[j].TestCollision(co.primitives[i])>0)
							{
								primitives[j].flagCollisionOccured=true;
							
								CollisionMessage m=new CollisionMessage();
								m.collTime=DateTime.Now;
								m.partnerOne=primitives[j].name;
								m.partnerTwo=co.primitives[i].name;
                            
								Blackboard.Instance.AddCollisionMessage(m);
							}
						}
					}
				}
			}
	return 0;

		}


		public override int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
		{

			int intsect;
			intsect=-1;
			lock(this)
			{
				for(int i=0;i<4;i++)
				{

					// Each hit overwrites intsect, so the result is the last hit mesh's index plus
					// one, or -1 if nothing was hit.
					if(primitives[i].TestIntersectionWithSegment(start,end,ref intsectp)>=0.0f)
					{
						log.DebugFormat("found {0}",i);
						intsect=i+1;
					}
				}
				// The reported point is then replaced by the translation of the stored pose.
				intsectp=new Vector3(position.mat.GetColumnVector(3));
			}
			return intsect;

		}


		public override void SetPosition(RobotState p)
		{
			position=new RobotState(p);
			Matrix44 m1=new Matrix44(offsetPos,offsetOri);
			Matrix44 m2=new Matrix44();
		
			float d1,d2,d3;

			// Axis travel is the pose translation minus cartOffset; with pose (150,80,300) and
			// default offsets, d1, d2 and d3 are 100, 30 and 250.
			d1 = p.mat[0,3]-cartOffset.x;
			d2 = p.mat[1,3]-cartOffset.y;
			d3 = p.mat[2,3]-cartOffset.z;

			((CollisionPrimitiveMesh)primitives[0]).SetPosition(m1);
		
			// Each step multiplies onto the previous result. Mesh 1 moves by d1 in x, mesh 2 by d1
			// and d2, and mesh 3 by all three; the tool mesh is not moved here.
			transMat[0].SetTranslation(d1,0,0);
			m1=transMat[0]*m1;
			((CollisionPrimitiveMesh)primitives[1]).SetPosition(m1);

			transMat[1].SetTranslation(0,d2,0);
			m1=transMat[1]*m1;
			((CollisionPrimitiveMesh)primitives[2]).SetPosition(m1);
		
			transMat[2].SetTranslation(0,0,d3);
			m1=transMat[2]*m1;
			((CollisionPrimitiveMesh)primitives[3]).SetPosition(m1);
		
		}

		public override void UpdateGraphics (bool vizAlwaysOn)
		{
			// Refreshes every primitive, the tool mesh included.
			for (int i=0; i<this.primitives.Count;i++)
			{
				this.primitives[i].UpdateGraphics(vizAlwaysOn);
			}
		}
	}
}
