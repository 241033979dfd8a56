/*
 * Loads a native engine library at run time, binds its exports to delegate fields and drives it
 * through option setup, database open, pattern import and key lookup, reporting results as the int
 * codes defined in TMIAErrorCode. TMIAEngineWrapper needs a fixed order: LoadDll resolves the
 * exports, Initial creates the option objects and opens or builds the database, and only then do
 * LookUp, ImportPattern and GetPatternVer have handles to pass. Uninitial closes the database and
 * destroys the options, and UnLoadDll frees the library. EngineVerController swaps engine files on
 * disk by renaming them with _NEW and _OLD suffixes, and WebClientExt adds a per-request timeout
 * to WebClient.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    #region AlmeZoIA
    /// <summary>
    /// Success is 1 and each error constant here is zero or negative, grouped by base so that each
    /// group counts down from its own base; for example TMIA_ERR_DB_BASE - 3 gives -103.
    /// </summary>
    public class TMIAErrorCode
    {
        public const int TMIA_SUCCESS = 1;
        public const int TMIA_ERROR = 0;

        // File Access Error
        public const int TMIA_ERR_COMM_BASE = 0;
        /// <summary>
        /// The common base is 0, the same value as TMIA_ERROR, so this group runs from -1 down to
        /// -12.
        /// </summary>
        public const int TMIA_ERR_COMM_INVALID_PARAM = (TMIA_ERR_COMM_BASE - 1);
        public const int TMIA_ERR_COMM_FILE_OPEN_FAILED = (TMIA_ERR_COMM_BASE - 2);
        public const int TMIA_ERR_COMM_UNKNOWN_EXCEPTION = (TMIA_ERR_COMM_BASE - 3);
        public const int TMIA_ERR_COMM_FILE_IO_FAILED = (TMIA_ERR_COMM_BASE - 4);
        public const int TMIA_ERR_COMM_FILE_DIR_NOT_EXIST = (TMIA_ERR_COMM_BASE - 5);
        public const int TMIA_ERR_COMM_FILE_CREATE_FAILED = (TMIA_ERR_COMM_BASE - 6);
        public const int TMIA_ERR_COMM_NOT_SUPPORTED = (TMIA_ERR_COMM_BASE - 7);
        public const int TMIA_ERR_COMM_LOCK_FAIL = (TMIA_ERR_COMM_BASE - 8);
        public const int TMIA_ERR_COMM_UNLOCK_FAIL = (TMIA_ERR_COMM_BASE - 9);
        public const int TMIA_ERR_COMM_INVALID_ENGINE_VERSION = (TMIA_ERR_COMM_BASE - 10);
        /// <summary>
        /// LookUp reacts to this code (-11) by enlarging its buffer to the size the engine reports
        /// and trying once more.
        /// </summary>
        public const int TMIA_ERR_COMM_BUFFER_TOO_SMALL = (TMIA_ERR_COMM_BASE - 11);
        public const int TMIA_ERR_COMM_INVALID_CONTENT = (TMIA_ERR_COMM_BASE - 12);

        // DB Error
        public const int TMIA_ERR_DB_BASE = -100;
        public const int TMIA_ERR_DB_REC_NOT_FOUND = (TMIA_ERR_DB_BASE - 1);
        public const int TMIA_ERR_DB_CORRUPTION = (TMIA_ERR_DB_BASE - 2);
        public const int TMIA_ERR_DB_IO_FAILED = (TMIA_ERR_DB_BASE - 3);
        public const int TMIA_ERR_DB_OTHER_ERROR = (TMIA_ERR_DB_BASE - 4);
        public const int TMIA_ERR_DB_INVALID_KEY_FORMAT = (TMIA_ERR_DB_BASE - 5);

        // Runtime Option Error
        public const int TMIA_ERR_OPTION_BASE = -200;
        public const int TMIA_ERR_OPTION_INVALID_NUMOFVERTOKEEP = (TMIA_ERR_OPTION_BASE - 1);

        // Pattern Error
        public const int TMIA_ERR_PTN_BASE = -300;
        public const int TMIA_ERR_PTN_INVALID_VERSION = (TMIA_ERR_PTN_BASE - 1);
        public const int TMIA_ERR_PTN_CORRUPTION = (TMIA_ERR_PTN_BASE - 2);
        public const int TMIA_ERR_PTN_NO_VALID_PATTERN = (TMIA_ERR_PTN_BASE - 3);
        public const int TMIA_ERR_PTN_NO_NEED_UPDATE = (TMIA_ERR_PTN_BASE - 4);

        // Macro
        public static bool TMIA_IS_SUCCESS(int iCode)
        {
            // Any value of 1 or above counts as success here, but Initial, LookUp and the version
            // methods compare against TMIA_SUCCESS exactly and do not call this helper.
            return (iCode >= TMIA_SUCCESS);
        }

        // Macro
        public static bool TMIA_IS_ERROR(int iCode)
        {
            // Zero and every negative value count as errors, so for any int exactly one of the two
            // helpers returns true.
            return (iCode <= TMIA_ERROR);
        }
    };


    /// <summary>
    /// Holds a three-part version; all parts start at 0 and are only overwritten by GetEngineVer or
    /// GetPatternVer when the engine call returns TMIA_SUCCESS.
    /// </summary>
    public class TMIAVer
    {
        private UInt32 ui32Major;
        private UInt32 ui32Minor;
        private UInt32 ui32BuildNo;

        public TMIAVer()
        {
            ui32Major = 0;
            ui32Minor = 0;
            ui32BuildNo = 0;
        }

        public UInt32 Major
        {
            get { return ui32Major; }
            set { ui32Major = value; }
        }

        public UInt32 Minor
        {
            get { return ui32Minor; }
            set { ui32Minor = value; }
        }

        public UInt32 Build
        {
            get { return ui32BuildNo; }
            set { ui32BuildNo = value; }
        }
    };

    /// <summary>
    /// Owns the library handle, the delegates bound to its exports, the option and database handles
    /// created by Initial, and one JSON buffer that LookUp reuses from call to call.
    /// </summary>
    public class TMIAEngineWrapper
    {
        /// <summary>Log levels the engine passes to the log callbacks.</summary>
        public enum enLOG_LEVEL { enLOG_LEVEL_VERBOSE = 0, enLOG_LEVEL_INFO, enLOG_LEVEL_WARNING, enLOG_LEVEL_ERROR, enLOG_LEVEL_CRITICAL }

        /// <summary>Results of ImportPattern() and LookUp(), in TMIAErrorCode numbering.</summary>
        public enum enErrCode
        {
            /// <summary>
            /// The values equal TMIAErrorCode ints, so a returned code can be cast straight to this
            /// enum: 1, -101, -105 and -304.
            /// </summary>
            TMIA_ER_SUCC = TMIAErrorCode.TMIA_SUCCESS,
            TMIA_W_NO_RESULT = TMIAErrorCode.TMIA_ERR_DB_REC_NOT_FOUND,
            TMIA_ER_INVALID_DATA = TMIAErrorCode.TMIA_ERR_DB_INVALID_KEY_FORMAT,
            TMIaErrPtnEngMismatched = TMIAErrorCode.TMIA_ERR_PTN_NO_NEED_UPDATE,
        }

        #region WindowsAPI

        /// <summary>
        /// SetLastError = true is what makes Marshal.GetLastWin32Error in LoadDll and UnLoadDll
        /// report the failure of these calls.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string libname);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool FreeLibrary(IntPtr hModule);
        /// <summary>
        /// GetProcAddress takes a narrow export name, hence the Ansi marshalling here.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        #endregion

        /// <summary>
        /// Each delegate stays null until LoadDll binds it, so calling Initial, LookUp or the other
        /// engine methods before a successful LoadDll throws NullReferenceException.
        /// </summary>
        public fnType_TMIA_createCnCDBOpenOptions fn_CreateCnCDBOpenOptions;
        public fnType_TMIA_destroyCnCDBOpenOptions fn_DestroyCnCDBOpenOptions;
        public fnType_TMIA_createCnCDBImportOptions fn_CreateCnCDBImportOptions;
        public fnType_TMIA_setCnCDBImportOptionsNumOfVerToKeep fn_SetCnCDBImportOptionsNumOfVerToKeep;
        public fnType_TMIA_destroyCnCDBImportOptions fn_DestroyCnCDBImportOptions;
        public fnType_TMIA_createCnCDBLookupOptions fn_CreateCnCDBLookupOptions;
        public fnType_TMIA_destroyCnCDBLookupOptions fn_DestroyCnCDBLookupOptions;
        public fnType_TMIA_initialCnCDBPtn fn_InitialCnCDBPtn;
        public fnType_TMIA_openCnCDB fn_OpenCnCDB;
        public fnType_TMIA_closeCnCDB fn_CloseCnCDB;
        public fnType_TMIA_importCnCDB fn_ImportCnCDB;
        public fnType_TMIA_lookupCnCDB fn_LookupCnCDB;
        public fnType_TMIA_getCnCDBPtnVersion fn_GetCnCDBPtnVersion;
        public fnType_TMIA_getEngineVersion fn_GetEngineVersion;
        public fnType_TMIA_initLog fn_TMIA_InitLog;
        public fnType_TMIA_enableLog fn_TMIA_EnableLog;

        // Unit Initialize
        public void Uninitial()
        {
            // Closes the database before destroying the option objects; each step is skipped when
            // its delegate is null or its handle is still Zero, so this can run after a partial
            // Initial. The library itself stays loaded.
            IsInitialed = false;
            if ((fn_CloseCnCDB != null) && (m_CnCDBPtr != System.IntPtr.Zero))
                fn_CloseCnCDB(m_CnCDBPtr);

            if ((fn_DestroyCnCDBOpenOptions != null) && (m_CnCDBOpenOptions != System.IntPtr.Zero))
                fn_DestroyCnCDBOpenOptions(m_CnCDBOpenOptions);

            if ((fn_DestroyCnCDBImportOptions != null) && (m_CnCDBImportOptions != System.IntPtr.Zero))
                fn_DestroyCnCDBImportOptions(m_CnCDBImportOptions);

            if ((fn_DestroyCnCDBLookupOptions != null) && (m_CnCDBLookupOptions != System.IntPtr.Zero))
                fn_DestroyCnCDBLookupOptions(m_CnCDBLookupOptions);
        }

        /// <summary>
        /// Passes the key with its length plus one for the terminator and the buffer capacity as
        /// the limit; Returnsize receives the size the engine needs.
        /// </summary>
        public int LookUp(string strKey,int iType, ref string strJSON)
        {
            int ret = 0;
            uint Returnsize = 0;
            // Clearing Length, dropping Capacity to 0 and raising it again trims the builder back
            // to the current default size before every lookup.
            m_sbJSON.Length = 0;
            m_sbJSON.Capacity = 0;
            m_sbJSON.Capacity = (int)m_DefaultBufferSize;
            ret = fn_LookupCnCDB(m_CnCDBPtr, m_CnCDBLookupOptions, iType, strKey, (uint)(strKey.Length + 1), m_sbJSON, (uint)m_sbJSON.Capacity, ref Returnsize);
            if (ret == TMIAErrorCode.TMIA_SUCCESS)
            {
                strJSON = m_sbJSON.ToString();
            }
            else if ((ret == TMIAErrorCode.TMIA_ERR_COMM_BUFFER_TOO_SMALL) && (Returnsize > m_DefaultBufferSize))
            {
                // Only when the engine reports the buffer too small and asks for more than the
                // current default: the default is raised for good, so later lookups start at the
                // larger size. Example: default 4096, engine asks for 10000, so the buffer becomes
                // 10000 and stays there.
                m_DefaultBufferSize = Returnsize;
                m_sbJSON.Length = 0;
                m_sbJSON.Capacity = 0;
                m_sbJSON = new StringBuilder((int)Returnsize);
                // The second call is the only retry; if it fails again its code is returned and
                // strJSON is left untouched.
                ret = fn_LookupCnCDB(m_CnCDBPtr, m_CnCDBLookupOptions, iType, strKey, (uint)(strKey.Length + 1), m_sbJSON, (uint)(m_sbJSON.Capacity), ref Returnsize);
                if (ret == TMIAErrorCode.TMIA_SUCCESS)
                    strJSON = m_sbJSON.ToString();
            }
            // strJSON changes only on TMIA_SUCCESS, otherwise the caller's value stays as it was.
            return ret;
        }

        public bool IsLoaded
        {
            get { return m_bIsLoaded; }
            set { m_bIsLoaded = value; }
        }

        public bool IsInitialed
        {
            get { return m_bIsInitialed; }
            set { m_bIsInitialed = value; }
        }

        /// <summary>
        /// m_hDLL is Zero whenever no library is loaded; the CnCDB handles are Zero until Initial
        /// creates them.
        /// </summary>
        IntPtr m_hDLL;
        string m_strDLLFileName;
        bool m_bIsLoaded;
        bool m_bIsInitialed;
        IntPtr m_CnCDBOpenOptions;
        IntPtr m_CnCDBImportOptions;
        IntPtr m_CnCDBLookupOptions;
        IntPtr m_CnCDBPtr;
        /// <summary>
        /// Starts at 4096 and is only ever raised, by LookUp.
        /// </summary>
        UInt32 m_DefaultBufferSize;
        StringBuilder m_sbJSON;
        string m_strPtnDir;
        string m_strDBDir;
        /// <summary>
        /// Holding the callbacks in fields keeps these delegates reachable for as long as this
        /// object is, while the engine may still call them after Initial.
        /// </summary>
        fnType_CB_TMIA_LOG_FUNC m_FUN_LOG_CB;
        fnType_CB_TMIA_LOG_CHECK m_FUN_LOG_CHECK_CB;

        /// <summary>
        /// Loads nothing and calls no engine code; the pattern directory is used by Initial and
        /// ImportPattern, the database directory by Initial.
        /// </summary>
        public TMIAEngineWrapper(fnType_CB_TMIA_LOG_FUNC fn_log, fnType_CB_TMIA_LOG_CHECK fn_logCheck, string strPtnDir, string strDBDir)
        {
            _CommonInit();
            SetCallBackFun(fn_log, fn_logCheck);
            m_strPtnDir = strPtnDir;
            m_strDBDir = strDBDir;
        }

        /// <summary>
        /// Resetting every handle to Zero and every delegate to null is what the null and Zero
        /// checks in Uninitial, UnLoadDll and GetFunPtr rely on.
        /// </summary>
        void _CommonInit()
        {
            m_DefaultBufferSize = 4096;
            m_hDLL = System.IntPtr.Zero;
            m_CnCDBOpenOptions = System.IntPtr.Zero;
            m_CnCDBImportOptions = System.IntPtr.Zero;
            m_CnCDBLookupOptions = System.IntPtr.Zero;
            m_CnCDBPtr = System.IntPtr.Zero;
            m_bIsLoaded = false;
            m_bIsInitialed = false;
            m_sbJSON = new StringBuilder((int)m_DefaultBufferSize);
            fn_CreateCnCDBOpenOptions = null;
            fn_DestroyCnCDBOpenOptions = null;
            fn_CreateCnCDBImportOptions = null;
            fn_SetCnCDBImportOptionsNumOfVerToKeep = null;
            fn_DestroyCnCDBImportOptions = null;
            fn_CreateCnCDBLookupOptions = null;
            fn_DestroyCnCDBLookupOptions = null;
            fn_InitialCnCDBPtn = null;
            fn_OpenCnCDB = null;
            fn_CloseCnCDB = null;
            fn_ImportCnCDB = null;
            fn_LookupCnCDB = null;
            fn_GetCnCDBPtnVersion = null;
            fn_GetEngineVersion = null;
            fn_TMIA_InitLog = null;
            fn_TMIA_EnableLog = null;
        }

        public int ImportPattern()
        {
            // Needs the database and import options from Initial; the engine's code is returned
            // unchanged.
            return fn_ImportCnCDB(m_CnCDBPtr, m_CnCDBImportOptions, m_strPtnDir);
        }


        /// <summary>
        /// ver must not be null; its fields are written only on TMIA_SUCCESS. This call needs no
        /// database handle, only a loaded library.
        /// </summary>
        public int GetEngineVer(ref TMIAVer ver)
        {

            uint TMIAVersion = 0;
            uint TMIAMinor = 0;
            uint TMIABuild = 0;
            int iCode = 0;
            iCode = this.fn_GetEngineVersion(ref TMIAVersion, ref TMIAMinor, ref TMIABuild);
            if (iCode == TMIAErrorCode.TMIA_SUCCESS)
            {
                ver.Major = TMIAVersion;
                ver.Minor = TMIAMinor;
                ver.Build = TMIABuild;
            }
            return iCode;
        }

        public int GetPatternVer(ref TMIAVer ver)
        {
            uint TMIAVersion = 0;
            uint TMIAMinor = 0;
            uint TMIABuild = 0;
            int iCode = 0;
            // Unlike GetEngineVer this passes the database handle, so Initial must have opened the
            // database first.
            iCode = this.fn_GetCnCDBPtnVersion(m_CnCDBPtr, ref TMIAVersion, ref TMIAMinor, ref TMIABuild);
            if (iCode == TMIAErrorCode.TMIA_SUCCESS)
            {
                ver.Major = TMIAVersion;
                ver.Minor = TMIAMinor;
                ver.Build = TMIABuild;
            }
            return iCode;
        }

        /// <summary>
        /// The callbacks are only handed to the engine by Initial and only when debug logging is
        /// enabled, so they must be set before Initial to have any effect.
        /// </summary>
        public void SetCallBackFun(fnType_CB_TMIA_LOG_FUNC logCallback, fnType_CB_TMIA_LOG_CHECK logCheckCallback)
        {
            m_FUN_LOG_CB = logCallback;
            m_FUN_LOG_CHECK_CB = logCheckCallback;
        }

        public bool Initial(bool bEnableDebugLog)
        {
            int iRet = 0;
            // One builder serves every failure path; each path appends once and then throws, so
            // the message holds a single error.
            System.Text.StringBuilder errMsg = new StringBuilder();

            if (bEnableDebugLog)
            {
                // Logging is enabled first and its callbacks registered before any option object
                // or database is created.
                iRet = fn_TMIA_EnableLog(bEnableDebugLog);
                if (iRet != TMIAErrorCode.TMIA_SUCCESS)
                {
                    errMsg.AppendFormat("[TMIAWrapper] Exception: fn_TMIA_EnableLog() failed, Err: {0}", iRet);
                    throw new Exception(errMsg.ToString());
                }
                iRet = fn_TMIA_InitLog(true, m_FUN_LOG_CB, m_FUN_LOG_CHECK_CB);
                if (iRet != TMIAErrorCode.TMIA_SUCCESS)
                {
                    errMsg.AppendFormat("[TMIAWrapper] Exception: fnType_CB_TMIA_LOG_FUNC() failed, Err: {0}", iRet);
                    throw new Exception(errMsg.ToString());
                }
            }
            // If a later step throws, the option objects already created stay in their fields, so
            // Uninitial can still destroy them.
            iRet = this.fn_CreateCnCDBOpenOptions(ref m_CnCDBOpenOptions);
            if (iRet != TMIAErrorCode.TMIA_SUCCESS)
            {
                errMsg.AppendFormat("[TMIAWrapper] Exception: fn_CreateCnCDBOpenOptions() failed, Err: {0}", iRet);
                throw new Exception(errMsg.ToString());
            }
            iRet = this.fn_CreateCnCDBImportOptions(ref m_CnCDBImportOptions);
            if (iRet != TMIAErrorCode.TMIA_SUCCESS)
            {
                errMsg.AppendFormat("[TMIAWrapper] Exception: fn_CreateCnCDBImportOptions() failed, Err: {0}", iRet);
                throw new Exception(errMsg.ToString());
            }
            iRet = this.fn_CreateCnCDBLookupOptions(ref m_CnCDBLookupOptions);
            if (iRet != TMIAErrorCode.TMIA_SUCCESS)
            {
                errMsg.AppendFormat("[TMIAWrapper] Exception: fn_CreateCnCDBLookupOptions() failed, Err: {0}", iRet);
                throw new Exception(errMsg.ToString());
            }

            // Any failure to open, not only a missing database, leads to building the database
            // from the patterns in m_strPtnDir into m_strDBDir and then one more open; a second
            // failure throws.
            iRet = this.fn_OpenCnCDB(ref m_CnCDBPtr, m_CnCDBOpenOptions, m_strDBDir);
            if (iRet != TMIAErrorCode.TMIA_SUCCESS)
            {
                iRet = this.fn_InitialCnCDBPtn(m_CnCDBImportOptions, m_strPtnDir, m_strDBDir);
                if (iRet != TMIAErrorCode.TMIA_SUCCESS)
                {
                    errMsg.AppendFormat("[TMIAWrapper] Exception: fn_InitialCnCDBPtn() failed, Err: {0}", iRet);
                    throw new Exception(errMsg.ToString());
                }

                iRet = this.fn_OpenCnCDB(ref m_CnCDBPtr, m_CnCDBOpenOptions, m_strDBDir);
                if (iRet != TMIAErrorCode.TMIA_SUCCESS)
                {
                    errMsg.AppendFormat("[TMIAWrapper] Exception: fn_OpenCnCDB() failed, Err: {0}", iRet);
                    throw new Exception(errMsg.ToString());

                }
            }
            // Reached only after the database is open; the method never returns false, because
            // every failure throws.
            m_bIsInitialed = true;
            return true;
        }

        /// <summary>Load a DLL that has TMIA Exports</summary>
        public int LoadDll(string strFileName)
        {
            // Returns 0 on success, 1 for a null name, 2 when IsLoaded is already true, or the
            // Win32 error from LoadLibrary; this method does not set IsLoaded itself.
            m_strDLLFileName = strFileName;
            if (m_strDLLFileName == null)
            {
                return 1;
            }
            if (m_bIsLoaded)
            {
                return 2;
            }
            m_hDLL = LoadLibrary(m_strDLLFileName);
            if (m_hDLL == System.IntPtr.Zero)
            {
                return Marshal.GetLastWin32Error();
            }
            else
            {
                try
                {
                    // Each export is resolved by its exact name; delegates assigned before a
                    // failing one keep their values.
                    fn_CreateCnCDBOpenOptions = GetFunPtr<fnType_TMIA_createCnCDBOpenOptions>("TMIA_createCnCDBOpenOptions");
                    fn_DestroyCnCDBOpenOptions = GetFunPtr<fnType_TMIA_destroyCnCDBOpenOptions>("TMIA_destroyCnCDBOpenOptions");
                    fn_CreateCnCDBImportOptions = GetFunPtr<fnType_TMIA_createCnCDBImportOptions>("TMIA_createCnCDBImportOptions");
                    fn_DestroyCnCDBImportOptions = GetFunPtr<fnType_TMIA_destroyCnCDBImportOptions>("TMIA_destroyCnCDBImportOptions");
                    fn_CreateCnCDBLookupOptions = GetFunPtr<fnType_TMIA_createCnCDBLookupOptions>("TMIA_createCnCDBLookupOptions");
                    fn_DestroyCnCDBLookupOptions = GetFunPtr<fnType_TMIA_destroyCnCDBLookupOptions>("TMIA_destroyCnCDBLookupOptions");
                    fn_InitialCnCDBPtn = GetFunPtr<fnType_TMIA_initialCnCDBPtn>("TMIA_initialCnCDBPtn");
                    fn_OpenCnCDB = GetFunPtr<fnType_TMIA_openCnCDB>("TMIA_openCnCDB");
                    fn_CloseCnCDB = GetFunPtr<fnType_TMIA_closeCnCDB>("TMIA_closeCnCDB");
                    fn_ImportCnCDB = GetFunPtr<fnType_TMIA_importCnCDB>("TMIA_importCnCDB");
                    fn_LookupCnCDB = GetFunPtr<fnType_TMIA_lookupCnCDB>("TMIA_lookupCnCDB");
                    fn_GetEngineVersion = GetFunPtr<fnType_TMIA_getEngineVersion>("TMIA_getEngineVersion");
                    fn_GetCnCDBPtnVersion = GetFunPtr<fnType_TMIA_getCnCDBPtnVersion>("TMIA_getCnCDBPtnVersion");
                    fn_TMIA_InitLog = GetFunPtr<fnType_TMIA_initLog>("TMIA_initLog");
                    fn_TMIA_EnableLog = GetFunPtr<fnType_TMIA_enableLog>("TMIA_enableLog");
                }
                catch
                {
                    // an export is missing: free the library again
                    UnLoadDll();
                    throw;
                }
                return 0;
            }
        }

        //Destructor
        ~TMIAEngineWrapper()
        {
            // Only frees the library; the finalizer does not close the database or destroy the
            // option objects.
            UnLoadDll();
        }

        /// <summary>
        /// T must be a delegate type matching the export's signature; the cast goes through object
        /// because a generic T cannot be converted directly from Delegate. Throws Win32Exception
        /// when the export is absent and a plain Exception when no library is loaded.
        /// </summary>
        public T GetFunPtr<T>(string strFunName)
        {
            if (m_hDLL != System.IntPtr.Zero)
            {
                IntPtr ptrFuncAddress = GetProcAddress(m_hDLL, strFunName);
                if (ptrFuncAddress != System.IntPtr.Zero)
                {
                    return (T)(object)Marshal.GetDelegateForFunctionPointer(ptrFuncAddress, typeof(T));
                }
                else
                {
                    throw (new System.ComponentModel.Win32Exception("Function addresss is NULL (" + strFunName + ")"));
                }
            }
            else
            {
                throw (new Exception("Not initial"));
            }
        }

        /// <summary>
        /// Returns 0 when nothing was loaded or the free succeeded; on failure it returns the Win32
        /// error and keeps the handle, so a later call can try again.
        /// </summary>
        public int UnLoadDll()
        {
            int iRet = 0;
            if (m_hDLL != System.IntPtr.Zero)
            {
                if (FreeLibrary(m_hDLL))
                {
                    // reset the module-level variable
                    m_hDLL = System.IntPtr.Zero;
                }
                else
                {
                    iRet = Marshal.GetLastWin32Error();
                }
            }

            return iRet;
        }
    }

    /// <summary>
    /// Works on three files in one folder: the current DLL, the same name with _NEW appended and
    /// with _OLD appended; for folder "eng" and name "x.dll" the new engine is "eng\x.dll_NEW".
    /// </summary>
    class EngineVerController
    {
        private string m_strFolder;
        private string m_strNew;
        private string m_strOld;
        private string m_strDLLName;
        public EngineVerController(string strFolder, string strDLLName)
        {
            m_strFolder = strFolder;
            m_strNew = "_NEW";
            m_strOld = "_OLD";
            m_strDLLName = strDLLName;
        }

        public string CurrentEngine
        {
            // The path is joined with a literal backslash and no check for a separator already at
            // the end of the folder.
            get { return m_strFolder + "\\" + m_strDLLName; }
        }

        public string NewEngine
        {
            get { return m_strFolder + "\\" + m_strDLLName + m_strNew; }
        }

        public string OldEngine
        {
            get { return m_strFolder + "\\" + m_strDLLName + m_strOld; }
        }

        public bool IsNewEngineFound
        {
            get { return File.Exists(NewEngine); }
        }

        public bool IsOldEngineFound
        {
            get { return File.Exists(OldEngine); }
        }

        public long CurrentEngineSize
        {
            get
            {
                // Returns -1 when the file is absent, so an empty file (0) can be told apart from
                // a missing one.
                if (File.Exists(this.CurrentEngine))
                {
                    FileInfo t = new FileInfo(this.CurrentEngine);
                    return t.Length;
                }
                return -1;
            }
        }

        public long NewEngineSize
        {
            get
            {
                if (File.Exists(this.NewEngine))
                {
                    FileInfo t = new FileInfo(this.NewEngine);
                    return t.Length;
                }
                return -1;
            }
        }

        public long OldEngineSize
        {
            get
            {
                if (File.Exists(this.OldEngine))
                {
                    FileInfo t = new FileInfo(this.OldEngine);
                    return t.Length;
                }
                return -1;
            }
        }

        /// <summary>
        /// Returns false only when no _NEW file exists. The old backup is made writable and
        /// deleted, the current DLL becomes _OLD, and _NEW becomes current; a missing current DLL
        /// makes the first Move throw.
        /// </summary>
        public bool Upgrade2NewEngine()
        {
            bool bRet = false;
            if (!IsNewEngineFound)
                return bRet;

            try
            {
                if (IsOldEngineFound)
                {
                    File.SetAttributes(OldEngine, FileAttributes.Normal);
                    File.Delete(OldEngine);
                }

                // If this Move succeeds and the next one fails, no current engine exists until
                // RollbackEngine moves _OLD back.
                File.Move(CurrentEngine, OldEngine);
                File.Move(NewEngine, CurrentEngine);
                bRet = true;
            }
            catch (Exception exp)
            {
                throw exp;
            }

            return bRet;
        }

        /// <summary>
        /// Needs the _OLD file; deletes the current DLL (File.Delete does not throw when it is
        /// absent) and renames _OLD to the current name, leaving any _NEW file as it is.
        /// </summary>
        public bool RollbackEngine()
        {
            bool bRet = false;
            if (!IsOldEngineFound)
                return false;

            try
            {
                File.Delete(CurrentEngine);
                File.Move(OldEngine, CurrentEngine);
                bRet = true;
            }
            catch (Exception exp)
            {
                throw exp;
            }
            return bRet;
        }
    }
    #endregion

    #region Web
    /// <summary>
    /// WebClient subclass that applies Timeout, in milliseconds, to every WebRequest it creates.
    /// </summary>
    public class WebClientExt : WebClient
    {
        // Timeout in mili-seconds.
        private int m_iTimeout;
        public int Timeout
        {
            get { return m_iTimeout; }
            set { m_iTimeout = value; }
        }
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest wr = base.GetWebRequest(address);
            if (wr != null)
            {
                // The value is copied when each request is created, so changing Timeout affects
                // only later requests.
                wr.Timeout = m_iTimeout;
            }
            return wr;
        }
        public WebClientExt() : base()
        {
            // 100000 ms is 100 seconds, the same as the default timeout of WebRequest.
            m_iTimeout = 100000; // 1.66mins
        }
        public WebClientExt(int iTimeout) : base()
        {
            m_iTimeout = iTimeout;
        }
    }
    #endregion
}
