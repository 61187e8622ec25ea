using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Media;
using DataTypes;
using Kinematic;

namespace DravaLix
{
    public partial class App
    {
        /// <summary>
        /// Folders the program expects under the data directory.
        /// </summary>
        public static readonly string[] DataFolders = { "Projects", "Programs", "Tools", "Backup", "Robots", "Maps", "Missions", "MobilePlatforms" };

        /// <summary>
        /// The part of the start that needs no WPF: directories (the executable lies two folders below
        /// the root, beside Data), log4net with the LogAppender, the language of the string table and the
        /// address of the remote-control server.
        /// </summary>
        public static void Prepare(string executableDirectory)
        {
            Blackboard.Instance.RootDirectory = Path.GetFullPath(Path.Combine(executableDirectory, "..", ".."));
            Blackboard.Instance.DataDirectory = Path.Combine(Blackboard.Instance.RootDirectory, "Data");
            foreach (string folder in DataFolders)
                Directory.CreateDirectory(Path.Combine(Blackboard.Instance.DataDirectory, folder));

            log4net.Repository.ILoggerRepository repository = log4net.LogManager.GetRepository(typeof(App).Assembly);
            if (!repository.Configured)
                log4net.Config.BasicConfigurator.Configure(repository, new LogAppender());

            BELBEFENFrontendReader.ReadLanguage(out string _, out string language);
            try
            {
                Culture = string.IsNullOrEmpty(language) ? CultureInfo.InvariantCulture : new CultureInfo(language);
            }
            catch (CultureNotFoundException)
            {
                log.Warn("Unknown language " + language);
                Culture = CultureInfo.InvariantCulture;
            }
            CultureInfo.DefaultThreadCurrentUICulture = Culture;

            // Without an address in the settings file the remote-control server chooses one itself.
            Blackboard.Instance.ExternalServerIP = BELBEFENFrontendReader.ReadServerIPAddress();
            Blackboard.Instance.ExternalServerOverrideIPAddress = !IPAddress.None.Equals(Blackboard.Instance.ExternalServerIP);
        }

        [STAThread]
        public static void Main()
        {
            Prepare(AppDomain.CurrentDomain.BaseDirectory);
            StartUpLog.Instance.Write(nameof(App), "Data directory " + Blackboard.Instance.DataDirectory);

            Application application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            AddResources(application.Resources);
            application.Exit += (sender, e) =>
            {
                BELBEFEN.CRIServerManager.Instance.Stop();
                PkgModbus.ModbusManager.Reset();
                PkgCloud.CloudSingleton.Instance.OnExit();
                KinematicsManager.Instance.StopMainLoop();
            };

            MainWindow.Instance.UpdateCulture();
            application.MainWindow = MainWindow.Instance;
            MainWindow.Instance.Show();
            MainWindow.Instance.InitializePoject();
            // No setting of the program switches the PLC server or the remote-control server: both run
            // once the project is open.
            PkgModbus.ModbusManager.Server.Active = true;
            BELBEFEN.CRIServerManager.Instance.Start();
            StartUpLog.Instance.Close();
            application.Run();
        }

        /// <summary>
        /// The string table (for the XAML's DynamicResource texts) and the theme colours the pages ask for.
        /// </summary>
        static void AddResources(ResourceDictionary resources)
        {
            foreach (DictionaryEntry entry in Properties.Resources.ResourceManager.GetResourceSet(Culture, true, true))
                resources[entry.Key] = entry.Value;

            Color accent = Color.FromRgb(0x2B, 0x57, 0x9A);
            resources["Branding_AccentColor"] = accent;
            resources["Fluent.Ribbon.Brushes.AccentBaseColorBrush"] = new SolidColorBrush(accent);
            resources["Fluent.Ribbon.Brushes.AccentColorBrush20"] = new SolidColorBrush(Color.FromArgb(0x33, accent.R, accent.G, accent.B));
            resources["BlackBrush"] = Brushes.Black;
            resources["WhiteBrush"] = Brushes.White;
            resources["GrayBrush2"] = new SolidColorBrush(Color.FromRgb(0x7F, 0x7F, 0x7F));
            resources["GrayBrush4"] = new SolidColorBrush(Color.FromRgb(0xA5, 0xA5, 0xA5));
            resources["GrayBrush6"] = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
            resources["GrayBrush8"] = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0));
            resources["DiagonalFilling"] = new LinearGradientBrush(Colors.White, Color.FromRgb(0xE0, 0xE0, 0xE0), 45);
        }
    }
}
