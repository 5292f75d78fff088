// Stand-in for SQL Server, reached through System.Data.SqlClient: the site database is the SQLite
// file <STUB_DATA>/<Database>.db (schema in v_StatMsgWithInsStrings.sql), queried through Mono.Data.Sqlite.
extern alias sysdata;

using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Mono.Data.Sqlite;
using Stubs;
using sysdata::System.Data.Common;

namespace System.Data.SqlClient
{
    public class SqlException : Exception
    {
        public SqlException(string message) : base(message)
        {
        }
    }

    public class SqlConnection : IDisposable
    {
        private readonly string _database;

        public SqlConnection(string connectionString)
        {
            // Only the Database keyword is read, so server and credentials are ignored, and a
            // string naming the catalog only as Initial Catalog fails here though SqlClient
            // accepts it.
            _database = new DbConnectionStringBuilder { ConnectionString = connectionString }["Database"].ToString();
        }

        internal SqliteConnection Connection { get; private set; }

        public void Open()
        {
            var file = StubData.PathOf(_database + ".db");
            if (!File.Exists(file))
            {
                throw new SqlException("Cannot open database \"" + _database + "\" requested by the login.");
            }

            Connection = new SqliteConnection("Data Source=" + file);
            Connection.Open();
        }

        public Task OpenAsync()
        {
            return Task.Run(() => Open());
        }

        public void Dispose()
        {
            Connection?.Dispose();
        }
    }

    public class SqlCommand : IDisposable
    {
        private readonly SqliteCommand _command;

        public SqlCommand(string commandText, SqlConnection connection)
        {
            // T-SQL's TOP(n) is SQLite's LIMIT n.
            var top = Regex.Match(commandText, @"\bTOP\s*\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                commandText = commandText.Remove(top.Index, top.Length) + " LIMIT " + top.Groups[1].Value;
            }

            _command = new SqliteCommand(commandText, connection.Connection);
            Parameters = new SqlParameterCollection(_command);
        }

        public SqlParameterCollection Parameters { get; }

        public SqlDataReader ExecuteReader()
        {
            return new SqlDataReader(_command.ExecuteReader());
        }

        public Task<SqlDataReader> ExecuteReaderAsync()
        {
            return Task.Run(() => ExecuteReader());
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }

    public class SqlParameterCollection
    {
        private readonly SqliteCommand _command;

        internal SqlParameterCollection(SqliteCommand command)
        {
            _command = command;
        }

        // SqlClient takes a name with or without its '@'.
        public void AddWithValue(string parameterName, object value)
        {
            _command.Parameters.AddWithValue(parameterName.StartsWith("@") ? parameterName : "@" + parameterName, value);
        }
    }

    public class SqlDataReader : IDisposable
    {
        private readonly SqliteDataReader _reader;

        internal SqlDataReader(SqliteDataReader reader)
        {
            _reader = reader;
        }

        public bool Read()
        {
            return _reader.Read();
        }

        public Task<bool> ReadAsync()
        {
            // Reads synchronously and returns an already completed task, unlike SqlClient's
            // ReadAsync, which can complete later.
            return Task.FromResult(_reader.Read());
        }

        public long GetInt64(int i)
        {
            return _reader.GetInt64(i);
        }

        public int GetInt32(int i)
        {
            return _reader.GetInt32(i);
        }

        public string GetString(int i)
        {
            return _reader.GetString(i);
        }

        public bool IsDBNull(int i)
        {
            return _reader.IsDBNull(i);
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
