using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

namespace Tests
{
    public class InstallHelperTests
    {
        const string Ns = "http://tempuri.org/Settings.xsd";

        static string RunWithHome(string home)
        {
            // runs the helper under mono; the quotes keep a base directory with spaces as one
            // argument
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallHelper.exe") + "\"");
            info.UseShellExecute = false;
            info.EnvironmentVariables["HOME"] = home;
            // without XDG_CONFIG_HOME the settings are expected under HOME/.config, the path
            // returned below
            info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            return Path.Combine(home, ".config", "welleLio", "AdminScriptEditor", "settings");
        }

        [Fact]
        public void SetsTheWsfDefinitionAndLeavesTheRest()
        {
            string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string settings = Path.Combine(Directory.CreateDirectory(Path.Combine(home, ".config", "welleLio", "AdminScriptEditor")).FullName, "settings");
            File.WriteAllText(settings,
                "<Settings xmlns=\"" + Ns + "\">" +
                "<Interpreter><Name>VBS</Name><Definition>cscript.exe</Definition></Interpreter>" +
                "<Interpreter><Name>WSF</Name><Definition>C:\\old\\wsf.exe</Definition></Interpreter>" +
                "</Settings>");

            RunWithHome(home);

            XmlDocument document = new XmlDocument();
            document.Load(settings);
            XmlNamespaceManager namespaces = new XmlNamespaceManager(document.NameTable);
            namespaces.AddNamespace("s", Ns);
            // only the WSF interpreter's Definition is rewritten, to the text "WSF"; the VBS entry
            // keeps its own value
            Assert.Equal("WSF", document.SelectSingleNode("//s:Interpreter[s:Name='WSF']/s:Definition", namespaces).InnerText);
            Assert.Equal("cscript.exe", document.SelectSingleNode("//s:Interpreter[s:Name='VBS']/s:Definition", namespaces).InnerText);
        }

        [Fact]
        public void DoesNothingWithoutSettings()
        {
            string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // with no settings file the helper must still exit 0 and must not create one
            Assert.False(File.Exists(RunWithHome(home)));
        }
    }
}
