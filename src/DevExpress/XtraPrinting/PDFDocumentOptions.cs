using System;
using System.Collections.Generic;
using System.ComponentModel;
using DevExpress.XtraPrinting.Native;
using DevExpress.Utils;

namespace DevExpress.XtraPrinting {
	/// <summary>
	/// Represents options that allow setting document properties to the created PDF file.
	/// </summary>
	[TypeConverter(typeof(LocalizableObjectConverter))]
	[DXDisplayName(typeof(ResFinder), "PropertyNamesRes", "DevExpress.XtraPrinting.PdfDocumentOptions")]
	public class PdfDocumentOptions : ICloneable {
		#region Fields

		private string author = String.Empty;
		private string application = String.Empty;
		private string title = String.Empty;
		private string subject = String.Empty;
		private string keywords = String.Empty;
		private const string productName = "Developer Express Inc. XtraPrinting (tm)";
		public static readonly string Producer;
		#endregion

		/// <summary>
		/// Runs once, before Producer is first read, so Producer is fixed for the life of the
		/// process. If this throws, every later use of the type fails with a
		/// TypeInitializationException.
		/// </summary>
		static PdfDocumentOptions() {
			string version = AssemblyInfo.VersionProductNoSvnRevision;
			// Drops the last two characters of the version and adds a "v" prefix. A 7-character
			// version keeps 5 characters and becomes 6 long. A version shorter than 2 characters
			// makes Remove throw.
			version = "v" + version.Remove(version.Length - 2, 2);
			Producer = productName + " " + version;
		}

		///<summary>
		/// Gets or sets the name to be added as an Author property of the resulting PDF file.
		///</summary>
		[
 DXDisplayName(typeof(ResFinder), "PropertyNamesRes", "DevExpress.XtraPrinting.PdfDocumentOptions.Author"), Localizable(true), DefaultValue(""),
		Description("Gets or sets the name to be added as an Author property of the resulting PDF file.")
		]
		public string Author {
			// Setters store null as given; nothing turns it into an empty string.
			get { return author; }
			set { author = value; }
		}
		///<summary>
		/// Gets or sets the name to be added as an Application property of the resulting PDF file.
		///</summary>
		[
 Localizable(true),DXDisplayName(typeof(ResFinder), "PropertyNamesRes", "DevExpress.XtraPrinting.PdfDocumentOptions.Application"), 
		DefaultValue(""),
		Description("Gets or sets the name to be added as an Application property of the resulting PDF file.")
		]
		public string Application {
			get { return application; }
			set { application = value; }
		}
		///<summary>
		/// Gets or sets the name to be added as a Title property of the resulting PDF file.
		///</summary>
		[
 DXDisplayName(typeof(ResFinder), "PropertyNamesRes", "DevExpress.XtraPrinting.PdfDocumentOptions.Title"),DefaultValue(""), Localizable(true),
  Description("Gets or sets the name to be added as a Title property of the resulting PDF file.")]
		public string Title {
			get { return title; }
			set { title = value; }
		}
		///<summary>
		/// Gets or sets the name to be added as a Subject property of the resulting PDF file.
		///</summary>
		[
 DefaultValue(""), DXDisplayName(typeof(ResFinder), "PropertyNamesRes", "DevExpress.XtraPrinting.PdfDocumentOptions.Subject"), Localizable(true),
Description("Gets or sets the name to be added as a Subject property of the resulting PDF file.")
		]
		public string Subject {
			get { return subject; }
			set { subject = value; }
		}
		///<summary>
		/// Gets or sets the name to be added as a Keywords property of the resulting PDF file.
		///</summary>
		[
 DefaultValue(""), DXDisplayName(typeof(ResFinder), "PropertyNamesRes", "DevExpress.XtraPrinting.PdfDocumentOptions.Keywords"), Localizable(true),
	Description("Gets or sets the name to be added as a Keywords property of the resulting PDF file.")
		]
		public string Keywords {
			get { return keywords; }
			set { keywords = value; }
		}

		#region ICloneable Members

		/// <summary>
		/// Duplicates a PdfDocumentOptions object.
		/// </summary>
		/// <param name="documentOptions">The PdfDocumentOptions object to be cloned.</param>
		public void Assign(PdfDocumentOptions documentOptions) {
			// Checked before any field is written, so a failed call leaves this object unchanged.
			if(documentOptions==null) {
				throw new ArgumentNullException("documentOptions");
			}
			// Only the five instance fields are copied. Producer is static and shared by every
			// instance.
			author = documentOptions.author;
			application = documentOptions.application;
			title = documentOptions.title;
			subject = documentOptions.subject;
			keywords = documentOptions.keywords;
		}
		/// <summary>
		/// Creates a copy of a PdfDocumentOptions object.
		/// </summary>
		/// <returns>A clone of the PdfDocumentOptions object.</returns>
		public object Clone() {
			// Clone depends on Assign, so a field added to this class but not to Assign is lost in
			// copies.
			PdfDocumentOptions documentOptions = new PdfDocumentOptions();
			documentOptions.Assign(this);
			return documentOptions;
		}

		#endregion
	}
}
