/*
 * Loads command plugins from the DLLs in the Plugins folder of the Blackboard data directory and
 * forwards calls to them by plugin name. The single instance is created by a static field
 * initializer, and its constructor scans the folder at once, so the plugins are loaded before any
 * other member is used. Each name-based method returns 1 without calling a plugin when the name is
 * empty or no plugin is loaded. Otherwise it looks up the plugin by PluginName, passes the data
 * on, and copies the plugin's log messages into the log4net log.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ZenriVan
{
    public class PluginManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// LoadPlugins replaces this list on each call, so a reload drops the instances created
        /// earlier.
        /// </summary>
        List<ICPRogPluginCmd> plugins;

        // singleton stuff
        private static PluginManager m_Instance = new PluginManager();
        private string pluginDirectory = "";

        public static PluginManager Instance
        {
            get { return m_Instance; }
        }
       

        PluginManager()
        {
            pluginDirectory = System.IO.Path.Combine(DataTypes.Blackboard.Instance.DataDirectory, "Plugins");

            log.Info(" ");
            log.InfoFormat("PluginManager: Initializing with directory {0}", pluginDirectory);
            LoadPlugins();
        }



        /// <summary>
        /// Matches by the interface's simple name through Type.GetInterface rather than by type
        /// identity, so a type implementing a same-named interface also matches; the as cast in
        /// LoadPluginsFromDLL filters these out.
        /// </summary>
        public static List<Type> GetTypesByInterface<T>(Assembly assembly)
        {
            if (!typeof(T).IsInterface)
            {
                throw new ArgumentException("T must be an interface");
            }

            return assembly.GetTypes()
                .Where(x => x.GetInterface(typeof(T).Name) != null)
                .ToList();
        }


        public int LoadPlugins()
        {
            int cnt = 0;

            List<string> dlls = FindDLLs(pluginDirectory);
            plugins = new List<ICPRogPluginCmd>();


            foreach (var dll in dlls)
            {
                // A DLL that fails to load is logged and skipped, and the remaining DLLs are still
                // tried.
                LoadPluginsFromDLL(dll);
            }

            log.Info(" ");
            return cnt;
        }

        /// <summary>
        /// Returns the full paths of the *.dll files directly in path, without subfolders, or an
        /// empty list when the folder does not exist.
        /// </summary>
        public List<string> FindDLLs(string path)
        {
            List<string> names = new List<string>();
            DirectoryInfo plugInDir = new DirectoryInfo(path);
            if ((plugInDir != null) && (plugInDir.Exists))
            {
                FileInfo[] dlls = plugInDir.GetFiles("*.dll");

                if (dlls != null)
                {
                    if (dlls.Length != 0)
                    {

                        foreach (var subfile in dlls)
                        {
                            names.Add(subfile.FullName);
                        }
                    }
                }
            }

            return names;
        }


        public List<string> GetPluginNames()
        {
            List<string> ret = new List<string>();

            foreach (ICPRogPluginCmd m_param in plugins)
            {
                ret.Add(m_param.PluginName);
            }

            return ret;
        }



        public void LoadPluginsFromDLL(string fn)
        {
            try
            {

                // If loading, GetTypes or a constructor throws, the catch logs the file; plugins
                // already added from this DLL stay, and its remaining types are not tried.
                Assembly DLL = Assembly.LoadFrom(fn);

                var types = GetTypesByInterface<ICPRogPluginCmd>(DLL);
                foreach (var type in types)
                {
                    // Needs a parameterless constructor. The as cast yields null for a type that
                    // matched only by interface name.
                    ICPRogPluginCmd plugin = Activator.CreateInstance(type) as ICPRogPluginCmd;

                    if (plugin != null)
                    {
                        plugins.Add(plugin);

                        log.InfoFormat("PluginManager: Added Plugin {0}", plugin.PluginName);
                    }
                    else
                    {
                        log.ErrorFormat("PluginManager: Cannot load plugin {0}, incombatible to ICPRogPluginCmd Interface!", type.FullName);
                    }

                }
            }
            catch (Exception)
            {
                log.ErrorFormat("PluginManager: could not load {0}", fn);
            }
        }

        public int InitCmdPlugin(string pluginName)
        {
            if ((pluginName == "") || (plugins.Count() == 0))
            {
                return 1;
            }

            // FirstOrDefault makes an unknown name return 1 here, whereas the Execute methods
            // below use First and throw InvalidOperationException.
            ICPRogPluginCmd plugin = plugins.Where(t => t.PluginName == pluginName).FirstOrDefault();


            if (plugin == null)
            {
                return 1;
            }

            // The path ends with a backslash, so the plugin can append file names directly.
            plugin.SetPluginDirectoryPath(DataTypes.Blackboard.Instance.DataDirectory + "\\" + "Plugins" + "\\");


            int ret = plugin.Initialize();

            string msg = plugin.LogMessage();
            if (msg != "")
                log.InfoFormat("Plugin {0}: {1}", plugin.PluginName, msg);

            return ret;
        }

        public int ExecutePluginCmdTarget(string pluginName, ref int modelClass,
            ref double[] joints, ref float[] posMat, ref double[] oriEuler,
            bool[] digitalIn, ref bool[] digitalOut)
        {
            if ((pluginName == "") || (plugins.Count() == 0))
            {
                return 1;
            }

            ICPRogPluginCmd plugin = plugins.Where(t => t.PluginName == pluginName).First();


            // Only x, y, z (posMat 3, 7 and 11, labelled this way in the log below) and three
            // Euler angles are passed; the other slots of the twelve-slot buffers stay zero.
            float[] mytarget = new float[12];
            mytarget[0] = posMat[3];
            mytarget[1] = posMat[7];
            mytarget[2] = posMat[11];

            float[] myOri = new float[12];
            myOri[0] = (float)oriEuler[0];
            myOri[1] = (float)oriEuler[1];
            myOri[2] = (float)oriEuler[2];

            int index = -1;
            // index starts at -1 and becomes modelClass, so modelClass is -1 if the plugin does
            // not set it.
            int ret = plugin.GetTargetPosition(0, ref index, ref mytarget, ref myOri);


            // The results are copied back into the caller's arrays whatever ret is.
            posMat[3] = mytarget[0];
            posMat[7] = mytarget[1];
            posMat[11] = mytarget[2];

            oriEuler[0] = (double)myOri[0];
            oriEuler[1] = (double)myOri[1];
            oriEuler[2] = (double)myOri[2];

            modelClass = index;

            if (ret == 1)
                log.InfoFormat("PluginManager: Received target position x{0:0.0} y{1:0.0} z{2:0.0} a{3:0.0} b{4:0.0} c{5:0.0} modelclass {6} from {7}",
                        posMat[3], posMat[7], posMat[11], myOri[0], myOri[1], myOri[2], index, pluginName);
            else
                log.InfoFormat("PluginManager: Could not receive target position!");


            string msg = plugin.LogMessage();
            if (msg != "")
                log.InfoFormat("Plugin {0}: {1}", plugin.PluginName, msg);


            return ret;
        }

        public int ExecuteCmdPlugin(string pluginName, TimeSpan diffTime, double ovr,
        ref double[] joints, ref float[] posMat, ref double[] oriEuler,
        bool[] digitalIn, ref bool[] digitalOut)
        {
            if ((pluginName == "") || (plugins.Count() == 0))
            {
                return 1;
            }

            ICPRogPluginCmd plugin = plugins.Where(t => t.PluginName == pluginName).First();


            // The caller's arrays are passed by ref, so the plugin can change or replace them
            // directly; its return value is passed back unchanged.
            int ret = plugin.UpdatePosition(default(robotStatus), diffTime, ovr, ref joints,
                                            ref posMat, ref oriEuler,
                                            digitalIn, ref digitalOut);


            string msg = plugin.LogMessage();
            if (msg != "")
                log.InfoFormat("Plugin {0}: {1}", plugin.PluginName, msg);


            return ret;
        }

   public int ExecutePluginCmdDataExchange(string pluginName, int out1, float[] out2, float[] out3,
                                                             ref int in1, ref float[] in2, ref float[] in3)
        {
            if ((pluginName == "") || (plugins.Count() == 0))
            {
                return 1;
            }

            ICPRogPluginCmd plugin = plugins.Where(t => t.PluginName == pluginName).First();

            int ret = -1;

            // Data exchange works only for plugins that also implement ICPRogPluginCmd2; any other
            // plugin throws here.
            var pp = plugin as ICPRogPluginCmd2;
            if (pp == null)
                throw new Exception("Plugin " + pluginName + " has no data exchange");
            ret = pp.GetDataExchange(out1, out2, out3,
                                ref in1, ref in2, ref in3);

            if (ret == 1)
                log.InfoFormat("PluginManager: DataExchange {0} received", pluginName);


            // Reads messages until LogMessage returns an empty string, whereas the other calls log
            // at most one.
            while (true)
            {
                string msg = plugin.LogMessage();
                if (msg == "")
                    break;
                log.InfoFormat("Plugin {0}: {1}", plugin.PluginName, msg);
            }


            return ret;
        }


        public void GetLogMessages()
        {
            foreach (ICPRogPluginCmd plugin in plugins)
            {
                // The try is per plugin, so one plugin that throws does not stop the others from
                // being read.
                try
                {
                    string msg = plugin.LogMessage();
                    if (msg != "")
                        log.InfoFormat("Plugin {0}: {1}", plugin.PluginName, msg);
                }
                catch (Exception)
                {

                }
            }
        }


        /// <summary>
        /// Logs at most one message. Returns 0 once a plugin is found; First throws for an unknown
        /// name.
        /// </summary>
        public int readLogMessages(string pluginName)
        {
            if ((pluginName == "") || (plugins.Count() == 0))
            {
                return 1;
            }

            ICPRogPluginCmd plugin = plugins.Where(t => t.PluginName == pluginName).First();

            string msg = plugin.LogMessage();
            if (msg != "")
                log.InfoFormat("Plugin {0}: {1}", plugin.PluginName, msg);

            return 0;
        }
    }

}
