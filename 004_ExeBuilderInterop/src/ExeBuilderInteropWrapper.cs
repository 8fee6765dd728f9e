/*
 * Declares data-only structs, nested in one wrapper class, that have no methods or behaviour of
 * their own. SelfExtractExeInfo is the root value: it holds its own integer and string options
 * plus one instance of each other struct except FileToPackInfo, which is reached through the array
 * in FilesToPackageInfo.
 */
namespace ExeBuilderInterop
{
    public class ExeBuilderInteropWrapper
    {
        public struct ExecuteAccountInfo
        {
            public string sExecuteUserDomain;
            public string sExecuteUserName;
            public string sExecuteUserPassword;
        }

        public struct FilesToPackageInfo
        {
            /// <summary>
            /// This array is a reference inside a value type, so copies of the enclosing struct
            /// share the same element storage, and it is null until assigned.
            /// </summary>
            public FileToPackInfo[] arrFilesToPackage;
        }

        public struct FileToPackInfo
        {
            public string sFileToPack;
            public int nRegister;
        }

        public struct OutputExeInfo
        {
            public string sIconPath;
            public string sDestinationFolder;
            public string sDestinationFileName;
        }

        public struct SelfExtractExeInfo
        {
            /// <summary>
            /// These options are stored as int rather than bool, so any integer value can be
            /// assigned to them.
            /// </summary>
            public int nWriteErrorsToEventLog;
            public int nWriteExitCodeToEventLog;
            public int nAbortIfAltCredentialsNotSet;
            public int nShowTrayIcon;
            public int nUseNTFSPermissions;
            public int nUseEFS;
            public int nConsoleVersion;
            public int nForceComRegister;
            public string sDescription;
            /// <summary>
            /// The nested structs are embedded by value, so default(SelfExtractExeInfo) already
            /// contains every sub-struct with null strings and zero numbers.
            /// </summary>
            public FilesToPackageInfo FilesToPackage;
            public ShelledProcessInfo ShelledProcess;
            public ExecuteAccountInfo ExecuteAccount;
            public VersionInfo Version;
            public OutputExeInfo OutputExe;
            public UnpackPathInfo UnpackPath;
            public TrayIconInfo TrayIcon;
        }

        public struct ShelledProcessInfo
        {
            public string sShelledProcess;
            public string sShelledProcessCommandLine;
        }

        public struct TrayIconInfo
        {
            public string sTrayIconPath;
            public string sTrayIconToolTip;
        }

        public struct UnpackPathInfo
        {
            public string sUnpackPath;
            public string sProtectedFolder;
        }

        public struct VersionInfo
        {
            public int nFileVersionMS;
            public int nFileVersionLS;
            /// <summary>
            /// These two fields are long while the other numeric fields here are int.
            /// </summary>
            public long nCodePage;
            public long nLanguage;
            public string sComments;
            public string sCompanyName;
            public string sFileDescription;
            public string sFileVersion;
            public string sInternalName;
            public string sLegalCopyright;
            public string sLegalTrademarks;
            public string sOriginalName;
            public string sProductName;
            public string sProductVersion;
        }

    }
}
