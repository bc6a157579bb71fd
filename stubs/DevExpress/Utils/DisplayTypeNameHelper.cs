// Stand-in for DevExpress.XtraPrinting.Native.DisplayTypeNameHelper (DevExpress XtraPrinting
// library): the name a type is shown with.
using System;
using System.ComponentModel;

namespace DevExpress.XtraPrinting.Native {
	/// <summary>
	/// Gives types their display names.
	/// </summary>
	public static class DisplayTypeNameHelper {
		/// <summary>
		/// Gets the display name of a type: that of its DisplayNameAttribute, else its name.
		/// </summary>
		/// <param name="type">The type to name.</param>
		/// <returns>The type's display name.</returns>
		public static string GetDisplayTypeName(Type type) {
			DisplayNameAttribute attribute = (DisplayNameAttribute)Attribute.GetCustomAttribute(type, typeof(DisplayNameAttribute));
			return attribute != null ? attribute.DisplayName : type.Name;
		}
	}
}
