namespace CollisionDetection
{
    /// <summary>
    /// Some parameters to be used in the model enum collPrimitiveTypes
    /// <summary>
    public enum collPrimitiveTypes
    {
        /// <summary>
        /// Values 0, 1 and 2 in declaration order, AABB being the default.
        /// </summary>
        AABB, OBB, mesh
    }
}
