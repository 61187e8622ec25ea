/*
 * Navigation enums for map editing modes, program run state and replay mode, plus a grid cell
 * holding an integer occupancy state and a distance.
 */
using System;

namespace Navigation
{
    public enum ModesInteraction
    {
        add = 0,
        change,
        delete     
    };

    public enum ModesAdd
    {
        polyline,
        line,
        circle,
        virtualLine
    };

    public enum RunState{
        Running=0,
        Paused,
        NotRunning
    };

    public enum ReplayMode
    {
        Single,
        Repeat,
        Step
    };

    public struct gridCell
    {
        public int occ_state;
        public double occ_dist;
    }
}
