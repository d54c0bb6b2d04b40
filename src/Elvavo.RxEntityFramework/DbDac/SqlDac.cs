/*
 * SQL Server data access around one shared SqlConnection and one reusable command: callers set
 * CommandText, add parameters, then execute. Each execute opens the connection only if it is
 * closed. Afterwards it clears the parameters and closes the connection only if that execute
 * opened it, so a connection opened by Open or BeginTran stays open across calls. Commit and
 * RollBack end the transaction and close the connection if BeginTran opened it.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elvavo.RxControls.Data;
using Elvavo.RxControls.Data.Entity;

namespace Elvavo.RxEntityFramework.DbDac
{
    /// <summary>
    /// SQL Server DAC (Microsoft.Data.SqlClient), MySqlDac 와 같은 방식
    /// </summary>
    public class SqlDac : BaseDac
    {
        /// <summary>
        /// Copied into the shared connection by _PrepareCommand only while it is closed, so a
        /// change takes effect at the next open.
        /// </summary>
        public override string ConnectionString { get; set; }
        public SqlConnection Connection { get => _conn; }

        /// <summary>
        /// Raised after ExecuteDataset has filled its DataSet; it does not fire when the fill
        /// throws.
        /// </summary>
        public EventHandler<DataSet> OnExecuteDataset;

        public SqlDac()
        {
            _conn = new SqlConnection();
            _cmd = new SqlCommand();
            _cmd.Connection = _conn;
        }
        /// <summary>
        /// SqlClient.SqlConnection
        /// </summary>
        public override IDbConnection CreateConnection()
        {
            // Returns a new, independent connection that the caller opens and disposes; the shared
            // connection is untouched.
            return new SqlConnection(ConnectionString);
        }
        #region Properties
        private readonly SqlConnection _conn;
        private SqlTransaction _tran = null;
        /// <summary>
        /// Set when an execute opened the connection itself, so _autoClose closes only what it
        /// opened.
        /// </summary>
        private bool _autoConnection = false;
        /// <summary>
        /// Set when BeginTran opened the connection, so _tranClose closes it after Commit or
        /// RollBack.
        /// </summary>
        private bool _tranConnection = false;

        public IDbTransaction Tran
        {
            get { return _tran; }
        }

        public override string CommandText
        {
            get { return _cmd.CommandText; }
            set { _cmd.CommandText = value; }
        }

        /// <summary>
        /// 주어진 SqlCommand 를 이 DAC 의 연결에 묶는다 (SetFromProcedure)
        /// </summary>
        public override DbCommand Command
        {
            get { return (DbCommand)_cmd; }
            set
            {
                // The new command is rebound to the shared connection and to any open transaction,
                // so later executes run inside it.
                _cmd = (SqlCommand)value;
                _cmd.Connection = _conn;
                if (_tran != null) _cmd.Transaction = _tran;
            }
        }
        #endregion
        #region Function Section
        /// <summary>
        /// Opening here leaves both ownership flags false, so no execute closes the connection; the
        /// caller must call Close.
        /// </summary>
        public override void Open()
        {
            _PrepareCommand();
            if (_conn.State == ConnectionState.Closed)
            {
                _conn.Open();
            }
        }

        public override void Close()
        {
            if (_conn.State == ConnectionState.Open)
            {
                _conn.Close();
            }
        }

        public override void Dispose()
        {
            if (_tran != null) _tran.Dispose();
            if (_cmd != null) _cmd.Dispose();
            if (_conn != null) _conn.Dispose();
        }

        /// <summary>
        /// If the connection is already open, Commit or RollBack leave it open. On failure,
        /// _tranClose resets the transaction state and closes only a connection this call opened,
        /// then the error is rethrown.
        /// </summary>
        public override IDbTransaction BeginTran()
        {
            try
            {
                _PrepareCommand();
                if (_conn.State == ConnectionState.Closed)
                {
                    _conn.Open();
                    _tranConnection = true;
                }
                _tran = _conn.BeginTransaction();
                _cmd.Transaction = _tran;
                return _tran;
            }
            catch (Exception)
            {
                _tranClose();
                throw;
            }
        }

        /// <summary>
        /// Requires an earlier BeginTran. The finally always runs _tranClose, so the transaction
        /// returned has already been disposed and detached.
        /// </summary>
        public override IDbTransaction RollBack()
        {
            try
            {
                _tran.Rollback();
                return _tran;
            }
            finally
            {
                _tranClose();
            }
        }

        public override IDbTransaction Commit()
        {
            try
            {
                _tran.Commit();
                return _tran;
            }
            finally
            {
                _tranClose();
            }
        }

        public override bool IsBeginTran()
        {
            return _tran != null;
        }

        public override void AttachParameters(IDbDataParameter[] parameters)
        {
            // Every parameter must be a SqlParameter. With one SqlParameter and one from another
            // provider, ary holds 1 of 2 and the call throws before adding any.
            SqlParameter[] ary = parameters.OfType<SqlParameter>().ToArray();
            if (!(ary.Length == parameters.Length))
            {
                throw new ArgumentException("All parameters must be of type SqlParameter.");
            }
            foreach (SqlParameter p in ary)
            {
                // An InputOutput parameter left null gets DBNull.Value, so it is sent as SQL NULL.
                if ((p.Direction == ParameterDirection.InputOutput) && (p.Value == null))
                {
                    p.Value = DBNull.Value;
                }
                _cmd.Parameters.Add(p);
            }
        }

        public override void AddParameter(IDbDataParameter param)
        {
            ((SqlCommand)_cmd).Parameters.Add((SqlParameter)param);
        }

        /// <summary>
        /// A null value becomes DBNull; AddWithValue infers the SQL type from the value.
        /// </summary>
        public override void AddParameter(string parameterName, object obj)
        {
            ((SqlCommand)_cmd).Parameters.AddWithValue(parameterName, obj ?? DBNull.Value);
        }
        #endregion
        #region Execute Section
        public override int ExecuteNonQuery()
        {
            try
            {
                _autoOpen();
                int result = _cmd.ExecuteNonQuery();
                return result;
            }
            finally
            {
                // The finally runs even when the command throws, so parameters must be added again
                // before every execute, while CommandText stays.
                _cmd.Parameters.Clear();
                _autoClose();
            }
        }

        public override object ExecuteScalar()
        {
            try
            {
                _autoOpen();
                object result = _cmd.ExecuteScalar();
                return result;
            }
            finally
            {
                _cmd.Parameters.Clear();
                _autoClose();
            }
        }

        public override async Task<int> ExecuteNonQueryAsync()
        {
            // Runs synchronously on the calling thread; ExecuteScalarAsync runs on the thread pool
            // instead.
            return await Task.FromResult(ExecuteNonQuery());
        }

        public override async Task<object> ExecuteScalarAsync()
        {
            return await Task.Run(() => ExecuteScalar());
        }

        public override async Task<DataSet> ExecuteDataset()
        {
            DataSet ds = new DataSet();
            try
            {
                _autoOpen();
                using (SqlDataAdapter da = new SqlDataAdapter((SqlCommand)_cmd))
                {
                    da.Fill(ds);
                }
            }
            finally
            {
                _cmd.Parameters.Clear();
                _autoClose();
            }
            OnExecuteDataset?.Invoke(this, ds);
            return await Task.FromResult(ds);
        }

        public override async Task<DataTable> ExecuteDataTable()
        {
            DataSet dataset = await ExecuteDataset();
            // A command with no result set leaves no tables, and Tables[0] then throws.
            return dataset.Tables[0];
        }

        public override Task<List<T>> ExecuteEntityModels<T>(IEntityDataService<T> eds, EntityDbService<T> dbs = null)
        {
            return _ExecuteEntityModels(eds, dbs);
        }

        public override Task<List<T>> ExecuteReaderEntityModels<T>(IEntityDataService<T> eds, EntityDbService<T> dbs = null)
        {
            return _ExecuteReaderEntityModels(eds, dbs);
        }
        #endregion
        #region Diagnostics
        public override bool ConnectionTest()
        {
            // This only syncs the shared connection's string. The test opens a separate
            // connection, so an open transaction is not disturbed, and an Open failure propagates
            // instead of returning false.
            _PrepareCommand();
            SqlConnection conn = (SqlConnection)CreateConnection();
            try
            {
                conn.Open();
                return conn.State == ConnectionState.Open;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }
        }
        #endregion
        #region Private Section
        private void _autoOpen()
        {
            _PrepareCommand();
            if (_conn.State == ConnectionState.Closed)
            {
                _conn.Open();
                _autoConnection = true;
            }
            // Polls every 20 ms while the connection reports Connecting.
            while (_conn.State == ConnectionState.Connecting)
            {
                Thread.Sleep(20);
            }
        }

        private void _autoClose()
        {
            if (_autoConnection && _conn.State == ConnectionState.Open)
            {
                Close();
            }
            _autoConnection = false;
        }

        private void _tranClose()
        {
            if (_tranConnection && _conn.State == ConnectionState.Open)
            {
                Close();
            }
            _tranConnection = false;
            // Detaching the transaction keeps later executes from using a disposed one.
            _cmd.Transaction = null;
            if (_tran != null) _tran.Dispose();
            _tran = null;
        }

        /// <summary>
        /// SqlConnection refuses a ConnectionString change while open, hence the Closed check.
        /// </summary>
        private void _PrepareCommand()
        {
            if (_conn.State == ConnectionState.Closed)
                _conn.ConnectionString = ConnectionString;
        }
        #endregion
    }
}
