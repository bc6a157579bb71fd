// Stand-in for DevExpress.Utils.DXDisplayNameAttribute (DevExpress Utils library): a display name
// looked up by key in a resource file. Those resource files are not in this project.
using System;
using System.ComponentModel;

namespace DevExpress.Utils {
	/// <summary>
	/// Names a class or property for display. The resource file is not here, so the display name
	/// is the last dot-separated part of the key: "DevExpress.XtraPrinting.XlsExportOptions" gives
	/// "XlsExportOptions".
	/// </summary>
	public class DXDisplayNameAttribute : DisplayNameAttribute {
		/// <summary>
		/// Initializes a new instance of the <see cref="DXDisplayNameAttribute"/> class.
		/// </summary>
		/// <param name="resourceFinder">A type in the assembly and namespace of the resource file.</param>
		/// <param name="resourceFile">The resource file's name.</param>
		/// <param name="name">The key of the display name.</param>
		public DXDisplayNameAttribute(Type resourceFinder, string resourceFile, string name)
			: base(name.Substring(name.LastIndexOf('.') + 1)) {
		}
	}
}
