// Stand-in for Devart.Data.MySql.MySqlConnection (dotConnect for MySQL), which no registry serves.
// It takes the same connection string and hands the work on to MySqlConnector's connection.
using System.Data;
using System.Data.Common;

namespace Devart.Data.MySql
{
    public class MySqlConnection : DbConnection
    {
        private readonly MySqlConnector.MySqlConnection Inner;

        public MySqlConnection(string connectionString)
        {
            Inner = new MySqlConnector.MySqlConnection(connectionString);
        }

        public override string ConnectionString { get { return Inner.ConnectionString; } set { Inner.ConnectionString = value; } }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }
        public override void Close() { Inner.Close(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return Inner.BeginTransaction(isolationLevel); }
        /// <summary>
        /// Commands here are MySqlConnector's own type, not the Devart MySqlCommand that the
        /// library creates.
        /// </summary>
        protected override DbCommand CreateDbCommand() { return Inner.CreateCommand(); }
    }
}
