/*
 * Converts the three-valued digital-output target state to and from a number, an invariant text
 * form and a localized display string. Unmatched input falls back to NO_CHANGE, so a round trip
 * through ToUInt and FromUInt, or ToString and FromString, returns the state it started with.
 */
namespace DravaLix.PkgDataTypes
{

    public class DOutTargetStateHelper
    {
        /// <summary>
        /// TRUE gives 1 and FALSE gives 0; NO_CHANGE and any other enum value give 2.
        /// </summary>
        public static uint ToUInt(DOutTargetState state)
        {
            switch (state)
            {
                case DOutTargetState.TRUE: return 1;
                case DOutTargetState.FALSE: return 0;
                case DOutTargetState.NO_CHANGE:
                default:
                    return 2;
            }
        }

        public static DOutTargetState FromUInt(uint value)
        {
            // Only 0 and 1 map to FALSE and TRUE; 2, 3 and any higher value end up as NO_CHANGE. For
            // example 5 gives NO_CHANGE.
            switch (value)
            {
                case 0: return DOutTargetState.FALSE;
                case 1: return DOutTargetState.TRUE;
                case 2:
                default:
                    return DOutTargetState.NO_CHANGE;
            }
        }

        public static string ToString(DOutTargetState state)
        {
            switch (state)
            {
                // bool.TrueString and bool.FalseString are "True" and "False". FromString
                // lowercases its input, so these and "NoChange" parse back to the same state.
                case DOutTargetState.TRUE: return bool.TrueString;
                case DOutTargetState.FALSE: return bool.FalseString;
                case DOutTargetState.NO_CHANGE:
                default:
                    return "NoChange";
            }
        }

        public static DOutTargetState FromString(string str)
        {
            // Matching ignores case, so "TRUE" and "True" both give TRUE; any unrecognized text
            // gives NO_CHANGE.
            switch (str.ToLower())
            {
                case "true": return DOutTargetState.TRUE;
                case "false": return DOutTargetState.FALSE;
                case "nochange":
                default:
                    return DOutTargetState.NO_CHANGE;
            }
        }

        public static string ToUIString(DOutTargetState state)
        {
            switch (state)
            {
                // Display text is looked up by key in the application's string resources, one key
                // per state.
                case DOutTargetState.TRUE: return App.LoadString("DOutTargetState_True");
                case DOutTargetState.FALSE: return App.LoadString("DOutTargetState_False");
                case DOutTargetState.NO_CHANGE:
                default:
                    return App.LoadString("DOutTargetState_NoChange");
            }
        }
    }
}
