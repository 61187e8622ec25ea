/*
 * Reasons a program stopped, numbered from zero, with a user stop first.
 */
using Hardware;

namespace Programs
{
    public enum StopReason
    {
        USER =0,
        PLC,
        PROGRAM,
        REPLAY_STEP,
        SHUTDOWN,
        REFERENCING,
        ERROR,
        PATHGEN_ERR1,
        PATHGEN_ERR2,
        FSM_ERR
    }
}
