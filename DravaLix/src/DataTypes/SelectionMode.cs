using System;

namespace DataTypes
{
    /// <summary>
    /// Parameters for selection mode
    /// <summary>
	public enum SelectionMode { Object, Surface, Border, Intersection, None };
}
