// Stand-in for Oracle.ManagedDataAccess.Client.OracleConnection, which no registry serves for
// .NET Framework, and no Oracle server can be had here. Open connects over TCP to the listener that
// the Data Source names (host[:port][/service], port 1521 by default) and fails when none accepts.
using System;
using System.Data;
using System.Data.Common;
using System.Net.Sockets;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection : DbConnection
    {
        private TcpClient Listener;
        private string Source;

        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }
        public override string Database { get { return String.Empty; } }
        public override string DataSource { get { return Source; } }
        public override string ServerVersion { get { throw new NotSupportedException(); } }
        public override ConnectionState State { get { return Listener == null ? ConnectionState.Closed : ConnectionState.Open; } }

        /// <summary>
        /// Open only makes a TCP connection; unlike the real client it sends no login, so user and
        /// password are never checked.
        /// </summary>
        public override void Open()
        {
            var Builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            object Value;
            if (!Builder.TryGetValue("Data Source", out Value))
                throw new ArgumentException("The connection string names no Data Source.");
            Source = (string)Value;
            string HostAndPort = Source.Split('/')[0];
            int Colon = HostAndPort.LastIndexOf(':');
            string Host = Colon < 0 ? HostAndPort : HostAndPort.Substring(0, Colon);
            int Port = Colon < 0 ? 1521 : Int32.Parse(HostAndPort.Substring(Colon + 1));
            Listener = new TcpClient(Host, Port);
        }

        public override void Close()
        {
            if (Listener != null)
                Listener.Close();
            Listener = null;
        }

        public override void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new NotSupportedException(); }
        /// <summary>
        /// Commands and transactions throw here, where the real client creates them.
        /// </summary>
        protected override DbCommand CreateDbCommand() { throw new NotSupportedException(); }
    }
}
