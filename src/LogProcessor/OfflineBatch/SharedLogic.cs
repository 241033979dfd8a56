using System;
using System.Runtime.InteropServices;
using System.Text;
using log4net;
using Newtonsoft.Json;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    #region enumeration - Info Type of Resource provided by ThreatIntelligence service
    public enum ThreatIntelligenceInfoType
    {
        Archived = 0,       //From ConnectionInfo, DownloadedFiles, and C_COurceCallupInfo fields
        Static,             //From C_C Information & Downloaded Files fields
        Dynamic,            //From Contact Advisor Service DB
    }
    #endregion
    #region enumeration - Rating of info provided by TI service
    /// <summary>
    /// Explicit values keep Low &lt; Medium &lt; High for numeric comparison.
    /// </summary>
    public enum ThreatIntelligenceInfoRating
    {
        Low = 0,
        Medium = 1,
        High = 2,
    }
    #endregion

    #region enumeration - Type of requested data sent to TI
    public enum TMIA_Type
    {
        TMIA_kURL = 0,
        TMIA_kEMail

    }

    #endregion

    #region enumeration LDAP with AD
    /// the intended purpose of a proxy address
    /// source from MS http://msdn.microsoft.com/en-us/library/ms437455(v=exchg.80).aspx
    public enum CALLEDOR_AD_PROXY_ADDRESS_TYPE : int
    {
        /// <summary>
        /// _SMTP (1) and _smtp (2) differ only by case. Any lookup by name must stay case-sensitive
        /// to tell them apart.
        /// </summary>
        _UNKNOWN = 0,
        _SMTP = 1,
        _smtp = 2,
        _sip = 3,
        _MS = 4,
        _CCMAIL = 5,
        _NOTES = 6,
        _GWISE = 7,
        _X400 = 8,
        _UPN = 9,

    }

    /// <summary>
    /// _ROLE and _USER are aliases of _MANAGER and _NON_MANAGER. ToString on 1 or 2 may give either
    /// name, so compare values, not names.
    /// </summary>
    public enum CALLEDOR_AD_USER_TYPE : int
    {
         _UNKNOWN       = 0
        ,_MANAGER       = 1
        ,_NON_MANAGER   = 2
        ,_ROLE          = _MANAGER
        ,_USER          = _NON_MANAGER
    }
    #endregion

    #region Enumeration - TIS lookup status
    /// <summary>
    /// Values are implicit and run 0 to 6 in declaration order. A member added anywhere but the end
    /// renumbers those after it. A default-initialised status reads as STATUS_UNPROCESSED.
    /// </summary>
    enum TMIA_LookUpStatus
    {
        /// <summary>
        /// Record's status is not processed
        /// </summary>
        STATUS_UNPROCESSED = 0,

        /// <summary>
        /// Indicates the value was found in the database (CC).
        /// </summary>
        STATUS_OK,

        /// <summary>
        /// Indicates the value was not found
        /// </summary>
        STATUS_NO_RESULT,

        /// <summary>
        /// Indicates there is an error in the value
        /// </summary>
        STATUS_INVALID_KEY,

        /// <summary>
        ///  Indicates there is an error in parsing the returned JSON
        /// </summary>
        STATUS_JSON_ERROR,

        /// <summary>
        /// Indicates there is a failure with the ReputationService.dll (including 
        /// upgrade or downgrade failure of the ReputationService. A restart is
        /// needed to get it back on track.
        /// </summary>
        STATUS_ENGINE_ERROR,
        
        /// <summary>
        /// Indicates a failure for an unknown reason.
        /// </summary>
        STATUS_UNKNOWN_ERROR,

    }
    #endregion

    #region Compromised CA service DB destination type
    /// <summary>
    /// A value is a destination format only when it is below CCCA_DEST_MAX (4). Since
    /// SLF_CCCA_DEST_FORMAT_UNKNOW shares 0 with IP_DOMAIN, one switch cannot hold case labels for
    /// both.
    /// </summary>
    public enum CCCA_DEST
    {
        SLF_CCCA_DEST_FORMAT_IP_DOMAIN    = 0,
        SLF_CCCA_DEST_FORMAT_IP_DOMAIN_PORT,
        SLF_CCCA_DEST_FORMAT_URL,
        SLF_CCCA_DEST_FORMAT_EMAIL,
        SLF_CCCA_DEST_INVALID,
        SLF_CCCA_DEST_FORMAT_UNKNOW = SLF_CCCA_DEST_FORMAT_IP_DOMAIN,  // an IP or domain not told apart
        CCCA_DEST_MAX = SLF_CCCA_DEST_INVALID                          // first value that is no destination format
    }

    #endregion
    delegate void StringItemHandler(string idName, string lang, string displayName);

    #region API for TMIA.dll

    /// <summary>
    /// Delegates without UnmanagedFunctionPointer use the platform default calling convention when
    /// built with GetDelegateForFunctionPointer. Their string parameters marshal as ANSI character
    /// pointers.
    /// </summary>
    public delegate int fnType_TMIA_initLog(bool bEnableLog, fnType_CB_TMIA_LOG_FUNC pLogCallbackFunc, fnType_CB_TMIA_LOG_CHECK pLogCheckCallbackFunc);
    public delegate int fnType_TMIA_enableLog(bool bEnableLog);
    //delegate declerations
    public delegate void fnType_TMIA_closeCnCDB(IntPtr phDB);
    public delegate int fnType_TMIA_createCnCDBImportOptions(ref IntPtr pphImportOptions);
    public delegate int fnType_TMIA_createCnCDBLookupOptions(ref IntPtr pphLookupOptions);
    public delegate int fnType_TMIA_createCnCDBOpenOptions(ref IntPtr pphOpenOptions);
    public delegate void fnType_TMIA_destroyCnCDBImportOptions(IntPtr phImportOptions);
    public delegate void fnType_TMIA_destroyCnCDBLookupOptions(IntPtr phLookupOptions);
    public delegate void fnType_TMIA_destroyCnCDBOpenOptions(IntPtr phOpenOptions);
    public delegate int fnType_TMIA_getCnCDBPtnVersion(IntPtr phDB, ref uint pui32FormatVer, ref uint pui32MajorVer, ref uint pui32MinorVer);
    public delegate int fnType_TMIA_getEngineVersion(ref uint pui32MajorVer, ref uint pui32MinorVer, ref uint pui32BuildVer);
    public delegate int fnType_TMIA_importCnCDB(IntPtr phDB, IntPtr phImportOptions, string cszPatternDir);
    public delegate int fnType_TMIA_initialCnCDBPtn(IntPtr phImportOptions, string cszPatternDir, string cszDBDir);
    /// <summary>
    /// value is the output buffer and ui32Valuelen is its capacity. pui32Returnlen receives the
    /// size the engine needs, which LookUp uses to grow the buffer.
    /// </summary>
    public delegate int fnType_TMIA_lookupCnCDB(IntPtr phDB, IntPtr phLookupOptions, Int32 iType, string cszKey, uint ui32Keylen, StringBuilder value, uint ui32Valuelen, ref uint pui32Returnlen);
    public delegate int fnType_TMIA_openCnCDB(ref IntPtr pphDB, IntPtr phOpenOptions, string cszPatternDir);
    public delegate int fnType_TMIA_setCnCDBImportOptionsNumOfVerToKeep(IntPtr phImportOptions, uint ui32NumOfVerToKeep);
    /// <summary>
    /// These two are called back by the engine, so their convention must be Cdecl to match the
    /// native callers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate bool fnType_CB_TMIA_LOG_CHECK(int eLogLevel);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int fnType_CB_TMIA_LOG_FUNC(int eLogLevel,
                                                string cszFuncname,
                                                string cszFilename,
                                                uint ui32LineNo,
                                                string cszModule,
                                                int eErrorCode,
                                                string cszMessage,
                                                uint ui32MsgLen);
    #endregion
}
