using System.ComponentModel;
using DevExpress.Utils.Design;
using DevExpress.XtraPrinting.Native;
using DevExpress.Utils;

namespace DevExpress.XtraPrinting {
	/// <summary>
	/// Contains the export options related to XLS.
	/// </summary>
	[DXDisplayName(typeof(ResFinder), "PropertyNamesRes", "DevExpress.XtraPrinting.XlsExportOptions")]
	public class XlsExportOptions : ExportOptionsBase {
		private bool useNativeFormat = true;
		private bool exportHyperlinks = true;
		private bool showGridLines;
		/// <summary>
		/// The initializer does not pass through ValidSheetName, and no constructor sets the sheet
		/// name, so new instances start with this value.
		/// </summary>
		private string sheetName = DefaultSheetName;
		private bool ignore256ColumnsLimit;
		private bool ignore65536RowsLimit;

		/// <summary>
		/// Every occurrence of each of these strings is removed from a sheet name, not only the
		/// first.
		/// </summary>
		private static readonly string[] unvalideSymbols = new string[] { ":", "\\", "/", "?", "*", "[", "]" };
		private const string DefaultSheetName = "Sheet1";
		/// <summary>
		/// Longest sheet name kept, in characters; longer names are cut to this length.
		/// </summary>
		private static readonly byte validLength=31;
		/// <summary>
		/// Removes the listed characters first, then truncates, so the result holds up to 31
		/// allowed characters. For example, "Q1/Q2 [draft]" becomes "Q1Q2 draft", and a
		/// 40-character name keeps its first 31. A null name throws at the first Contains call.
		/// </summary>
		private static string ValidSheetName(string sheetName) {
			string name = sheetName;
			foreach(string symbol in unvalideSymbols) {
				if(name.Contains(symbol)) {
					name = name.Replace(symbol, string.Empty);
				}
			}
			if(name.Length > validLength) {
				name = name.Substring(0, validLength);
			}
			// Catches names that end up empty, including names made only of removed characters.
			// Those become "Sheet1".
			if(string.IsNullOrEmpty(name)) {
				return DefaultSheetName;
			}
			return name;
		}

		#region properties
		/// <summary>
		/// Gets or sets a value indicating whether the cells in the resulting XLS document should use the same formatting as the origin document.
		/// </summary>
		[
DXDisplayName(typeof(ResFinder), "PropertyNamesRes", "DevExpress.XtraPrinting.XlsExportOptions.UseNativeFormat"),
TypeConverter(typeof(BooleanTypeConverter)),
		DefaultValue(true),
		Description("Gets or sets a value indicating whether the cells in the resulting XLS document should use the same formatting as the origin document.")
		]
		public bool UseNativeFormat { 
			get { return useNativeFormat; }
			set { useNativeFormat = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether hyperlinks should be exported to XLS.
		/// </summary>	
		[
DXDisplayName(typeof(ResFinder), "PropertyNamesRes", "DevExpress.XtraPrinting.XlsExportOptions.ExportHyperlinks"), 
TypeConverter(typeof(BooleanTypeConverter)),
		DefaultValue(true),
		Description("Gets or sets a value indicating whether hyperlinks should be exported to XLS.")
		]
		public bool ExportHyperlinks { 
			get { return exportHyperlinks; }
			set { exportHyperlinks = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the grid lines should be visible in the resulting XLS file.
		/// </summary>	
		[
DXDisplayName(typeof(ResFinder), "PropertyNamesRes", "DevExpress.XtraPrinting.XlsExportOptions.ShowGridLines"), TypeConverter(typeof(BooleanTypeConverter)),
		DefaultValue(false),
		Description("Gets or sets a value indicating whether the grid lines should be visible in the resulting XLS file.")
		]
		public bool ShowGridLines {
			get { return showGridLines; }
			set { showGridLines = value; }
		}

		/// <summary>
		/// Gets or sets a name of the sheet in the created XLS file, to which a document is exported.
		/// </summary>
		[
DXDisplayName(typeof(ResFinder), "PropertyNamesRes", "DevExpress.XtraPrinting.XlsExportOptions.SheetName"), Localizable(true),
		DefaultValue(DefaultSheetName),
		Description("Gets or sets a name of the sheet in the created XLS file, to which a document is exported.")
		]
		public string SheetName {
			get { return sheetName; }
			// The getter can return something different from what was assigned, because the value
			// is cleaned first.
			set { sheetName = ValidSheetName(value); }
		}
		/// <summary>
		/// Gets or sets a value indicating whether to create an XLS file with more than 256 columns.
		/// </summary>
		[
DXDisplayName(typeof(ResFinder), "PropertyNamesRes", "DevExpress.XtraPrinting.XlsExportOptions.Ignore256ColumnsLimit"), TypeConverter(typeof(BooleanTypeConverter)),
		DefaultValue(false), 
		Description("Gets or sets a value indicating whether to create an XLS file with more than 256 columns.")
		]
		public bool Ignore256ColumnsLimit {
			get { return ignore256ColumnsLimit; }
			set { ignore256ColumnsLimit = value; }
		}
		/// <summary>
		/// Gets or sets a value indicating whether to create an XLS file with more than 65536 rows.
		/// </summary>
		[
DXDisplayName(typeof(ResFinder), "PropertyNamesRes", "DevExpress.XtraPrinting.XlsExportOptions.Ignore65536RowsLimit"),
DefaultValue(false), TypeConverter(typeof(BooleanTypeConverter)), 
		Description("Gets or sets a value indicating whether to create an XLS file with more than 65536 rows.")]
		public bool Ignore65536RowsLimit {
			get { return ignore65536RowsLimit; }
			set { ignore65536RowsLimit = value; }
		}
		#endregion
		/// <summary>
		/// Initializes a new instance of the <see cref="XlsExportOptions"/> class with the default settings.
		/// </summary>
		public XlsExportOptions() : this(true) { }
		/// <summary>
		/// Initializes a new instance of the <see cref="XlsExportOptions"/> class with the specified settings.
		/// </summary>
		/// <param name="useNativeFormat">Specifies whether the cells in the resulting XLS document should use the same formatting as the origin document.</param>
		public XlsExportOptions(bool useNativeFormat) {
			this.useNativeFormat = useNativeFormat;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="XlsExportOptions"/> class with the specified settings.
		/// </summary>
		/// <param name="useNativeFormat">Specifies whether the cells in the resulting XLS document should use the same formatting as the origin document.</param>
		/// <param name="showGridLines">Specifies whether the grid lines should be visible in the resulting XLS file.</param>
		public XlsExportOptions(bool useNativeFormat, bool showGridLines) {
			this.useNativeFormat = useNativeFormat;
			this.showGridLines = showGridLines;
			// This repeats the field initializer, so this overload leaves hyperlinks on, as does
			// the one-argument constructor.
			this.exportHyperlinks = true;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="XlsExportOptions"/> class with the specified settings.
		/// </summary>
		/// <param name="useNativeFormat">Specifies whether the cells in the resulting XLS document should use the same formatting as the origin document.</param>
		/// <param name="showGridLines">Specifies whether the grid lines should be visible in the resulting XLS file.</param>
		/// <param name="exportHyperlinks">Specifies whether hyperlinks should be exported to XLS file.</param>
		public XlsExportOptions(bool useNativeFormat, bool showGridLines, bool exportHyperlinks) {
			this.useNativeFormat = useNativeFormat;
			this.showGridLines = showGridLines;
			this.exportHyperlinks = exportHyperlinks;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="XlsExportOptions"/> class with the specified settings.
		/// </summary>
		/// <param name="useNativeFormat">Specifies whether the cells in the resulting XLS document should use the same formatting as the origin document.</param>
		/// <param name="showGridLines">Specifies whether the grid lines should be visible in the resulting XLS file.</param>
		/// <param name="exportHyperlinks">Specifies whether hyperlinks should be exported to XLS file.</param>
		/// <param name="ignore256ColumnsLimit">Specifies whether to create an XLS file with more than 256 columns.</param>
		/// <param name="ignore65536RowsLimit">Specifies whether to create an XLS file with more than 65536 rows.</param>
		public XlsExportOptions(bool useNativeFormat, bool showGridLines, bool exportHyperlinks, bool ignore256ColumnsLimit, bool ignore65536RowsLimit) {
			this.useNativeFormat = useNativeFormat;
			this.showGridLines = showGridLines;
			this.exportHyperlinks = exportHyperlinks;
			this.ignore256ColumnsLimit = ignore256ColumnsLimit;
			this.ignore65536RowsLimit = ignore65536RowsLimit;
		}
		#region ICloneable Members

		private XlsExportOptions(XlsExportOptions source) : base(source) {
		}
		/// <summary>
		/// Creates a copy of the XlsExportOptions object.
		/// </summary>
		/// <returns>A clone of the XlsExportOptions object.</returns>
		protected internal override ExportOptionsBase CloneOptions() {
			return new XlsExportOptions(this);
		}
		/// <summary>
		/// Duplicates an XlsExportOptions object.
		/// </summary>
		/// <param name="source">The XlsExportOptions object to be cloned.</param>
		public override void Assign(ExportOptionsBase source) {
			// A source of another ExportOptionsBase type throws InvalidCastException here. A null
			// source passes the cast and fails on the next line.
			XlsExportOptions opt = (XlsExportOptions)source;
			this.useNativeFormat = opt.UseNativeFormat;
			this.showGridLines = opt.ShowGridLines;
			this.exportHyperlinks = opt.ExportHyperlinks;
			// Cleaning again gives the same result for a name that was already cleaned, so a valid
			// sheet name copies unchanged.
			this.sheetName = ValidSheetName(opt.SheetName);
			this.ignore256ColumnsLimit = opt.Ignore256ColumnsLimit;
			this.ignore65536RowsLimit = opt.Ignore65536RowsLimit;
		}
		#endregion
	}
}
