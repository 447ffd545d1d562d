/*
 * Upgrades the tree transformation XML files in a portal data folder under the install root given
 * as the first argument, and logs each step to a file in that folder. A per-culture
 * TreeTransformation_<culture>.xml is first converted to TreeTransformation.xml: renamed nodes
 * whose names still match the shipped translation get localization keys in $key$ form, and a root
 * Visibility rule is added if none exists. Whenever TreeTransformation.xml exists, template nodes
 * it lacks are then copied in from the default _TreeTransformation.xml, and one Agent node is
 * fixed. Both steps read _TreeTransformation.xml as the reference.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml;

namespace MyCommunityConfiguratorUpdateTool
{
    class Program
    {
        /// <summary>
        /// Resource base name used with the main assembly when the culture is "en".
        /// </summary>
        private const string NeutralLocalizationNamespace = "Mimelix.DNAreport.Repository.Strings";
        /// <summary>
        /// Resource base name for satellite assemblies; {0} is the culture, e.g. "ru" gives
        /// "...Strings.ru".
        /// </summary>
        private const string LocalizationNamespace = "Mimelix.DNAreport.Repository.Strings.{0}";
        private const string TreeTransformationOld = "TreeTransformation_";
        private const string TreeTransformationNew = "TreeTransformation";
        /// <summary>
        /// Default template shipped next to the configs; it supplies both the localization keys and
        /// the nodes to add.
        /// </summary>
        private const string TreeTransformationNewDefault = "_TreeTransformation";
        private const string TreeTransformationExt = ".xml";
        /// <summary>
        /// {0} is the install root with any trailing slash removed, so the result never contains a
        /// doubled separator.
        /// </summary>
        private const string DNAportalPathTemplate = @"{0}\Data\IA\DNAreport\_DNAportal";
        private const string NeutralResourceAssemblyPathTemplate =
            @"{0}\IA\DNAdata\Mimelix.DNAreport.Repository.TreeMapping\Mimelix.DNAreport.Repository.TreeMapping.dll";
        /// <summary>
        /// {0} is the install root and {1} the culture folder of the satellite assembly.
        /// </summary>
        private const string ResourceAssembliesPathTemplate =
            @"{0}\IA\DNAdata\shared\{1}\Metso.DNAreport.Repository.TreeMapping.resources.dll";
        private const string LogName = "TreeUpdate.log";

        /// <summary>
        /// Returns the old per-culture config file name, or null when TreeTransformation.xml
        /// already exists, the folder is missing or no file carries a usable culture. The out
        /// culture is lowercase and is null whenever the result is null.
        /// </summary>
        private static string GetOldConfigName(string dirPath, out string culture)
        {
            culture = null;

            if(File.Exists(Path.Combine(dirPath, TreeTransformationNew + TreeTransformationExt)))
                return null;

            ArrayList cultureArray = new ArrayList();

            string result = null;

            if(Directory.Exists(dirPath))
            {
                foreach (string fileName in Directory.GetFiles(dirPath))
                {
                    string curFileName = Path.GetFileName(fileName).ToLower();

                    // Matching is on the lowercased name; the third test requires at least one
                    // character between prefix and extension, so "TreeTransformation_.xml" is
                    // skipped.
                    if (curFileName.StartsWith(TreeTransformationOld.ToLower())
                         && curFileName.EndsWith(TreeTransformationExt)
                         && curFileName.LastIndexOf(TreeTransformationExt) - TreeTransformationOld.ToLower().Length > 0)
                    {
                        string currentCulture = curFileName.Substring(TreeTransformationOld.Length,
                            curFileName.LastIndexOf(TreeTransformationExt) - TreeTransformationOld.Length).ToLower();
                        // "zh" is accepted as is, without the CultureInfo check the other cultures
                        // go through.
                        if (currentCulture == "zh")
                        {
                            cultureArray.Add(currentCulture);
                        }
                        else
                        {
                            try
                            {
                                // Called only for its exception: an unknown culture name throws,
                                // the catch swallows it, and the file is ignored.
                                CultureInfo.GetCultureInfo(currentCulture);
                                cultureArray.Add(currentCulture);
                            }
                            catch
                            { }
                        }
                    }
                }

                if (cultureArray.Count > 0)
                {

                    // "en" wins whenever present; otherwise the first culture in the order
                    // Directory.GetFiles returned is used. Example: files for ru, fi and en give
                    // "en"; files for ru and fi give "ru" if it was listed first.
                    bool isEnFound = false;

                    if (cultureArray.Contains("en"))
                    {
                        isEnFound = true;
                        cultureArray.Remove("en");
                    }

                    if (cultureArray.Count == 0)
                    {
                        culture = "en";
                    }
                    else if (cultureArray.Count == 1)
                    {
                        culture = isEnFound ? "en" : (string)cultureArray[0];
                    }
                    else if (cultureArray.Count > 1)
                    {
                        if (isEnFound)
                        {
                            culture = "en";
                        }
                        else
                        {
                            // we have a list of cultures after the removal of en,
                            // and there is no en culture, take the first one as culture
                            culture = (string)cultureArray[0];
                        }
                    }

                    // Rebuilt from the lowercase culture, so "TreeTransformation_RU.xml" is
                    // returned as "TreeTransformation_ru.xml".
                    result = TreeTransformationOld + culture + TreeTransformationExt;
                }
            }

            return result;
        }

        // Try to get localization key from XML

        private static string GetLocalizationKey(XmlDocument doc, string path)
        {
            string result = null;
            XmlNode curNode = doc.DocumentElement;

            if (curNode != null && curNode.HasChildNodes)
            {
                curNode = curNode.FirstChild;

                while (curNode != null)
                {
                    // The element name is tested first, so comment or text children, which have no
                    // attributes, are never indexed.
                    if (curNode.Name.Equals("Action") && curNode.Attributes["Type"].Value.Equals("Rename")
                        && curNode.Attributes["Path"].Value.Equals(path))

                    {
                        if (curNode.Attributes["Name"].Value.StartsWith("$")
                            && curNode.Attributes["Name"].Value.EndsWith("$"))
                        {
                            result = curNode.Attributes["Name"].Value
                                .Substring(1, curNode.Attributes["Name"].Value.Length - 2);
                        }
                        break;
                    }

                    curNode = curNode.NextSibling;
                }
            }

            return result;
        }

        /// <summary>
        /// Opens and closes the file on every call, so the lines written so far stay on disk even
        /// if a later step throws. Each line is the local time, a tab and the message.
        /// </summary>
        private static void WriteLog(string path, string message)
        {
            StreamWriter sw;
            if (!File.Exists(path))
            {
                sw = File.CreateText(path);
            }
            else
            {
                sw = File.AppendText(path);
            }

            sw.WriteLine(DateTime.Now + "\t" + message);
            sw.Close();
        }

        /// <summary>
        /// "en" maps to the main assembly, any other culture to its satellite; e.g. root "C:\App"
        /// and "ru" give "C:\App\IA\DNAdata\shared\ru\...resources.dll".
        /// </summary>
        private static string GetResourceAssemblyName(string dnaPath, string culture)
        {
            if (culture.Equals("en"))
            {
                return string.Format(NeutralResourceAssemblyPathTemplate, dnaPath);
            }

            return string.Format(ResourceAssembliesPathTemplate, dnaPath, culture);
        }

        // Convert TreeTransformation_en.xml to TreeTransformation.xml

        private static void ConvertOldConfiguration(string logPath, string config, string DNApath, string DNAportalPath, string culture)
        {
            WriteLog(logPath, "Conversion of " + config + " started");

            string localizationAssemblyName = GetResourceAssemblyName(DNApath, culture);

            string resourceNamespace = culture.Equals("en") ? NeutralLocalizationNamespace
                                  : string.Format(LocalizationNamespace, culture);

            if (!File.Exists(localizationAssemblyName))
            {
                throw new Exception("File " + localizationAssemblyName + " not found!");
            }

            // Each Rename in the old config is checked against the template by its Path to find
            // the key, and the ResourceManager then gives the localized text that the user-visible
            // name is compared with.
            Assembly localizationAssembly = Assembly.LoadFile(localizationAssemblyName);
            ResourceManager resourceManager = new ResourceManager(resourceNamespace, localizationAssembly);

            // _TreeTransformation.xml

            XmlDocument doc_tree = new XmlDocument();
            doc_tree.XmlResolver = null;

            string fileName_tree = Path.Combine(DNAportalPath, TreeTransformationNewDefault + TreeTransformationExt);
            doc_tree.Load(fileName_tree);

            // TreeTransformation_en.xml

            string fileName = Path.Combine(DNAportalPath, config);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(fileName);

            // Set when any Action is a Visibility rule with an empty Path, i.e. on the tree root;
            // otherwise a default one is appended after the walk.
            bool hasRootVisibility = false;

            XmlNode curNode = doc.DocumentElement;

            if (curNode != null && curNode.HasChildNodes)
            {
                WriteLog(logPath, "Localization update started.");

                curNode = curNode.FirstChild;

                while (curNode != null)
                {
                    if (curNode.Name.Equals("Action") && curNode.Attributes["Type"].Value.Equals("Visibility")
                        && curNode.Attributes["Path"].Value
                            .Equals(""))

                    {
                        hasRootVisibility = true;
                    }

                    if (curNode.Name.Equals("Action") && curNode.Attributes["Type"].Value.Equals("Rename"))
                    {
                        // Only renames whose Path also appears as a Rename in the template carry a
                        // key; all other renames are left untouched.
                        string resourceKey = GetLocalizationKey(doc_tree, curNode.Attributes["Path"].Value);


                        if (resourceKey != null)
                        {
                            // 1. Find new name

                            XmlNode nextNode = curNode.NextSibling; // Check nested renames!
                            // Follows chained renames: a later Rename whose Path equals the
                            // current Name continues the chain. Example: Path "A" Name "B"
                            // followed by Path "B" Name "C" ends on the second node, name "C".
                            XmlNode renamedNode = curNode;

                            while (nextNode != null)
                                // Find all next renames for the same node
                            {
                                if (nextNode.Name.Equals("Action") &&
                                    nextNode.Attributes["Type"].Value
                                        .Equals("Rename")
                                    && nextNode.Attributes["Path"].Value
                                        .Equals(renamedNode.Attributes["Name"].Value))
                                {
                                    renamedNode = nextNode;
                                }

                                nextNode = nextNode.NextSibling;
                            }

                            // The new node is added only when the final name equals the resource
                            // text, i.e. the user kept the shipped translation; a custom name is
                            // kept and no keyed node is added.
                            string translation = resourceManager.GetString(resourceKey);

                            //Skip if loaded translation does not correspond to the node name from configuration.
                            if (renamedNode.Attributes["Name"].Value.Equals(translation))
                            {
                                // 2. Copy node with new Name and new Path
                                XmlNode newNode = renamedNode.Clone();
                                
                                // Fill out newNode.Path...
                                if (renamedNode.Attributes["Path"].Value.Contains(@"\"))
                                {
                                    // The new Path is the renamed location: the parent part up to
                                    // and including the last backslash plus the new Name. Example:
                                    // Path "Agent\Tasks", Name "Jobs" gives "Agent\Jobs", and Name
                                    // becomes "$TaskScheduler$" if that is the key.
                                    newNode.Attributes["Path"].Value = renamedNode.Attributes["Path"].Value
                                        .Substring(0, renamedNode.Attributes["Path"].Value.LastIndexOf(@"\") + 1) +
                                                    renamedNode.Attributes["Name"].Value;
                                }
                                else
                                {
                                    newNode.Attributes["Path"].Value = renamedNode.Attributes["Name"].Value;
                                }

                                newNode.Attributes["Name"].Value = "$" + resourceKey + "$";

                                // Appended at the end of the root, so it comes after the original
                                // renames of that node.
                                doc.DocumentElement.AppendChild(newNode);

                                WriteLog(logPath, "Node added \"" + newNode.Attributes["Path"].Value + "\": " + newNode.Attributes["Name"].Value);
                            }
                        }

                    }
                    curNode = curNode.NextSibling;
                }
            }

            WriteLog(logPath, "Localization update finished.");

            if (!hasRootVisibility)
            {
                // Grants every role ("*") visibility of the root path "".
                curNode = doc.CreateNode(XmlNodeType.Element, "Action", doc.NamespaceURI);
                curNode.Attributes.Append(doc.CreateAttribute("Type"));
                curNode.Attributes.SetNamedItem(doc.CreateAttribute("Path"));
                curNode.Attributes.SetNamedItem(doc.CreateAttribute("AllowRoles"));
                curNode.Attributes["Type"].Value = "Visibility";
                curNode.Attributes["Path"].Value = "";
                curNode.Attributes["AllowRoles"].Value = "*";
                doc.DocumentElement.AppendChild(curNode);
                WriteLog(logPath, "Root visibility update finished.");
            }

            // 3. Save file

            WriteLog(logPath, "Try to save config...");

            doc.Save(Path.Combine(DNAportalPath, TreeTransformationNew + TreeTransformationExt));

            WriteLog(logPath,config + " successfully converted to " + TreeTransformationNew + TreeTransformationExt);
        }

        /// <summary>
        /// Selects template Rename or Visibility actions under the diary entries branch.
        /// </summary>
        private static bool DiaryNodesCondition(XmlNode node)
        {
            return (node.Attributes["Type"].Value.Equals("Rename") ||
                    node.Attributes["Type"].Value.Equals("Visibility"))
                   && node.Attributes["Path"].Value.StartsWith("$DiaryEntries$");
        }

        /// <summary>
        /// Matches paths starting with the keyed "$Diagnostics$" as well as the plain "Diagnostics"
        /// form.
        /// </summary>
        private static bool DiagnosticsNodesCondition(XmlNode node)
        {
            return (node.Attributes["Type"].Value.Equals("Rename") ||
                    node.Attributes["Type"].Value.Equals("Visibility"))
                   && (node.Attributes["Path"].Value.StartsWith("$Diagnostics$") || node.Attributes["Path"].Value.StartsWith("Diagnostics"));
        }

        /// <summary>
        /// Does not check Type: any action under the substitutes path, or any action moved to the
        /// keyed substitutes location, is selected.
        /// </summary>
        private static bool SubstitutesNodesCondition(XmlNode node)
        {
            return node.Attributes["Path"].Value.StartsWith("$AdministrativeTools$\\Substitutes") ||
                   (node.Attributes["MoveTo"] != null
                   && node.Attributes["MoveTo"].Value == "$AdministrativeTools$\\$Substitutes$");
        }

        /// <summary>
        /// Selects the Rename that gives the keyed server configurator name, or the MoveTo action
        /// on that node's path.
        /// </summary>
        private static bool ServerConfiguratorNodesCondition(XmlNode node)
        {
            return (node.Attributes["Type"].Value.Equals("Rename") &&
                    node.Attributes["Name"] != null &&
                    node.Attributes["Name"].Value.Equals("$ServerConfigurator$")) ||
                   (node.Attributes["Type"].Value.Equals("MoveTo") &&
                    node.Attributes["Path"].Value.Equals("Configuration\\$ServerConfigurator$"));
        }

        /// <summary>
        /// Builds a fresh element in the target document rather than appending the template node,
        /// since XmlNode.AppendChild rejects nodes owned by another XmlDocument. Type and Path are
        /// always copied; Name, AllowRoles, DenyRoles, Location, Mask and MoveTo only when present.
        /// Other attributes are not copied.
        /// </summary>
        private static void CopyNodeIntoNewConfiguration(string logPath, XmlNode node, XmlDocument doc)
        {
            XmlNode newNode = doc.CreateNode(XmlNodeType.Element, "Action", doc.NamespaceURI);
            newNode.Attributes.Append(doc.CreateAttribute("Type"));
            newNode.Attributes.SetNamedItem(doc.CreateAttribute("Path"));

            newNode.Attributes["Type"].Value = node.Attributes["Type"].Value;
            newNode.Attributes["Path"].Value = node.Attributes["Path"].Value;

            if (node.Attributes["Name"] != null)
            {
                newNode.Attributes.SetNamedItem(doc.CreateAttribute("Name"));
                newNode.Attributes["Name"].Value = node.Attributes["Name"].Value;
            }

            if (node.Attributes["AllowRoles"] != null)
            {
                newNode.Attributes.SetNamedItem(doc.CreateAttribute("AllowRoles"));
                newNode.Attributes["AllowRoles"].Value = node.Attributes["AllowRoles"].Value;
            }

            if (node.Attributes["DenyRoles"] != null)
            {
                newNode.Attributes.SetNamedItem(doc.CreateAttribute("DenyRoles"));
                newNode.Attributes["DenyRoles"].Value = node.Attributes["DenyRoles"].Value;
            }

            if (node.Attributes["Location"] != null)
            {
                newNode.Attributes.SetNamedItem(doc.CreateAttribute("Location"));
                newNode.Attributes["Location"].Value = node.Attributes["Location"].Value;
            }

            if (node.Attributes["Mask"] != null)
            {
                newNode.Attributes.SetNamedItem(doc.CreateAttribute("Mask"));
                newNode.Attributes["Mask"].Value = node.Attributes["Mask"].Value;
            }

            if (node.Attributes["MoveTo"] != null)
            {
                newNode.Attributes.SetNamedItem(doc.CreateAttribute("MoveTo"));
                newNode.Attributes["MoveTo"].Value = node.Attributes["MoveTo"].Value;
            }

            doc.DocumentElement.AppendChild(newNode);
            WriteLog(logPath, "Node added: " + newNode.OuterXml);
        }

        /// <summary>
        /// When the Agent Rename carrying the $TaskScheduler$ name is stored under the first Path
        /// literal, its Path is replaced by the second literal; any other node is left as is.
        /// </summary>
        private static void FixAgentNode(string logPath, XmlDocument doc)
        {
            XmlNode result = GetNodeByPath(doc, "Rename", @"Agent\TehtГ¤vГ¤lista");

            if (result != null && result.Attributes["Name"] != null
                && result.Attributes["Name"].Value == "$TaskScheduler$")
            {
                result.Attributes["Path"].Value = @"Agent\Tehtävälista";
                WriteLog(logPath, "Node updated: " + result.OuterXml);
            }
        }

        /// <summary>
        /// Expects TreeTransformation.xml to exist; Main checks this before calling. Existing nodes
        /// are never changed here except by FixAgentNode.
        /// </summary>
        private static void UpdateExistingConfiguration(string logPath, string DNAportalPath)
        {
            // 1. Compare default config with current
            // 2. Add missed nodes for Retail 8.1.1 Update

            WriteLog(logPath, "New nodes update started.");


            // _TreeTransformation.xml

            XmlDocument doc_tree = new XmlDocument();
            doc_tree.XmlResolver = null;

            string fileName_tree = Path.Combine(DNAportalPath, TreeTransformationNewDefault + TreeTransformationExt);
            doc_tree.Load(fileName_tree);

            // TreeTransformation.xml

            string fileName = Path.Combine(DNAportalPath, TreeTransformationNew + TreeTransformationExt);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(fileName);

            // Copy missing nodes

            XmlNode curNode = doc_tree.DocumentElement;

            if (curNode != null && curNode.HasChildNodes)
            {
                curNode = curNode.FirstChild;

                while (curNode != null)
                {
                    if (curNode.Name.Equals("Action"))
                    {
                        if (DiaryNodesCondition(curNode) ||
                            DiagnosticsNodesCondition(curNode) ||
                            SubstitutesNodesCondition(curNode) ||
                            ServerConfiguratorNodesCondition(curNode))
                        {
                            // Presence is judged by Type and Path only, so an existing node with
                            // the same pair but another Name or roles is kept and not duplicated.
                            if (GetNodeByPath(doc, curNode.Attributes["Type"].Value,
                                curNode.Attributes["Path"].Value) == null)
                            {
                                CopyNodeIntoNewConfiguration(logPath, curNode, doc);
                            }
                        }
                    }
                    curNode = curNode.NextSibling;
                }
            }

            // Fix specific nodes

            FixAgentNode(logPath, doc);

            WriteLog(logPath, "New nodes update finished.");

            // Saved even when nothing was added, so the file is rewritten on every run.
            doc.Save(Path.Combine(DNAportalPath, TreeTransformationNew + TreeTransformationExt));

            WriteLog(logPath, TreeTransformationNew + TreeTransformationExt + " successfully updated.");
        }

        // Get XmlNode by path and type

        private static XmlNode GetNodeByPath(XmlDocument doc, string type, string path)
        {
            XmlNode curNode = doc.DocumentElement;

            if (curNode != null && curNode.HasChildNodes)
            {
                curNode = curNode.FirstChild;

                while (curNode != null)
                {
                    if (curNode.Name.Equals("Action") && curNode.Attributes["Type"].Value.Equals(type)
                        && curNode.Attributes["Path"].Value.Equals(path))
                    {
                        return curNode;
                    }

                    curNode = curNode.NextSibling;
                }
            }

            return null;
        }

        /// <summary>
        /// args[0] must hold the install root; it is used both to locate the portal folder and,
        /// unchanged, as the base for the resource assembly paths.
        /// </summary>
        static void Main(string[] args)
        {
            // We need to find DNAportal directory in DNA to have it's path

            string optionPath = args[0];

            // One trailing slash or backslash is trimmed; e.g. "C:\App\" becomes "C:\App", giving
            // "C:\App\Data\IA\DNAreport\_DNAportal".
            if (optionPath.EndsWith(@"\") || optionPath.EndsWith("/")) 
                optionPath = optionPath.Substring(0, optionPath.Length - 1);

            string DNAportalPath = string.Format(DNAportalPathTemplate, optionPath);
            string logPath = Path.Combine(DNAportalPath, LogName);

            // Remove old log file
            if (File.Exists(logPath))
            {
                // Deleted before the work starts, so the log holds only the current run.
                File.Delete(logPath);
            }

            try
            {
                // If we find TreeTransformation_.xml - en, ru, fi, etc
                string culture;
                string config = GetOldConfigName(DNAportalPath, out culture);

                bool convertToolNeeded = true;

                if(config == null)
                {
                    WriteLog(logPath, "No conversion is needed. Old config doesn't exist or new version is already installed.");
                    convertToolNeeded = false;
                }

                if (convertToolNeeded)
                {
                    ConvertOldConfiguration(logPath, config, optionPath, DNAportalPath, culture);
                }
                
                // If we don't have config with new name then check for new version

                if (!File.Exists(Path.Combine(DNAportalPath, TreeTransformationNew + TreeTransformationExt)))

                {
                    // Without TreeTransformation.xml there is nothing to update, either because no
                    // old config existed or because conversion did not produce one.
                    return;
                }

                // Also runs right after a conversion in the same run, so a converted file receives
                // the new template nodes at once.
                UpdateExistingConfiguration(logPath, DNAportalPath);
            }
            catch (Exception e)
            {
                // Any failure ends the run with just the exception message in the log; files
                // already saved by earlier steps stay as written.
                WriteLog(logPath, e.Message);
            }
        }
    }
}
