/*
 * Contract for moving amplifier parameter sets between joints and files; results come back as bool
 * or int, and a multi-joint read reports an incomplete result through an out flag.
 */
namespace Hardware.AmpParameter
{
    interface IParameterInterface
    {
        bool ReadFromJoint(ref AmpParameterSet par);
        AmpParameterSet[] ReadFromJoints(int firstJoint, int nrOfJoints, out bool errorIncomplete);
        bool WriteToJoints(AmpParameterSet[] par, bool changedOnly = false);
        int WriteToFile(ref string filename, AmpParameterSet[] par, bool failed);
        int ReadFromFile(string filename, out AmpParameterSet[] par);
    }
}
