// Stand-in for DevExpress.Utils.Design.BooleanTypeConverter (DevExpress Utils library): the type
// converter of the bool option properties.
using System.ComponentModel;

namespace DevExpress.Utils.Design {
	/// <summary>
	/// Converts bool values to and from strings.
	/// </summary>
	public class BooleanTypeConverter : BooleanConverter {
	}
}
