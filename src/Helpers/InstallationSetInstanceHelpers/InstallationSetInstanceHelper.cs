/*
 * Fills in missing product version strings in an installation set info XML file. Each Product
 * element whose Version attribute is empty gets a value built from its major, minor and
 * maintenance attributes, plus the Version of its most recently dated child patch. The file is
 * written back only if at least one Version was filled. Any failure while loading, reading or
 * saving is logged and reported as false.
 */
using System;
using System.Text;
using System.Xml;
using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers.InstallationSetInstanceHelpers
{
    public class InstallationSetInstanceHelper
    {
        public bool WriteVersionStringForISIxml(string xmlISIFile)
        {
            bool bSucess = true;
            bool bAddedVersionString = false;
            string strLogMsg = String.Empty;

            try
            {
                XmlDocument xmlDocISIInfo = new XmlDocument();
                strLogMsg = String.Format("Loading InstallationSetInfo.xml file {0}", xmlISIFile);
                Log.Logger.Trace(strLogMsg);
                xmlDocISIInfo.Load(xmlISIFile);
                XmlNodeList xmlProductNodeList = xmlDocISIInfo.GetElementsByTagName("Product");
                foreach (XmlNode xmlProduct in xmlProductNodeList)
                {
                    // Products that already have a Version are left untouched. A Product with no
                    // Version attribute at all makes the indexer return null, which ends the
                    // method with false.
                    if (String.IsNullOrEmpty(xmlProduct.Attributes["Version"].InnerText))
                    {
                        bAddedVersionString = true;
                        XmlAttribute xmlVersion = xmlProduct.Attributes["Version"];
                        string major = xmlProduct.Attributes["MajorVersion"].InnerText;
                        string minor = xmlProduct.Attributes["MinorVersion"].InnerText;
                        string patch = xmlProduct.Attributes["MaintenanceVersion"].InnerText;
                        string build = xmlProduct.Attributes["BuildVersion"].InnerText;
                        Log.Logger.Trace("MajorVersion: {0}, MinorVersion: {1}, MaintenanceVersion: {2}, BuildVersion: {3}", new object[] { major, minor, patch, build });
                        StringBuilder sb = new StringBuilder();
                        sb.Append(major);
                        sb.Append(".");
                        sb.Append(minor);
                        // The maintenance part is added only when it is present and not "0". For
                        // example, 3, 2, 0 gives "3.2", while 3, 2, 5 gives "3.2.5".
                        if (!String.IsNullOrEmpty(patch))
                        {
                            if (!patch.Equals("0", StringComparison.OrdinalIgnoreCase))
                            {
                                sb.Append(".");
                                sb.Append(patch);
                            }
                        }
                        XmlNodeList xmlPatchVersion = xmlProduct.ChildNodes;
                        // Both this starting value and each child's Date are parsed with the
                        // current culture. Only patches dated after the starting value can be
                        // chosen, and when two share the latest date the first one stays.
                        DateTime dtLastAppliedPatch = DateTime.Parse("01.01.2000 00:00:00");
                        string lastAppliedPatch = String.Empty;
                        // Every child node is read for Date and Version attributes. A child
                        // without them throws, and the method returns false without saving.
                        foreach (XmlNode xmlPatch in xmlPatchVersion)
                        {
                            string appliedPatchDate = xmlPatch.Attributes["Date"].InnerText;
                            DateTime dtAppliedPatchDate = DateTime.Parse(appliedPatchDate);
                            if (DateTime.Compare(dtAppliedPatchDate, dtLastAppliedPatch) > 0)
                            {
                                dtLastAppliedPatch = dtAppliedPatchDate;
                                lastAppliedPatch = xmlPatch.Attributes["Version"].InnerText;
                            }
                        }
                        if (!String.IsNullOrEmpty(lastAppliedPatch))
                        {
                            // The patch version is appended directly with no separator, so 3.2.5
                            // with a latest patch "P7" becomes "3.2.5P7".
                            sb.Append(lastAppliedPatch);
                        }
                        xmlVersion.InnerText = sb.ToString();
                    }
                }
                if (bAddedVersionString)
                {
                    xmlDocISIInfo.Save(xmlISIFile);
                }
            }
            catch (Exception e)
            {
                strLogMsg = String.Format("Exception while updating versionstring for InstallationSetInfo.xml file {0}. Reason: {1}", xmlISIFile, e.Message);
                Log.Logger.Fatal(strLogMsg);
                return false;
            }

            return bSucess;
        }
    }
}
