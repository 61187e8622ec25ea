using DataTypes;
using System;

namespace CollisionDetection
{
    /// <summary>
    /// Base for all collision volumes. Subclasses override only the tests they support, and any
    /// test left un-overridden reports no hit.
    /// </summary>
    public abstract class CollisionPrimitive
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public string name = "";
        public int hit;
        public DateTime hitTime;
        public collPrimitiveTypes type = collPrimitiveTypes.OBB;
        public Vector3 hitPoint; //intersection point with hitPartnerOne (the mesh)
        public Vector3 hitPointEdge; //intersection point with edge of hitPartnerOne (the OBB)
        public bool flagCollisionOccured;
        /// <summary>
        /// Position of the Bounding Volume with Orientation
        /// </summary>
        public Matrix44 position;
        /// <summary>
        /// Constructor
        /// </summary>
        public CollisionPrimitive()
        {
            //empty
        }
        /// <summary>
        /// Destructor
        /// </summary>
        ~CollisionPrimitive()
        {
            //empty
        }
        /// <summary>
        /// Free unmanaged resources
        /// </summary>
        public virtual void Dispose()
        {
            //empty
        }
        /// <summary>
        /// Set the position of the Primitve
        /// </summary>
        /// <param name="m">Matrix with orientation and position of the primitve</param>
        public virtual void SetPosition(Matrix44 m)
        {
            //we create a copy of the matrix to save it
            this.position = new Matrix44(m);
        }
        //-----------------------------------
        //METHODs TO IMPLEMENT COLLISION TESTS
        //-----------------------------------
        /// <summary>
        /// Test for collision with a primitive of an arbitrary type  
        /// </summary>
        /// <param name="cp">primitive to test collision with</param>
        /// <returns>1: collision, 0: no collision</returns>
        public virtual int TestCollision(CollisionPrimitive cp)
        {
            // Dispatch goes by the type field, not the runtime class, so a subclass must set type
            // in its constructor or the cast below can fail or the wrong test can run.
            int hit = 0;
            if (cp.type == collPrimitiveTypes.OBB)
                hit = TestCollisionWithOBB((CollisionPrimitiveOBB)cp);
            else if (cp.type == collPrimitiveTypes.mesh)
                hit = TestCollisionWithMesh((CollisionPrimitiveMesh)cp);
            // Only a positive result is posted, so a pair that touches in several frames posts one
            // message per call that hits.
            if(hit>0)
            {
                // The partner order follows the caller: A.TestCollision(B) posts A as partnerOne
                // and B as partnerTwo.
                CollisionMessage coll = new CollisionMessage();
                coll.collTime = DateTime.Now;
                coll.partnerOne = name; //self
                coll.partnerTwo = cp.name; //partner                
                Blackboard.Instance.AddCollisionMessage(coll);
            }
            return hit;
        }
        /// <summary>
        /// Collision detection with a mesh
        /// </summary>
        /// <param name="cpm">Mesh-Collisionprimitive</param>
        /// <returns>1 = hit</returns>
        public virtual int TestCollisionWithMesh(CollisionPrimitiveMesh cpm)
        {
            // Default for types without a mesh test: never reports a hit.
            return 0;
        }
        /// <summary>
        /// Collision detection with an OBB
        /// </summary>
        /// <param name="cpobb">collision primitive obb</param>
        /// <returns>1 = hit</returns>
        public virtual int TestCollisionWithOBB(CollisionPrimitiveOBB cpobb)
        {
            // Default for types without a box test: never reports a hit.
            return 0;
        }
        /// <summary>
        /// Test for intersection with a line segment
        /// </summary>
        /// <param name="start">First point of line segment</param>
        /// <param name="end">Second point of line segment</param>
        /// <param name="intsectp">Intersection Point</param>
        /// <returns>Normalized Distance of intersection point on line segment</returns>
        public virtual double TestIntersectionWithSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            // -1 means no intersection, and it is the only result for types that do not override
            // this.
            return -1;
        }

        //----------------
        //GRAPHICS METHODS
        //----------------
        /// <summary>
        /// Update the rendered visualization of the Collision Primitive
        /// </summary>
        public virtual void UpdateGraphics(bool vizAlwaysOn)
        {
            //empty for a basic collision primitive.
            //Needs to be implemented in each subclass
        }
    }
}
