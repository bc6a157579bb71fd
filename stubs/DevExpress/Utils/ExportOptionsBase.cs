// Stand-in for DevExpress.XtraPrinting.ExportOptionsBase (DevExpress XtraPrinting library): the
// base class of the export options, copied through Assign and cloned through CloneOptions.
namespace DevExpress.XtraPrinting {
	/// <summary>
	/// The base class of the export options.
	/// </summary>
	public abstract class ExportOptionsBase {
		/// <summary>
		/// Initializes a new instance of the <see cref="ExportOptionsBase"/> class.
		/// </summary>
		protected ExportOptionsBase() {
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="ExportOptionsBase"/> class as a copy of
		/// another, through <see cref="Assign"/>.
		/// </summary>
		/// <param name="source">The options to copy.</param>
		protected ExportOptionsBase(ExportOptionsBase source) {
			Assign(source);
		}
		/// <summary>
		/// Copies the settings of another options object. This base class holds none.
		/// </summary>
		/// <param name="source">The options to copy.</param>
		public virtual void Assign(ExportOptionsBase source) {
		}
		/// <summary>
		/// Creates a copy of the options object.
		/// </summary>
		/// <returns>The copy.</returns>
		protected internal abstract ExportOptionsBase CloneOptions();
	}
}
