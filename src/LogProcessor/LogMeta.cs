/*
 * Holds only string constants, grouped by prefix into log kinds, version attribute names, command
 * keywords and their attributes, non-command keywords, and SQL Server type names. Several
 * constants share the same text, such as "name", "path", "ForEach" and "valueFromVariable". Code
 * that compares a read string against them cannot tell which constant it matched, and changing one
 * value leaves its twins unchanged.
 */
using System.Xml.XPath;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class LogMeta
    {
        // used by nonBatchLog's type
        public const string NonBatchLog                 = "NonBatchLog";

        // used by batchLog's type
        public const string BatchLog                    = "BatchLog";

        /// <summary>
        /// These three attribute names are also written directly into LogSignature's dequeue XPath,
        /// so changing a value here does not change that query.
        /// </summary>
        public const string LogVersion_Name             = "name";
        public const string LogVersion_MsgID            = "msgID";
        public const string LogVersion_Major            = "major";
        public const string LogVersion_Minor            = "minor";

        public const string Command_AddField            = "AddField";
        public const string Command_SpecialValue        = "specialValue";
        public const string Command_ValueFromVariable   = "valueFromVariable";
        public const string Command_BulkInsert          = "BulkInsert";
        public const string Command_BulkInsert_Destination = "destination";
        public const string Command_BulkInsert_With_Condition = "BulkInsertWithCondition";
        public const string Command_BulkInsert_Combination = "combination";
        public const string Command_Field               = "Field";
        public const string Command_Field_Name          = "name";
        public const string Command_Field_DataType      = "dataType";
        public const string Command_Condition           = "condition";
        public const string Command_Condition_slfid     = "SLFID";
        public const string Command_Condition_if        = "if";
        public const string Command_Condition_value     = "value";
        public const string Command_Condition_type      = "type";
        public const string Command_ValueSLFID          = "valueSLFID";
        public const string Command_ValueSLFID_Path     = "path";
        public const string Command_ValueSLFID_Path_Root = "/";
        public const string Command_StaticValue         = "staticValue";
        public const string Command_ForEach             = "ForEach";
        public const string Command_ForEach_Path        = "path";
        public const string Command_ForEach_Required    = "required";

        public const string NonCommand_CallStoredProcedure = "CallStoredProcedure";
        public const string NonCommand_CallStoredProcedure_Name = "name";
        public const string NonCommand_ValueFromVariable= "valueFromVariable";
        public const string NonCommand_Param            = "param";
        public const string NonCommand_Param_SqlDbType  = "sqlDbType";
        public const string NonCommand_Param_Name       = "name";
        public const string NonCommand_ForEach          = "ForEach";
        public const string NonCommand_Join             = "Join";
     

        /// <summary>
        /// Lower-case SQL Server type names; eleven are listed, so any other type name has no
        /// constant here.
        /// </summary>
        public const string SQLDataType_Char            = "char";
        public const string SQLDataType_Nchar           = "nchar";
        public const string SQLDataType_Varchar         = "varchar";
        public const string SQLDataType_Nvarchar        = "nvarchar";
        public const string SQLDataType_Bit             = "bit";
        public const string SQLDataType_Int             = "int";
        public const string SQLDataType_Smallint        = "smallint";
        public const string SQLDataType_Tinyint         = "tinyint";
        public const string SQLDataType_Datetime        = "datetime";
        public const string SQLDataType_Binary          = "binary";
        public const string SQLDataType_Bigint          = "bigint";

        /// <summary>
        /// Matches Command_Condition_slfid only when case is ignored: this one is "slfid" and that
        /// one is "SLFID", so a case-sensitive comparison treats them as different strings.
        /// </summary>
        public const string NonCommand_SLFID            = "slfid";
        public const string NonCommand_With             = "with";
        public const string NonCommand_ToVariable       = "toVariable";
        public const string NonCommand_Path             = "path";
        public const string NonCommand_Required         = "required";
        public const string NonCommand_True             = "true";
        public const string NonCommand_WhenExitLoop		= "WhenExitLoop";

        /// <summary>
        /// Every member is a constant reached through the class name, so an instance carries no
        /// data and this constructor does nothing.
        /// </summary>
        public LogMeta()
        {

        }
    }
}
