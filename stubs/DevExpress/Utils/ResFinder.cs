// Stand-in for DevExpress.XtraPrinting.ResFinder (DevExpress XtraPrinting library): the type that
// locates the library's resource files for DXDisplayNameAttribute.
namespace DevExpress.XtraPrinting {
	/// <summary>
	/// Marks the assembly and namespace of the XtraPrinting resource files.
	/// </summary>
	public class ResFinder {
	}
}
