// Stands in for the Windows Installer automation (COM) type library WindowsInstaller: its enums,
// with the members and numbers that the callers use.
namespace WindowsInstaller
{
    public enum MsiOpenDatabaseMode
    {
        msiOpenDatabaseModeReadOnly = 0,
        msiOpenDatabaseModeTransact = 1
    }

    public enum MsiColumnInfo
    {
        msiColumnInfoNames = 0,
        msiColumnInfoTypes = 1
    }

    public enum MsiViewModify
    {
        msiViewModifySeek = -1,
        msiViewModifyRefresh = 0,
        msiViewModifyInsert = 1,
        msiViewModifyUpdate = 2,
        msiViewModifyAssign = 3,
        msiViewModifyReplace = 4,
        msiViewModifyMerge = 5,
        msiViewModifyDelete = 6,
        msiViewModifyInsertTemporary = 7,
        msiViewModifyValidate = 8,
        msiViewModifyValidateNew = 9,
        msiViewModifyValidateField = 10,
        msiViewModifyValidateDelete = 11
    }

    public enum MsiReadStream
    {
        msiReadStreamBytes = 1
    }

    /// <summary>
    /// The library's MsiUILevel also has other levels, such as full and reduced UI, which cannot be
    /// named through this stub.
    /// </summary>
    public enum MsiUILevel
    {
        msiUILevelNone = 2,
        msiUILevelBasic = 3,
        msiUILevelHideCancel = 32
    }

    public enum MsiCostTree
    {
        msiCostTreeSelfOnly = 0
    }

    public enum MsiInstallState
    {
        msiInstallStateLocal = 3
    }
}
