/*
 * Wraps one MySQL connection and one command so callers set CommandText, add parameters, then run
 * it as a non-query, a scalar, a DataSet, a table or entity models. An execute call that finds the
 * connection closed opens it, flags _autoConnection and closes it again in its finally block. A
 * connection opened by BeginTran stays open across executes until Commit or RollBack, which is
 * tracked by _tranConnection. Parameters are cleared after every execute, so they must be added
 * again before each call. Because command and connection are shared fields, every call on an
 * instance works on the same pair and the same transaction.
 */
using Microsoft.Data.SqlClient;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Elvavo.RxControls.Data;
using Elvavo.RxControls.Data.Entity;

namespace Elvavo.RxEntityFramework.DbDac
{
    public class MySqlDac : BaseDac
    {
        public string DatabaseUser { get; set; }

        public override string ConnectionString { get; set; }
        public MySqlConnection Connection { get => _conn; }

        /// <summary>
        /// Raised by ExecuteDataset with the filled DataSet, after the query has run and any
        /// connection it opened has been closed again.
        /// </summary>
        public EventHandler<DataSet> OnExecuteDataset;

        /// <summary>
        /// Command and connection are bound together once here; every later Open, transaction and
        /// execute call reuses this same pair.
        /// </summary>
        public MySqlDac()
        {
            _conn = new MySqlConnection();
            _cmd = new MySqlCommand();
            _cmd.Connection = _conn;
        }
        /// <summary>
        /// MySqlClient.MySqlConnection
        /// </summary>
        /// <returns></returns>
        public override IDbConnection CreateConnection()
        {
            // Returns a new, unopened connection built from ConnectionString, separate from the
            // instance's own connection; the caller owns it and must open and dispose it.
            return _CreateConnection();
        }
        #region Properties
        /// <summary>
        /// MySqlClient.MySqlConnection
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// MySqlClient.MySqlTransaction
        /// </summary>
        private MySqlTransaction _tran = null;

        public IDbTransaction Tran
        {
            get
            {
                try
                {
                    return _tran;
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        public override string CommandText
        {
            get
            {
                return _cmd.CommandText;
            }
            set
            {
                _cmd.CommandText = value;
            }
        }
        public override DbCommand Command
        {
            get
            {
                try
                {
                    return (DbCommand)_cmd;
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
            set
            {
                try
                {
                    _cmd = (MySqlCommand)value;
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }

            }
        }

        /// <summary>
        /// Set when an execute call opened the connection itself; _autoClose reads it so only such
        /// a connection is closed afterwards.
        /// </summary>
        private bool _autoConnection = false;
        /// <summary>
        /// Set when _BeginTran opened the connection; _tranClose reads it to close that connection
        /// once the transaction ends.
        /// </summary>
        private bool _tranConnection = false;
        #endregion
        #region Function Section
        /// <summary>
         /// 連線資料庫
         /// </summary>
        public override void Open()
        {
            try
            {
                // Copies ConnectionString into the connection while it is still closed; an already
                // open connection is left as it is.
                _PrepareCommand();
                if (_conn.State == ConnectionState.Closed)
                {
                    _conn.Open();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 中斷資料庫
        /// </summary>
        public override void Close()
        {
            try
            {
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

        }

        public override void Dispose()
        {
            try
            {
                // Disposes the transaction, then the command, then the connection.
                if (_tran != null) _tran.Dispose();
                if (_cmd != null) _cmd.Dispose();
                if (_conn != null) _conn.Dispose();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 開始交易
        /// </summary>
        /// <returns></returns>
        public override IDbTransaction BeginTran()
        {
            try
            {
                return _BeginTran();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// 交易失敗退回
        /// </summary>
        /// <returns></returns>
        public override IDbTransaction RollBack()
        {
            try
            {
                return _RollBack();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// 交易成功
        /// </summary>
        /// <returns></returns>
        public override IDbTransaction Commit()
        {
            try
            {
                return _Commit();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// 檢查是否交易狀態
        /// </summary>
        /// <returns></returns>
        public override bool IsBeginTran()
        {
            // A non-null _tran means a transaction is open; _tranClose sets it back to null after
            // commit, rollback or a failed begin.
            if (_tran != null)
                return true;
            else
                return false;
        }

        public override void AttachParameters(IDbDataParameter[] parameters)
        {
            // OfType drops every element that is not a MySqlParameter, including nulls, so a
            // length mismatch, for example 3 given and 2 kept, rejects the whole array and nothing
            // is attached.
            MySqlParameter[] ary = parameters.OfType<MySqlParameter>().ToArray();
            if (!(ary.Length == parameters.Length))
            {
                throw new ArgumentException("All parameters must be of type MySqlParameter.");
            }
            _AttachParameters(ary);
        }

        public override void AddParameter(IDbDataParameter param)
        {
            // The cast throws for any parameter that is not a MySqlParameter, and the error is
            // rethrown carrying only its message.
            try
            {
                ((MySqlCommand)_cmd).Parameters.Add((MySqlParameter)param);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public override void AddParameter(string parameterName, object obj)
        {
            try
            {
                ((MySqlCommand)_cmd).Parameters.Add(new MySqlParameter(parameterName, obj));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        #endregion
        #region Execute Section
        /// <summary>
        /// 執行 Insert、Update 以及 Delete 等等類型的工作。
        /// </summary>
        /// <returns>傳回值為其相關的 DataRow 物件的數目，若是傳回 -1 則表示無任何影響或是已經發生錯誤</returns>
        public override int ExecuteNonQuery()
        {
            try
            {
                // A connection opened here is flagged so the finally block closes it; one already
                // open, as during a transaction, stays open.
                _PrepareCommand();
                if (_conn.State == ConnectionState.Closed)
                {
                    _conn.Open();
                    _autoConnection = true;
                }
                // Polls every 20 ms until the connection leaves the Connecting state before the
                // command runs.
                while (_conn.State == ConnectionState.Connecting)
                {
                    Thread.Sleep(20);
                }

                int result = _cmd.ExecuteNonQuery();
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                // Parameters are cleared whether the command succeeds or fails, so each call needs
                // its parameters added again.
                _cmd.Parameters.Clear();
                _autoClose();
            }
        }

        /// <summary>
        /// 執行查詢，並傳回結果集中第一個資料列的第一個資料行。
        /// </summary>
        /// <returns>查詢結果的第一個值</returns>
        public override object ExecuteScalar()
        {
            try
            {
                _PrepareCommand();
                object result = null;
                if (_conn.State == ConnectionState.Closed)
                {
                    _conn.Open();
                    _autoConnection = true;
                }
                while (_conn.State == ConnectionState.Connecting)
                {
                    Thread.Sleep(10);
                }

                // Yields the first column of the first row, or null when the query returns no
                // rows.
                result = _cmd.ExecuteScalar();
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                _cmd.Parameters.Clear();
                _autoClose();
            }
        }
        /// <summary>
        /// 執行 Insert、Update 以及 Delete 等等類型的工作。
        /// </summary>
        /// <returns>傳回值為其相關的 DataRow 物件的數目，若是傳回 -1 則表示無任何影響或是已經發生錯誤</returns>
        public override async Task<int> ExecuteNonQueryAsync()
        {
            // Task.FromResult receives an already computed count, so the command runs
            // synchronously on the caller's thread before the task is returned.
            return await Task.FromResult(ExecuteNonQuery());
        }

        public override async Task<DataSet> ExecuteDataset()
        {
            // The query runs synchronously here as well; the event handler is then invoked on the
            // same thread before the result is returned.
            var res = await Task.FromResult(_ExecuteDataset());
            OnExecuteDataset?.Invoke(this, res);
            return res;
        }

        public override async Task<object> ExecuteScalarAsync()
        {
            // Task.Run moves the blocking ExecuteScalar onto a thread-pool thread, where it still
            // uses the instance's shared command and connection.
            return await Task.Run(() =>
            {
                return ExecuteScalar();
            });
        }

        public override async Task<DataTable> ExecuteDataTable()
        {
            DataSet dataset = await ExecuteDataset();
            // Returns the first result table; if the query yields no result set the table
            // collection is empty and this index throws.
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
            // _PrepareCommand still updates the shared connection's string if it is closed,
            // although the test itself uses a separate connection from _CreateConnection.
            _PrepareCommand();
            bool result = false;
            MySqlConnection conn = _CreateConnection();
            try
            {
                conn.Open();
                if (conn.State == ConnectionState.Open)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                // The test connection is closed if open and disposed whether opening succeeded or
                // not, so the shared connection is never touched.
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }
            return result;
        }
        #endregion
        #region Private Section
        private MySqlConnection _CreateConnection() => new MySqlConnection(ConnectionString);
        private void _autoClose()
        {
            // Closes only a connection the last execute opened itself; the flag is cleared on
            // every path so the next call starts without it.
            if (_autoConnection && _conn.State == ConnectionState.Open)
            {
                Close();
                _autoConnection = false;
            }
            _autoConnection = false;
        }
        private void _tranClose()
        {
            // Besides closing a connection the transaction opened, this detaches the transaction
            // from the command and disposes it, so IsBeginTran reports false and later executes
            // run outside any transaction.
            if (_tranConnection && _conn.State == ConnectionState.Open)
            {
                Close();
                _tranConnection = false;
            }
            _tranConnection = false;
            _cmd.Transaction = null;
            if (_tran != null) _tran.Dispose();
            _tran = null;
        }
        private MySqlTransaction _Tran
        {
            get
            {
                try
                {
                    return _tran;
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
        }



        private MySqlTransaction _BeginTran()
        {
            try
            {
                // A closed connection is opened and flagged so _tranClose can close it at commit
                // or rollback; binding the transaction to the shared command makes later execute
                // calls run inside it.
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
            catch (Exception Err)
            {
                // Resets the transaction state so a connection opened just above does not stay
                // open after the failure.
                _tranClose();
                throw new Exception(Err.Message);
            }
        }
        private MySqlTransaction _RollBack()
        {
            try
            {
                // The finally block clears the transaction state even if Rollback throws, so the
                // object returned here has already been disposed by _tranClose when the caller
                // receives it.
                _tran.Rollback();
                return _tran;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                _tranClose();
            }
        }
        private MySqlTransaction _Commit()
        {
            try
            {
                // As with rollback, _tranClose runs afterwards on success and failure alike,
                // closing a connection that BeginTran opened.
                _tran.Commit();
                return _tran;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                _tranClose();
            }
        }

        private void _PrepareCommand()
        {
            try
            {
                // ConnectionString is only written while the connection is closed, so an open
                // connection keeps the string it was opened with until it is closed again.
                if (_conn.State == ConnectionState.Closed)
                    _cmd.Connection.ConnectionString = ConnectionString;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        private DataSet _ExecuteDataset()
        {
            try
            {
                _PrepareCommand();
                if (_conn.State == ConnectionState.Closed)
                {
                    _conn.Open();
                    _autoConnection = true;
                }
                while (_conn.State == ConnectionState.Connecting)
                {
                    Thread.Sleep(20);
                }

                // The adapter fills from the shared command, with its parameters and any bound
                // transaction, adding one table to the DataSet for each result set.
                using (MySqlDataAdapter da = new MySqlDataAdapter((MySqlCommand)_cmd))
                {
                    using (DataSet ds = new DataSet())
                    {
                        da.Fill(ds);
                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrows the caught exception itself rather than a new Exception built from its
                // message.
                throw ex;
            }
            finally
            {
                _cmd.Parameters.Clear();
                _autoClose();
            }
        }

        private void _AttachParameters(MySqlParameter[] parameters)
        {
            try
            {
                foreach (MySqlParameter p in parameters)
                {
                    // An InputOutput parameter whose Value is null gets DBNull.Value so a database
                    // NULL is sent; parameters with any other direction are added unchanged.
                    if ((p.Direction == ParameterDirection.InputOutput) && (p.Value == null))
                    {
                        p.Value = DBNull.Value;
                    }
                    _cmd.Parameters.Add(p);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        #endregion
    }
}
