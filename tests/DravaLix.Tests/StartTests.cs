/*
 * Checks that starting on the copied root creates the data folders and loads the string table. It
 * also checks that the stored language decides the culture.
 */
using System.IO;
using DataTypes;
using Xunit;

namespace DravaLix.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartMakesTheDataFoldersAndReadsTheStringTable()
        {
            string root = TestEnvironment.Prepare();

            Assert.Equal(Path.Combine(root, "Data"), Blackboard.Instance.DataDirectory);
            foreach (string folder in App.DataFolders)
                Assert.True(Directory.Exists(Path.Combine(root, "Data", folder)), folder);
            // The WindowHeader entry formats its three arguments into "DravaLix 1.0 - Demo.prj";
            // an unknown key comes back unchanged.
            Assert.Equal("DravaLix 1.0 - Demo.prj", App.LoadString("WindowHeader", App.SWNameShort, App.SWVersion, "Demo.prj"));
            Assert.Equal("NoSuchKey", App.LoadString("NoSuchKey"));
        }

        [Fact]
        public void LanguageStoredInTheSettingsFileIsTheStringTablesCulture()
        {
            string root = TestEnvironment.Prepare();
            try
            {
                BELBEFENFrontendReader.UpdateLanguage("de");
                App.Prepare(Path.Combine(root, "bin", "Debug"));
                Assert.Equal("de", App.Culture.Name);
            }
            finally
            {
                // Restore the language and start again, since every later test shares the same
                // root.
                BELBEFENFrontendReader.UpdateLanguage("EN");
                App.Prepare(Path.Combine(root, "bin", "Debug"));
            }
        }
    }
}
