// Stand-in for the Jet OLE DB provider (Mono has no OleDb: "OleDb is not implemented"): the
// System.Data.OleDb types that sysaNor calls, running Access SQL on the SQLite file that
// "Data Source" names. Compiled into sysaNor as source, so these types take the place of the
// framework's (warning CS0436). Parameters are bound by their place, as Jet does; Access has no
// 64-bit integers, so SQLite's come back as Int32.
using System.Data.Common;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using DataClients;

namespace System.Data.OleDb
{
    public enum OleDbType
    {
        Integer = 3,
        VarChar = 200
    }

    public sealed class OleDbConnection : BackedConnection
    {
        public OleDbConnection() : base(null)
        {
        }

        public OleDbConnection(string connectionString) : base(connectionString)
        {
        }

        protected override DbCommand CreateDbCommand()
        {
            return new OleDbCommand { Connection = this };
        }
    }

    public sealed class OleDbCommand : BackedCommand
    {
        public OleDbCommand()
        {
        }

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public new OleDbConnection Connection
        {
            get { return (OleDbConnection)DbConnection; }
            set { DbConnection = value; }
        }

        public new OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        protected override DbParameterCollection DbParameterCollection
        {
            get { return Parameters; }
        }

        protected override bool Positional
        {
            get { return true; }
        }

        // Access's "DELETE * FROM" is SQLite's "DELETE FROM".
        protected override string Translate(string sql)
        {
            return Regex.Replace(sql, @"^\s*delete\s+\*\s+from\b", "DELETE FROM", RegexOptions.IgnoreCase);
        }

        protected internal override object FromSQLite(object value)
        {
            return value is long l && l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : value;
        }

        protected internal override Type FieldType(Type sqliteType)
        {
            return sqliteType == typeof(long) ? typeof(int) : sqliteType;
        }

        protected override DbParameter CreateDbParameter()
        {
            return new OleDbParameter();
        }

        public new OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(this, CommandBehavior.Default);
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new OleDbDataReader(this, behavior);
        }
    }

    public sealed class OleDbParameter : BackedParameter
    {
        public OleDbType OleDbType
        {
            get { return DbType == DbType.Int32 ? OleDbType.Integer : OleDbType.VarChar; }
            set { DbType = value == OleDbType.Integer ? DbType.Int32 : DbType.AnsiString; }
        }
    }

    public sealed class OleDbParameterCollection : BackedParameterCollection<OleDbParameter>
    {
        public OleDbParameter Add(string parameterName, OleDbType oleDbType)
        {
            return Add(new OleDbParameter { ParameterName = parameterName, OleDbType = oleDbType });
        }
    }

    public sealed class OleDbDataReader : BackedDataReader
    {
        internal OleDbDataReader(OleDbCommand command, CommandBehavior behavior) : base(command, behavior)
        {
        }
    }

    public sealed class OleDbDataAdapter : DbDataAdapter
    {
        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection) : this(new OleDbCommand(selectCommandText, selectConnection))
        {
        }

        public new OleDbCommand SelectCommand
        {
            get { return (OleDbCommand)base.SelectCommand; }
            set { base.SelectCommand = value; }
        }

        // Writes the table's changes back through SQLite's own command builder, with the keys of the selected table.
        public new int Update(DataSet dataSet, string srcTable)
        {
            using (var adapter = new SQLiteDataAdapter(SelectCommand.ToSQLite()))
            using (new SQLiteCommandBuilder(adapter))
                return adapter.Update(dataSet, srcTable);
        }
    }

    // OleDbDataAdapter.Update builds its own commands, so the builder only has to exist.
    public sealed class OleDbCommandBuilder
    {
        public OleDbCommandBuilder(OleDbDataAdapter adapter)
        {
        }
    }
}
