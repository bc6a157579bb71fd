// Shows the XtraPrinting options: copying, sheet name cleaning, the PDF producer and the
// converter's display string.
using System;
using System.ComponentModel;
using DevExpress.XtraPrinting;

namespace XtraPrintingExample {
	/// <summary>
	/// Owns an options property, as a control does.
	/// </summary>
	public class Exporter {
		/// <summary>
		/// Having the options as a property of an owner lets TypeDescriptor find a
		/// PropertyDescriptor for them, and through it the converter Main prints.
		/// </summary>
		public PdfDocumentOptions PdfOptions { get; set; }
	}

	/// <summary>
	/// The context a property grid gives a converter: the object and its property.
	/// </summary>
	public class PropertyContext : ITypeDescriptorContext {
		public PropertyContext(object instance, PropertyDescriptor property) {
			Instance = instance;
			PropertyDescriptor = property;
		}
		/// <summary>
		/// No container and no services are offered, and OnComponentChanging always allows the
		/// change, so a converter sees only Instance and PropertyDescriptor.
		/// </summary>
		public IContainer Container { get { return null; } }
		public object Instance { get; private set; }
		public PropertyDescriptor PropertyDescriptor { get; private set; }
		public bool OnComponentChanging() { return true; }
		public void OnComponentChanged() { }
		public object GetService(Type serviceType) { return null; }
	}

	public static class Program {
		private static void Print(string label, XlsExportOptions o) {
			Console.WriteLine("{0}: SheetName=\"{1}\" UseNativeFormat={2} ShowGridLines={3} ExportHyperlinks={4} Ignore256ColumnsLimit={5} Ignore65536RowsLimit={6}",
				label, o.SheetName, o.UseNativeFormat, o.ShowGridLines, o.ExportHyperlinks, o.Ignore256ColumnsLimit, o.Ignore65536RowsLimit);
		}

		public static void Main() {
			// Print shows which flags these five constructor arguments end up setting.
			XlsExportOptions xls = new XlsExportOptions(false, true, false, true, true);
			// The name holds the characters : \ / ? * [ ] and is longer than 31 characters; as the
			// tests show, SheetName removes those characters first and only then cuts the rest to
			// 31.
			string name = "Q1/Q2 [draft]: costs*? \\ north and south regions";
			xls.SheetName = name;
			Console.WriteLine("SheetName set to \"{0}\"", name);
			Print("original", xls);
			Print("CloneOptions", (XlsExportOptions)xls.CloneOptions());
			XlsExportOptions assigned = new XlsExportOptions();
			// Printing the defaults first makes visible which values Assign copies over.
			Print("new", assigned);
			assigned.Assign(xls);
			Print("Assign", assigned);

			PdfDocumentOptions pdf = new PdfDocumentOptions();
			pdf.Author = "J. Smith";
			pdf.Title = "Quarterly report";
			// Clone gives a separate object with the same properties, so "same object" prints
			// False.
			PdfDocumentOptions clone = (PdfDocumentOptions)pdf.Clone();
			Console.WriteLine("PdfDocumentOptions Clone: Author=\"{0}\" Title=\"{1}\" same object={2}", clone.Author, clone.Title, ReferenceEquals(pdf, clone));
			// Producer ends with " (tm) v" and the library assembly's version in three parts.
			Console.WriteLine("Producer: {0}", PdfDocumentOptions.Producer);

			Exporter exporter = new Exporter { PdfOptions = pdf };
			PropertyDescriptor property = TypeDescriptor.GetProperties(exporter)["PdfOptions"];
			// For PdfDocumentOptions the tests expect this converter to show the type name in
			// parentheses, "(PdfDocumentOptions)".
			TypeConverter converter = property.Converter;
			Console.WriteLine("{0} shows PdfOptions as {1}", converter.GetType().Name,
				converter.ConvertToString(new PropertyContext(exporter, property), pdf));
		}
	}
}
