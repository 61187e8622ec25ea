using System;

namespace CollisionDetection
{
    /// <summary>
    /// A collision between two primitives, as posted to the Blackboard: when, and the names of the
    /// two partners.
    /// </summary>
    public class CollisionMessage
    {
        public DateTime collTime;
        public string partnerOne;
        public string partnerTwo;
    }
}
