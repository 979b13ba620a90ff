// Stands in for OLE DB (System.Data.OleDb), a Windows component that cannot be had here: the classes
// that BrideRel calls, on a machine where no OLE DB provider is registered, so opening a connection
// fails as it does on Windows without the provider. (Mono's own OleDb classes throw
// NotImplementedException, even from their finalizer, which ends the host process.)
using System.Data;
using System.Data.Common;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : DbConnection
    {
        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }

        public override string Database
        {
            get { return ""; }
        }

        public override string DataSource
        {
            get { return ""; }
        }

        public override string ServerVersion
        {
            get { return ""; }
        }

        public override ConnectionState State
        {
            get { return ConnectionState.Closed; }
        }

        public override void Open()
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = ConnectionString;
            object provider;
            builder.TryGetValue("Provider", out provider);
            // Open always throws here, whatever the connection string holds; on Windows this
            // message comes only when the named provider is missing, and a registered provider
            // opens the connection.
            throw new InvalidOperationException("The '" + provider + "' provider is not registered on the local machine.");
        }

        public override void Close()
        {
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException();
        }

        protected override DbCommand CreateDbCommand()
        {
            return new OleDbCommand("", this);
        }
    }

    public sealed class OleDbCommand : DbCommand
    {
        private readonly OleDbParameterCollection parameters = new OleDbParameterCollection();

        public OleDbCommand()
        {
        }

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public new OleDbConnection Connection { get; set; }

        public new OleDbParameterCollection Parameters
        {
            get { return parameters; }
        }

        public override string CommandText { get; set; }

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        public override bool DesignTimeVisible { get; set; }

        protected override DbConnection DbConnection
        {
            get { return Connection; }
            set { Connection = (OleDbConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            // Reading the base class's parameter collection throws in this stub, while
            // OleDbCommand gives back the same collection as Parameters; the parameters added here
            // are never handed to any query.
            get { throw new NotSupportedException(); }
        }

        protected override DbTransaction DbTransaction { get; set; }

        public new OleDbDataReader ExecuteReader()
        {
            Connection.Open();
            return null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return ExecuteReader();
        }

        public override int ExecuteNonQuery()
        {
            ExecuteReader();
            return 0;
        }

        public override object ExecuteScalar()
        {
            return ExecuteReader();
        }

        public override void Prepare()
        {
        }

        public override void Cancel()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            throw new NotSupportedException();
        }
    }

    public sealed class OleDbParameter
    {
        public OleDbParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public string ParameterName { get; set; }

        public object Value { get; set; }
    }

    public sealed class OleDbParameterCollection : Collections.Generic.List<OleDbParameter>
    {
        public new OleDbParameter Add(OleDbParameter parameter)
        {
            base.Add(parameter);
            return parameter;
        }
    }

    // never made: no provider is registered, so no command reads
    public abstract class OleDbDataReader : DbDataReader
    {
    }

    public sealed class OleDbDataAdapter : DbDataAdapter
    {
        public new OleDbCommand SelectCommand
        {
            get { return (OleDbCommand)base.SelectCommand; }
            set { base.SelectCommand = value; }
        }
    }
}
