// Stand-in for SQL Server's client (no SQL Server runs here): the System.Data.SqlClient types that
// sysaNor and SelveVik call, running their SQL on the SQLite file that "Data Source" names.
// Compiled in as source, so these types take the place of the framework's (warning CS0436).
// A database that cannot be opened throws SqlException, as a missing server does.
using System.Data.Common;
using DataClients;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : BackedConnection
    {
        public SqlConnection(string connectionString) : base(connectionString)
        {
        }

        protected override Exception OpenFailed(Exception e)
        {
            return new SqlException("A network-related or instance-specific error occurred while establishing a connection to SQL Server: " + e.Message, e);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCommand(null, this);
        }
    }

    public sealed class SqlCommand : BackedCommand
    {
        public SqlCommand(string cmdText, SqlConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public new SqlConnection Connection
        {
            get { return (SqlConnection)DbConnection; }
            set { DbConnection = value; }
        }

        public new SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        protected override DbParameterCollection DbParameterCollection
        {
            get { return Parameters; }
        }

        protected override bool Positional
        {
            get { return false; }
        }

        protected override DbParameter CreateDbParameter()
        {
            return new SqlParameter();
        }

        public new SqlDataReader ExecuteReader()
        {
            return new SqlDataReader(this, CommandBehavior.Default);
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new SqlDataReader(this, behavior);
        }
    }

    public sealed class SqlParameter : BackedParameter
    {
    }

    public sealed class SqlParameterCollection : BackedParameterCollection<SqlParameter>
    {
    }

    public sealed class SqlDataReader : BackedDataReader
    {
        internal SqlDataReader(SqlCommand command, CommandBehavior behavior) : base(command, behavior)
        {
        }
    }

    public sealed class SqlDataAdapter : DbDataAdapter
    {
        public SqlDataAdapter(string selectCommandText, SqlConnection selectConnection)
        {
            SelectCommand = new SqlCommand(selectCommandText, selectConnection);
        }
    }

    public sealed class SqlException : DbException
    {
        internal SqlException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
