using System;
using System.IO;
using System.Xml;

namespace InstallHelper {
    class Program {
        static void Main(string[] args) {
            UpdateWsfDefinition();
        }

        static void UpdateWsfDefinition() {
            // The settings file in the roaming application data folder; if it doesn't exist there
            // is nothing to update.
            string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "welleLio", "AdminScriptEditor", "settings");
            if (!File.Exists(settings)) {
                return;
            }

            // Any failure, including a missing WSF interpreter or Definition element, ends here
            // before Save, so the file stays unchanged.
            try {
                XmlDocument document = new XmlDocument();
                // With no resolver, the load fetches no external DTDs or entities.
                document.XmlResolver = null;
                document.Load(settings);

                // Create a new namespace manager and add the Settings namespace.
                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(document.NameTable);
                // The prefix must match the one in the XPath queries below, and the URI must match
                // the file's namespace.
                namespaceManager.AddNamespace("ns1", "http://tempuri.org/Settings.xsd");

                // Get the WSF interpreter element (uses ns1:tag to handle the namespaces).
                XmlNode node = document.SelectSingleNode("//ns1:Interpreter[ns1:Name=\"WSF\"]", namespaceManager);

                // now get the ns1:Definition element from that node
                XmlNode definition = node.SelectSingleNode("ns1:Definition", namespaceManager);

                // finally, change the definition to find WSF on the path
                definition.InnerText = "WSF";

                document.Save(settings);
            }
            catch {
            }
        }
    }
}
