// Stands in for the Windows Installer automation (COM) type library WindowsInstaller: the Installer
// object, the root of the others.
namespace WindowsInstaller
{
    public class Installer
    {
        /// <summary>
        /// Kept only: the stand-in shows no user interface at any level.
        /// </summary>
        public MsiUILevel UILevel { get; set; }

        public Database OpenDatabase(string DatabasePath, MsiOpenDatabaseMode OpenMode)
        {
            return new Database(DatabasePath, OpenMode);
        }

        /// <summary>
        /// Opens the package read-only for a session that runs the costing actions.
        /// </summary>
        public Session OpenPackage(object PackagePath, int Options)
        {
            return new Session(OpenDatabase((string)PackagePath, MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly));
        }

        /// <summary>
        /// A record of Count null fields, e.g. the parameters of View.Execute.
        /// </summary>
        public Record CreateRecord(int Count)
        {
            return new Record(Native.Handle(Native.libmsi_record_new((uint)Count), System.IntPtr.Zero, "Installer.CreateRecord"));
        }
    }
}
