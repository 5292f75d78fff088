/*
 * Reads a string column, giving an empty string instead of throwing when the value is DBNull.
 */
using System.Data.SqlClient;
namespace RennoVan.Extensions
{
    public static class SqlExtensions
    {
        public static string SafeGetString(this SqlDataReader reader, int colIndex)
        {
            return !reader.IsDBNull(colIndex) ? reader.GetString(colIndex) : string.Empty;
        }
    }
}
