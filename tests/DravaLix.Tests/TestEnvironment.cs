using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

// The program's hubs (Blackboard, KinematicsManager, ...) are singletons: tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DravaLix.Tests
{
    /// <summary>
    /// A copy of the program's shipped root (BELBEFENFrontend.xml and Data) in a temporary folder, started
    /// through App.Prepare as the program starts, so tests can write there.
    /// </summary>
    public static class TestEnvironment
    {
        static string m_Root;

        public static string RepoRoot
        {
            get
            {
                return typeof(TestEnvironment).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                    .First(a => a.Key == "RepoRoot").Value;
            }
        }

        /// <summary>
        /// The root folder of the copy (Blackboard.RootDirectory); started once.
        /// </summary>
        public static string Prepare()
        {
            if (m_Root != null)
                return m_Root;
            string shipped = Path.Combine(RepoRoot, "DravaLix");
            string root = Path.Combine(Path.GetTempPath(), "DravaLixTests-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(shipped, "Data"), Path.Combine(root, "Data"));
            File.Copy(Path.Combine(shipped, "BELBEFENFrontend.xml"), Path.Combine(root, "BELBEFENFrontend.xml"));
            App.Prepare(Path.Combine(root, "bin", "Debug"));
            m_Root = root;
            return root;
        }

        /// <summary>
        /// Puts element into the copy's BELBEFENFrontend.xml, in place of one of the same name.
        /// </summary>
        public static void WriteSetting(XElement element)
        {
            string file = Path.Combine(Prepare(), "BELBEFENFrontend.xml");
            XDocument doc = XDocument.Load(file);
            doc.Root.Element(element.Name)?.Remove();
            doc.Root.Add(element);
            doc.Save(file);
        }

        /// <summary>
        /// Waits up to five seconds for condition, then asserts it.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                System.Threading.Thread.Sleep(50);
            Assert.True(condition());
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
