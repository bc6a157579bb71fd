/*
 * xUnit tests of the XtraPrinting export options: how SheetName cleans a name and what it falls
 * back to, copying through Assign and CloneOptions, what Assign rejects, cloning PDF options, the
 * Producer text and the converter's display string.
 */
using System;
using System.ComponentModel;
using DevExpress.XtraPrinting;
using Xunit;

namespace torneTec.SetupGen.Tests.DevExpress
{
    public class XtraPrintingTests
    {
        private class OtherOptions : ExportOptionsBase
        {
            /// <summary>
            /// Returning itself is enough here; the class only gives Assign an ExportOptionsBase
            /// that is not an XlsExportOptions.
            /// </summary>
            protected override ExportOptionsBase CloneOptions() { return this; }
        }

        private class Owner
        {
            public PdfDocumentOptions Pdf { get; set; }
        }

        private class Context : ITypeDescriptorContext
        {
            public PropertyDescriptor PropertyDescriptor { get; set; }
            public IContainer Container => null;
            /// <summary>
            /// Instance can stay null, since the converter test needs only PropertyDescriptor.
            /// </summary>
            public object Instance => null;
            public object GetService(Type serviceType) => null;
            public void OnComponentChanged() { }
            public bool OnComponentChanging() => true;
        }

        /// <summary>
        /// Anonymous objects of one shape compare member by member, so one Assert.Equal checks all
        /// six settings at once.
        /// </summary>
        private static object State(XlsExportOptions o) => new { o.SheetName, o.UseNativeFormat, o.ShowGridLines,
            o.ExportHyperlinks, o.Ignore256ColumnsLimit, o.Ignore65536RowsLimit };

        [Fact]
        public void XlsOptions_CleanSheetName_AndCopyThroughCloneAndAssign()
        {
            XlsExportOptions source = new XlsExportOptions(false, true, false, true, true);
            source.SheetName = "a:b\\c/d?e*f[g]h" + new string('x', 30);
            // Traced: the 15-character prefix loses its 7 characters : \ / ? * [ ], leaving
            // abcdefgh plus 30 x's, 38 characters, which are cut to 31, so 8 letters and 23 x's;
            // cutting first would have left only 16 x's.
            Assert.Equal("abcdefgh" + new string('x', 23), source.SheetName);
            XlsExportOptions assigned = new XlsExportOptions();
            assigned.Assign(source);
            Assert.Equal(State(source), State(assigned));
            Assert.Equal(State(source), State((XlsExportOptions)source.CloneOptions()));
        }

        [Fact]
        public void XlsOptions_SheetNameCleanedToEmpty_BecomesSheet1()
        {
            XlsExportOptions options = new XlsExportOptions { SheetName = "Data" };
            // Starting from "Data" shows that a name cleaned to nothing becomes "Sheet1" instead
            // of keeping the earlier value.
            options.SheetName = ":\\/?*[]";
            Assert.Equal("Sheet1", options.SheetName);
        }

        [Fact]
        public void XlsOptions_AssignForeignOptions_Throws()
        {
            // Assign casts its argument to the Xls type, so other options fail with
            // InvalidCastException.
            Assert.Throws<InvalidCastException>(() => new XlsExportOptions().Assign(new OtherOptions()));
        }

        [Fact]
        public void PdfOptions_CloneCopiesProperties_ProducerShowsVersion()
        {
            PdfDocumentOptions options = new PdfDocumentOptions { Author = "A", Application = "B", Title = "C", Subject = "D", Keywords = "E" };
            PdfDocumentOptions clone = (PdfDocumentOptions)options.Clone();
            Assert.NotSame(options, clone);
            Assert.Equal(new[] { "A", "B", "C", "D", "E" }, new[] { clone.Author, clone.Application, clone.Title, clone.Subject, clone.Keywords });
            // Version.ToString(3) gives major.minor.build, so the fourth part of the assembly
            // version must not appear in Producer.
            Assert.EndsWith(" (tm) v" + typeof(ExportOptionsBase).Assembly.GetName().Version.ToString(3), PdfDocumentOptions.Producer);
        }

        [Fact]
        public void PdfOptions_AssignNull_Throws()
        {
            ArgumentNullException e = Assert.Throws<ArgumentNullException>(() => new PdfDocumentOptions().Assign(null));
            // The exception must name the parameter "documentOptions".
            Assert.Equal("documentOptions", e.ParamName);
        }

        [Fact]
        public void Converter_ShowsPropertyTypeDisplayName()
        {
            PropertyDescriptor property = TypeDescriptor.GetProperties(typeof(Owner))["Pdf"];
            Context context = new Context { PropertyDescriptor = property };
            Assert.Equal("(PdfDocumentOptions)", property.Converter.ConvertToString(context, new PdfDocumentOptions()));
        }
    }
}
