/*
 * All values are compile-time string constants with no behaviour of their own; their effect lies
 * in how other code joins and compares them. Most groups are pieces meant to be concatenated with
 * names or values between them. The leading and trailing spaces, semicolons, brackets and quotes
 * in each piece are therefore part of the result and must be kept when editing.
 */
namespace Ax.DB
{
	/// <summary>
	/// DBEngine 使用的常量：方法名、连接字符串关键字、SQL 片段、类型名称和错误信息。
	/// </summary>
	internal static class DBConstants
	{
		#region 分隔符
		internal const string HandNext = ",";
		internal const string HandAnd = " and ";
		internal const string HandEqual = " = ";
		internal const string HandEmpty = " ";
		internal const string HandSemicolon = ";";
		internal const string HandAssign = "=";
		#endregion

		#region AsyncFunction 方法名
		/// <summary>
		/// All five names are lower case, so a name with any capital letter matches none of them
		/// under an ordinal comparison.
		/// </summary>
		internal const string TRYCONNECTION = "tryconnection";
		internal const string GETDATASET = "getdataset";
		internal const string GETDATATABLE = "getdatatable";
		internal const string EXECUTECOMMAND = "executecommand";
		internal const string EXECUTESCALAR = "executescalar";
		#endregion

		#region 连接字符串关键字
		/// <summary>
		/// Keywords are lower case and keep their inner spaces, as in "data source" and "max pool
		/// size". Several give different spellings of the same kind of setting, such as uid, user,
		/// user id and user name, or password, pwd, psw and passwd.
		/// </summary>
		internal const string DATATYPE = "datatype";
		internal const string SERVER = "server";
		internal const string DATASOURCE = "data source";
		internal const string HOST = "host";
		internal const string DATABASE = "database";
		internal const string PORT = "port";
		internal const string INITIALCATALOG = "initial catalog";
		internal const string DBQ = "dbq";
		internal const string UID = "uid";
		internal const string USER = "user";
		internal const string USERID = "user id";
		internal const string UNAME = "user name";
		internal const string PASSWORD = "password";
		internal const string PWD = "pwd";
		internal const string PSW = "psw";
		internal const string PASSWD = "passwd";
		internal const string POOLING = "pooling";
		internal const string MAXPOOLSIZE = "max pool size";
		#endregion

		#region 各数据源的连接字符串
		/// <summary>
		/// Each fragment after the first begins with a semicolon, so a value goes between
		/// consecutive pieces: SQLCONNSTR1 + "p" + SQLCONNSTR2 + "s" + SQLCONNSTR3 + "d" gives
		/// "Password=p;Data Source=s;Initial Catalog=d".
		/// </summary>
		internal const string SQLCONNSTR1 = "Password=";
		internal const string SQLCONNSTR2 = ";Data Source=";
		internal const string SQLCONNSTR3 = ";Initial Catalog=";
		internal const string ORACLECONNSTR1 = "Data Source=";
		internal const string ORACLECONNSTR2 = ";User ID=";
		internal const string ORACLECONNSTR3 = ";Password=";
		internal const string ODBCCONNSTR1 = "Pwd=";
		internal const string OLECONNSTR1 = "Persist Security Info=False";
		internal const string OLECONNSTR2 = "User ID=";
		internal const string OLECONNSTR3 = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=";
		internal const string OLECONNSTR4 = ";";
		/// <summary>
		/// EXCELCONNSTR1 has the same text as OLECONNSTR3. EXCELCONNSTR2 and EXCELREAD1 start with
		/// a semicolon, so they follow the file path directly.
		/// </summary>
		internal const string EXCELCONNSTR1 = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=";
		internal const string EXCELCONNSTR2 = ";Extended Properties=Excel 8.0";
		internal const string EXCELREAD1 = ";ReadOnly=False";
		#endregion

		#region 映射参数表
		internal const string FIELD_NAME = "field_name";
		internal const string PROPERTY_NAME = "property_name";
		internal const string FIELD_TYPE = "field_type";
		internal const string FIELD_BACKSOURCE = "field_backsource";
		internal const string FIELD_PROPERTYVALUE = "field_propertyvalue";
		// FIELD_BACKSOURCE：1 主键，2 自动生成，0 普通字段。
		internal const string PRIMARY = "primary";
		internal const string AUTOGENERATE = "autogenerate";
		internal const string COMMON = "common";
		internal const string AUTOGENERATEVALUE = "2";
		/// <summary>
		/// With the codes 0, 1 and 2, FILTER_PRIMARY and FILTER_KEYFIELD select the same rows. A
		/// row with code 2 matches both of them and FILTER_AUTOGENERATE, a row with code 1 matches
		/// only the first two, and only code 0 matches FILTER_UNPRIMARY.
		/// </summary>
		internal const string FILTER_PRIMARY = "field_backsource <> 0";
		internal const string FILTER_KEYFIELD = "field_backsource > 0";
		internal const string FILTER_UNPRIMARY = "field_backsource = 0";
		internal const string FILTER_AUTOGENERATE = "field_backsource = 2";
		#endregion

		#region SQL 片段
		internal const string SQLPARAMETERHEAD = "@";
		internal const string ORACLEPARAMETERHEAD = ":";
		internal const string INSERTINTO = "insert into ";
		internal const string INSERTFIELDS = " (";
		internal const string INSERTVALUES = ") values (";
		internal const string INSERTEND = ")";
		/// <summary>
		/// INSERTOUTPUT1 begins with a semicolon, so the select that follows it runs as a second
		/// statement in the same batch as the insert.
		/// </summary>
		internal const string INSERTOUTPUT1 = ";select ";
		internal const string INSERTOUTPUT2 = " = ";
		internal const string INSERTOUTPUT3 = "IDENTITY";
		internal const string FIELDBEGIN = ",";
		internal const string FIELDEND = " ";
		internal const string SELECTFIELDBEGIN = ", ";
		internal const string SELECTFROM = " from ";
		internal const string SQLWHERE = " where ";
		internal const string DELETEFROM = "delete from ";
		internal const string UPDATE = "update ";
		internal const string UPDATESET = " set ";
		internal const string UPDATEWHERE = " where ";
		#endregion

		#region 目录查询
		internal const string SQLSERVERGETTABLESLIST = "select name from sysobjects where xtype = 'U' order by name";
		internal const string SQLPROCEDURELIST = "select name from sysobjects where xtype = 'P' order by name";
		/// <summary>
		/// SQLPROCEDURETEXT and ORACLEPROCEDURETEXT end inside an open quote, so the procedure name
		/// and a closing quote have to be appended to them.
		/// </summary>
		internal const string SQLPROCEDURETEXT = "select c.text from syscomments c inner join sysobjects o on c.id = o.id where o.name = '";
		/// <summary>
		/// The table-shape queries return columns but never rows ("top 0", "rownum &lt; 0", "where
		/// 1 = 0"), so a reader gets the column list without any data.
		/// </summary>
		internal const string SQLGETTABLECONSTRAINT1 = "select top 0 * from ";
		internal const string SQLGETTABLECONSTRAINT2 = "";
		internal const string ORACLEGETTABLESLIST = "select table_name from user_tables order by table_name";
		internal const string ORACLEPROCEDURELIST = "select object_name from user_objects where object_type = 'PROCEDURE'";
		internal const string ORACLEPROCEDURETEXT = "select text from user_source where name = '";
		internal const string ORACLEGETTABLECONSTRAINT = "select * from user_tab_columns where rownum < 0";
		/// <summary>
		/// The OLE pair wraps the table name in square brackets, so a name with spaces still
		/// parses: "select * from [My Sheet] where 1 = 0".
		/// </summary>
		internal const string OLEGETTABLECONSTRAINT1 = "select * from [";
		internal const string OLEGETTABLECONSTRAINT2 = "] where 1 = 0";
		internal const string TABLETYPE = "TABLE";
		internal const string TABLE_NAME = "table_name";
		internal const string TABLE_SCHEMA = "table_schema";
		internal const string TABLE_TYPE = "table_type";
		internal const string COLUMN_NAME = "column_name";
		internal const string COLUMN_DATATYPE = "data_type";
		internal const string COLUMN_DESCRIPTION = "description";
		internal const string COLUMN_ISNULLABLE = "is_nullable";
		internal const string SP_NAME = "name";
		#endregion

		#region 类型名称
		/// <summary>
		/// The first group holds lower-cased .NET type names and the second holds SQL column type
		/// names. "decimal", "datetime" and "single" occur in both groups, so the text alone does
		/// not tell which list a value came from.
		/// </summary>
		internal const string STRINGLOWERCASE = "string";
		internal const string BOOLEANLOWERCASE = "boolean";
		internal const string BYTELOWERCASE = "byte";
		internal const string BYTESLOWERCASE = "byte[]";
		internal const string INT16LOWERCASE = "int16";
		internal const string INT32LOWERCASE = "int32";
		internal const string INT64LOWERCASE = "int64";
		internal const string DOUBLELOWERCASE = "double";
		internal const string SINGLELOWERCASE = "single";
		internal const string DECIMALLOWERCASE = "decimal";
		internal const string DATETIMELOWERCASE = "datetime";
		internal const string BIT = "bit";
		internal const string SMALLINT = "smallint";
		internal const string INT = "int";
		internal const string BIGINT = "bigint";
		internal const string DECIMAL = "decimal";
		internal const string REAL = "real";
		internal const string DATETIME = "datetime";
		internal const string FLOATORSINGLE = "single";
		internal const string TINYINT = "tinyint";
		internal const string IMAGE = "image";
		internal const string NVARCHAR255 = "nvarchar(255)";
		#endregion

		#region 错误信息
		/// <summary>
		/// These pieces join around a method name and a message: ERRORLOGHEAD + "GetDataTable" +
		/// ERRORLOGMETHODBEGIN + "msg" + ERRORLOGMETHODEND gives "Error in GetDataTable (msg)".
		/// </summary>
		internal const string ERRORLOGHEAD = "Error in ";
		internal const string ERRORLOGMETHODBEGIN = " (";
		internal const string ERRORLOGMETHODEND = ")";
		internal const string SQLEXECUTEREADERERROR = "GetDataReader";
		internal const string SQLEXECUTEREADERERRORMessage = "Failed to execute:";
		internal const string GETDATATABLEEEROR = "GetDataTable";
		internal const string EXECUTECOMMANDERROR = "ExecuteCommand";
		internal const string EXECUTESCALARERROR = "ExecuteScalar";
		internal const string UPDATAERROR = "Updata";
		internal const string UPDATASETERROR = "UpDataSet";
		internal const string UPEXCELERROR = "UpExcel";
		internal const string QUERYDATATABLEERROR = "QueryDataTable";
		internal const string METHODISNOTEXISTLOG = "AsyncFunction";
		internal const string METHODISNOTEXISTMessage1 = "Method '";
		internal const string METHODISNOTEXISTMessage2 = "' does not exist.";
		internal const string ASYNCGETDATATABLELOG = "AsyncGetDataTable";
		internal const string ASYNCGETDATASETLOG = "AsyncGetDataSet";
		internal const string ASYNCEXECUTECOMMANDLOG = "AsyncExecuteCommand";
		internal const string ASYNCEXECUTESCALARLOG = "AsyncExecuteScalar";
		internal const string ASYNCARGUMENTSERROR = "Wrong arguments for the asynchronous call.";
		internal const string ENTITYEXISTSLOG = "EntityExists";
		internal const string ENTITYSELECTLOG = "EntitySelect";
		internal const string ENTITYEDITLOG = "EntityEdit";
		internal const string ENTITYADDLOG = "EntityAdd";
		internal const string ENTITYDELETELOG = "EntityDelete";
		internal const string ENTITYHANDLELOG = "EntityHandle";
		internal const string PRIMARYKEYNOEXISTSTABLEINFO = "The entity has no key field.";
		internal const string ENTITYSELECTEXECUTE = "Failed to select:";
		internal const string ENTITYEDITEXECUTE = "Failed to execute:";
		internal const string ENTITYSELECTSEPARATOR = "/";
		internal const string UNSELECTPROPERTYNAMEERROR = " cannot be assigned to property ";
		internal const string INACCESSIBLEIMAGEFILE = "The image cannot be saved.";
		internal const string GETTABLECONSTRAINTDSERROR = "GetTableConstraintDS";
		/// <summary>
		/// Message1, Message4 and Message5 frame an entity name and a column name, for example
		/// "Entity Order maps column Code, which its table lacks."
		/// </summary>
		internal const string GETTABLECONSTRAINTDSERRORMessage1 = "Entity ";
		internal const string GETTABLECONSTRAINTDSERRORMessage2 = " cannot be mapped by: ";
		internal const string GETTABLECONSTRAINTDSERRORMessage4 = " maps column ";
		internal const string GETTABLECONSTRAINTDSERRORMessage5 = ", which its table lacks.";
		internal const string CONNECTFAILURESLOG = "OpenConnection";
		internal const string SETCONNSTRINGLOG = "SetConnString";
		internal const string POOLINGPARSEERROR = "Pooling must be true or false.";
		internal const string MAXPOOLSIZEPARSEERROR = "Max pool size must be a number.";
		#endregion
	}
}
