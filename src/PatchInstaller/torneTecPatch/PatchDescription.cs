using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

using torneTec.SetupGen.PatchInstaller.torneTecPatch.Exceptions;
using torneTec.SetupGen.Helpers;
using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.PatchInstaller.torneTecPatch
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.tornetec.de/XML/PatchDescription")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://www.tornetec.de/XML/PatchDescription", IsNullable = false)]
    public class PatchDescription {
        
        private PatchDescriptionPatchVersion patchVersionField;
        
        private PatchDescriptionHidePatch[] hidePatchField;
        
        private PatchDescriptionArp arpField;
        
        private PatchDescriptionInfo[] infoField;
        
        private PatchDescriptionPatch[] patchField;
 
        private PatchDescriptionForbiddenExclusive[] forbiddenField;

        private PatchInfoMsiPatchFileList m_MsiPatchFilesOnDisk = new PatchInfoMsiPatchFileList();

        private DirectoryInfo m_TemporaryDirectory;
        
        /// <remarks/>
        public PatchDescriptionPatchVersion PatchVersion {
            get {
                return this.patchVersionField;
            }
            set {
                this.patchVersionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("HidePatch")]
        public PatchDescriptionHidePatch[] HidePatch {
            get {
                return this.hidePatchField;
            }
            set {
                this.hidePatchField = value;
            }
        }
        
        /// <remarks/>
        public PatchDescriptionArp Arp {
            get {
                return this.arpField;
            }
            set {
                this.arpField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Info")]
        public PatchDescriptionInfo[] Info {
            get {
                return this.infoField;
            }
            set {
                this.infoField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Patch")]
        public PatchDescriptionPatch[] Patch {
            get {
                return this.patchField;
            }
            set {
                this.patchField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Exclusive", IsNullable = false)]
        public PatchDescriptionForbiddenExclusive[] Forbidden {
            get {
                return this.forbiddenField;
            }
            set {
                this.forbiddenField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnore]
        public PatchInfoMsiPatchFileList MsiPatchFilesOnDisk {
            get {
                return m_MsiPatchFilesOnDisk;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public DirectoryInfo TemporaryDirectory {
            get {
                return m_TemporaryDirectory;
            }
            private set {
                m_TemporaryDirectory = value;
            }
        }

        /// <summary>
        /// No public constructor.
        /// </summary>
        internal PatchDescription()
        {
        }

        public static PatchDescription FromXmlFile(FileInfo sourceFile, DirectoryInfo tempDirectory )
        {
            // Parameter check
            if( null == sourceFile )
            {
                string errTxt = "Parameter sourceFile must not be null.";

                Log.Logger.Fatal( errTxt );
                throw new ArgumentNullException( "sourceFileName", errTxt);
            }

            if( false == sourceFile.Exists )
            {
                string errTxt = String.Format("File \"{0}\" does not exist.", sourceFile.FullName);

                Log.Logger.Fatal(errTxt);
                throw new InvalidOperationException(errTxt);
            }

            PatchDescription info = null;

            try
            {
                using( StreamReader sr = new StreamReader( sourceFile.FullName ) )
                {
                    XmlSerializer deserializer = new XmlSerializer( typeof( PatchDescription ), "http://www.tornetec.de/XML/PatchDescription" );
                    info = deserializer.Deserialize( sr ) as PatchDescription;
                    
                    // and get all the required msi patch files
                    if( false == info.FillMsiPatchFilesOnDiskList( tempDirectory ) )
                    {
                        Log.Logger.Error("Error collecting all files from PatchInfo {0}, Version {1} in directory \"{2}\".", 
                            info.PatchVersion.MainPatchGuid,
                            info.PatchVersion.MainPatchVersion,
                            tempDirectory);
                        return null;
                    }
                }

            }catch( Exception e )
            {
                Log.Logger.Fatal("Can't deserialize the XML file \"{0}\". Exception: \"{1}\".", sourceFile.FullName, e.Message);
                Log.Logger.Trace(Log.FullStackTrace(e));

                throw new PatchDescriptionInitializationException(String.Format("Can't deserialize the XML file \"{0}\".", sourceFile.FullName));
            }

            return info;
        }

        public static void ToXmlFile(PatchDescription patchInfo, string destinationFileName)
        {
            if(null == patchInfo )
            {
                string errTxt = "patchInfo must not be null.";

                Log.Logger.Fatal( errTxt );
                throw new ArgumentNullException("patchInfo", errTxt);
            }

            if(null == destinationFileName)
            {
                string errTxt = "destinationFileName must not be null.";

                Log.Logger.Fatal( errTxt );
                throw new ArgumentNullException("destinationFileName", errTxt);
            }

            if( 0 == destinationFileName.Length )
            {
                string errTxt = "destinationFileName must not be empty.";

                Log.Logger.Fatal( errTxt );
                throw new ArgumentException("destinationFileName must not be an empty string.", "destinationFileName");
            }

            try
            {
                using (XmlTextWriter tr = new XmlTextWriter(destinationFileName, System.Text.Encoding.UTF8) )
                {
                    // use indentation
                    tr.Formatting = Formatting.Indented;

                    // create the namespace for the serializer
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                    ns.Add("", "http://www.tornetec.de/XML/PatchDescription");

                    XmlSerializer serializer = new XmlSerializer(typeof(PatchDescription), "http://www.tornetec.de/XML/PatchDescription");

                    serializer.Serialize( tr, patchInfo, ns );
                }

            }catch( Exception e )
            {
                Log.Logger.Fatal("Cannot serialize the XML file \"{0}\". Exception: \"{1}\".", destinationFileName, e.Message);
                Log.Logger.Trace(Log.FullStackTrace(e));

                throw new PatchDescriptionInitializationException(String.Format("Can't serialize into the XML file \"{0}\".", destinationFileName));
            }
        }

        /// <summary>
        /// Takes the information from the InfoFile and traverses thru the directory given by user,
        /// to collect all the file names being referenced in the information file.
        /// Files that are required are put into a dictionary, with the file name being key and the
        /// FileInfo object being the value. If all of the files are in place, the function returns
        /// true, if one or more of the required files are missing, the function returns false.
        /// </summary>
        /// <param name="sourceDir"></param>
        /// <returns></returns>
        public bool FillMsiPatchFilesOnDiskList(DirectoryInfo sourceDir)
        {
            if (null == sourceDir)
            {
                string errTxt = "sourceDir must not be null.";
                Log.Logger.Fatal(errTxt);
                throw new ArgumentNullException("sourceDir", errTxt);
            }

            if (false == sourceDir.Exists)
            {
                string errTxt = string.Format("Directory \"{0}\" does not exist.", sourceDir );

                Log.Logger.Fatal(errTxt);
                throw new ArgumentException(errTxt, "sourceDir");
            }

            // store the temp directory
            TemporaryDirectory = sourceDir;

            bool bFilesComplete = true;

            try
            {
                foreach (PatchDescriptionPatch patchPatch in Patch)
                {
                    foreach (PatchDescriptionPatchFilesMsiPatchFile msiPatch in patchPatch.Files.MsiPatchFile)
                    {
                        string msiPatchFileName = Filesystem.EndWithPathSeperator(sourceDir.FullName) + msiPatch.FileName;

                        FileInfo fileInfo;
                        try
                        {
                            fileInfo = new FileInfo(msiPatchFileName);
                        }catch( Exception e )
                        {
                            // File could not be handled
                            Log.Logger.Error( "Can't get info object for file \"{0}\". Exception: \"{1}\"", msiPatchFileName, e.Message);
                            Log.Logger.Trace(Log.FullStackTrace(e));

                            bFilesComplete = false;
                            continue;
                        }

                        // check if file exists
                        if ( false == fileInfo.Exists)
                        {
                            // file is not there
                            Log.Logger.Error("File \"{0}\" does not exist.", fileInfo.FullName);
                            bFilesComplete = false;

                        } else
                        {
                            // file exists, put it in the dictionary
                            MsiPatchFilesOnDisk.Add(msiPatch, fileInfo);
                        }
                    }
                }
            }
            catch( Exception e )
            {
                Log.Logger.Error("Can't collect all msi patch files in directory \"{0}\". Exception: \"{1}\"", sourceDir.FullName, e.Message);
                Log.Logger.Trace(Log.FullStackTrace(e));

                bFilesComplete = false;
            }

            return bFilesComplete;
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.tornetec.de/XML/PatchDescription")]
    public class PatchDescriptionPatchVersion {
        
        private string installationInfoNameField;
        
        private string mainPatchGuidField;
        
        private string mainPatchVersionField;
        
        private string kindField;
        
        private string issueIdField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string InstallationInfoName {
            get {
                return this.installationInfoNameField;
            }
            set {
                this.installationInfoNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MainPatchGuid {
            get {
                return this.mainPatchGuidField;
            }
            set {
                this.mainPatchGuidField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MainPatchVersion {
            get {
                return this.mainPatchVersionField;
            }
            set {
                this.mainPatchVersionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Kind {
            get {
                return this.kindField;
            }
            set {
                this.kindField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string IssueId {
            get {
                return this.issueIdField;
            }
            set {
                this.issueIdField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.tornetec.de/XML/PatchDescription")]
    public class PatchDescriptionHidePatch {
        
        private string mainPatchGuidField;
        
        private string mainPatchVersionField;
        
        private string kindField;
        
        private string issueIdField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MainPatchGuid {
            get {
                return this.mainPatchGuidField;
            }
            set {
                this.mainPatchGuidField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MainPatchVersion {
            get {
                return this.mainPatchVersionField;
            }
            set {
                this.mainPatchVersionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Kind {
            get {
                return this.kindField;
            }
            set {
                this.kindField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string IssueId {
            get {
                return this.issueIdField;
            }
            set {
                this.issueIdField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.tornetec.de/XML/PatchDescription")]
    public class PatchDescriptionArp {
        
        private bool visibleField;
        
        private bool uninstallField;
        
        private string displayNameField;
        
        private string publisherField;
        
        private string uRLInfoAboutField;
        
        private string displayVersionField;
        
        private string contactField;
        
        private string helpLinkField;
        
        private string commentsField;
        
        private string helpTelephoneField;
        
        private string readmeField;
        
        private string uRLUpdateInfoField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool Visible {
            get {
                return this.visibleField;
            }
            set {
                this.visibleField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool Uninstall {
            get {
                return this.uninstallField;
            }
            set {
                this.uninstallField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string DisplayName {
            get {
                return this.displayNameField;
            }
            set {
                this.displayNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Publisher {
            get {
                return this.publisherField;
            }
            set {
                this.publisherField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string URLInfoAbout {
            get {
                return this.uRLInfoAboutField;
            }
            set {
                this.uRLInfoAboutField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string DisplayVersion {
            get {
                return this.displayVersionField;
            }
            set {
                this.displayVersionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Contact {
            get {
                return this.contactField;
            }
            set {
                this.contactField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string HelpLink {
            get {
                return this.helpLinkField;
            }
            set {
                this.helpLinkField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Comments {
            get {
                return this.commentsField;
            }
            set {
                this.commentsField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string HelpTelephone {
            get {
                return this.helpTelephoneField;
            }
            set {
                this.helpTelephoneField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Readme {
            get {
                return this.readmeField;
            }
            set {
                this.readmeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string URLUpdateInfo {
            get {
                return this.uRLUpdateInfoField;
            }
            set {
                this.uRLUpdateInfoField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.tornetec.de/XML/PatchDescription")]
    public class PatchDescriptionInfo {
        
        private string langField;
        
        private string valueField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Lang {
            get {
                return this.langField;
            }
            set {
                this.langField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.tornetec.de/XML/PatchDescription")]
    public class PatchDescriptionForbiddenExclusive {
        
        private string mainProductCodeField;
        
        private string mainPatchVersionField;
        
        private string displayNameField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MainProductCode {
            get {
                return this.mainProductCodeField;
            }
            set {
                this.mainProductCodeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MainPatchVersion {
            get {
                return this.mainPatchVersionField;
            }
            set {
                this.mainPatchVersionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string DisplayName {
            get {
                return this.displayNameField;
            }
            set {
                this.displayNameField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.tornetec.de/XML/PatchDescription")]
    public class PatchDescriptionPatch {
        
        private PatchDescriptionPatchMainProductCode[] mainProductCodeField;
        
        private PatchDescriptionPatchMainProductVersion mainProductVersionField;
        
        private PatchDescriptionPatchFiles filesField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("MainProductCode")]
        public PatchDescriptionPatchMainProductCode[] MainProductCode {
            get {
                return this.mainProductCodeField;
            }
            set {
                this.mainProductCodeField = value;
            }
        }
        
        /// <remarks/>
        public PatchDescriptionPatchMainProductVersion MainProductVersion {
            get {
                return this.mainProductVersionField;
            }
            set {
                this.mainProductVersionField = value;
            }
        }
        
        /// <remarks/>
        public PatchDescriptionPatchFiles Files {
            get {
                return this.filesField;
            }
            set {
                this.filesField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.tornetec.de/XML/PatchDescription")]
    public class PatchDescriptionPatchMainProductCode {
        
        private string mainProductCodeField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MainProductCode {
            get {
                return this.mainProductCodeField;
            }
            set {
                this.mainProductCodeField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.tornetec.de/XML/PatchDescription")]
    public class PatchDescriptionPatchMainProductVersion {
        
        private string minVersionField;
        
        private string maxVersionField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MinVersion {
            get {
                return this.minVersionField;
            }
            set {
                this.minVersionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MaxVersion {
            get {
                return this.maxVersionField;
            }
            set {
                this.maxVersionField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.tornetec.de/XML/PatchDescription")]
    public class PatchDescriptionPatchFiles {
        
        private PatchDescriptionPatchFilesMsiPatchFile[] msiPatchFileField;
        
        private object[] otherFileField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("MsiPatchFile")]
        public PatchDescriptionPatchFilesMsiPatchFile[] MsiPatchFile {
            get {
                return this.msiPatchFileField;
            }
            set {
                this.msiPatchFileField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("OtherFile")]
        public object[] OtherFile {
            get {
                return this.otherFileField;
            }
            set {
                this.otherFileField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.tornetec.de/XML/PatchDescription")]
    public class PatchDescriptionPatchFilesMsiPatchFile {
        
        private PatchDescriptionPatchFilesMsiPatchFileProductCode[] productCodeField;
        
        private string fileNameField;
        
        private string patchGuidField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ProductCode")]
        public PatchDescriptionPatchFilesMsiPatchFileProductCode[] ProductCode {
            get {
                return this.productCodeField;
            }
            set {
                this.productCodeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string FileName {
            get {
                return this.fileNameField;
            }
            set {
                this.fileNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string PatchGuid {
            get {
                return this.patchGuidField;
            }
            set {
                this.patchGuidField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.tornetec.de/XML/PatchDescription")]
    public class PatchDescriptionPatchFilesMsiPatchFileProductCode {
        
        private string productCodeField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ProductCode {
            get {
                return this.productCodeField;
            }
            set {
                this.productCodeField = value;
            }
        }
    }


    public class PatchInfoMsiPatchFileList : Dictionary<PatchDescriptionPatchFilesMsiPatchFile, FileInfo>
    {
    }
}
