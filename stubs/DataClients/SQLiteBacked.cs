// Stand-in for the database clients that are not here (the Jet OLE DB provider, SQL Server): the
// shared part of the OleDb and SqlClient stand-ins. Each connection opens the SQLite file that its
// connection string names in "Data Source", and each command runs its SQL there.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace DataClients
{
    public abstract class BackedConnection : DbConnection
    {
        internal readonly SQLiteConnection inner = new SQLiteConnection();

        protected BackedConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }

        // The file named by "Data Source", quoted or not.
        public override string DataSource
        {
            get
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString ?? "" };
                return builder.TryGetValue("Data Source", out object value) ? (string)value : "";
            }
        }

        /// <summary>
        /// This is always empty here, while SqlConnection gives the name of its current database.
        /// </summary>
        public override string Database
        {
            get { return ""; }
        }

        public override string ServerVersion
        {
            // This is SQLite's version string, not the version of a SQL Server as SqlConnection
            // reports it.
            get { return inner.ServerVersion; }
        }

        public override ConnectionState State
        {
            get { return inner.State; }
        }

        public override void Open()
        {
            if (inner.State == ConnectionState.Open)
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            try
            {
                inner.ConnectionString = new SQLiteConnectionStringBuilder { DataSource = DataSource, FailIfMissing = true }.ConnectionString;
                inner.Open();
            }
            catch (Exception e)
            {
                throw OpenFailed(e);
            }
            OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
        }

        // The exception the real client throws when the database cannot be opened.
        protected virtual Exception OpenFailed(Exception e)
        {
            return e;
        }

        public override void Close()
        {
            if (inner.State == ConnectionState.Closed)
                return;
            inner.Close();
            OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
        }

        /// <summary>
        /// This throws NotSupportedException here, where SqlConnection switches the open connection
        /// to the named database.
        /// </summary>
        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        public override DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            return inner.GetSchema(collectionName, restrictionValues);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return inner.BeginTransaction(isolationLevel);
        }
    }

    public abstract class BackedCommand : DbCommand
    {
        private BackedConnection connection;

        public override string CommandText { get; set; } = "";
        /// <summary>
        /// The value is stored but never handed to the SQLite command, so nothing here ends a
        /// long-running command. SqlCommand throws once CommandTimeout seconds pass.
        /// </summary>
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public override bool DesignTimeVisible { get; set; }
        /// <summary>
        /// The transaction is only stored and never given to the SQLite command. SqlCommand instead
        /// throws when its connection has a pending local transaction that is not set on it.
        /// </summary>
        protected override DbTransaction DbTransaction { get; set; }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (BackedConnection)value; }
        }

        // OLE DB binds parameters by their place in the SQL; SQL Server binds them by name.
        protected abstract bool Positional { get; }

        // The SQL as SQLite takes it.
        protected virtual string Translate(string sql)
        {
            return sql;
        }

        // The value a provider hands back for a value SQLite read, and its type.
        protected internal virtual object FromSQLite(object value)
        {
            return value;
        }

        protected internal virtual Type FieldType(Type sqliteType)
        {
            return sqliteType;
        }

        internal SQLiteCommand ToSQLite()
        {
            // The message names ExecuteReader even when ExecuteNonQuery or ExecuteScalar was
            // called, where SqlCommand names the method that was actually called.
            if (connection == null || connection.State != ConnectionState.Open)
                throw new InvalidOperationException("ExecuteReader requires an open and available Connection.");
            var sql = Translate(CommandText);
            var parameters = Parameters.Cast<DbParameter>().ToList();
            if (Positional)
                sql = PositionalMarkers(sql);
            var cmd = new SQLiteCommand(sql, connection.inner);
            foreach (var p in parameters)
            {
                // Only Value and DbType are carried over, and Direction and Size are ignored.
                // Output parameters therefore never get a value back, unlike SqlCommand, which
                // fills them after the command runs.
                var parameter = Positional ? new SQLiteParameter() : new SQLiteParameter(p.ParameterName);
                parameter.Value = p.Value == null ? DBNull.Value : ConvertValue(p.Value, p.DbType);
                cmd.Parameters.Add(parameter);
            }
            return cmd;
        }

        // Every parameter marker outside quotes ("?" or "@name") becomes "?", bound in order.
        private static string PositionalMarkers(string sql)
        {
            var result = new StringBuilder();
            char quote = '\0';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                }
                else if (c == '\'' || c == '"' || c == '[')
                    quote = c == '[' ? ']' : c;
                else if (c == '@' || c == '?')
                {
                    result.Append('?');
                    while (c == '@' && i + 1 < sql.Length && (char.IsLetterOrDigit(sql[i + 1]) || sql[i + 1] == '_'))
                        i++;
                    continue;
                }
                result.Append(c);
            }
            return result.ToString();
        }

        private static object ConvertValue(object value, DbType type)
        {
            if (value == DBNull.Value)
                return value;
            switch (type)
            {
                case DbType.Int16: return Convert.ToInt16(value);
                case DbType.Int32: return Convert.ToInt32(value);
                case DbType.Int64: return Convert.ToInt64(value);
                case DbType.Double: return Convert.ToDouble(value);
                case DbType.Boolean: return Convert.ToBoolean(value);
                case DbType.DateTime: return Convert.ToDateTime(value);
                case DbType.String:
                case DbType.AnsiString: return Convert.ToString(value);
                default: return value;
            }
        }

        public override int ExecuteNonQuery()
        {
            return ToSQLite().ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return FromSQLite(ToSQLite().ExecuteScalar());
        }

        /// <summary>
        /// Cancel and Prepare both do nothing here, where SqlCommand asks the server to stop a
        /// running command or to prepare it.
        /// </summary>
        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }
    }

    public class BackedParameter : DbParameter
    {
        private DbType dbType = DbType.Object;

        public override DbType DbType
        {
            get { return dbType; }
            set { dbType = value; }
        }

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }

        public override void ResetDbType()
        {
            dbType = DbType.Object;
        }
    }

    public class BackedParameterCollection<T> : DbParameterCollection where T : BackedParameter, new()
    {
        private readonly List<T> items = new List<T>();

        public new T this[int index]
        {
            get { return items[index]; }
            set { items[index] = value; }
        }

        /// <summary>
        /// A name that is not in the list makes IndexOf give -1, so the list throws
        /// ArgumentOutOfRangeException, where SqlParameterCollection throws
        /// IndexOutOfRangeException.
        /// </summary>
        public new T this[string name]
        {
            get { return items[IndexOf(name)]; }
            set { items[IndexOf(name)] = value; }
        }

        public T Add(T parameter)
        {
            items.Add(parameter);
            return parameter;
        }

        public T AddWithValue(string parameterName, object value)
        {
            return Add(new T { ParameterName = parameterName, Value = value });
        }

        public override int Count
        {
            get { return items.Count; }
        }

        public override object SyncRoot
        {
            get { return items; }
        }

        public override int Add(object value)
        {
            items.Add((T)value);
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (var value in values)
                Add(value);
        }

        public override void Clear()
        {
            items.Clear();
        }

        public override bool Contains(object value)
        {
            return items.Contains(value as T);
        }

        public override bool Contains(string value)
        {
            return IndexOf(value) >= 0;
        }

        public override void CopyTo(Array array, int index)
        {
            ((ICollection)items).CopyTo(array, index);
        }

        public override IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public override int IndexOf(object value)
        {
            return items.IndexOf(value as T);
        }

        public override int IndexOf(string parameterName)
        {
            return items.FindIndex(p => p.ParameterName == parameterName);
        }

        public override void Insert(int index, object value)
        {
            items.Insert(index, (T)value);
        }

        public override void Remove(object value)
        {
            items.Remove(value as T);
        }

        public override void RemoveAt(int index)
        {
            items.RemoveAt(index);
        }

        public override void RemoveAt(string parameterName)
        {
            items.RemoveAt(IndexOf(parameterName));
        }

        protected override DbParameter GetParameter(int index)
        {
            return items[index];
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            return items[IndexOf(parameterName)];
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            items[index] = (T)value;
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            items[IndexOf(parameterName)] = (T)value;
        }
    }

    public class BackedDataReader : DbDataReader
    {
        private readonly SQLiteDataReader inner;
        private readonly BackedCommand command;

        internal BackedDataReader(BackedCommand command, CommandBehavior behavior)
        {
            this.command = command;
            inner = command.ToSQLite().ExecuteReader(behavior);
        }

        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        public override int Depth { get { return inner.Depth; } }
        public override int FieldCount { get { return inner.FieldCount; } }
        public override bool HasRows { get { return inner.HasRows; } }
        public override bool IsClosed { get { return inner.IsClosed; } }
        public override int RecordsAffected { get { return inner.RecordsAffected; } }
        public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(GetValue(ordinal)); }
        public override byte GetByte(int ordinal) { return Convert.ToByte(GetValue(ordinal)); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar(int ordinal) { return inner.GetChar(ordinal); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override string GetDataTypeName(int ordinal) { return inner.GetDataTypeName(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return inner.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(GetValue(ordinal)); }
        public override double GetDouble(int ordinal) { return Convert.ToDouble(GetValue(ordinal)); }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
        public override Type GetFieldType(int ordinal) { return command.FieldType(inner.GetFieldType(ordinal)); }
        public override float GetFloat(int ordinal) { return Convert.ToSingle(GetValue(ordinal)); }
        public override Guid GetGuid(int ordinal) { return inner.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return Convert.ToInt16(GetValue(ordinal)); }
        public override int GetInt32(int ordinal) { return Convert.ToInt32(GetValue(ordinal)); }
        public override long GetInt64(int ordinal) { return Convert.ToInt64(GetValue(ordinal)); }
        public override string GetName(int ordinal) { return inner.GetName(ordinal); }
        public override int GetOrdinal(string name) { return inner.GetOrdinal(name); }
        public override string GetString(int ordinal) { return inner.GetString(ordinal); }
        public override object GetValue(int ordinal) { return command.FromSQLite(inner.GetValue(ordinal)); }
        public override bool IsDBNull(int ordinal) { return inner.IsDBNull(ordinal); }
        public override bool NextResult() { return inner.NextResult(); }
        public override bool Read() { return inner.Read(); }
        public override void Close() { inner.Close(); }
        public override DataTable GetSchemaTable() { return inner.GetSchemaTable(); }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
                values[i] = GetValue(i);
            return count;
        }
    }
}
