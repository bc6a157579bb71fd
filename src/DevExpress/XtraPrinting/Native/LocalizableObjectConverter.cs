using System;
using System.ComponentModel;
using System.Globalization;

namespace DevExpress.XtraPrinting.Native {
	public class LocalizableObjectConverter : ExpandableObjectConverter {
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
			return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
		}
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
			// The string shows the property type's display name in parentheses, whatever the value
			// is. Without a context with a PropertyDescriptor the base conversion is used.
			if(destinationType == typeof(string) && context != null && context.PropertyDescriptor != null)
				return string.Format("({0})", DisplayTypeNameHelper.GetDisplayTypeName(context.PropertyDescriptor.PropertyType));
			else return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
