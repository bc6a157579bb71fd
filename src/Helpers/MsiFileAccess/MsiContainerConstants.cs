/*
 * Central definitions of the MSI tables this program reads. Each table gets a name, a column
 * count, a SELECT-all query and an MsInstallerDbTableDefinition that lists column names and column
 * type codes in table order. The file also holds regular expressions for feature and custom action
 * names and the property names kept in CT_BS_Info. The definitions are handed to the connector's
 * table reading so that each record's fields can be addressed by position. Type codes follow
 * Windows Installer column definitions: s is a string, l a localizable string, i an integer and v
 * a binary stream. Lowercase means the column may not be null and uppercase allows null; the
 * number is the width, with 0 meaning unlimited for strings and 2 or 4 the integer size in bytes.
 */
using System;
using System.Linq;
using torneTec.SetupGen.Helpers.MsInstallerInterface;

namespace torneTec.SetupGen.Helpers.MsiFileAccess
{
    public static class MsiContainerConstants
    {
        /// <summary>
        /// The CT_BS_Action table is a custom table as defined in the MSI specification that is actually 
        /// not used by MSI. Instead it is used by an MSI merging tool to properly integrate a base package
        /// and the merging packages. Both the base package and all merging packages contain this table.
        /// </summary>
        public const string BSActionsCustomTableName = "CT_BS_Action";
        /// <summary>
        /// Must equal the number of entries in both arrays below; the arrays are parallel, so entry
        /// n of one describes the same column as entry n of the other.
        /// </summary>
        public const uint   BSActionsCustomTableNumColumns = 11;
        /// <summary>
        /// Backticks quote the table name in the Windows Installer SQL dialect, giving SELECT *
        /// FROM `CT_BS_Action`; SELECT * returns columns in table order, which the definition must
        /// follow.
        /// </summary>
        public const string BSActionsCustomTableSqlSelectAll = "SELECT * FROM `" + BSActionsCustomTableName + "`";

        /// <summary>
        /// One shared instance used by every reader of CT_BS_Action; the eleven names and eleven
        /// type codes must stay in the table's column order because records are read by position.
        /// IsUI, IsVital, ExecutePostMsiInstall and IsInternal are required two-byte integers,
        /// SequenceNumber is a required four-byte integer, and all string columns are nullable with
        /// at most 255 characters.
        /// </summary>
        public static MsInstallerDbTableDefinition  BSActionsCustomTableFormat = new MsInstallerDbTableDefinition(
                    BSActionsCustomTableName,
                    BSActionsCustomTableNumColumns,
                    new string[] {
                         "Name",                //CT_BS_Action.Name
                         "QueryValue",          //CT_BS_Action.QueryValue
                         "IsUI",                //CT_BS_Action.IsUI
                         "Executable",          //CT_BS_Action.Executable
                         "TrueActionArguments", //CT_BS_Action.TrueActionArguments
                         "FalseActionArguments",//CT_BS_Action.FalseActionArguments
                         "UiErrorMessage",      //CT_BS_Action.UiErrorMessage
                         "IsVital",             //CT_BS_Action.IsVital
                         "ExecutePostMsiInstall",  //CT_BS_Action.ExecutePostMsiInstall
                         "SequenceNumber",      //CT_BS_Action.SequenceNumber
                         "IsInternal"           //CT_BS_Action.IsInternal
                    },
                    new string[] {
                        "S255", //CT_BS_Action.Name
                        "S255", //CT_BS_Action.QueryValue
                        "i2",   //CT_BS_Action.IsUI
                        "S255", //CT_BS_Action.Executable
                        "S255", //CT_BS_Action.TrueActionArguments
                        "S255", //CT_BS_Action.FalseActionArguments
                        "S255", //CT_BS_Action.UiErrorMessage
                        "i2",   //CT_BS_Action.IsVital
                        "i2",   //CT_BS_Action.ExecutePostMsiInstall
                        "i4",    //CT_BS_Action.SequenceNumber
                        "i2"    //CT_BS_Action.IsInternal
                    }
            );

        /// <summary>
        /// Standard MSI table to handle features.
        /// </summary>
        public const string FeatureTableName = "Feature";
        /// <summary>
        /// Eight columns, matching the eight entries of each array in FeatureTableFormat.
        /// </summary>
        public const int    FeatureTableNumColumns = 8;
        public const string PrivateRegToolsFeatureId = "REGTOOLS";
        /// <summary>
        /// Gives SELECT * FROM `Feature`, which reads every row with columns in definition order.
        /// </summary>
        public const string FeaturesTableSqlSelectAll = "SELECT * FROM `" + FeatureTableName + "`";
        /// <summary>
        /// Matches an underscore, exactly 32 hex digits captured as group 1 and then exactly four
        /// decimal digits, anchored at both ends. For example, "_" followed by
        /// "0123456789abcdef0123456789ABCDEF" and "0001" yields that 32-digit group, and an id
        /// whose length after the underscore is not 36 characters never matches.
        /// </summary>
        public const string FeatureIDToGuidRegex = @"^_([0-9a-fA-F]{32})[0-9]{4}$";

        /// <summary>
        /// The first column name reuses FeatureTableName, so the key column is called Feature like
        /// the table; Display is the only nullable integer here, and Level and Attributes are
        /// required.
        /// </summary>
        public static MsInstallerDbTableDefinition FeatureTableFormat = new MsInstallerDbTableDefinition(
                FeatureTableName,
                FeatureTableNumColumns,
                new string[]{
                    FeatureTableName,   //Feature.Feature
                    "Feature_Parent",   //Feature.Feature_Parent
                    "Title",            //Feature.Title
                    "Description",      //Feature.Description
                    "Display",          //Feature.Display
                    "Level",            //Feature.Level
                    "Directory_",       //Feature.Directory_
                    "Attributes"        //Feature.Attributes
                },
                new string[]{
                    "s38", //Feature.Feature
                    "S38", //Feature.Feature_Parent
                    "L64", //Feature.Title
                    "L255",//Feature.Description
                    "I2",  //Feature.Display
                    "i2",  //Feature.Level
                    "S72", //Feature.Directory_
                    "i2"   //Feature.Attributes
                }
        );

        /// <summary>
        /// The CT_BS_Info table is a custom table as defined in the MSI specification that is actually 
        /// not used by MSI. It is used to hold property definitions and values but not as part of the 
        /// standard Property table but in its own namespace to avoid any side effects.
        /// 
        /// Its definition makes use of the standard MSI database table definitions. Two columns are available,
        /// one for the property name and one for the corresponding property value.
        /// </summary>
        public const string BSInfoCustomTableName = "CT_BS_Info";
        /// <summary>
        /// Two columns, matching the two entries of each array in BSInfoCustomTableFormat.
        /// </summary>
        public const uint   BSInfoCustomTableNumColumns = 2;
        /// <summary>
        /// Gives SELECT * FROM `CT_BS_Info`.
        /// </summary>
        public const string BSInfoCustomTableSqlSelectAll = "SELECT * FROM `" + BSInfoCustomTableName + "`";

        /// <summary>
        /// PropertyTableName is declared further down, but as a const it is fixed at compile time
        /// and already holds "Property" here; a static field in its place would still be null while
        /// this initializer runs, because static initializers run in textual order. Both columns
        /// are S0, nullable strings of unlimited length.
        /// </summary>
        public static MsInstallerDbTableDefinition BSInfoCustomTableFormat = new MsInstallerDbTableDefinition(
                BSInfoCustomTableName,
                BSInfoCustomTableNumColumns,
                new string[]{
                    PropertyTableName,  //CT_BS_Info.Property
                    "Value",            //CT_BS_Info.Value
                },
                new string[]{
                    "S0",               //CT_BS_Info.Property
                    "S0"                //CT_BS_Info.Value
                }
        );

        /// <summary>
        /// Standard MSI table to handle properties (properties with values also called sublets).
        /// </summary>
        public const string PropertyTableName = "Property";
        public const uint   PropertyTableNumColumns = 2;
        /// <summary>
        /// Gives SELECT * FROM `Property`.
        /// </summary>
        public const string PropertyTableSqlSelectAll = "SELECT * FROM `" + PropertyTableName + "`";

        /// <summary>
        /// Unlike CT_BS_Info, the key column is s72, a required string of at most 72 characters,
        /// and Value is l0, a required localizable string of unlimited length.
        /// </summary>
        public static MsInstallerDbTableDefinition  PropertyTableFormat = new MsInstallerDbTableDefinition(
                PropertyTableName,
                PropertyTableNumColumns,
                new string[]{
                    PropertyTableName,  //Property.Property
                    "Value",            //Property.Value
                },
                new string[]{
                    "s72",              //Property.Property
                    "l0"                //Property.Value
                }
        );

        /// <summary>
        /// Standard MSI table to handle custom actions.
        /// </summary>
        public const string CustomActionTableName = "CustomAction";
        /// <summary>
        /// Five columns, matching the five entries of each array in CustomActionTableFormat.
        /// </summary>
        public const uint   CustomActionTableNumColumns = 5;
        public const string CustomActionTableSqlSelectAll = "SELECT * FROM `" + CustomActionTableName + "`";

        /// <summary>
        /// Action and Type are required, while Source, Target and ExtendedType may be null;
        /// ExtendedType is the only four-byte integer.
        /// </summary>
        public static MsInstallerDbTableDefinition  CustomActionTableFormat = new MsInstallerDbTableDefinition(
                CustomActionTableName,
                CustomActionTableNumColumns,
                new string[]{
                    "Action",           //CustomAction.Action
                    "Type",             //CustomAction.Type
                    "Source",           //CustomAction.Source
                    "Target",           //CustomAction.Target
                    "ExtendedType"      //CustomAction.ExtendedType
                },
                new string[]{
                    "s72",              //CustomAction.Action
                    "i2",               //CustomAction.Type
                    "S72",              //CustomAction.Source
                    "S255",             //CustomAction.Target
                    "I4"                //CustomAction.ExtendedType
                }
        );

        /// <summary>
        /// Regular expressions for dealing with custom actions to set an absolute directory.
        /// Example: CustomAction.Action = "SetDirMATLAB_51391_1" ⇒ Directory_ = "MATLAB_51391_1" 
        ///          Directory must be defined as absolut path (otherwise the CustomAction will fail)
        /// </summary>
        public const string CustomActionNameToSetDirPropertyNameRegex = @"^SetDir([A-Z0-9_]+)$";
        /// <summary>
        /// Regular expressions for dealing with custom actions to set an GUI property.
        /// Example: CustomAction.Action = "SetGuiPropSHORTCUTDIRNAME" ⇒ Property.Property = "SHORTCUTDIRNAME" 
        /// </summary>
        public const string CustomActionNameToSetGuiPropPropertyNameRegex = @"^SetGuiProp([A-Z0-9_]+)$";

        /// <summary>
        /// The binaries table contains binary MSI data, such as sub MSI databases.
        ///
        /// This table assumes a certain table structure with respect to columns and
        /// standard MSI data types (see below). The data is stored as MSI stream.
        /// 
        /// CT_BS_Binaries cannot be accessed in the same way as all other MSI file tables.
        /// Not it contains MSI stream columns containing binary data only.
        /// </summary>
        public const string BSBinariesTableName = "CT_BS_Binaries";
        /// <summary>
        /// Three columns: Name, the stream itself and its Length in bytes, which is compared with
        /// the stream size before the data is read.
        /// </summary>
        public const int    BSBinariesTableNumColumns = 3;
        /// <summary>
        /// {0} takes the table name and {1} the entry name inside single quotes; string.Format does
        /// no quoting, so the caller must keep quotes out of {1}.
        /// </summary>
        public const string BSBinariesTableSqlSelectRow = "SELECT * FROM `{0}` WHERE `Name` = '{1}'";  //one substitutable parameter name of sub MSI database

        /// <summary>
        /// v0 marks Value as a binary stream column; only Name may be null, and Length is a
        /// required four-byte integer.
        /// </summary>
        public static MsInstallerDbTableDefinition  BSBinariesTableFormat = new MsInstallerDbTableDefinition(
                    BSBinariesTableName,
                    BSBinariesTableNumColumns,
                    new string[] {
                         "Name", //Binaries.Name
                         "Value", //Binaries.Stream
                         "Length" //Binaries.Length
                    },
                    new string[] {
                        "S255", //Binaries.Name
                        "v0",   //Binaries.Stream
                        "i4"    //Binaries.Length
                    }
            );

        /// <summary>
        /// Values of the Name column in CT_BS_Binaries, usable as the name when reading binary
        /// entries; neither contains a single quote, as the row query requires.
        /// </summary>
        public const string ReducedPackageDBBinaryTableRowName = "ReducedPackageDB";
        public const string CumulativePackageDBBinaryTableRowName = "CumulativePackageDB";

        //////////////////////////////////////////////////////////////////////////////////////////
        /// Information stores

        /// <summary>
        /// Information stores in the help sections.
        /// </summary>
        /// 
        /// The extended product path to be used during installation is stored in the CT_BS_Info table
        /// as DspInstExecSearchPath property
        /// 
        public const string PathExtensionInfoStoreName = "DspInstExecSearchPath";

        /// <summary>
        /// The copy of the main MSI package install sequence be used during installation is stored in the CT_BS_Info table
        /// as MsiInstallSequence property.
        /// </summary>
        public const string MsiInstallSequenceInfoStoreName = "MsiInstallSequence";

        /// <summary>
        /// Information stored in the properties section.
        /// </summary>
        /// 
        /// The main product code defines the product GUID of the main product.
        /// 
        public const string MainProductCodePropertyName = "MAINPRODUCTCODE";

        /// <summary>
        /// Transformations.
        ///
        /// Transformations (MST files) are basically a hierarchical instance mechanism.
        /// They are multiple instance capable of any MSI database (MSM, MSP, MSI, ...).
        /// The main usage in torneTec setups is about 32-/64-Bit installations combining both
        /// 32-/64-Bit components inside one common setup.
        ///
        /// Because of the deep MSI instance mechanism, the transformation is hard-wired
        /// to a specific product and to a specific instance of this product. If we want
        /// to distribute transformations for a specific (sub) product delivered inside
        /// some patches, we also want to distribute the (sub) product as well to be
        /// independent from the product installed already on a customer's PC.
        ///
        /// At installation time, torneTecInstall.exe checks for stored transformations.
        /// If so, the user is asked whether the transformations shall be applied to
        /// the (sub) product-, patch- and other INSTANCE properties or not.
        /// If so and if a reboot is required after the first pass, two INSTANCES are created:
        /// one related to the original setup and the other related to the patch instances.
        /// This approach guarantees that shared components between different INSTANCES
        /// are registred twice (even for GUID-less-components).
        /// After reboot the original instance is being overwritten from the second one.
        /// So all shared components are being registered as part of the patches.
        ///
        /// With use of INSTANCE mechanismus you can achieve better control process
        /// of installation/registration of both the torneTec products and patches.
        /// But it increases the complexity of installation and makes it more
        /// nontransparent to the user.
        ///
        /// Therefore the tornetec setup allows the user at INSTALL time to select
        /// which of the available transforms should be applied.If a transformation is applied an
        /// MSP must be created containing a new  product with a new  GUID and a new instance ID
        /// and instance GUID, that are sometimes also called UIINSTANCE.Thus, the INSTANCE might
        /// be defined differently depending on the transformation choice.
        /// </summary>
        public const string InfoStoreTransformsEnabledPropertyName = "Transformations";
        public const string InfoStoreTransformationNamePrefixPropertyName = "TransformationsNamePrefix";
        /// <summary>
        /// The trailing space is part of the default prefix.
        /// </summary>
        public const string InfoStoreDefaultTransformationNamePrefix = "_Set ";
        /// <summary>
        /// A string.Format template: formatting it with "x64" gives "(x64)".
        /// </summary>
        public const string InfoStoreDefaultTransformationDisplayNameTemplate = "({0})";


        /// <summary>
        /// Property name for the normal product instance.
        /// 
        /// This property provides the instance GUID of the setup instance and is used to properly apply 
        /// transformations. There are other properties having a similar name (MSPNEW_&lt;INSTANCE&gt;, INSTANCEID_&lt;INSTANCE&gt;) 
        /// which are not to be confused with this one.
        /// </summary>
        public const string InfoStoreInstanceName = "INSTANCE";
        /// <summary>
        /// Property name for the normal UI instance.
        /// 
        /// This property provides the instance GUID of all dependent UI setup instances (also applied transformations) and is used to properly install and 
        /// uninstall dependent UIs. There are other properties having a similar name (MSPNEW_&lt;UIINSTANCE&gt;, INSTANCEID_&lt;UIINSTANCE&gt;) 
        /// which are not to be confused with this one.
        /// </summary>
        public const string InfoStoreUIInstanceName = "UIINSTANCE";

        /// <summary>
        /// Standard MSI table to handle shortcuts.
        /// </summary>
        public const string ShortcutTableName = "Shortcut";
        /// <summary>
        /// Sixteen columns, matching the sixteen entries of each array in ShortcutTableFormat.
        /// </summary>
        public const int    ShortcutTableNumColumns = 16;
        /// <summary>
        /// Gives SELECT * FROM `Shortcut`.
        /// </summary>
        public const string ShortcutTableSqlSelectAll = "SELECT * FROM `" + ShortcutTableName + "`";

        /// <summary>
        /// Name is l128, a required localizable string of up to 128 characters. Hotkey, IconIndex,
        /// ShowCmd and the two resource ids are all nullable two-byte integers, and the first five
        /// columns are required.
        /// </summary>
        public static MsInstallerDbTableDefinition  ShortcutTableFormat = new MsInstallerDbTableDefinition(
                ShortcutTableName,
                ShortcutTableNumColumns,
                new string[]{
                    ShortcutTableName,  //Shortcut.Shortcut
                    "Directory_",       //Shortcut.Directory_
                    "Name",             //Shortcut.Name
                    "Component_",       //Shortcut.Component_
                    "Target",           //Shortcut.Target
                    "Arguments",        //Shortcut.Arguments
                    "Description",      //Shortcut.Description
                    "Hotkey",           //Shortcut.Hotkey
                    "Icon_",            //Shortcut.Icon_
                    "IconIndex",        //Shortcut.IconIndex
                    "ShowCmd",          //Shortcut.ShowCmd
                    "WkDir",            //Shortcut.WkDir
                    "DisplayResourceDLL", //Shortcut.DisplayResourceDLL
                    "DisplayResourceId",  //Shortcut.DisplayResourceId
                    "DescriptionResourceDLL", //Shortcut.DescriptionResourceDLL
                    "DescriptionResourceId"   //Shortcut.DescriptionResourceId
                },
                new string[]{
                    "s72",              //Shortcut.Shortcut
                    "s72",              //Shortcut.Directory_
                    "l128",             //Shortcut.Name
                    "s72",              //Shortcut.Component_
                    "s72",              //Shortcut.Target
                    "S255",             //Shortcut.Arguments
                    "L255",             //Shortcut.Description
                    "I2",               //Shortcut.Hotkey
                    "S72",              //Shortcut.Icon_
                    "I2",               //Shortcut.IconIndex
                    "I2",               //Shortcut.ShowCmd
                    "S72",              //Shortcut.WkDir
                    "S255",             //Shortcut.DisplayResourceDLL
                    "I2",               //Shortcut.DisplayResourceId
                    "S255",             //Shortcut.DescriptionResourceDLL
                    "I2"                //Shortcut.DescriptionResourceId
                }
        );
    }
}
