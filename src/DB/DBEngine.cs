/*
 * Wraps the ADO.NET providers for SQL Server, Oracle, ODBC and OLE DB behind one engine. It
 * chooses the connection, adapter and parameter classes from DataType and from a provider string
 * that SetConnString rebuilds whenever the settings change. Each operation gets a
 * ConnectionSession keyed by the calling thread's managed id through Open or CreateDbCommand, and
 * most hand it back through CloseContext, so calls on one thread between TransactionBegin and
 * commit or rollback share one connection and transaction. Entity methods turn attribute metadata
 * into a parameter table that CreateDbCommand renders as SQL. Errors are logged, raised through
 * Error and returned as false or null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.OracleClient;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Drawing;
using Ax.Tools;

namespace Ax.DB
{
	/// <summary>
	/// 数据库操作引擎。
	/// </summary>
	public partial class DBEngine
	{
		#region 构造函数
		/// <summary>
		/// 实例化  DBEngine.DBEngine
		/// </summary>
		public DBEngine()
		{
			this.CloseDelay = 2;
			// Sessions are keyed by Thread.ManagedThreadId, so each thread holds at most one
			// connection and one transaction at a time. A concurrent dictionary is used because
			// every calling thread reads and writes it.
			this._dbContexts = new ConcurrentDictionary<int, ConnectionSession>();
			// Captured at construction so that async completions can be posted back to the
			// creating thread's context, such as a UI thread. It is null when the engine is built
			// on a thread without one, and PostCallback then runs the completion directly on the
			// worker thread.
			this._context = SynchronizationContext.Current;
		}
		#endregion

		#region 字段
		private SynchronizationContext _context;
		/// <summary>
		/// Set only by Dispose. WriteLockContext checks it to stop waiting for a free slot and to
		/// refuse new sessions.
		/// </summary>
		internal bool disposed;
		private ConcurrentDictionary<int, ConnectionSession> _dbContexts;
		/// <summary>
		/// Upper bound on live sessions before a pooled open has to wait. SetConnString replaces it
		/// with Max Pool Size minus 2 when that result is at least 8.
		/// </summary>
		private int _maxCount = 100;
		/// <summary>
		/// Selects the waiting path in WriteLockContext. SetConnString overwrites it from a Pooling
		/// entry and forces it to false for OLE sources.
		/// </summary>
		private bool _pooling = true;
		#endregion

		#region 属性
		/// <summary>
		/// The connection string exactly as the caller supplied it. It is kept so the provider
		/// string can be rebuilt when DataType or OnlyExport changes.
		/// </summary>
		private string _connStr = string.Empty;
		private DataType _dataType = DataType.SQL;
		/// <summary>
		/// 获取或设置数据库类型
		/// </summary>
		[DefaultValueAttribute(DataType.SQL), CategoryAttribute("行为"), DescriptionAttribute("获取或设置数据库类型。")]
		public DataType DataType
		{
			get { return this._dataType; }
			set
			{
				this._dataType = value;
				// Rebuilds the provider string because its format depends on the data type.
				// SetConnString may change _dataType again if the stored string carries a DATATYPE
				// entry, so that entry wins over the value just assigned.
				this._providerConnStr = this.SetConnString(this._connStr);
			}
		}
		/// <summary>
		/// Provider-specific string that OpenConnection hands to the connection objects. When it is
		/// null or empty, every open fails.
		/// </summary>
		private string _providerConnStr = string.Empty;
		/// <summary>
		/// 获取或设置连接字符串
		/// </summary>
		[Localizable(true), DescriptionAttribute("获取或设置连接字符串。"), CategoryAttribute("行为")]
		public string ConnectionString
		{
			get { return this._connStr; }
			set
			{
				this._connStr = value;
				// Parsing happens on assignment, so _dataType, _pooling and _maxCount are updated
				// here as side effects, not when a connection is opened.
				this._providerConnStr = this.SetConnString(this._connStr);
			}
		}
		private bool _onlyExport = true;
		/// <summary>
		/// 获取或设置一个值，指定对 Excel 操作时只允许导出。
		/// </summary>
		[DefaultValueAttribute(true), DescriptionAttribute("获取或设置一个值，指定对 Excel 操作时只允许导出。"), CategoryAttribute("行为")]
		public bool OnlyExport
		{
			get { return this._onlyExport; }
			set
			{
				this._onlyExport = value;
				// Only the Excel form of the provider string reads _onlyExport, but the string is
				// rebuilt whatever the current type is.
				this._providerConnStr = this.SetConnString(this._connStr);
			}
		}

		private int _closeDelay = 0;
		/// <summary>
		/// 断开延迟时时间，单位（秒）。
		/// </summary>
		[DefaultValueAttribute(5), DescriptionAttribute("断开延迟时时间，单位（秒）。"), CategoryAttribute("行为")]
		public int CloseDelay
		{
			get { return this._closeDelay; }
			set { this._closeDelay = value; }
		}
		#endregion

		#region 方法
		/// <summary>
		/// 创建数据库参数
		/// </summary>
		/// <param name="type">参数类型</param>
		/// <param name="direction">参数输入类型</param>
		/// <param name="ParameterName">参数名称</param>
		/// <param name="value">参数值</param>
		/// <returns>数据库参数。</returns>
		public DbParameter CreateParameter(DbType type,
				ParameterDirection direction,
				string ParameterName, object value)
		{
			// Takes the provider-matching parameter class from the private CreateParameter, so the
			// object can be added to commands this engine creates. The name is used as given,
			// without the prefix that the private overload adds.
			DbParameter parm = CreateParameter();
			parm.DbType = type;
			parm.Value = value;
			parm.Direction = direction;
			parm.ParameterName = ParameterName;
			return parm;
		}
		
		/// <summary>
		/// 手工切换当前程序要操作的数据库类型（必须是在程序中包含的数据库）
		/// </summary>
		/// <param name="typeName">数据库类型名称</param>
		public void SetDataType(string typeName)
		{
			// EnumConverter matches the name against the DataType members. An unknown or null name
			// lands in the catch and falls back to SQL.
			EnumConverter ec = new EnumConverter(typeof(DataType));
			try
			{
				// Only the field is set here. Unlike the DataType property, _providerConnStr is
				// not rebuilt, which matters because SetConnString calls this method in the middle
				// of its own parsing.
				this._dataType = (DataType)ec.ConvertFromString(typeName);
			}
			catch
			{
				this._dataType = DataType.SQL;
			}
		}
		/// <summary>
		/// 启动同一线程事务。注意一个线程只能启动一次事务，并且在调用 TransactionCommit 和 RollBack 方法之后才能重新启动事务。
		/// </summary>
		/// <param name="level">指定连接的事务锁定行为。</param>
		public void TransactionBegin(IsolationLevel level)
		{
			// Opens or reuses this thread's session and starts a transaction at the given level
			// only if the session holds none yet. A second call before commit or rollback keeps
			// the first transaction and its level.
			this.Open(level);
		}

		/// <summary>
		/// 启动同一线程事务。注意一个线程只能启动一次事务，并且在调用 TransactionCommit 和 RollBack 方法之后才能重新启动事务。
		/// </summary>
		public void TransactionBegin()
		{
			// ReadCommitted is the level used when none is given.
			this.TransactionBegin(IsolationLevel.ReadCommitted);
		}

		/// <summary>
		/// 提交当前线程事务。如成功返回 true，否则返回 false。
		/// </summary>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		public bool TransactionCommit()
		{
			// The transaction is looked up by the calling thread, so commit must run on the thread
			// that called TransactionBegin. A thread without a session gets false.
			int tid = Thread.CurrentThread.ManagedThreadId;
			if (this._dbContexts.ContainsKey(tid))
			{
				ConnectionSession dbInfo = this._dbContexts[tid];
				// Clears the removal mark before committing, so a destroy request through
				// WriteLockContext, which acts only on marked sessions, leaves the session alone.
				dbInfo.markedForRemoval = false;
				if (!dbInfo.Commit())
				{
					return false;
				}
				// After a successful commit the session is handed back through CloseContext. On
				// failure it is left as it was and false is returned.
				this.CloseContext();

				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// 回滚当前线程事务。如成功返回 true，否则返回 false。
		/// </summary>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		public bool TransactionRollback()
		{
			int tid = Thread.CurrentThread.ManagedThreadId;
			if (this._dbContexts.ContainsKey(tid))
			{
				ConnectionSession dbInfo = this._dbContexts[tid];
				dbInfo.markedForRemoval = false;
				// The result of Rollback is returned, but CloseContext runs whether or not the
				// rollback succeeded.
				bool flag = dbInfo.Rollback();
				this.CloseContext();

				return flag;
			}
			else
				return false;
		}

		/// <summary>
		/// 手动关闭连接。
		/// </summary>
		public void Close()
		{
			// Does nothing when the current thread holds no session.
			int tid = Thread.CurrentThread.ManagedThreadId;
			if (!this._dbContexts.ContainsKey(tid))
				return;

			ConnectionSession dbInfo = this._dbContexts[tid];
			dbInfo.markedForRemoval = false;
			// Any open transaction of this thread is rolled back, so calling Close after
			// TransactionBegin without a commit discards that work.
			dbInfo.Rollback();
			dbInfo.UpUtc();
			// Sets the last-use stamp to DateTime.MinValue, the earliest value a DateTime can
			// hold, without removing the session from _dbContexts.
			dbInfo.lastUsed = DateTime.MinValue;
		}

		/// <summary>
		/// 释放 DBEngine 和使用的所有资源。
		/// </summary>
		public void Dispose()
		{
			// Only sets the flag that WriteLockContext checks. Connections already held in
			// _dbContexts are not closed by this call.
			this.disposed = true;
		}
		#endregion

		#region DML - SQL 查询语句
		/// <summary>
		/// 执行查询数据库命令并返回 DataReader。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询字符串。</param>
		/// <returns>用于读取数据流的 DbDataReader 对象。</returns>
		public DbDataReader GetDataReader(string sqlCmd)
		{
			return this.GetDataReader(sqlCmd, CommandType.Text, null);
		}
		/// <summary>
		/// 执行查询数据库命令并返回 DataReader。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询 或 存储过程 字符串。</param>
		/// <param name="type">Specifies how a command string is interpreted，如 "Text, TableDirect 或 StoredProcedure" 。</param>
		/// <returns>用于读取数据流的 DbDataReader 对象。</returns>
		public DbDataReader GetDataReader(string sqlCmd, CommandType type)
		{
			return this.GetDataReader(sqlCmd, type, null);
		}
		/// <summary>
		/// 执行查询数据库命令并返回 DataReader。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询 或 存储过程 字符串。</param>
		/// <param name="type">Specifies how a command string is interpreted，如 "Text, TableDirect 或 StoredProcedure" 。</param>
		/// <param name="parameters">SQL 语句参数或者存储过程参数序列。</param>
		/// <returns>用于读取数据流的 DbDataReader 对象。</returns>
		public DbDataReader GetDataReader(string sqlCmd, CommandType type, DbParameter[] parameters)
		{
			// A null command means no session could be opened for this thread, and the caller gets
			// null instead of an exception.
			DbCommand cmd = this.CreateDbCommand();
			if (cmd == null)
				return null;

			if (parameters != null) cmd.Parameters.AddRange(parameters);
			cmd.CommandType = type;
			cmd.CommandText = sqlCmd;

			DbDataReader reader = null;
			try
			{
				// The reader stays open on the thread's connection and CloseContext is not called
				// on success. The caller must close the reader, as DataExists does before handing
				// the session back.
				reader = cmd.ExecuteReader();
			}
			catch (Exception ex)
			{
				// On failure the session is handed back and the error reported, and the reader
				// stays null.
				this.CloseContext();

				this.ExceptionHandle(DBConstants.SQLEXECUTEREADERERROR, DBConstants.SQLEXECUTEREADERERRORMessage + sqlCmd + DBConstants.HandEmpty + ex.Message);
			}

			cmd.Dispose();
			return reader;
		}

		/// <summary>
		/// 执行查询数据库命令并返回 DataSet。
		/// </summary>
		/// <param name="sqlCmds">多个 SQL 查询 或 存储过程 字符串。其 key 为自定义的数据表名。</param>
		/// <returns>一个 DataSet 数据集。</returns>
		public DataSet GetDataSet(SortedList<string, string> sqlCmds)
		{
			// Runs one GetDataTable per entry, in the sorted order of the keys, and the keys
			// become the table names. SortedList keys are unique, so no two tables clash. An entry
			// whose query fails is skipped after its error was reported, so the DataSet can hold
			// fewer tables than there were entries.
			DataSet ds = new DataSet();

			foreach (KeyValuePair<string, string> info in sqlCmds)
			{
				DataTable table = this.GetDataTable(info.Value);
				if (table == null)
					continue;

				table.TableName = info.Key;
				ds.Tables.Add(table);
			}

			return ds;
		}

		/// <summary>
		/// 执行查询数据库命令并返回 DataTable。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询字符串。</param>
		/// <returns>一个 DataTable 数据表。</returns>
		public DataTable GetDataTable(string sqlCmd)
		{
			return this.GetDataTable(sqlCmd, CommandType.Text, null);
		}
		/// <summary>
		/// 执行查询数据库命令并返回 DataTable。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询 或 存储过程 字符串。</param>
		/// <param name="type">Specifies how a command string is interpreted，如 "Text, TableDirect 或 StoredProcedure" 。</param>
		/// <returns>一个 DataTable 数据表。</returns>
		public DataTable GetDataTable(string sqlCmd, CommandType type)
		{
			return this.GetDataTable(sqlCmd, type, null);
		}
		/// <summary>
		/// 执行查询数据库命令并返回 DataTable。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询 或 存储过程 字符串。</param>
		/// <param name="type">Specifies how a command string is interpreted，如 "Text, TableDirect 或 StoredProcedure" 。</param>
		/// <param name="parameters">SQL 语句参数或者存储过程参数序列。</param>
		/// <returns>一个 DataTable 数据表。</returns>
		public DataTable GetDataTable(string sqlCmd, CommandType type, DbParameter[] parameters)
		{
			// Returns null when no session can be opened, as GetDataReader does.
			DbCommand cmd = this.CreateDbCommand();
			if (cmd == null)
				return null;

			if (parameters != null) cmd.Parameters.AddRange(parameters);
			DbDataAdapter sda = this.CreateDbDataAdapter();
			sda.SelectCommand = cmd;
			cmd.CommandType = type;
			cmd.CommandText = sqlCmd;

			DataTable table = new DataTable();
			try
			{
				// The command's connection is already open in the thread session, so Fill leaves
				// it open. It loads every row into memory.
				sda.Fill(table);
			}
			catch (Exception ex)
			{
				table.Dispose();
				// A failed query returns null rather than a partial table.
				table = null;
				this.ExceptionHandle(DBConstants.GETDATATABLEEEROR, DBConstants.SQLEXECUTEREADERERRORMessage + sqlCmd + DBConstants.HandEmpty + ex.Message);
			}

			cmd.Dispose();
			sda.Dispose();
			// CloseContext only stamps the session through UpUtc and leaves it in _dbContexts. A
			// transaction begun with TransactionBegin is therefore still there for the next call
			// on this thread.
			this.CloseContext();
			return table;
		}

		/// <summary>
		/// 获取一个分页 DataSet。
		/// </summary>
		/// <param name="editTable">源数据表。</param>
		/// <param name="pageSize">分页的条数。</param>
		/// <returns>一个分页的 DataSet 数据集。</returns>
		public DataSet GetPageDataTable(DataTable editTable, int pageSize)
		{
			DataSet editSet = new DataSet();

			// Splits the rows into pages of pageSize. With 130 rows and pageSize 50, fullPages is
			// 2; since 2 × 50 = 100 is less than 130, pageCount is 3 and the pages hold rows 0–49,
			// 50–99 and 100–129. A pageSize of zero throws DivideByZeroException, and an empty
			// source yields an empty DataSet.
			int lRowsCount = editTable.Rows.Count;
			int fullPages = lRowsCount / pageSize;
			int pageCount;
			if (fullPages * pageSize < lRowsCount)
				pageCount = fullPages + 1;
			else
				pageCount = fullPages;

			for (int p = 0; p < pageCount; ++p)
			{
				// Clone copies the schema only. The page index is appended to the source name, so
				// a table named Orders gives Orders0, Orders1 and so on, which keeps the names
				// distinct as DataSet requires.
				DataTable n_dt = editTable.Clone();
				n_dt.TableName = editTable.TableName + p;
				int maxpageRow = Math.Min((p + 1) * pageSize, editTable.Rows.Count);
				for (int r = p * pageSize; r < maxpageRow; ++r)
				{
					// ImportRow copies each row with its values and RowState and leaves the source
					// table untouched.
					n_dt.ImportRow(editTable.Rows[r]);
				}
				editSet.Tables.Add(n_dt);
			}
			return editSet;
		}

		/// <summary>
		/// 查询数据是否存在。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询字符串。</param>
		/// <returns>数据是否存在。</returns>
		public bool DataExists(string sqlCmd)
		{
			return this.DataExists(sqlCmd, CommandType.Text, null);
		}
		/// <summary>
		/// 查询数据是否存在。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询 或 存储过程 字符串。</param>
		/// <param name="type">Specifies how a command string is interpreted，如 "Text, TableDirect 或 StoredProcedure" 。</param>
		/// <returns>数据是否存在。</returns>
		public bool DataExists(string sqlCmd, CommandType type)
		{
			return this.DataExists(sqlCmd, type, null);
		}
		/// <summary>
		/// 查询数据是否存在。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询 或 存储过程 字符串。</param>
		/// <param name="type">Specifies how a command string is interpreted，如 "Text, TableDirect 或 StoredProcedure" 。</param>
		/// <param name="parameters">SQL 语句参数或者存储过程参数序列。</param>
		/// <returns>数据是否存在。</returns>
		public bool DataExists(string sqlCmd, CommandType type, DbParameter[] parameters)
		{
			// An error inside GetDataReader yields null and this method answers false. A failed
			// query therefore cannot be told apart from an empty result here.
			DbDataReader reader = this.GetDataReader(sqlCmd, type, parameters);
			if (reader == null)
				return false;

			// HasRows is read before closing. The reader is then closed and the session handed
			// back, which GetDataReader itself does not do on success.
			bool flag = reader.HasRows;
			reader.Close();
			this.CloseContext();
			return flag;
		}
		#endregion

		#region DML - SQL 修改语句
		/// <summary>
		/// 执行 Insert，Delete，Update 语句。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询 或 存储过程 字符串。</param>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		public bool ExecuteCommand(string sqlCmd)
		{
			return this.ExecuteCommand(sqlCmd, CommandType.Text, null);
		}
		/// <summary>
		/// 执行 Insert，Delete，Update 语句。
		/// </summary>
		/// <param name="sqlCmds">多条 SQL 语句。</param>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		public bool ExecuteCommand(string[] sqlCmds)
		{
			// All statements run through one command on the thread's session, each as
			// CommandType.Text and without parameters.
			DbCommand cmd = this.CreateDbCommand();
			if (cmd == null)
				return false;

			bool flag = false;
			try
			{
				// Execution stops at the first failing statement. Earlier statements are already
				// applied unless the caller wrapped the call in TransactionBegin and rolls back.
				foreach (string info in sqlCmds)
				{
					cmd.CommandText = info;
					cmd.ExecuteNonQuery();
				}
				cmd.Dispose();
				flag = true;
			}
			catch (Exception ex)
			{
				// cmd.CommandText still holds the statement that failed, so the report names it.
				this.ExceptionHandle(DBConstants.EXECUTECOMMANDERROR,
						DBConstants.SQLEXECUTEREADERERRORMessage + cmd.CommandText + DBConstants.HandEmpty + ex.Message);
			}

			this.CloseContext();
			return flag;
		}
		/// <summary>
		/// 执行 Insert，Delete，Update 语句。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询 或 存储过程 字符串。</param>
		/// <param name="type">Specifies how a command string is interpreted，如 "Text, TableDirect 或 StoredProcedure" 。</param>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		public bool ExecuteCommand(string sqlCmd, CommandType type)
		{
			return this.ExecuteCommand(sqlCmd, type, null);
		}
		/// <summary>
		/// 执行 Insert，Delete，Update 语句。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询 或 存储过程 字符串。</param>
		/// <param name="type">Specifies how a command string is interpreted，如 "Text, TableDirect 或 StoredProcedure" 。</param>
		/// <param name="parameters">SQL 语句参数或者存储过程参数序列。</param>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		public bool ExecuteCommand(string sqlCmd, CommandType type,
				DbParameter[] parameters)
		{
			DbCommand cmd = this.CreateDbCommand();
			if (cmd == null)
				return false;

			if (parameters != null) cmd.Parameters.AddRange(parameters);
			cmd.CommandType = type;
			cmd.CommandText = sqlCmd;

			bool flag = false;
			try
			{
				// The flag becomes true once ExecuteNonQuery returns, and the affected row count
				// is not inspected. An UPDATE that matches no row still reports success.
				cmd.ExecuteNonQuery();
				cmd.Dispose();
				flag = true;
			}
			catch (Exception ex)
			{
				this.ExceptionHandle(DBConstants.EXECUTECOMMANDERROR,
						DBConstants.SQLEXECUTEREADERERRORMessage + sqlCmd + DBConstants.HandEmpty + ex.Message);
			}

			// Runs on both the success path and the failure path.
			this.CloseContext();
			return flag;
		}

		/// <summary>
		/// 执行查询，并返回首行的第一列。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询字符串。</param>
		/// <returns>返回首行的第一列。</returns>
		public Object ExecuteScalar(string sqlCmd)
		{
			return this.ExecuteScalar(sqlCmd, CommandType.Text, null);
		}
		/// <summary>
		/// 执行查询，并返回首行的第一列。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询 或 存储过程 字符串。</param>
		/// <param name="type">Specifies how a command string is interpreted，如 "Text, TableDirect 或 StoredProcedure" 。</param>
		/// <returns>返回首行的第一列。</returns>
		public Object ExecuteScalar(string sqlCmd, CommandType type)
		{
			return this.ExecuteScalar(sqlCmd, type, null);
		}
		/// <summary>
		/// 执行查询，并返回首行的第一列。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询 或 存储过程 字符串。</param>
		/// <param name="type">Specifies how a command string is interpreted，如 "Text, TableDirect 或 StoredProcedure" 。</param>
		/// <param name="parameters">SQL 语句参数或者存储过程参数序列。</param>
		/// <returns>返回首行的第一列。</returns>
		public Object ExecuteScalar(string sqlCmd, CommandType type,
				DbParameter[] parameters)
		{
			DbCommand cmd = this.CreateDbCommand();
			if (cmd == null)
				return null;

			if (parameters != null) cmd.Parameters.AddRange(parameters);
			cmd.CommandType = type;
			cmd.CommandText = sqlCmd;
			Object result = null;
			try
			{
				// ExecuteScalar returns the first column of the first row. An empty result gives
				// null and a database NULL comes back as DBNull.Value. A failure also leaves null,
				// so null alone does not show which case happened.
				result = cmd.ExecuteScalar();
				cmd.Dispose();
			}
			catch (Exception ex)
			{
				this.ExceptionHandle(DBConstants.EXECUTESCALARERROR,
						DBConstants.SQLEXECUTEREADERERRORMessage + sqlCmd + DBConstants.HandEmpty + ex.Message);
			}
			this.CloseContext();
			return result;
		}
		#endregion

		#region Updata - 更新
		/// <summary>
		/// 将编辑的 DataTable 表数据更新保存到数据源的表中。
		/// </summary>
		/// <param name="editTable">编辑的 DataTable 表。</param>
		/// <param name="primaryKey">多个字段名并用 “,” 相隔的主键字段名称，如 “ID,NAME,AGE” 。</param>
		/// <param name="autoField">多个字段名并用 “,” 相隔的自动生成字段名称，如 “ID,NAME,AGE” 。</param>
		/// <param name="tabName">编辑表的表名。</param>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		public bool Updata(DataTable editTable,
				string primaryKey, string autoField, string tabName)
		{
			// Opens the session first so that the schema query and the three generated commands
			// all share the thread's connection.
			if (!this.Open())
				return false;

			// A null table name falls back to the DataTable's own name.
			if (tabName == null)
				tabName = editTable.TableName;

			DbDataAdapter sda = this.CreateDbDataAdapter();

			// Without an explicit key list the names come from editTable.PrimaryKey, each added
			// after a comma, so the list begins with an empty entry. An explicit list only has its
			// spaces removed, so "ID, NAME" becomes "ID,NAME".
			if (primaryKey == null)
				foreach (DataColumn info in editTable.PrimaryKey)
					primaryKey = primaryKey + "," + info.ColumnName;
			else
				primaryKey = primaryKey.Replace(" ", string.Empty);

			// The helper matches names by looking for each one wrapped in DBConstants.HandNext.
			// The list is only usable when its entries are separated by that same character.
			DataTable pkSet = this.GetTableConstraintDS(editTable, tabName, primaryKey, autoField);
			if (pkSet == null)
				return false;

			// All three commands are built from the same key table. Each parameter is bound to its
			// DataTable column through SourceColumn, so the adapter fills it per row.
			sda.InsertCommand = this.CreateDbCommand(pkSet, HandleType.Add);
			sda.UpdateCommand = this.CreateDbCommand(pkSet, HandleType.Edit);
			sda.DeleteCommand = this.CreateDbCommand(pkSet, HandleType.Delete);
			pkSet.Dispose();

			bool flag;
			try
			{
				// Update runs the Insert, Update or Delete command for each changed row according
				// to its RowState, and accepts the changes on editTable when it succeeds.
				sda.Update(editTable);
				flag = true;
			}
			catch (Exception ex)
			{
				this.ExceptionHandle(DBConstants.UPDATAERROR, ex.Message);
				flag = false;
			}
			sda.Dispose();

			// The session is handed back even after a failure, so the next call on this thread
			// reuses the same connection.
			this.CloseContext();

			return flag;
		}
		/// <summary>
		/// 将编辑的 DataTable 表数据更新保存到数据源的表中。
		/// </summary>
		/// <param name="table">编辑的 DataTable 表。</param>
		/// <param name="dataAdapter">更新数据源所需要的 DbDataAdapter 支持对象。</param>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		public bool Updata(DataTable table, DbDataAdapter dataAdapter)
		{
			// The caller's adapter must already carry commands usable by this provider. The engine
			// only adds error reporting and does not open a session or hand one back.
			return this.UpdataVirtual(table, dataAdapter);
		}
		/// <summary>
		/// 将编辑的 DataSet 数据集更新保存到数据源的表中。
		/// </summary>
		/// <param name="ds">编辑的 DataSet 数据集。</param>
		/// <param name="dataAdapter">更新数据源所需要的 DbDataAdapter 支持对象。</param>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		public bool Updata(DataSet ds, DbDataAdapter dataAdapter)
		{
			return this.UpdataVirtual(ds, dataAdapter);
		}
		/// <summary>
		/// 将编辑的 DataRow[] 数更新保存到数据源的表中。
		/// </summary>
		/// <param name="drs">编辑的 DataRow[] 数组。</param>
		/// <param name="dataAdapter">更新数据源所需要的 DbDataAdapter 支持对象。</param>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		public bool Updata(DataRow[] drs, DbDataAdapter dataAdapter)
		{
			return this.UpdataVirtual(drs, dataAdapter);
		}

		/// <summary>
		/// 将编辑的 DataSet 数据集更新保存到数据源的表中。
		/// </summary>
		/// <param name="editSet">编辑的 DataSet 数据集。</param>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		public bool UpDataSet(DataSet editSet)
		{
			if (!this.Open())
				return false;

			DbDataAdapter sda = this.CreateDbDataAdapter();
			// One set of four command objects is created on the thread's session and reused for
			// every table. Their text and parameters are replaced for each table.
			sda.SelectCommand = this.CreateDbCommand();
			sda.InsertCommand = this.CreateDbCommand();
			sda.UpdateCommand = this.CreateDbCommand();
			sda.DeleteCommand = this.CreateDbCommand();

			bool flag = true;
			foreach (DataTable editTable in editSet.Tables)
			{
				string tabName = editTable.TableName;
				// GetChanges returns a copy holding only added, deleted and modified rows, or null
				// when there are none. Unchanged tables are skipped.
				DataTable n_dt = editTable.GetChanges(DataRowState.Added | DataRowState.Deleted | DataRowState.Modified);
				if (n_dt == null || n_dt.Rows.Count == 0)
				{
					continue;
				}

				// Key names come only from the table's PrimaryKey, each prefixed by a comma. With
				// no primary key the string stays empty.
				string primaryKey = string.Empty;
				foreach (DataColumn info in editTable.PrimaryKey)
				{
					primaryKey = primaryKey + "," + info.ColumnName;
				}

				DataTable pkSet = this.GetTableConstraintDS(n_dt, tabName, primaryKey, null);
				if (pkSet == null)
				{
					return false;
				}

				// The overload that takes a command clears its parameters first, so parameters
				// from the previous table never carry over.
				this.CreateDbCommand(pkSet, HandleType.Add, sda.InsertCommand);
				this.CreateDbCommand(pkSet, HandleType.Edit, sda.UpdateCommand);
				this.CreateDbCommand(pkSet, HandleType.Delete, sda.DeleteCommand);
				pkSet.Dispose();
				try
				{
					// Updating the copy accepts changes only on the copy. Rows in editSet keep
					// their RowState, so the caller must call AcceptChanges if the same changes
					// are not to be sent again.
					sda.Update(n_dt);
				}
				catch (Exception ex)
				{
					this.ExceptionHandle(DBConstants.UPDATASETERROR, ex.Message);
					flag = false;
					// The first failing table ends the loop. Tables already written stay written
					// unless a thread transaction is rolled back.
					break;
				}
			}

			sda.Dispose();
			this.CloseContext();
			return flag;
		}
		#endregion

		#region 其他操作
		/// <summary>
		/// 方法介绍：执行 Excel 的所有导出操作。
		/// </summary>
		/// <param name="editTable">编辑的 DataTable 表。</param>
		/// <param name="tabName">编辑表的表名。</param>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		public bool UpExcel(DataTable editTable, string tabName)
		{
			if (!this.Open()) return false;

			if (tabName == null)
				tabName = editTable.TableName;

			// Builds the column list from the DataTable itself, typing each column through
			// GetTypeString, so no schema query is needed for the target.
			DataTable fieldInfoTable = this.GetTableConstraintDS(editTable, tabName);
			string fieldInfoSql = null;
			foreach (DataRow fieldInfoRow in fieldInfoTable.Rows)
			{
				// Builds the CREATE TABLE column definitions as a run of ",[Name] type" entries,
				// whose leading comma is removed next. A table with no columns leaves the string
				// null, and Remove then throws.
				fieldInfoSql += ",[" + fieldInfoRow[DBConstants.FIELD_NAME] + "] " + fieldInfoRow[DBConstants.FIELD_TYPE];
			}
			fieldInfoSql = fieldInfoSql.Remove(0, 1);

			DbDataAdapter sda = this.CreateDbDataAdapter();
			sda.InsertCommand = this.CreateDbCommand(fieldInfoTable, HandleType.Add);
			string insertSql = sda.InsertCommand.CommandText;
			fieldInfoTable.Dispose();

			// Pages of 65535 rows keep each target table within that row count. For example,
			// 140000 rows become three pages of 65535, 65535 and 8930 rows.
			DataSet pageSet = this.GetPageDataTable(editTable, 65535);
			int pageTableCount = 0;

			foreach (DataTable tableEditPage in pageSet.Tables)
			{
				// The first page uses the bare table name and later pages append 1, 2 and so on,
				// so a three-page export creates Sales, Sales1 and Sales2.
				string pageNo = (pageTableCount > 0) ? pageTableCount.ToString() : null;
				// The CREATE TABLE result is not checked. A failure is reported through
				// ExecuteCommand and the insert is still attempted.
				this.ExecuteCommand("Create table " + tabName + pageNo + "(" + fieldInfoSql + ")");
				// Points the insert text at the current page's table by replacing "insert into "
				// followed by the base name. The replacement only takes effect when the generated
				// text uses exactly that lowercase wording.
				sda.InsertCommand.CommandText = insertSql.Replace("insert into " + tabName, "insert into " + tabName + pageNo);
				// AcceptChanges followed by SetAdded marks every row as Added, so the adapter
				// inserts all rows of the page whatever their earlier state.
				tableEditPage.AcceptChanges();
				foreach (DataRow info in tableEditPage.Rows)
					info.SetAdded();

				try
				{
					sda.Update(tableEditPage);
				}
				catch (Exception ex)
				{
					// A failed page ends the export at once, and pages already inserted remain.
					this.ExceptionHandle(DBConstants.UPEXCELERROR, ex.Message);
					return false;
				}

				pageTableCount++;
			}

			this.CloseContext();

			return true;
		}

		/// <summary>
		/// 获取数据库中的表列表。
		/// </summary>
		/// <returns>数据表列表。</returns>
		public DataTable GetTablesList()
		{
			DataTable dt = null;
			switch (this.DataType)
			{
				// SQL Server and Oracle list their tables through fixed catalog queries kept in
				// DBConstants. Other providers ask the open connection for schema data.
				case DataType.SQL:
					dt = this.GetDataTable(DBConstants.SQLSERVERGETTABLESLIST);
					break;
				case DataType.Oracle:
					dt = this.GetDataTable(DBConstants.ORACLEGETTABLESLIST);
					break;
				default:
					if (!this.Open()) return null;

					// ODBC connections have no OLE DB schema rowsets and answer through GetSchema.
					DbConnection dbConn = this._dbContexts[Thread.CurrentThread.ManagedThreadId].GetDbConn();
					dt = dbConn is OleDbConnection odbConn ? odbConn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, DBConstants.TABLETYPE })
						: dbConn.GetSchema("Tables");
					// The session is handed back before the schema table is trimmed, since
					// trimming needs no connection.
					this.CloseContext();
					// Columns are removed from the end backwards so that RemoveAt does not shift
					// positions still to be visited. Only the three columns named in DBConstants
					// remain, compared in lower case.
					for (int i = dt.Columns.Count - 1; i > -1; --i)
					{
						string columnName = dt.Columns[i].ColumnName.ToLower();
						if (columnName != DBConstants.TABLE_NAME && columnName != DBConstants.TABLE_SCHEMA && columnName != DBConstants.TABLE_TYPE)
							dt.Columns.RemoveAt(i);
					}
					break;
			}
			return dt;
		}

		/// <summary>
		/// 判断数据库中是否存在指定的表。
		/// </summary>
		/// <returns>表是否存在。</returns>
		public bool TableExists(string tabName)
		{
			switch (this.DataType)
			{
				case DataType.SQL:
					// The name sits inside a quoted literal, with single quotes doubled by
					// EscapeSqlValue. ExecuteScalar returns null when no row matches, and also
					// when the query fails.
					object sqlName = this.ExecuteScalar("Select Distinct Name from SysObjects where xType='U' and name = '" + EscapeSqlValue(tabName) + "'", CommandType.Text);
					return sqlName != null;
				case DataType.Oracle:
					object oracleName = this.ExecuteScalar("Select Distinct table_name from all_tables where tablespace_name is not null and table_name='" + EscapeSqlValue(tabName) + "'", CommandType.Text);
					return oracleName != null;
				default:
					if (!this.Open()) return false;

					DbConnection dbConn = this._dbContexts[Thread.CurrentThread.ManagedThreadId].GetDbConn();
					// The restriction arrays put tabName in the third position, the table-name
					// slot for the Tables schema.
					DataTable dt = dbConn is OleDbConnection odbConn ? odbConn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, tabName, DBConstants.TABLETYPE })
						: dbConn.GetSchema("Tables", new string[] { null, null, tabName });
					this.CloseContext();

					return dt.Rows.Count > 0;
			}
		}

		/// <summary>
		/// 获取对应表的字段信息。
		/// </summary>
		/// <returns>表相关信息。</returns>
		public DataTable GetColumnsInfo(string tabName)
		{
			string sqlCmd;
			DataTable dt = null;

			switch (this.DataType)
			{
				case DataType.SQL:
					// SQL Server uses a parameterized query over syscolumns joined to sysobjects,
					// ordered by column position.
					sqlCmd = "select c.name, c.isnullable from syscolumns c inner join sysobjects o on c.id = o.id where o.name = @tabName order by c.colid";
					dt = this.GetDataTable(sqlCmd, CommandType.Text, new DbParameter[] { this.CreateParameter(DbType.String, ParameterDirection.Input, "@tabName", tabName) });
					break;
				case DataType.Oracle:
					// The Oracle query returns only columns that carry comments and belong to
					// owner SI.
					sqlCmd = "Select * From All_col_comments where comments is not null and OWNER='SI' and TABLE_NAME='" + EscapeSqlValue(tabName) + "'";
					dt = this.GetDataTable(sqlCmd);
					break;
				default:
					if (!this.Open()) return null;

					DbConnection dbConn = this._dbContexts[Thread.CurrentThread.ManagedThreadId].GetDbConn();
					dt = dbConn is OleDbConnection odbConn ? odbConn.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, tabName })
						: dbConn.GetSchema("Columns", new string[] { null, null, tabName });
					this.CloseContext();
					// As in GetTablesList, columns are removed backwards and only the four named
					// in DBConstants are kept.
					for (int i = dt.Columns.Count - 1; i > -1; --i)
					{
						string columnName = dt.Columns[i].ColumnName.ToLower();
						if (columnName != DBConstants.COLUMN_NAME && columnName != DBConstants.COLUMN_DATATYPE && columnName != DBConstants.COLUMN_DESCRIPTION && columnName != DBConstants.COLUMN_ISNULLABLE)
							dt.Columns.RemoveAt(i);
					}
					break;
			}
			return dt;
		}

		/// <summary>
		/// 获取存储过程列表。
		/// </summary>
		/// <returns>存储过程列表</returns>
		public DataTable GetProcedureList()
		{
			DataTable dt = null;
			switch (this.DataType)
			{
				case DataType.SQL:
					dt = this.GetDataTable(DBConstants.SQLPROCEDURELIST);
					break;
				case DataType.Oracle:
					dt = this.GetDataTable(DBConstants.ORACLEPROCEDURELIST);
					break;
				default:
					// Other providers get an empty table with one column, so callers always
					// receive the same shape.
					dt = new DataTable();
					dt.Columns.Add(DBConstants.SP_NAME);
					break;
			}
			return dt;
		}

		/// <summary>
		/// 获取存储过程相关信息。
		/// </summary>
		/// <returns>存储过程相关信息</returns>
		public DataTable GetProcedureInfo(string procedName)
		{
			string sqlCmd;
			DataTable dt = null;

			switch (this.DataType)
			{
				case DataType.SQL:
					// The procedure name is appended to a fixed query prefix and closed with a
					// quote, so the prefix must end inside an open string literal.
					sqlCmd = DBConstants.SQLPROCEDURETEXT + EscapeSqlValue(procedName) + "'";
					dt = this.GetDataTable(sqlCmd);
					break;
				case DataType.Oracle:
					sqlCmd = DBConstants.ORACLEPROCEDURETEXT + EscapeSqlValue(procedName) + "'";
					dt = this.GetDataTable(sqlCmd);
					break;
				default:
					// Providers other than SQL Server and Oracle get null.
					return null;
			}
			return dt;
		}

		/// <summary>
		/// 转义 SQL 字符串常量中的单引号。
		/// </summary>
		/// <param name="value">原始值。</param>
		/// <returns>转义后的值。</returns>
		private static string EscapeSqlValue(string value)
		{
			// Doubling each single quote keeps a value inside one SQL string literal, so a'b is
			// sent as a''b. Null stays null.
			return value == null ? null : value.Replace("'", "''");
		}

		#endregion

		#region AsyncFunction - 异步操作
		/// <summary>
		/// 方法介绍：异步执行数据访问操作。操作完成时触发 AsyncCompleted 事件。
		/// </summary>
		/// <param name="method">要执行的方法名称。</param>
		/// <param name="args">方法对应的参数。</param>
		/// <param name="transactionID">事务 ID，用于区分事务处理事件。</param>
		public void AsyncFunction(string method, string transactionID, params Object[] args)
		{
			WaitCallback wcb = null;
			// The name is lowercased before matching, so each case label constant must itself be
			// lowercase to be reachable.
			switch (method.ToLower())
			{
				case DBConstants.TRYCONNECTION:
					wcb = new WaitCallback(AsyncTryConnection);
					break;
				case DBConstants.GETDATASET:
					wcb = new WaitCallback(AsyncGetDataSet);
					break;
				case DBConstants.GETDATATABLE:
					wcb = new WaitCallback(AsyncGetDataTable);
					break;
				case DBConstants.EXECUTECOMMAND:
					wcb = new WaitCallback(AsyncExecuteCommand);
					break;
				case DBConstants.EXECUTESCALAR:
					wcb = new WaitCallback(AsyncExecuteScalar);
					break;
				default:
					// An unknown name is reported and nothing is queued, so AsyncCompleted never
					// fires for that transaction ID.
					this.ExceptionHandle(DBConstants.METHODISNOTEXISTLOG,
							DBConstants.METHODISNOTEXISTMessage1 + method + DBConstants.METHODISNOTEXISTMessage2);
					return;
			}
			// The work item receives the transaction ID and the original argument array as a pair.
			// Each Async handler reads args[1] by position.
			ThreadPool.QueueUserWorkItem(wcb, new object[] { transactionID, args });
		}

		/// <summary>
		/// 判断对象是在数据源是否存在。
		/// </summary>
		/// <param name="entity">一个对象。</param>
		/// <returns>数据是否存在。</returns>
		public bool EntityExists(Object entity)
		{
			// Reads the class and property attributes of the entity to find its table and key
			// fields.
			DataTable pkSet = this.GetTableConstraintDS(entity, null, null, null);
			if (pkSet == null)
				return false;

			// Existence is tested only through key fields, so an entity without any is rejected
			// and reported.
			if (pkSet.Select(DBConstants.FILTER_PRIMARY).Length == 0)
			{
				this.ExceptionHandle(DBConstants.ENTITYEXISTSLOG,
						DBConstants.PRIMARYKEYNOEXISTSTABLEINFO);
				return false;
			}

			DbCommand cmd = this.CreateDbCommand();
			if (cmd == null)
				return false;

			DbDataAdapter sda = this.CreateDbDataAdapter();
			sda.SelectCommand = cmd;

			// Builds the SELECT with a WHERE clause over the key values read from the entity's
			// properties.
			this.CreateDbCommand(pkSet, HandleType.Select, cmd);

			bool flag = false;
			try
			{
				DataTable found = new DataTable();
				sda.Fill(found);
				// Any returned row counts as existing.
				flag = (found.Rows.Count > 0);
				found.Dispose();
			}
			catch (Exception ex)
			{
				this.ExceptionHandle(DBConstants.ENTITYEXISTSLOG,
						DBConstants.ENTITYSELECTEXECUTE + cmd.CommandText + DBConstants.HandEmpty + ex.Message);
				flag = false;
			}
			sda.Dispose();

			this.CloseContext();
			return flag;
		}

		/// <summary>
		/// 执行对象的操作。
		/// </summary>
		/// <param name="entity">一个对象。</param>
		/// <param name="handle">执行的操作。</param>
		/// <returns>执行成功，则返回 true，反之返回 false。</returns>
		public bool EntityHandle(Object entity, HandleType handle)
		{
			// Each action is forwarded with no key list, no excluded properties and no extra
			// values, so the property categories alone decide the keys.
			switch (handle)
			{
				case HandleType.Add:
					return this.EntityAdd(entity, null, null);
				case HandleType.Delete:
					return this.EntityDelete(entity, null);
				case HandleType.Edit:
					return this.EntityEdit(entity, null, null, null);
				case HandleType.Select:
					return this.EntitySelect(entity, null, null);
				default:
					return false;
			}
		}

		/// <summary>
		/// 从数据源中查找数据映射到指定对象中。
		/// </summary>
		/// <param name="entity">一个对象。</param>
		/// <param name="keys">作为查询条件的属性名称，用 “,” 隔开。</param>
		/// <param name="elideItems">不参与映射的属性名称，用 “,” 隔开。</param>
		/// <returns>执行成功，则返回 true，反之返回 false。</returns>
		public bool EntitySelect(Object entity, string keys, string elideItems)
		{
			// With a key list, the named properties become the WHERE fields and every other mapped
			// property becomes a selected column, whatever its category.
			DataTable parameterDict = this.GetTableConstraintDS(entity, keys, elideItems, null);
			if (parameterDict == null)
				return false;

			if (parameterDict.Select(DBConstants.FILTER_PRIMARY).Length == 0)
			{
				this.ExceptionHandle(DBConstants.ENTITYSELECTLOG,
						DBConstants.PRIMARYKEYNOEXISTSTABLEINFO);
				return false;
			}

			DbCommand cmd = this.CreateDbCommand();
			if (cmd == null)
				return false;

			this.CreateDbCommand(parameterDict, HandleType.Select, cmd);
			DataTable table = null;

			try
			{
				DbDataAdapter sda = this.CreateDbDataAdapter();
				sda.SelectCommand = cmd;
				table = new DataTable();
				sda.Fill(table);
				sda.Dispose();
			}
			catch (Exception ex)
			{
				this.ExceptionHandle(DBConstants.ENTITYSELECTLOG,
						DBConstants.ENTITYSELECTEXECUTE + cmd.CommandText + DBConstants.HandEmpty + ex.Message);
				this.CloseContext();
				return false;
			}

			// The session is handed back before mapping, since copying values into the entity
			// needs no connection.
			this.CloseContext();

			// When no row matches, false is returned and the entity is left unchanged.
			if (table.Rows.Count == 0)
				return false;

			Type entityType = entity.GetType();
			bool flag = true;

			// Only the first returned row is mapped. Each non-key field is copied to the property
			// recorded for it.
			DataRow[] fieldRows = parameterDict.Select(DBConstants.FILTER_UNPRIMARY);
			foreach (DataRow info in fieldRows)
			{
				string tableFiledName = info[DBConstants.FIELD_NAME].ToString();
				string propertyName = info[DBConstants.PROPERTY_NAME].ToString();
				PropertyInfo property = entityType.GetProperty(propertyName);
				// Read-only properties are skipped. DBNull values are skipped below as well, so
				// such a property keeps its current value.
				if (!property.CanWrite)
					continue;

				if (table.Rows[0][tableFiledName] == DBNull.Value)
					continue;

				object setValue = table.Rows[0][tableFiledName];
				// DateTime and numeric properties go through Convert, so a database value of
				// another numeric type, such as a decimal for an int property, still fits. Any
				// other property type receives the raw value, which must already match.
				Type filedType = property.PropertyType;

				try
				{
					// Binary column data is turned back into an Image when the property type is
					// exactly Image or Bitmap.
					if (filedType.Equals(typeof(Image)) || filedType.Equals(typeof(Bitmap)))
					{
						setValue = this.ImageBytesChange((byte[])setValue);
						property.SetValue(entity, setValue, null);
					}
					else if (filedType.Equals(typeof(DateTime)))
						property.SetValue(entity, Convert.ToDateTime(setValue), null);
					else if (filedType.Equals(typeof(int)))
						property.SetValue(entity, Convert.ToInt32(setValue), null);
					else if (filedType.Equals(typeof(float)))
						property.SetValue(entity, Convert.ToSingle(setValue), null);
					else if (filedType.Equals(typeof(decimal)))
						property.SetValue(entity, Convert.ToDecimal(setValue), null);
					else if (filedType.Equals(typeof(float)))
						property.SetValue(entity, Convert.ToSingle(setValue), null);
					else if (filedType.Equals(typeof(short)))
						property.SetValue(entity, Convert.ToInt16(setValue), null);
					else if (filedType.Equals(typeof(int)))
						property.SetValue(entity, Convert.ToInt32(setValue), null);
					else if (filedType.Equals(typeof(long)))
						property.SetValue(entity, Convert.ToInt64(setValue), null);
					else
						property.SetValue(entity, setValue, null);

				}
				catch (Exception ex)
				{
					// A failed conversion or assignment stops the mapping. Properties set before
					// it keep their new values, and false is returned.
					this.ExceptionHandle(DBConstants.ENTITYSELECTLOG,
							DBConstants.ENTITYSELECTSEPARATOR + parameterDict.TableName +
							DBConstants.ENTITYSELECTSEPARATOR + tableFiledName +
							DBConstants.UNSELECTPROPERTYNAMEERROR + propertyName + DBConstants.HandEmpty + ex.Message);
					flag = false;
					break;
				}
				continue;
			}
			table.Dispose();
			return flag;
		}

		/// <summary>
		/// 从指定对象映射成更新数据到数据源的表中。
		/// </summary>
		/// <param name="entity">一个对象。</param>
		/// <param name="keys">作为查询条件的属性名称，用 “,” 隔开。</param>
		/// <param name="elideItems">不参与映射的属性名称，用 “,” 隔开。</param>
		/// <param name="otherValues">附加的查询字段及对应值。</param>
		/// <returns>执行成功，则返回 true，反之返回 false。</returns>
		public bool EntityEdit(Object entity, string keys, string elideItems, Dictionary<string, object> otherValues)
		{
			DataTable parameterDict = this.GetTableConstraintDS(entity, keys, elideItems, otherValues);
			if (parameterDict == null)
				return false;

			// An update without any key field is refused before a command is built, because its
			// WHERE text would have no condition.
			if (parameterDict.Select(DBConstants.FILTER_PRIMARY).Length == 0)
			{
				this.ExceptionHandle(DBConstants.ENTITYEDITLOG,
						DBConstants.PRIMARYKEYNOEXISTSTABLEINFO);
				return false;
			}

			DbCommand cmd = this.CreateDbCommand();
			if (cmd == null)
				return false;

			this.CreateDbCommand(parameterDict, HandleType.Edit, cmd);
			bool flag = false;
			try
			{
				// The affected row count is ignored, so an entity whose key matches nothing still
				// reports success.
				cmd.ExecuteNonQuery();
				flag = true;
			}
			catch (Exception ex)
			{
				this.ExceptionHandle(DBConstants.ENTITYEDITLOG,
						DBConstants.ENTITYEDITEXECUTE + cmd.CommandText + DBConstants.HandEmpty + ex.Message);
			}

			cmd.Dispose();
			this.CloseContext();
			return flag;
		}

		/// <summary>
		/// 增加指定对象映射成数据到数据源的表中。
		/// </summary>
		/// <param name="entity">一个对象。</param>
		/// <param name="elideItems">不参与映射的属性名称，用 “,” 隔开。</param>
		/// <param name="otherValues">附加的查询字段及对应值。</param>
		/// <returns>执行成功，则返回 true，反之返回 false。</returns>
		public bool EntityAdd(Object entity, string elideItems, Dictionary<string, object> otherValues)
		{
			DataTable parameterDict = this.GetTableConstraintDS(entity, null, elideItems, otherValues);
			if (parameterDict == null)
				return false;

			DbCommand cmd = this.CreateDbCommand();
			if (cmd == null)
				return false;

			this.CreateDbCommand(parameterDict, HandleType.Add, cmd);
			bool flag = false;
			try
			{
				cmd.ExecuteNonQuery();

				DataRow[] parameterRows = parameterDict.Select(DBConstants.FILTER_AUTOGENERATE);
				foreach (DataRow parameterRow in parameterRows)
				{
					PropertyInfo property = entity.GetType().GetProperty(parameterRow[DBConstants.PROPERTY_NAME].ToString());
					if (!property.CanWrite)
						continue;

					Type filedType = property.PropertyType;
					string idName = (this.DataType == DataType.Oracle) ? DBConstants.ORACLEPARAMETERHEAD : DBConstants.SQLPARAMETERHEAD;
					Object object_id = cmd.Parameters[idName + parameterRow[DBConstants.FIELD_NAME].ToString()].Value;

					// Only numeric property types receive the generated value. For any other type
					// the property is not set.
					if (filedType.Equals(typeof(int)))
						property.SetValue(entity, Convert.ToInt32(object_id), null);
					else if (filedType.Equals(typeof(float)))
						property.SetValue(entity, Convert.ToSingle(object_id), null);
					else if (filedType.Equals(typeof(decimal)))
						property.SetValue(entity, Convert.ToDecimal(object_id), null);
					else if (filedType.Equals(typeof(float)))
						property.SetValue(entity, Convert.ToSingle(object_id), null);
					else if (filedType.Equals(typeof(short)))
						property.SetValue(entity, Convert.ToInt16(object_id), null);
					else if (filedType.Equals(typeof(int)))
						property.SetValue(entity, Convert.ToInt32(object_id), null);
					else if (filedType.Equals(typeof(long)))
						property.SetValue(entity, Convert.ToInt64(object_id), null);
					continue;
				}

				flag = true;
			}
			catch (Exception ex)
			{
				this.ExceptionHandle(DBConstants.ENTITYADDLOG,
						DBConstants.ENTITYEDITEXECUTE + cmd.CommandText + DBConstants.HandEmpty + ex.Message);
			}

			cmd.Dispose();
			this.CloseContext();
			return flag;
		}

		/// <summary>
		/// 从数据源中删除指定对象映射成数据到数据源的表中。
		/// </summary>
		/// <param name="entity">一个对象。</param>
		/// <param name="keys">作为查询条件的属性名称，用 “,” 隔开。</param>
		/// <returns>执行成功，则返回 true，反之返回 false。</returns>
		public bool EntityDelete(Object entity, string keys)
		{
			DataTable parameterDict = this.GetTableConstraintDS(entity, keys, null, null);
			if (parameterDict == null)
				return false;

			// An entity without a key field is refused before any command is built.
			if (parameterDict.Select(DBConstants.FILTER_PRIMARY).Length == 0)
			{
				this.ExceptionHandle(DBConstants.ENTITYDELETELOG,
						DBConstants.PRIMARYKEYNOEXISTSTABLEINFO);
				return false;
			}

			DbCommand cmd = this.CreateDbCommand();
			if (cmd == null)
				return false;

			this.CreateDbCommand(parameterDict, HandleType.Delete, cmd);

			bool flag = false;
			try
			{
				cmd.ExecuteNonQuery();
				flag = true;
			}
			catch (Exception ex)
			{
				this.ExceptionHandle(DBConstants.ENTITYDELETELOG,
						DBConstants.ENTITYEDITEXECUTE + cmd.CommandText + DBConstants.HandEmpty + ex.Message);
			}

			cmd.Dispose();
			this.CloseContext();
			return flag;
		}
		#endregion

		#region Connection - 数据库连接
		/// <summary>
		/// 试着连接。
		/// </summary>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		public bool TryConnection()
		{
			// Opens or reuses this thread's session and then hands it back, so success means a
			// connection could be opened with the current provider string.
			if (!this.Open())
				return false;

			this.CloseContext();
			return true;
		}

		/// <summary>
		/// 打开数据库并绑定到特定事务线程。
		/// </summary>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		private bool Open()
		{
			// Handle 0 with Unspecified opens or reuses the session without starting a
			// transaction.
			int tid = Thread.CurrentThread.ManagedThreadId;
			return this.WriteLockContext(tid, 0, IsolationLevel.Unspecified);
		}
		/// <summary>
		/// 打开数据库并绑定到特定事务线程。
		/// </summary>
		/// <param name="level">事务 IsolationLevel。</param>
		private void Open(IsolationLevel level)
		{
			// The boolean result is dropped, so TransactionBegin gives no sign when no connection
			// could be opened.
			int tid = Thread.CurrentThread.ManagedThreadId;
			this.WriteLockContext(tid, 0, level);
		}
		/// <summary>
		/// 关闭数据库并解除绑定特定事务线程。
		/// </summary>
		private void CloseContext()
		{
			// Handle 1 only stamps the session through UpUtc. The connection, the dictionary entry
			// and any transaction all remain for the next call on this thread.
			int tid = Thread.CurrentThread.ManagedThreadId;
			this.WriteLockContext(tid, 1, IsolationLevel.Unspecified);
		}
		/// <summary>
		/// 根据需要打开数据库并绑定到特定事务线程。
		/// </summary>
		/// <param name="tid">当前事务线程 ID 。</param>
		/// <param name="handle">0 为打开，1 为关闭，2 为销毁。</param>
		/// <param name="level">事务隔离级别。</param>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		private bool WriteLockContext(int tid, int handle, IsolationLevel level)
		{
			// The pooled path runs only for an open request from a thread that has no session yet.
			if (this._pooling && handle == 0 && !this._dbContexts.ContainsKey(tid))
			{
				// Locking the dictionary object serializes session creation and the state changes
				// below across threads. The ConcurrentDictionary alone does not make a
				// check-then-add sequence atomic.
				Monitor.Enter(this._dbContexts);
				try
				{
					// Polls in 100 ms steps while more than _maxCount sessions are live, releasing
					// the lock while it waits so the idle watchers can destroy their sessions. The
					// wait ends with false as soon as Dispose has set disposed, so shutdown does
					// not hang here.
					while (this._dbContexts.Count > this._maxCount)
					{
						Monitor.Wait(this._dbContexts, 100);
						if (this.disposed)
							return false;
					}

					ConnectionSession pooledInfo = new ConnectionSession(this);
					if (pooledInfo.GetDbConn() == null)
					{
						// A session whose connection failed is marked for removal and never stored
						// in _dbContexts.
						pooledInfo.markedForRemoval = true;
						return false;
					}

					this._dbContexts[tid] = pooledInfo;
				}
				finally
				{
					Monitor.Exit(this._dbContexts);
				}
			}

			Monitor.Enter(this._dbContexts);
			try
			{
				if (this._dbContexts.ContainsKey(tid) != TrialChecker.IsActive())
					if (handle == 0)
					{
						if (this.disposed)
							return false;

						// When this branch runs for an open request, a fresh session replaces any
						// entry for the thread. It is refused after Dispose and marked for removal
						// if its connection fails.
						ConnectionSession newInfo = new ConnectionSession(this);
						if (newInfo.GetDbConn() == null)
						{
							newInfo.markedForRemoval = true;
							return false;
						}

						this._dbContexts[tid] = newInfo;
					}

				// Close and destroy requests from a thread without a session, and opens that
				// stored nothing, end here with false.
				if (!this._dbContexts.ContainsKey(tid))
					return false;

				ConnectionSession tInfo = this._dbContexts[tid];
				switch (handle)
				{
					case 0:
						// Reusing a session clears its removal mark.
						tInfo.markedForRemoval = false;

						// A transaction starts only for an explicit level and only when none is
						// active, so repeated TransactionBegin calls share the first transaction.
						if (level != IsolationLevel.Unspecified && tInfo.GetTransaction() == null)
							tInfo.SetDbTransaction(tInfo.GetDbConn().BeginTransaction(level));
						break;
					case 1:
						tInfo.UpUtc();
						break;
					case 2:
						// Only a session already marked for removal is destroyed. For an unmarked
						// one the call returns false and the session stays in the dictionary.
						if (!tInfo.markedForRemoval)
							return false;
						tInfo.Destroy();
						this._dbContexts.TryRemove(tid, out _);
						break;
				}

				return true;
			}
			finally
			{
				Monitor.Exit(this._dbContexts);
			}
		}

		/// <summary>
		/// 创建数据库 DbCommand 。
		/// </summary>
		/// <returns>数据库命令对象。</returns>
		private DbCommand CreateDbCommand()
		{
			// Every command-based method passes through here, so the thread's session is opened or
			// reused on demand.
			if (!this.Open())
				return null;

			int tid = Thread.CurrentThread.ManagedThreadId;
			ConnectionSession dbInfo = this._dbContexts[tid];
			DbCommand cmd = dbInfo.GetDbConn().CreateCommand();
			// Attaching the thread's current transaction, or null when there is none, makes every
			// command between TransactionBegin and commit or rollback part of that transaction.
			cmd.Transaction = dbInfo.GetTransaction();
			return cmd;
		}
		#endregion

		#region others - 其他操作

		/// <summary>
		/// 导出操作-图片转二进制数据
		/// </summary>
		/// <param name="image">图片对象</param>
		/// <returns>图片的二进制数据。</returns>
		private byte[] ImageBytesChange(Image image)
		{
			MemoryStream ms = new MemoryStream();
			try
			{
				// Saving in RawFormat keeps the image's original encoding. If saving fails, the
				// failure is reported and null is returned, and that null becomes the field value.
				image.Save(ms, image.RawFormat);
			}
			catch
			{
				this.ExceptionHandle(DBConstants.ENTITYHANDLELOG,
						DBConstants.INACCESSIBLEIMAGEFILE);
				return null;
			}
			byte[] bitByte = ms.ToArray();
			ms.Dispose();
			return bitByte;
		}

		/// <summary>
		/// 导出操作-二进制数据转图片
		/// </summary>
		/// <param name="bitByte">二进制数据</param>
		/// <returns>图片对象。</returns>
		private Image ImageBytesChange(byte[] bitByte)
		{
			// The stream is left open: GDI+ reads from it for as long as the image is in use.
			MemoryStream ms = new MemoryStream(bitByte);
			// The two true arguments ask GDI+ to use embedded color management and to validate the
			// image data.
			Image image = Image.FromStream(ms,true,true);
			return image;
		}

		/// <summary>
		/// 方法介绍：对象实体数据访问映射操作服务。
		/// </summary>
		/// <param name="entity">一个定义了属性特性的类对象。</param>
		/// <param name="keys">作为查询条件的属性名称，用 “,” 隔开。</param>
		/// <param name="elideItems">指定不包括的属性名称，用 “,” 隔开。</param>
		/// <param name="otherValues">附加的一组字段及对应值。</param>
		/// <returns>映射参数表。</returns>
		private DataTable GetTableConstraintDS(Object entity, string keys, string elideItems, Dictionary<string, object> otherValues)
		{
			// Both lists are lowercased and wrapped in DBConstants.HandNext so that a name matches
			// only as a whole entry. With separator S, the keys "ID" S "Name" become S "id" S
			// "name" S, and a property Name matches by finding S "name" S, while a property named
			// Nam does not.
			if (keys != null)
				keys = DBConstants.HandNext + keys.ToLower() + DBConstants.HandNext;
			if (elideItems != null)
				elideItems = DBConstants.HandNext + elideItems.ToLower() + DBConstants.HandNext;

			Type entityInfo = entity.GetType();
			object[] attributes;
			string categoryName = null;

			// The first CategoryAttribute on the class gives the table name. A class without one
			// yields null, and every entity method then returns false.
			attributes = entityInfo.GetCustomAttributes(true);
			foreach (Object attribute in attributes)
			{
				if (attribute.GetType().Equals(typeof(CategoryAttribute)))
				{
					categoryName = ((CategoryAttribute)attribute).Category;
					break;
				}
			}

			if (categoryName == null)
				return null;

			DataTable dtParameters = new DataTable(categoryName);
			dtParameters.Columns.Add(DBConstants.FIELD_NAME);
			dtParameters.Columns.Add(DBConstants.PROPERTY_NAME);
			dtParameters.Columns.Add(DBConstants.FIELD_TYPE);
			dtParameters.Columns.Add(DBConstants.FIELD_BACKSOURCE, typeof(int));
			dtParameters.Columns.Add(DBConstants.FIELD_PROPERTYVALUE, typeof(Object));

			string filter = null;
			PropertyInfo[] firstProperties = entityInfo.GetProperties();
			foreach (PropertyInfo property in firstProperties)
			{
				// Excluded properties are skipped before their attributes or values are read.
				if (elideItems != null)
					if (elideItems.Contains(DBConstants.HandNext + property.Name.ToLower() + DBConstants.HandNext))
						continue;

				string cagegory = null;
				string tableFiledName = null;

				attributes = property.GetCustomAttributes(true);
				foreach (Object attribute in attributes)
				{
					if (attribute.GetType().Equals(typeof(CategoryAttribute)))
					{
						cagegory = ((CategoryAttribute)attribute).Category;
					}
					else if (attribute.GetType().Equals(typeof(DescriptionAttribute)))
					{
						tableFiledName = ((DescriptionAttribute)attribute).Description;
					}
				}
				// A property takes part only when it has both a CategoryAttribute and a
				// DescriptionAttribute. The description is the column name, compared in lower
				// case.
				if (cagegory == null || tableFiledName == null)
					continue;

				tableFiledName = tableFiledName.ToLower();

				// Image and Bitmap values are stored as bytes so they can be sent as binary
				// parameters.
				Object filedValue = property.GetValue(entity, null);
				if (filedValue != null)
				{
					Type filedType = filedValue.GetType();
					if (filedType.Equals(typeof(Bitmap)) || filedType.Equals(typeof(Image)))
					{
						Image im = (Image)filedValue;
						filedValue = this.ImageBytesChange(im);
					}
				}

				if (keys == null)
				{
					// Without a key list the category decides the role, compared
					// case-insensitively. Properties with any other category are left out.
					switch (cagegory.ToLower())
					{
						case DBConstants.PRIMARY:
							dtParameters.Rows.Add(tableFiledName, property.Name, null, 1, filedValue);
							filter = filter + DBConstants.HandNext + tableFiledName;
							break;
						case DBConstants.AUTOGENERATE:
							dtParameters.Rows.Add(tableFiledName, property.Name, null, 2, filedValue);
							filter = filter + DBConstants.HandNext + tableFiledName;
							break;
						case DBConstants.COMMON:
							dtParameters.Rows.Add(tableFiledName, property.Name, null, 0, filedValue);
							filter = filter + DBConstants.HandNext + tableFiledName;
							break;
						default:
							break;
					}
				}
				else
				{
					if (keys.Contains(DBConstants.HandNext + property.Name.ToLower() + DBConstants.HandNext))
					{
						dtParameters.Rows.Add(tableFiledName, property.Name, null, 1, filedValue);
						filter = filter + DBConstants.HandNext + tableFiledName;
					}
					else
					{
						dtParameters.Rows.Add(tableFiledName, property.Name, null, 0, filedValue);
						filter = filter + DBConstants.HandNext + tableFiledName;
					}
				}
			}

			if (otherValues != null)
			{
				foreach (KeyValuePair<string, Object> info in otherValues)
				{
					// Extra values join as common fields with no property name. They are written
					// through parameters but never mapped back to the entity.
					dtParameters.Rows.Add(info.Key, null, null, 0, info.Value);
					filter = filter + DBConstants.HandNext + info.Key;
				}
			}

			// Nothing to map returns null, which also keeps the following Remove from running on a
			// null filter.
			if (dtParameters.Rows.Count == 0)
				return null;
			// Removes the one-character leading separator added before the first field name.
			filter = filter.Remove(0, 1);
			string editTableInfoSql = null;
			// This query only supplies column types, not rows. Oracle uses rownum < 0 and SQL
			// Server uses top 0, while other providers run the select unrestricted and read the
			// whole table.
			switch (this.DataType)
			{
				case DataType.Oracle:
					editTableInfoSql = "Select " + filter + " from " + dtParameters.TableName + " where rownum < 0";
					break;
				case DataType.SQL:
					editTableInfoSql = "Select top 0 " + filter + " from " + dtParameters.TableName;
					break;
				default:
					editTableInfoSql = "Select " + filter + " from " + dtParameters.TableName;
					break;
			}
			// QueryDataTable keeps the thread session on success, so the command built next reuses
			// the same connection.
			DataTable editTable = this.QueryDataTable(editTableInfoSql);
			if (editTable == null)
			{
				this.ExceptionHandle(DBConstants.GETTABLECONSTRAINTDSERROR,
						DBConstants.GETTABLECONSTRAINTDSERRORMessage1 + entityInfo.FullName + DBConstants.GETTABLECONSTRAINTDSERRORMessage2 + editTableInfoSql);
				return null;
			}
			foreach (DataRow dtParameterRow in dtParameters.Rows)
			{
				string fieldName = dtParameterRow[DBConstants.FIELD_NAME].ToString();
				if (!editTable.Columns.Contains(fieldName))
				{
					this.ExceptionHandle(DBConstants.GETTABLECONSTRAINTDSERROR,
							DBConstants.GETTABLECONSTRAINTDSERRORMessage1 + entityInfo.FullName + DBConstants.GETTABLECONSTRAINTDSERRORMessage4 + fieldName + DBConstants.GETTABLECONSTRAINTDSERRORMessage5);
				}

				// The .NET type name of the matching result column, such as Int32 or String, is
				// what CreateParameter later maps to a DbType.
				dtParameterRow[DBConstants.FIELD_TYPE] = editTable.Columns[fieldName].DataType.Name;
			}
			return dtParameters;
		}

		/// <summary>
		/// 方法介绍：以不同的方式获取数据源结构信息。
		/// </summary>
		/// <param name="editTable">编辑表对象。</param>
		/// <param name="editTableName">定义了数据源表名。</param>
		/// <param name="primaryKey">主键字段名称，用“,”相隔多个字段。</param>
		/// <param name="autoField">自动生成 Guid 或自动增长的字段，用“,”相隔多个字段。</param>
		/// <returns>返回键数据集。</returns>
		private DataTable GetTableConstraintDS(DataTable editTable, string editTableName,
				string primaryKey, string autoField)
		{
			string sqlCmd = null;
			switch (this.DataType)
			{
				case DataType.Oracle:
					sqlCmd = DBConstants.ORACLEGETTABLECONSTRAINT;
					break;
				case DataType.SQL:
					sqlCmd = DBConstants.SQLGETTABLECONSTRAINT1 + editTableName + DBConstants.SQLGETTABLECONSTRAINT2;
					break;
				default:
					sqlCmd = DBConstants.OLEGETTABLECONSTRAINT1 + editTableName + DBConstants.OLEGETTABLECONSTRAINT2;
					break;
			}
			// Only the columns of the result are used. Each returned column that is also present
			// in editTable becomes one row of the key table.
			DataTable fieldInfoSet = this.QueryDataTable(sqlCmd);

			if (fieldInfoSet == null)
				return null;

			if (primaryKey != null)
				primaryKey = DBConstants.HandNext + primaryKey.ToLower() + DBConstants.HandNext;
			if (autoField != null)
				autoField = DBConstants.HandNext + autoField.ToLower() + DBConstants.HandNext;

			DataTable pkSet = new DataTable(editTableName);
			pkSet.Columns.Add(DBConstants.FIELD_NAME);
			pkSet.Columns.Add(DBConstants.FIELD_TYPE);
			pkSet.Columns.Add(DBConstants.FIELD_BACKSOURCE, typeof(int));
			pkSet.Columns.Add(DBConstants.FIELD_PROPERTYVALUE, typeof(Object));
			foreach (DataColumn fieldInfo in fieldInfoSet.Columns)
			{
				string fieldName = fieldInfo.ColumnName.ToLower();
				// Columns missing from the edited table are left out, so the commands only touch
				// fields the caller's table has.
				if (!editTable.Columns.Contains(fieldName))
					continue;

				string fieldType = fieldInfo.DataType.Name;
				if (autoField != null)
				{
					if (autoField.Contains(DBConstants.HandNext + fieldName + DBConstants.HandNext))
					{
						pkSet.Rows.Add(fieldName, fieldType, 2);
						continue;
					}
				}
				if (primaryKey != null)
				{
					if (primaryKey.Contains(DBConstants.HandNext + fieldName + DBConstants.HandNext))
					{
						pkSet.Rows.Add(fieldName, fieldType, 1);
						continue;
					}
				}
				// Columns in neither list are ordinary fields with role 0.
				pkSet.Rows.Add(fieldName, fieldType, 0);
				continue;
			}
			return pkSet;
		}

		/// <summary>
		/// 方法介绍：创建只保存数据结构的 DataTable。
		/// </summary>
		/// <param name="editTable">编辑表对象。</param>
		/// <param name="editTableName">定义了数据源表名。</param>
		/// <returns>只包含结构的 DataTable。</returns>
		private DataTable GetTableConstraintDS(DataTable editTable, string editTableName)
		{
			// Lists every column of the table with a database type chosen from its .NET type, each
			// with role 0, for creating and filling an export target.
			DataTable pkSet = new DataTable(editTableName);
			pkSet.Columns.Add(DBConstants.FIELD_NAME);
			pkSet.Columns.Add(DBConstants.FIELD_TYPE);
			pkSet.Columns.Add(DBConstants.FIELD_BACKSOURCE, typeof(int));
			pkSet.Columns.Add(DBConstants.FIELD_PROPERTYVALUE, typeof(Object));
			foreach (DataColumn fieldInfo in editTable.Columns)
			{
				string fieldName = fieldInfo.ColumnName.ToLower();
				string fieldType = this.GetTypeString(fieldInfo.DataType.Name);
				pkSet.Rows.Add(fieldInfo.ColumnName, fieldType, 0);
			}
			return pkSet;
		}

		/// <summary>
		/// 方法介绍：根据传递的 .Net 类型获取相应数据库类型字符串。
		/// </summary>
		/// <param name="typeName">数据源类型。</param>
		/// <returns>返回数据库字符串。</returns>
		private string GetTypeString(string typeName)
		{
			// Maps lowercased .NET type names to database type names for CREATE TABLE. Any name
			// without a matching case falls to the default text type.
			switch (typeName.ToLower())
			{
				case DBConstants.BOOLEANLOWERCASE:
					return DBConstants.BIT;
				case DBConstants.INT16LOWERCASE:
					return DBConstants.SMALLINT;
				case DBConstants.INT:
				case DBConstants.INT32LOWERCASE:
					return DBConstants.INT;
				case DBConstants.INT64LOWERCASE:
					return DBConstants.BIGINT;
				case DBConstants.DECIMALLOWERCASE:
					return DBConstants.DECIMAL;
				case DBConstants.REAL:
					return DBConstants.REAL;
				case DBConstants.DATETIMELOWERCASE:
					return DBConstants.DATETIME;
				case DBConstants.FLOATORSINGLE:
					return DBConstants.FLOATORSINGLE;
				case DBConstants.BYTELOWERCASE:
					return DBConstants.TINYINT;
				case DBConstants.BYTESLOWERCASE:
					return DBConstants.IMAGE;
				default:
					return DBConstants.NVARCHAR255;
			}
		}

		/// <summary>
		/// 执行查询并返回结构信息表，出错时返回 null。
		/// </summary>
		/// <param name="sqlCmd">一个 SQL 查询字符串。</param>
		/// <returns>查询结果表。</returns>
		private DataTable QueryDataTable(string sqlCmd)
		{
			// Unlike GetDataTable, success does not hand the session back, so the callers that
			// build commands next keep using the same connection. Only a failure hands it back.
			DbCommand cmd = this.CreateDbCommand();
			if (cmd == null)
				return null;

			DbDataAdapter sda = this.CreateDbDataAdapter();
			sda.SelectCommand = cmd;
			cmd.CommandText = sqlCmd;

			DataTable table = new DataTable();
			try
			{
				sda.Fill(table);
			}
			catch (Exception ex)
			{
				this.ExceptionHandle(DBConstants.QUERYDATATABLEERROR, ex.Message);
				table.Dispose();
				table = null;
				this.CloseContext();
			}

			cmd.Dispose();
			sda.Dispose();
			return table;
		}

		/// <summary>
		/// 使用指定的数据适配器更新 DataTable、DataSet 或 DataRow[] 数据。
		/// </summary>
		/// <param name="data">要更新的数据。</param>
		/// <param name="dataAdapter">数据适配器。</param>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		private bool UpdataVirtual(object data, DbDataAdapter dataAdapter)
		{
			bool flag;
			try
			{
				// Types are compared exactly, and the data goes to the Update overload for its
				// runtime type.
				if (data.GetType().Equals(typeof(DataTable)))
					dataAdapter.Update((DataTable)data);
				else if (data.GetType().Equals(typeof(DataSet)))
					dataAdapter.Update((DataSet)data);
				else if (data.GetType().Equals(typeof(DataRow[])))
					dataAdapter.Update((DataRow[])data);
				flag = true;
			}
			catch (Exception ex)
			{
				this.ExceptionHandle(DBConstants.UPDATAERROR, ex.Message);
				flag = false;
			}
			return flag;
		}

		/// <summary>
		/// 根据键数据集创建指定操作的数据库命令。
		/// </summary>
		/// <param name="pkSet">键数据集。</param>
		/// <param name="handle">执行的操作。</param>
		/// <returns>数据库命令对象。</returns>
		private DbCommand CreateDbCommand(DataTable pkSet, HandleType handle)
		{
			// Creates a command bound to the thread's session and transaction, then fills in its
			// text and parameters.
			DbCommand cmd = this.CreateDbCommand();
			this.CreateDbCommand(pkSet, handle, cmd);
			return cmd;
		}

		/// <summary>
		/// 根据键数据集设置指定操作的命令语句及参数。
		/// </summary>
		/// <param name="pkSet">键数据集。</param>
		/// <param name="handle">执行的操作。</param>
		/// <param name="cmd">要设置的数据库命令对象。</param>
		private void CreateDbCommand(DataTable pkSet, HandleType handle, DbCommand cmd)
		{
			string fields = null;
			string values = null;
			string fieldName = null;
			string where = null;
			string sets = null;
			string output = null;
			// Clearing first lets one command object be refilled for a different table or
			// operation, as UpDataSet does.
			cmd.Parameters.Clear();
			// Oracle and the other providers use different prefixes for parameter names. The same
			// prefix appears in the SQL text and in the name that CreateParameter assigns, so the
			// two must agree.
			string head = (this.DataType == DataType.Oracle) ? DBConstants.ORACLEPARAMETERHEAD : DBConstants.SQLPARAMETERHEAD;

			switch (handle)
			{
				case HandleType.Add:
					foreach (DataRow row in pkSet.Rows)
					{
						fieldName = row[DBConstants.FIELD_NAME].ToString();
						if (row[DBConstants.FIELD_BACKSOURCE].ToString() == DBConstants.AUTOGENERATEVALUE)
						{
							output = DBConstants.INSERTOUTPUT1 + head + fieldName + DBConstants.INSERTOUTPUT2 + head + head + DBConstants.INSERTOUTPUT3;
							DbParameter outParameter = this.CreateParameter(fieldName, row[DBConstants.FIELD_TYPE].ToString(), null);
							outParameter.Direction = ParameterDirection.Output;
							outParameter.SourceVersion = DataRowVersion.Default;
							cmd.Parameters.Add(outParameter);
							cmd.UpdatedRowSource = UpdateRowSource.OutputParameters;
						}
						else
						{
							// Column and value lists get a one-character separator before each
							// entry, which the Remove(0, 1) calls below strip from the first one.
							fields = fields + DBConstants.FIELDBEGIN + fieldName + DBConstants.FIELDEND;
							values = values + DBConstants.HandNext + head + fieldName;
							cmd.Parameters.Add(this.CreateParameter(fieldName, row[DBConstants.FIELD_TYPE].ToString(), row[DBConstants.FIELD_PROPERTYVALUE]));
						}
					}
					if (fields != null)
						fields = fields.Remove(0, 1);
					if (values != null)
						values = values.Remove(0, 1);
					cmd.CommandText = DBConstants.INSERTINTO + pkSet.TableName + DBConstants.INSERTFIELDS + fields + DBConstants.INSERTVALUES + values + DBConstants.INSERTEND + output;
					break;
				case HandleType.Delete:
					foreach (DataRow row in pkSet.Select(DBConstants.FILTER_KEYFIELD))
					{
						fieldName = row[DBConstants.FIELD_NAME].ToString();
						where = where + DBConstants.HandAnd + fieldName + DBConstants.HandEqual + head + fieldName;
						// Each key row adds HandAnd, the column, HandEqual and the prefixed
						// parameter name to the WHERE text. The later Remove(0, 5) strips five
						// characters, which must equal the length of HandAnd for the clause to
						// start cleanly.
						cmd.Parameters.Add(this.CreateParameter(fieldName, row[DBConstants.FIELD_TYPE].ToString(), row[DBConstants.FIELD_PROPERTYVALUE]));
					}
					if (where != null)
						where = where.Remove(0, 5);
					cmd.CommandText = DBConstants.DELETEFROM + pkSet.TableName + DBConstants.SQLWHERE + where;
					break;
				case HandleType.Edit:
					foreach (DataRow row in pkSet.Select(DBConstants.FILTER_UNPRIMARY))
					{
						fieldName = row[DBConstants.FIELD_NAME].ToString();
						// SET entries use the same one-character FIELDBEGIN separator as the
						// insert column list.
						sets = sets + DBConstants.FIELDBEGIN + fieldName + DBConstants.HandEqual + head + fieldName;
						cmd.Parameters.Add(this.CreateParameter(fieldName, row[DBConstants.FIELD_TYPE].ToString(), row[DBConstants.FIELD_PROPERTYVALUE]));
					}
					foreach (DataRow row in pkSet.Select(DBConstants.FILTER_KEYFIELD))
					{
						fieldName = row[DBConstants.FIELD_NAME].ToString();
						where = where + DBConstants.HandAnd + fieldName + DBConstants.HandEqual + head + fieldName;
						// Parameters are added in the order their names appear in the text: SET
						// fields first, then keys.
						cmd.Parameters.Add(this.CreateParameter(fieldName, row[DBConstants.FIELD_TYPE].ToString(), row[DBConstants.FIELD_PROPERTYVALUE]));
					}
					if (sets != null)
						sets = sets.Remove(0, 1);
					if (where != null)
						where = where.Remove(0, 5);
					cmd.CommandText = DBConstants.UPDATE + pkSet.TableName + DBConstants.UPDATESET + sets + DBConstants.UPDATEWHERE + where;
					break;
				case HandleType.Select:
					foreach (DataRow row in pkSet.Select(DBConstants.FILTER_UNPRIMARY))
					{
						fieldName = row[DBConstants.FIELD_NAME].ToString();
						// Selected columns are prefixed with SELECTFIELDBEGIN. The Remove(0, 2)
						// below assumes that separator is two characters long.
						fields = fields + DBConstants.SELECTFIELDBEGIN + fieldName + DBConstants.FIELDEND;
					}
					foreach (DataRow row in pkSet.Select(DBConstants.FILTER_KEYFIELD))
					{
						fieldName = row[DBConstants.FIELD_NAME].ToString();
						where = where + DBConstants.HandAnd + fieldName + DBConstants.HandEqual + head + fieldName;
						cmd.Parameters.Add(this.CreateParameter(fieldName, row[DBConstants.FIELD_TYPE].ToString(), row[DBConstants.FIELD_PROPERTYVALUE]));
					}
					if (fields != null)
						fields = fields.Remove(0, 2);
					if (where != null)
						where = where.Remove(0, 5);
					// Only key values become parameters. The selected columns are the non-key
					// fields that EntitySelect maps back.
					cmd.CommandText = "Select " + fields + DBConstants.SELECTFROM + pkSet.TableName + DBConstants.SQLWHERE + where;
					break;
			}
		}

		/// <summary>
		/// 根据字段名称、类型名称和值创建数据参数。
		/// </summary>
		/// <param name="fieldName">字段名称。</param>
		/// <param name="typeName">字段类型名称。</param>
		/// <param name="value">参数值。</param>
		/// <returns>数据参数。</returns>
		private DbParameter CreateParameter(string fieldName, string typeName, object value)
		{
			DbParameter parm = this.CreateParameter();
			string head = (this.DataType == DataType.Oracle) ? DBConstants.ORACLEPARAMETERHEAD : DBConstants.SQLPARAMETERHEAD;
			// ParameterName carries the provider prefix so it matches the text built in
			// CreateDbCommand. SourceColumn is the bare name through which a DataAdapter takes
			// each row's value.
			parm.ParameterName = head + fieldName;
			parm.SourceColumn = fieldName;

			// The type name may be a .NET name from a schema lookup or a database name from
			// GetTypeString, so both spellings share cases. An unknown name becomes DbType.Object.
			switch (typeName.ToLower())
			{
				case DBConstants.STRINGLOWERCASE:
					// Strings are sent as non-Unicode AnsiString.
					parm.DbType = DbType.AnsiString;
					break;
				case DBConstants.IMAGE:
				case DBConstants.BYTESLOWERCASE:
					parm.DbType = DbType.Binary;
					break;
				case DBConstants.BYTELOWERCASE:
					parm.DbType = DbType.Byte;
					break;
				case DBConstants.INT16LOWERCASE:
					parm.DbType = DbType.Int16;
					break;
				case DBConstants.INT32LOWERCASE:
					parm.DbType = DbType.Int32;
					break;
				case DBConstants.INT64LOWERCASE:
					parm.DbType = DbType.Int64;
					break;
				case DBConstants.DOUBLELOWERCASE:
					parm.DbType = DbType.Double;
					break;
				case DBConstants.REAL:
				case DBConstants.SINGLELOWERCASE:
					parm.DbType = DbType.Single;
					break;
				case DBConstants.DECIMALLOWERCASE:
					parm.DbType = DbType.Decimal;
					break;
				case DBConstants.DATETIMELOWERCASE:
					parm.DbType = DbType.DateTime;
					break;
				case DBConstants.BOOLEANLOWERCASE:
				case DBConstants.BIT:
					parm.DbType = DbType.Boolean;
					parm.Size = 1;
					break;
				default:
					parm.DbType = DbType.Object;
					break;
			}

			parm.Value = value;
			return parm;
		}

		/// <summary>
		/// 打开数据库连接。
		/// </summary>
		/// <returns>已打开的数据库连接，失败时返回 null。</returns>
		internal DbConnection OpenConnection()
		{
			// Without a provider string no connection object is created at all.
			if (string.IsNullOrEmpty(this._providerConnStr))
				return null;

			DbConnection conn = null;
			// Excel and OLE sources both fall to the default branch and use OleDbConnection.
			switch (this._dataType)
			{
				case DataType.SQL:
					conn = new SqlConnection();
					break;
				case DataType.Oracle:
					conn = new OracleConnection();
					break;
				case DataType.ODBC:
					conn = new OdbcConnection();
					break;
				default:
					conn = new OleDbConnection();
					break;
			}
			conn.ConnectionString = this._providerConnStr;
			try
			{
				// Open failures are logged directly to SysLog, not raised through Error, and the
				// caller sees only null.
				conn.Open();
			}
			catch (Exception ex)
			{
				SysLog.WriteLog(DBConstants.CONNECTFAILURESLOG, ex.Message);
				return null;
			}
			return conn;
		}

		/// <summary>
		/// 获取数据源数据适配器。
		/// </summary>
		/// <returns>数据源的数据适配器。</returns>
		private DbDataAdapter CreateDbDataAdapter()
		{
			// Chooses the adapter class that matches the connection class picked in
			// OpenConnection, so the adapter works with commands from CreateDbCommand.
			DbDataAdapter sda;
			switch (this._dataType)
			{
				case DataType.SQL:
					sda = new SqlDataAdapter();
					break;
				case DataType.Oracle:
					sda = new OracleDataAdapter();
					break;
				case DataType.ODBC:
					sda = new OdbcDataAdapter();
					break;
				default:
					sda = new OleDbDataAdapter();
					break;
			}
			return sda;
		}

		/// <summary>
		/// 创建数据源命令生成器。
		/// </summary>
		/// <param name="_dataAdapter">数据源的数据适配器。</param>
		/// <returns>命令语句生成器。</returns>
		private DbCommandBuilder CreateDbCommandBuilder(DbDataAdapter _dataAdapter)
		{
			// The adapter is cast to the provider's own type, so it must come from
			// CreateDbDataAdapter under the same DataType, or the cast throws.
			DbCommandBuilder sc;
			switch (this._dataType)
			{
				case DataType.SQL:
					sc = new SqlCommandBuilder((SqlDataAdapter)_dataAdapter);
					break;
				case DataType.Oracle:
					sc = new OracleCommandBuilder((OracleDataAdapter)_dataAdapter);
					break;
				case DataType.ODBC:
					sc = new OdbcCommandBuilder((OdbcDataAdapter)_dataAdapter);
					break;
				default:
					sc = new OleDbCommandBuilder((OleDbDataAdapter)_dataAdapter);
					break;
			}
			return sc;
		}

		/// <summary>
		/// 获取一个数据参数。
		/// </summary>
		/// <returns>参数。</returns>
		private DbParameter CreateParameter()
		{
			// The parameter class follows the same DataType choice as the connection, because each
			// provider expects parameters of its own type.
			DbParameter pa;
			switch (this._dataType)
			{
				case DataType.SQL:
					pa = new SqlParameter();
					break;
				case DataType.Oracle:
					pa = new OracleParameter();
					break;
				case DataType.ODBC:
					pa = new OdbcParameter();
					break;
				default:
					pa = new OleDbParameter();
					break;
			}
			return pa;
		}
		#endregion

		#region 设置连接
		/// <summary>
		/// 加载连接字符串
		/// </summary>
		/// <param name="str">连接字符串</param>
		/// <returns>实际使用的连接字符串。</returns>
		private string SetConnString(string str)
		{
			// A null or empty string gives a null provider string, which makes OpenConnection
			// return null.
			if (str == null || str.Length == 0)
			{
				return null;
			}

			string server = null, database = null, user = null, password = null, s_connstr = string.Empty;
			// The string is split into key=value entries at semicolons. Entries without the
			// assignment character are ignored.
			string[] items = str.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string item in items)
			{
				if (!item.Contains(DBConstants.HandAssign))
				{
					continue;
				}

				// The text before the first '=' is the key, and the text between the first and
				// second '=' is the value.
				string[] pair = item.Split('=');
				string key = pair[0].Trim();
				switch (key.ToLower())
				{
					// A data type entry switches _dataType immediately, so Pooling and Max Pool
					// Size entries later in the string see the new type while earlier ones saw the
					// old.
					case DBConstants.DATATYPE:
						this.SetDataType(pair[1].Trim());
						break;
					case DBConstants.SERVER:
					case DBConstants.DATASOURCE:
					case DBConstants.HOST:
					case DBConstants.DATABASE:
						// Several key names all fill the same local, and when more than one
						// appears the last wins.
						server = pair[1].Trim();
						break;
					case DBConstants.PORT:
					case DBConstants.INITIALCATALOG:
					case DBConstants.DBQ:
					case DBConstants.UID:
						database = pair[1].Trim();
						break;
					case DBConstants.USER:
					case DBConstants.USERID:
					case DBConstants.UNAME:
						user = pair[1].Trim();
						break;
					case DBConstants.PASSWORD:
					case DBConstants.PWD:
					case DBConstants.PSW:
					case DBConstants.PASSWD:
						password = pair[1].Trim();
						break;
					case DBConstants.POOLING:
						// Pooling entries are ignored for OLE. Otherwise a value accepted by
						// bool.Parse sets _pooling and is passed on, while an unparsable value is
						// logged and dropped.
						if (this._dataType == DataType.OLE) break;
						
						try
						{
							this._pooling = bool.Parse(pair[1].Trim());
							s_connstr = s_connstr + DBConstants.HandSemicolon + key + DBConstants.HandAssign + pair[1];
						}
						catch
						{
							SysLog.WriteLog(DBConstants.SETCONNSTRINGLOG, DBConstants.POOLINGPARSEERROR);
						}
						break;
					case DBConstants.MAXPOOLSIZE:
						if (this._dataType == DataType.OLE) break;

						try
						{
							// The session limit is the pool size minus 2. Max Pool Size=50 gives
							// 48 and the entry is passed on. Max Pool Size=9 gives 7, which is
							// below 8, so the limit reverts to 100 and the entry is dropped from
							// the provider string.
							this._maxCount = int.Parse(pair[1].Trim()) - 2;
							if (this._maxCount < 8)
							{
								this._maxCount = 100;
								break;
							}
							s_connstr = s_connstr + DBConstants.HandSemicolon + key + DBConstants.HandAssign + pair[1];
						}
						catch
						{
							SysLog.WriteLog(DBConstants.SETCONNSTRINGLOG, DBConstants.MAXPOOLSIZEPARSEERROR);
						}
						break;
					default:
						// Unrecognized keys are copied through after a semicolon, so options for
						// the provider survive the rewrite.
						s_connstr = s_connstr + DBConstants.HandSemicolon + key + DBConstants.HandAssign + pair[1];
						break;
				}
			}

			string cRes;
			switch (this._dataType)
			{
				case DataType.OLE:
					// OLE sources never use the pooled wait, whatever the string said.
					this._pooling = false;
					string sa = string.Empty;
					if (user == null)
					{
						sa = DBConstants.OLECONNSTR1;
					}
					else
					{
						sa = DBConstants.OLECONNSTR2 + user;
					}
					// Without a user one fixed fragment is used; with a user, another fragment
					// followed by the user name.
					cRes = DBConstants.OLECONNSTR3 + server + DBConstants.OLECONNSTR4 + sa + s_connstr;
					break;
				case DataType.Excel:
					// The read fragment is added only while OnlyExport is true.
					cRes = DBConstants.EXCELCONNSTR1 + server + DBConstants.EXCELCONNSTR2 + (this._onlyExport ? DBConstants.EXCELREAD1 : null) + s_connstr;
					break;
				case DataType.Oracle:
					cRes = DBConstants.ORACLECONNSTR1 + database + DBConstants.ORACLECONNSTR2 + user + DBConstants.ORACLECONNSTR3 + password + s_connstr;
					break;
				case DataType.SQL:
					cRes = DBConstants.SQLCONNSTR1 + password + DBConstants.SQLCONNSTR2 + server + DBConstants.SQLCONNSTR3 + database + DBConstants.ORACLECONNSTR2 + user + s_connstr;
					break;
				case DataType.ODBC:
					cRes = DBConstants.ODBCCONNSTR1 + password + s_connstr;
					break;
				default:
					// Any other data type leaves the provider string null.
					return null;
			}
			return cRes;
		}
		#endregion

		#region Error - 错误处理
		/// <summary>
		/// 异常处理的事件。
		/// </summary>
		public event ExceptionHandler Error;
		/// <summary>
		/// 发生异常时触发，并将相关信息输出。
		/// </summary>
		/// <param name="methodName">异常的标识。</param>
		/// <param name="info">异常的相关信息。</param>
		private void ExceptionHandle(string methodName, string info)
		{
			// Each error is logged before the event is raised, so it is recorded even when no
			// handler is attached. The third argument passed to handlers is always false here.
			SysLog.WriteLog(DBConstants.ERRORLOGHEAD + this.GetType().FullName + DBConstants.ERRORLOGMETHODBEGIN + methodName + DBConstants.ERRORLOGMETHODEND, info);
			if (this.Error == null)
				return;
			this.Error(methodName, info, false);
		}
		#endregion

		#region AsyncCompleted - 异步操作完成事件触发
		/// <summary>
		/// 异步操作完成事件。
		/// </summary>
		public event AsyncCompletedEventHandler AsyncCompleted;

		/// <summary>
		/// 方法介绍：异步操作完成会触发此方法。
		/// </summary>
		/// <param name="result">异步操作完成的结果。</param>
		/// <param name="transactionId">当前的事务 ID 。</param>
		private void OnAsyncCompleted(Object result, string transactionId)
		{
			if (this.AsyncCompleted == null)
				return;

			this.AsyncCompleted(result, transactionId);
		}

		/// <summary>
		/// 方法介绍：异步操作完成回调函数，外部线程调用。
		/// 此函数完成异步操作完成事件 AsyncCompleted 的调用。
		/// </summary>
		/// <param name="state">附加参数。</param>
		private void OnAsyncCompleteCallBack(object state)
		{
			// The state is the two-element array of result and transaction ID built by the Async
			// methods.
			object[] args = (object[])state;
			this.OnAsyncCompleted(args[0], args[1].ToString());
		}

		/// <summary>
		/// 在创建引擎的同步上下文中执行回调，没有同步上下文时直接执行。
		/// </summary>
		/// <param name="callback">回调方法。</param>
		/// <param name="state">回调参数。</param>
		private void PostCallback(SendOrPostCallback callback, object state)
		{
			// Post queues the callback on the captured context without waiting, so AsyncCompleted
			// runs after the worker method has returned. With no context it runs at once on the
			// worker thread.
			if (this._context == null)
				callback(state);
			else
				this._context.Post(callback, state);
		}

		/// <summary>
		/// 从异步参数中读取命令字符串、命令类型和参数序列。
		/// </summary>
		/// <returns>如成功返回 true，否则返回 false。</returns>
		private static bool ReadCommandArgs(object[] items, out string sqlCmd, out CommandType type, out DbParameter[] parameters)
		{
			// Reads the positional arguments given to AsyncFunction: item 0 is the command text,
			// item 1 a CommandType and item 2 a DbParameter array. Missing items keep Text and
			// null, so {"select 1"} runs as plain text without parameters. A null text or a value
			// of the wrong type lands in the catch and gives false.
			sqlCmd = null;
			type = CommandType.Text;
			parameters = null;
			try
			{
				if (items.Length > 0)
					sqlCmd = items[0].ToString();
				if (items.Length > 1)
					type = (CommandType)items[1];
				if (items.Length > 2)
					parameters = (DbParameter[])items[2];
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// 异步执行 TryConnection。
		/// </summary>
		/// <param name="state">事务 ID 及方法参数。</param>
		private void AsyncTryConnection(object state)
		{
			// TryConnection takes no arguments, so args[1] is not read.
			object[] args = (object[])state;
			bool result = this.TryConnection();
			this.PostCallback(new SendOrPostCallback(this.OnAsyncCompleteCallBack), new object[] { result, args[0].ToString() });
		}

		/// <summary>
		/// 异步执行 GetDataTable。
		/// </summary>
		/// <param name="state">事务 ID 及方法参数。</param>
		private void AsyncGetDataTable(object state)
		{
			object[] args = (object[])state;
			string sqlCmd;
			CommandType type;
			DbParameter[] parameters;
			// Bad arguments are reported through Error, and no AsyncCompleted event follows.
			if (!ReadCommandArgs((object[])args[1], out sqlCmd, out type, out parameters))
			{
				this.ExceptionHandle(DBConstants.ASYNCGETDATATABLELOG, DBConstants.ASYNCARGUMENTSERROR);
				return;
			}

			DataTable table = this.GetDataTable(sqlCmd, type, parameters);
			this.PostCallback(new SendOrPostCallback(this.OnAsyncCompleteCallBack), new object[] { table, args[0] });
		}

		/// <summary>
		/// 异步执行 GetDataSet。
		/// </summary>
		/// <param name="state">事务 ID 及方法参数。</param>
		private void AsyncGetDataSet(object state)
		{
			object[] args = (object[])state;
			object[] items = (object[])args[1];
			SortedList<string, string> sqlCmds = null;
			try
			{
				// The first argument must be the SortedList itself. A missing argument or another
				// type is reported, and nothing further happens.
				sqlCmds = (SortedList<string, string>)items[0];
			}
			catch
			{
				this.ExceptionHandle(DBConstants.ASYNCGETDATASETLOG, DBConstants.ASYNCARGUMENTSERROR);
				return;
			}

			DataSet ds = this.GetDataSet(sqlCmds);
			this.PostCallback(new SendOrPostCallback(this.OnAsyncCompleteCallBack), new object[] { ds, args[0] });
		}

		/// <summary>
		/// 异步执行 ExecuteCommand。
		/// </summary>
		/// <param name="state">事务 ID 及方法参数。</param>
		private void AsyncExecuteCommand(object state)
		{
			object[] args = (object[])state;
			string sqlCmd;
			CommandType type;
			DbParameter[] parameters;
			if (!ReadCommandArgs((object[])args[1], out sqlCmd, out type, out parameters))
			{
				this.ExceptionHandle(DBConstants.ASYNCEXECUTECOMMANDLOG, DBConstants.ASYNCARGUMENTSERROR);
				return;
			}

			bool result = this.ExecuteCommand(sqlCmd, type, parameters);
			this.PostCallback(new SendOrPostCallback(this.OnAsyncCompleteCallBack), new object[] { result, args[0] });
		}

		/// <summary>
		/// 异步执行 ExecuteScalar。
		/// </summary>
		/// <param name="state">事务 ID 及方法参数。</param>
		private void AsyncExecuteScalar(object state)
		{
			object[] args = (object[])state;
			string sqlCmd;
			CommandType type;
			DbParameter[] parameters;
			if (!ReadCommandArgs((object[])args[1], out sqlCmd, out type, out parameters))
			{
				this.ExceptionHandle(DBConstants.ASYNCEXECUTESCALARLOG, DBConstants.ASYNCARGUMENTSERROR);
				return;
			}

			object result = this.ExecuteScalar(sqlCmd, type, parameters);
			this.PostCallback(new SendOrPostCallback(this.OnAsyncCompleteCallBack), new object[] { result, args[0] });
		}
		#endregion

		#region ConnectionSession - 线程连接会话
		/// <summary>
		/// 绑定到某一线程的数据库连接及事务。
		/// </summary>
		private sealed partial class ConnectionSession
		{
			/// <summary>
			/// The owning engine supplies the connection through OpenConnection.
			/// </summary>
			private DBEngine engine;
			/// <summary>
			/// Recorded from the thread that constructs the session.
			/// </summary>
			private int threadId;
			/// <summary>
			/// WriteLockContext destroys a session only while this is true, and it clears the flag
			/// whenever the session is reused.
			/// </summary>
			internal bool markedForRemoval;
			/// <summary>
			/// Set to DateTime.Now when the connection opens and to DateTime.MinValue by Close.
			/// </summary>
			internal DateTime lastUsed;
			private DbConnection connection;
			private DbTransaction transaction;

			internal ConnectionSession(DBEngine owner)
			{
				this.engine = owner;
				this.threadId = Thread.CurrentThread.ManagedThreadId;
				// A failed open leaves the connection null. The constructor then returns before
				// starting the watcher, and callers check GetDbConn for null.
				this.SetDbConn(this.engine.OpenConnection());
				if (this.GetDbConn() == null)
					return;

				this.markedForRemoval = false;
				this.lastUsed = DateTime.Now;
				// Each session with an open connection gets its own thread running WatchIdle,
				// started only after lastUsed has been set.
				Thread watcher = new Thread(new ThreadStart(this.WatchIdle));
				watcher.Start();
			}
		}
		#endregion
	}
}
