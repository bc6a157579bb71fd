// Stand-in for AssemblyInfo (DevExpress libraries): the product version the PDF producer name shows.
namespace DevExpress.Utils {
	/// <summary>
	/// Version strings of this assembly.
	/// </summary>
	public static class AssemblyInfo {
		/// <summary>
		/// This assembly's version with the revision (the source control revision) set to 0, as
		/// "Major.Minor.Build.0".
		/// </summary>
		public static string VersionProductNoSvnRevision {
			get {
				System.Version version = typeof(AssemblyInfo).Assembly.GetName().Version;
				return new System.Version(version.Major, version.Minor, version.Build, 0).ToString();
			}
		}
	}
}
