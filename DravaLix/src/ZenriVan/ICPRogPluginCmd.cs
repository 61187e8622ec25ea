using System;

namespace ZenriVan
{
    /// <summary>
    /// Robot status handed to a plugin with each position update. Declared here because the
    /// plugin SDK is not part of the project; binary plugins built against another declaration
    /// do not cast to this one.
    /// </summary>
    public struct robotStatus
    {
    }

    /// <summary>
    /// Interface of a command plugin loaded by PluginManager from Data\Plugins\*.dll.
    /// Return codes: 1 is success for target and data exchange requests.
    /// </summary>
    public interface ICPRogPluginCmd
    {
        /// <summary>
        /// name under which programs call the plugin
        /// </summary>
        string PluginName { get; }

        /// <summary>
        /// folder the plugin may read its own files from (ends with a backslash)
        /// </summary>
        void SetPluginDirectoryPath(string path);

        int Initialize();

        /// <summary>
        /// next queued log message, "" when there is none
        /// </summary>
        string LogMessage();

        /// <summary>
        /// target position request: model class index, target position (x, y, z first) and
        /// orientation (A, B, C first)
        /// </summary>
        int GetTargetPosition(int mode, ref int modelClass, ref float[] target, ref float[] orientation);

        /// <summary>
        /// cyclic position update while a plugin command runs
        /// </summary>
        int UpdatePosition(robotStatus status, TimeSpan diffTime, double ovr, ref double[] joints,
            ref float[] posMat, ref double[] oriEuler, bool[] digitalIn, ref bool[] digitalOut);
    }

    /// <summary>
    /// Plugin that also exchanges numbers and positions with the program.
    /// </summary>
    public interface ICPRogPluginCmd2 : ICPRogPluginCmd
    {
        int GetDataExchange(int nrOut, float[] posOut1, float[] posOut2, ref int nrIn, ref float[] posIn1, ref float[] posIn2);
    }
}
