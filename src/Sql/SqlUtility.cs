/*
 * Polls a SQL Server view of status messages for rows whose InsString9 is 'RunServerCommand',
 * using a record-ID high-water mark that both methods share. The connection string must be
 * assigned first. SetLastRecId then sets the mark to the RecordID of the newest row by Time. Each
 * GetJobsFromDb call returns rows with a greater RecordID and moves the mark to the last one read.
 * Failures to open the connection or run a query are logged and reported through the return value.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using RennoVan.Common;
using RennoVan.Extensions;

namespace RennoVan.Sql
{
    public static class SqlUtility
    {
        /// <summary>
        /// Only assigned through ConnectionString; both methods read it on every call.
        /// </summary>
        private static string _connectionString;
        /// <summary>
        /// Stays 0 until SetLastRecId or GetJobsFromDb assigns it, so polling first returns every
        /// matching row with a positive RecordID.
        /// </summary>
        private static long _filterId;

        public static string ConnectionString
        {
            set => _connectionString = value;
        }

        /// <summary>
        /// Returns true whenever the query runs, even on an empty view, in which case _filterId
        /// keeps its previous value.
        /// </summary>
        public static bool SetLastRecId()
        {
            using (var con = new SqlConnection(_connectionString))
            {
                try
                {
                    con.Open();
                }
                catch (SqlException ex)
                {
                    Globals.Log.Error(ex.Message);
                    return false;
                }
                catch (Exception ex)
                {
                    Globals.Log.Error(ex.Message);
                    return false;
                }

                using (var cmd = new SqlCommand("SELECT TOP(1) RecordID FROM v_StatMsgWithInsStrings ORDER BY Time DESC",
                    con))
                {
                    try
                    {
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            // TOP(1) yields at most one row, so this loop reads that row if there
                            // is one.
                            while (reader.Read())
                            {
                                _filterId = reader.GetInt64(0);
                            }
                        }
                    }
                    catch (SqlException ex)
                    {
                        Globals.Log.Error(ex.Message);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        Globals.Log.Error(ex.Message);
                        return false;
                    }
                }
            }

            return true;
        }

        public static async Task<List<CommandEvent>> GetJobsFromDb()
        {
            var retList = new List<CommandEvent>();

            using (var con = new SqlConnection(_connectionString))
            {
                try
                {
                    await con.OpenAsync();
                }
                catch (SqlException ex)
                {
                    Globals.Log.Error(ex.Message);
                    return retList;
                }
                catch (Exception ex)
                {
                    Globals.Log.Error(ex.Message);
                    return retList;
                }

                // Ascending RecordID order makes the last row read the largest, so the mark ends
                // on the maximum returned.
                var sqlString = "SELECT MachineName, ResourceID, InsString5, RecordID FROM v_StatMsgWithInsStrings WHERE RecordID > @FILTERID AND InsString9 = 'RunServerCommand' ORDER BY RecordID ASC";

                using (var cmd = new SqlCommand(sqlString, con))
                {
                    cmd.Parameters.AddWithValue("FILTERID", _filterId);
                    try
                    {
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                retList.Add(new CommandEvent
                                {
                                    Name = reader.SafeGetString(0),
                                    ResourceId = reader.GetInt32(1).ToString(),
                                    Command = reader.SafeGetString(2)
                                });
                                // The mark advances row by row: if rows 101 and 102 are read and
                                // the next read fails, the mark is 102 and those two rows are
                                // returned now but not on the next poll.
                                _filterId = reader.GetInt64(3);
                            }
                        }
                    }
                    catch (SqlException ex)
                    {
                        // Query errors are only logged, so the rows already collected are still
                        // returned.
                        Globals.Log.Error(ex.Message);
                    }
                    catch (Exception ex)
                    {
                        Globals.Log.Error(ex.Message);
                    }
                }
            }

            return retList;
        }
    }
}
