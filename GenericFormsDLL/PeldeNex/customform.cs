/*
 * GetCustomForm always returns an empty string, ignoring its connection, job id and event log.
 */
using System.Data.SqlClient;
using System.Diagnostics;

namespace PeldeNex {
    public class customform {
        public static string GetCustomForm(SqlConnection connection, string jobid, EventLog theEventlog) {
            return "";
        }
    }
}
