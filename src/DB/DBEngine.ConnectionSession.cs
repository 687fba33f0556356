/*
 * Keeps one database connection and at most one open transaction for DBEngine. Commit, Rollback
 * and Destroy each end with the transaction disposed and cleared, except when a commit fails.
 * WatchIdle polls every 100 ms under a lock on the engine's _dbContexts dictionary and stops once
 * the session no longer appears among its values. Until then it keeps retrying removal while the
 * session stays idle or the engine is disposed.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading;

namespace Ax.DB
{
	public partial class DBEngine
	{
		#region ConnectionSession - 线程连接会话
		private sealed partial class ConnectionSession
		{
			internal void SetDbConn(DbConnection conn)
			{
				this.connection = conn;
			}

			internal DbConnection GetDbConn()
			{
				return this.connection;
			}

			internal DbTransaction GetTransaction()
			{
				return this.transaction;
			}

			internal void SetDbTransaction(DbTransaction tran)
			{
				this.transaction = tran;
			}

			/// <summary>
			/// 提交事务。没有事务或提交失败时返回 false，失败的事务仍可回滚。
			/// </summary>
			internal bool Commit()
			{
				if (this.transaction == null)
					return false;
				try
				{
					this.transaction.Commit();
				}
				catch (Exception ex)
				{
					this.engine.ExceptionHandle(DBConstants.EXECUTECOMMANDERROR, ex.Message);
					return false;
				}
				this.transaction.Dispose();
				this.transaction = null;
				return true;
			}

			/// <summary>
			/// 回滚事务。没有事务或回滚失败时返回 false。
			/// </summary>
			internal bool Rollback()
			{
				if (this.transaction == null)
					return false;
				bool flag = true;
				try
				{
					this.transaction.Rollback();
				}
				catch
				{
					flag = false;
				}
				// Dispose and clearing also run when Rollback throws, so after any call on an
				// existing transaction the session holds none.
				this.transaction.Dispose();
				this.transaction = null;
				return flag;
			}

			/// <summary>
			/// 记录最后一次使用的时间。
			/// </summary>
			internal void UpUtc()
			{
				this.lastUsed = DateTime.Now;
			}

			/// <summary>
			/// 回滚未完成的事务并关闭连接。
			/// </summary>
			internal void Destroy()
			{
				// The rollback runs while the connection is still open; with no transaction it
				// just returns false.
				this.Rollback();
				if (this.connection == null)
					return;
				try
				{
					this.connection.Close();
				}
				catch
				{
				}
				// Any exception from Close is swallowed, so Dispose and the null assignment always
				// run.
				this.connection.Dispose();
				this.connection = null;
			}

			/// <summary>
			/// 空闲超过 CloseDelay 秒或引擎释放后，通过 WriteLockContext 销毁本会话。
			/// </summary>
			private void WatchIdle()
			{
				while (true)
				{
					Thread.Sleep(100);
					lock (this.engine._dbContexts)
					{
						if (!this.engine._dbContexts.Values.Contains(this))
							return;
						// For example, with CloseDelay 30 and lastUsed 10 s ago the loop
						// continues. At 31 s idle, or at once after the engine is disposed, the
						// session is marked.
						if (!this.engine.disposed && DateTime.Now.Subtract(this.lastUsed).TotalSeconds <= this.engine.CloseDelay)
							continue;
						this.markedForRemoval = true;
						// If WriteLockContext returns false, the mark stays set and the loop tries
						// again after another 100 ms.
						if (this.engine.WriteLockContext(this.threadId, 2, IsolationLevel.Unspecified))
							return;
					}
				}
			}
		}
		#endregion
	}
}
