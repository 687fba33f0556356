/*
 * Integration tests that run DBEngine against a server process started once per test class by
 * SqlServerFixture, which also creates the people and notes tables and the adults view that every
 * fact shares. Each DBEngineTests instance builds its own engine on the fixture's connection
 * string and appends each Error event to a list. Failing asserts print that list, and facts check
 * it to see which method reported a problem. Because tables persist across facts, tests use
 * distinct note ids or ids returned from inserts rather than fixed row counts. OdbcTests takes a
 * separate path through an ODBC data source named AxTest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Ax.DB;
using Xunit;
using static Ax.Tests.SocketTests;

namespace Ax.Tests
{
    /// <summary>Starts the SQL Server stand-in (stubs/SqlServer) on a free loopback port.</summary>
    public sealed class SqlServerFixture : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// A random file name in the temp directory, passed to the server as its database path, so
        /// each fixture run starts from a fresh file.
        /// </summary>
        readonly string db = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db");
        public readonly string ConnectionString;

        public SqlServerFixture()
        {
            int port = FreePort();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServerStub.exe");
            // Both paths are wrapped in quotes so spaces survive argument parsing, and stdout is
            // redirected so the next line can read from it.
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + db + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the process writes its first line, so the schema commands below run
            // only after the server has produced output.
            process.StandardOutput.ReadLine();
            // Pooling=false gives every connection its own session;
            // PooledWaitEndsOnceIdleSessionsClose swaps this token for a pool limit.
            ConnectionString = "Server=127.0.0.1," + port + ";Initial Catalog=axtest;User ID=sa;Password=secret;Pooling=false";
            var db0 = new DBEngine { ConnectionString = ConnectionString };
            // In this schema, people.id is generated on insert, which EntityAdd and Updata rely on
            // to fill ids back in. Notes takes explicit ids, and the adults view is the text that
            // Catalogue reads back.
            Assert.True(db0.ExecuteCommand(new[]
            {
                "create table people (id integer primary key autoincrement, name nvarchar(50), age int)",
                "create table notes (id integer primary key, body nvarchar(100))",
                "create view adults as select * from people where age >= 18",
            }));
        }

        public void Dispose()
        {
            // The process is killed and waited on before the files are deleted, so the server no
            // longer holds them open.
            process.Kill();
            process.WaitForExit();
            // Removes the database file plus its -wal and -shm companions; File.Delete does
            // nothing for a file that does not exist.
            foreach (string suffix in new[] { "", "-wal", "-shm" }) File.Delete(db + suffix);
        }
    }

    /// <summary>
    /// The tests rely on this class mapping to the people table, with each Description matching a
    /// column and the AutoGenerate Id being filled in after an add.
    /// </summary>
    [Category("people")]
    public class Person
    {
        [Category("AutoGenerate"), Description("id")]
        public int Id { get; set; }
        [Category("Common"), Description("name")]
        public string Name { get; set; }
        [Category("Common"), Description("age")]
        public int Age { get; set; }
    }

    /// <summary>
    /// Nameless has no AutoGenerate property, so Entities expects EntitySelect on it to fail with a
    /// "no key" error.
    /// </summary>
    [Category("people")]
    public class Nameless
    {
        [Category("Common"), Description("name")]
        public string Name { get; set; }
    }

    public class DBEngineTests : IClassFixture<SqlServerFixture>
    {
        readonly DBEngine db;
        readonly string connectionString;
        /// <summary>
        /// Guarded by a lock because the handler can run off the test thread, as when AsyncFunction
        /// reports an unknown method.
        /// </summary>
        readonly List<string> errors = new List<string>();

        public DBEngineTests(SqlServerFixture server)
        {
            connectionString = server.ConnectionString;
            db = new DBEngine { ConnectionString = server.ConnectionString };
            // The terminating flag is ignored; each entry is "title: info", and tests match the
            // title with StartsWith.
            db.Error += (title, info, terminating) => { lock (errors) errors.Add(title + ": " + info); };
        }

        /// <summary>
        /// Inserts through EntityAdd and returns the Id the engine wrote back; on failure, the
        /// assert message carries the collected errors.
        /// </summary>
        int AddPerson(string name, int age)
        {
            var p = new Person { Name = name, Age = age };
            Assert.True(db.EntityAdd(p, null, null), string.Join("\n", errors));
            return p.Id;
        }

        [Fact]
        public void TryConnectionAndFailure()
        {
            Assert.True(db.TryConnection());
            // A fresh FreePort port with Connect Timeout=3, so the failing connection ends
            // quickly. The next two asserts show that failure yields false and null rather than an
            // exception.
            var none = new DBEngine { ConnectionString = "Server=127.0.0.1," + FreePort() + ";Initial Catalog=x;User ID=sa;Password=x;Pooling=false;Connect Timeout=3" };
            Assert.False(none.TryConnection());
            Assert.Null(none.GetDataTable("select 1"));
        }

        [Fact]
        public void Queries()
        {
            int id = AddPerson("Query", 40);
            DataTable t = db.GetDataTable("select name, age from people where id = " + id);
            Assert.Equal("Query", t.Rows[0]["name"]);
            // The boxed value must be an Int32 for Equal(40, ...) to pass.
            Assert.Equal(40, t.Rows[0]["age"]);

            // SortedList keys become table names, so table "b" holds the single value "y".
            DataSet ds = db.GetDataSet(new SortedList<string, string> { { "a", "select 1 as x" }, { "b", "select 'y' as y" } });
            Assert.Equal(2, ds.Tables.Count);
            Assert.Equal("y", ds.Tables["b"].Rows[0][0]);

            using (DbDataReader r = db.GetDataReader("select name from people where id = " + id))
            {
                Assert.True(r.Read());
                Assert.Equal("Query", r.GetString(0));
            }
            // Close runs after the reader is disposed, and the DataExists calls that follow must
            // still succeed on the closed engine.
            db.Close();
            Assert.True(db.DataExists("select * from people where id = " + id));
            Assert.False(db.DataExists("select * from people where id = -1"));

            // A failing query returns null and raises Error titled GetDataTable, with the table
            // name in the info.
            Assert.Null(db.GetDataTable("select * from missing_table"));
            Assert.Contains(errors, e => e.StartsWith("GetDataTable") && e.Contains("missing_table"));
        }

        [Fact]
        public void Commands()
        {
            Assert.True(db.ExecuteCommand("insert into notes (id, body) values (1, 'one')"));
            Assert.True(db.ExecuteCommand(new[] { "insert into notes (id, body) values (2, 'two')", "update notes set body = 'TWO' where id = 2" }));
            // Named @ parameters are bound from CreateParameter values (type, direction, name,
            // value).
            Assert.True(db.ExecuteCommand("insert into notes (id, body) values (@id, @body)", CommandType.Text, new[]
            {
                db.CreateParameter(DbType.Int32, ParameterDirection.Input, "@id", 3),
                db.CreateParameter(DbType.String, ParameterDirection.Input, "@body", "three"),
            }));
            Assert.Equal("TWO", db.ExecuteScalar("select body from notes where id = 2"));
            // Ids 1, 2 and 3 all exist by now, so the count is 3. Convert.ToInt64 accepts whatever
            // integer type count(*) comes back as.
            Assert.Equal(3L, Convert.ToInt64(db.ExecuteScalar("select count(*) from notes where id in (@a, 2, 3)", CommandType.Text,
                new[] { db.CreateParameter(DbType.Int64, ParameterDirection.Input, "@a", 1L) })));
            // Id 1 is already taken, so the insert fails, the call returns false, and Error is
            // titled ExecuteCommand.
            Assert.False(db.ExecuteCommand("insert into notes (id, body) values (1, 'again')"));
            Assert.Contains(errors, e => e.StartsWith("ExecuteCommand"));
        }

        [Fact]
        public void Transactions()
        {
            db.TransactionBegin();
            Assert.True(db.ExecuteCommand("insert into notes (id, body) values (10, 'kept')"));
            Assert.True(db.TransactionCommit());
            db.TransactionBegin();
            Assert.True(db.ExecuteCommand("insert into notes (id, body) values (11, 'dropped')"));
            // Inside the open transaction, DataExists on the same engine already sees row 11.
            Assert.True(db.DataExists("select * from notes where id = 11"));
            Assert.True(db.TransactionRollback());
            Assert.True(db.DataExists("select * from notes where id = 10"));
            Assert.False(db.DataExists("select * from notes where id = 11"));
            // With no transaction open after the rollback, commit returns false.
            Assert.False(db.TransactionCommit());
        }

        [Fact]
        public void AsyncFunctions()
        {
            // Completions arrive on other threads, so they queue here. Results are keyed by id
            // because the five calls may finish in any order.
            var done = new BlockingCollection<KeyValuePair<string, object>>();
            // The handler receives the result value first and the caller's id second.
            db.AsyncCompleted += (value, id) => done.Add(new KeyValuePair<string, object>(id, value));
            var results = new Dictionary<string, object>();
            db.AsyncFunction("TryConnection", "t1");
            db.AsyncFunction("GetDataTable", "t2", "select 5 as five");
            db.AsyncFunction("GetDataSet", "t3", new SortedList<string, string> { { "x", "select 1" } });
            db.AsyncFunction("ExecuteCommand", "t4", "insert into notes (id, body) values (20, 'async')");
            db.AsyncFunction("ExecuteScalar", "t5", "select 7");
            for (int i = 0; i < 5; i++)
            {
                var r = Take(done, 20);
                results[r.Key] = r.Value;
            }
            Assert.Equal(true, results["t1"]);
            // Integer literals come back as long, hence 5L here and 7L for t5.
            Assert.Equal(5L, ((DataTable)results["t2"]).Rows[0][0]);
            Assert.Single(((DataSet)results["t3"]).Tables);
            Assert.Equal(true, results["t4"]);
            Assert.Equal(7L, results["t5"]);

            // An unknown method name raises Error titled AsyncFunction and no completion; TryTake
            // waiting 300 ms and returning false checks the latter.
            db.AsyncFunction("NoSuchMethod", "t6");
            Assert.Contains(errors, e => e.StartsWith("AsyncFunction") && e.Contains("NoSuchMethod"));
            Assert.False(done.TryTake(out _, 300));
        }

        [Fact]
        public void PageDataTable()
        {
            var t = new DataTable("Orders");
            t.Columns.Add("n", typeof(int));
            for (int i = 0; i < 10; i++) t.Rows.Add(i);
            // Ten rows in pages of 4 give pages of 4, 4 and 2 rows, so 3 tables. Names are the
            // source name plus a page index from 0, so the third is "Orders2" and starts at value
            // 8.
            DataSet pages = db.GetPageDataTable(t, 4);
            Assert.Equal(3, pages.Tables.Count);
            Assert.Equal("Orders2", pages.Tables[2].TableName);
            Assert.Equal(2, pages.Tables[2].Rows.Count);
            Assert.Equal(8, pages.Tables[2].Rows[0][0]);
        }

        [Fact]
        public void UpdataTableAndDataSet()
        {
            int keep = AddPerson("Keep", 1), change = AddPerson("Change", 2), remove = AddPerson("Remove", 3);
            DataTable t = db.GetDataTable("select * from people where id in (" + keep + "," + change + "," + remove + ")");
            // The DBNull id leaves the value to the database; after Updata, the row holds the
            // generated id, which must exceed the ids inserted before it.
            t.Rows.Add(DBNull.Value, "Added", 4);
            foreach (DataRow row in t.Select("id = " + change)) row["age"] = 22;
            foreach (DataRow row in t.Select("id = " + remove)) row.Delete();
            Assert.True(db.Updata(t, "id", "id", "people"), string.Join("\n", errors));
            DataRow added = t.Select("name = 'Added'")[0];
            Assert.True(Convert.ToInt32(added["id"]) > remove);
            // ExecuteScalar returns the stored age boxed as an int, matching 22.
            Assert.Equal(22, db.ExecuteScalar("select age from people where id = " + change));
            Assert.False(db.DataExists("select * from people where id = " + remove));
            Assert.Equal("Added", db.ExecuteScalar("select name from people where id = " + added["id"]));

            // "where 1 = 0" returns no rows but keeps the column schema. TableName names the
            // target table, and PrimaryKey lets Rows.Find look up rows by id.
            DataTable notes = db.GetDataTable("select * from notes where 1 = 0");
            notes.TableName = "notes";
            notes.PrimaryKey = new[] { notes.Columns["id"] };
            notes.Rows.Add(30, "a");
            notes.Rows.Add(31, "b");
            var set = new DataSet();
            set.Tables.Add(notes);
            Assert.True(db.UpDataSet(set), string.Join("\n", errors));
            // Without AcceptChanges, rows 30 and 31 would stay Added: the edit would keep 30 as an
            // insert, and deleting 31 would just drop it locally. Accepting makes the second save
            // send one update and one delete.
            notes.AcceptChanges();
            notes.Rows.Find(30)["body"] = "A";
            notes.Rows.Find(31).Delete();
            Assert.True(db.UpDataSet(set));
            Assert.Equal("A", db.ExecuteScalar("select body from notes where id = 30"));
            Assert.False(db.DataExists("select * from notes where id = 31"));
        }

        [Fact]
        public void Entities()
        {
            var p = new Person { Name = "Eve", Age = 30 };
            // The Add handling fills in the generated Id, which is why it must be positive.
            Assert.True(db.EntityHandle(p, HandleType.Add));
            Assert.True(p.Id > 0);
            Assert.True(db.EntityExists(p));

            var read = new Person { Id = p.Id };
            // With no key field named, the lookup goes by the filled-in Id and copies Name and Age
            // into the object.
            Assert.True(db.EntitySelect(read, null, null));
            Assert.Equal("Eve", read.Name);
            Assert.Equal(30, read.Age);

            read.Age = 31;
            Assert.True(db.EntityHandle(read, HandleType.Edit));
            var byName = new Person { Name = "Eve" };
            // Naming "Name" selects by that property, which picks up the age saved by the Edit
            // above.
            Assert.True(db.EntitySelect(byName, "Name", null));
            Assert.Equal(31, byName.Age);

            Assert.True(db.EntityDelete(read, null));
            Assert.False(db.EntityExists(read));
            // After the delete, a Select on the old Id finds nothing and returns false.
            Assert.False(db.EntityHandle(new Person { Id = p.Id }, HandleType.Select));

            Assert.False(db.EntitySelect(new Nameless { Name = "x" }, null, null));
            Assert.Contains(errors, e => e.StartsWith("EntitySelect") && e.Contains("no key"));
        }

        [Fact]
        public void Catalogue()
        {
            DataTable tables = db.GetTablesList();
            // Rows from GetTablesList carry a "name" column.
            Assert.Contains(tables.Select(), r => (string)r["name"] == "people");
            Assert.True(db.TableExists("notes"));
            Assert.False(db.TableExists("nothing"));
            DataTable columns = db.GetColumnsInfo("people");
            // Columns come back in declaration order, one row per column, each with a "name"
            // value.
            Assert.Equal(new[] { "id", "name", "age" }, Array.ConvertAll(columns.Select(), r => (string)r["name"]));
            // The fixture creates no procedures, so the list is empty. The adults view is still
            // read through GetProcedureInfo, whose first cell holds its definition text.
            Assert.Empty(db.GetProcedureList().Rows);
            DataTable info = db.GetProcedureInfo("adults");
            Assert.Contains("age >= 18", (string)info.Rows[0][0]);
        }

        [Fact]
        public void UpExcelIntoNewTable()
        {
            var t = new DataTable();
            t.Columns.Add("title", typeof(string));
            t.Columns.Add("qty", typeof(int));
            t.Rows.Add("pen", 3);
            t.Rows.Add("ink", 5);
            // UpExcel creates export1 from the table's columns and inserts both rows, so qty sums
            // to 3 + 5 = 8.
            Assert.True(db.UpExcel(t, "export1"), string.Join("\n", errors));
            Assert.Equal(8L, Convert.ToInt64(db.ExecuteScalar("select sum(qty) from export1")));
            Assert.True(db.TableExists("export1"));
        }

        [Fact]
        public void IdleSessionClosedAfterCloseDelay()
        {
            // With a one-second CloseDelay, the idle session is closed within the 2.5-second
            // sleep. The temp table goes with it, so the same select then fails and returns null.
            db.CloseDelay = 1;
            Assert.True(db.ExecuteCommand("create temp table scratch (x int)"));
            Assert.NotNull(db.GetDataTable("select * from scratch"));
            Thread.Sleep(2500);
            Assert.Null(db.GetDataTable("select * from scratch"));

            db.CloseDelay = 60;
            // Recreating scratch works because the earlier session has ended. With a 60-second
            // delay, only the explicit Close ends this session.
            Assert.True(db.ExecuteCommand("create temp table scratch (x int)"));
            db.Close();
            Thread.Sleep(500);
            Assert.Null(db.GetDataTable("select * from scratch"));

            // After Dispose, the engine no longer connects.
            db.Dispose();
            Thread.Sleep(500);
            Assert.False(db.TryConnection());
        }

        [Fact]
        public void PooledWaitEndsOnceIdleSessionsClose()
        {
            // Max Pool Size=10 caps the live sessions below 11, so the last threads wait for idle ones to close.
            var pooled = new DBEngine { ConnectionString = connectionString.Replace("Pooling=false", "Max Pool Size=10") };
            int done = 0;
            var threads = new List<Thread>();
            for (int i = 0; i < 11; i++)
                threads.Add(new Thread(() => { if (pooled.GetDataTable("select 1") != null) Interlocked.Increment(ref done); }));
            threads.ForEach(t => t.Start());
            // One shared deadline bounds the total wait to 20 seconds. Each Join gets the time
            // remaining, or zero once it has passed.
            DateTime deadline = DateTime.Now.AddSeconds(20);
            threads.ForEach(t => t.Join(deadline - DateTime.Now > TimeSpan.Zero ? deadline - DateTime.Now : TimeSpan.Zero));
            // All 11 must succeed, so the thread beyond the pool limit has to wait for a session
            // rather than fail.
            Assert.Equal(11, done);
            pooled.Dispose();
        }
    }

    public class OdbcTests
    {
        readonly DBEngine db;

        public OdbcTests()
        {
            // Set before the engine connects so the ODBC driver manager can find the AxTest DSN in
            // the odbc.ini beside the test binaries.
            Environment.SetEnvironmentVariable("ODBCINI", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "odbc.ini"));
            db = new DBEngine { ConnectionString = "DSN=AxTest" };
            db.DataType = DataType.ODBC;
        }

        [Fact]
        public void OdbcJobs()
        {
            Assert.True(db.TryConnection());
            // Creating only if missing and then clearing the table lets the test start empty on
            // every run.
            Assert.True(db.ExecuteCommand("create table if not exists items (id integer, label text)"));
            Assert.True(db.ExecuteCommand("delete from items"));
            // ODBC binds the ? markers by position, so the array order matters and the parameter
            // names never appear in the SQL.
            Assert.True(db.ExecuteCommand("insert into items (id, label) values (?, ?)", CommandType.Text, new[]
            {
                db.CreateParameter(DbType.Int32, ParameterDirection.Input, "id", 1),
                db.CreateParameter(DbType.String, ParameterDirection.Input, "label", "one"),
            }));
            Assert.Equal("one", db.GetDataTable("select label from items where id = 1").Rows[0][0]);

            db.TransactionBegin();
            Assert.True(db.ExecuteCommand("insert into items (id, label) values (2, 'two')"));
            Assert.True(db.TransactionRollback());
            // The rollback discards row 2, leaving only row 1.
            Assert.Single(db.GetDataTable("select * from items").Rows);
        }
    }
}
