/*
 * Static helpers run SQLite commands against a database file, and a key/value table named
 * systemparameters is read and written through them. The overloads that take a path open a new
 * connection for each call, attach it to the caller's command, run the command and close the
 * connection. The overloads without a path run on whatever connection the command already has.
 * Query results are copied into a DataTable, so the rows stay usable after the connection closes.
 * The parameter helpers catch every exception and return an empty string or false instead.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SQLite;

namespace sysaNor
{
    public class DB
    {
        public static string GetString(object cell)
        {
            try
            {
                // A DBNull cell and any non-string cell (through the caught cast) both give an
                // empty string, while a null reference is cast through unchanged and comes back as
                // null.
                if (DBNull.Value.Equals(cell))
                {
                    return string.Empty;
                }
                return (string)cell;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        public static string GetSystemParameter(string dbpath, string name)
        {
            try
            {
                SQLiteCommand select = new SQLiteCommand("SELECT value FROM systemparameters WHERE name=@name");
                select.Parameters.AddWithValue("@name", name ?? string.Empty);
                DataRowCollection pms = DB.Query(dbpath, select);

                string value = string.Empty;

                // If several rows match, the last one read wins, and no rows leave the result
                // empty, so a stored empty value looks the same as a missing name.
                foreach (DataRow item in pms)
                {
                    value = DB.GetString(item["value"]);
                }
                return value;
            }
            catch (Exception)
            {

                return string.Empty;
            }
        }
        public static int NonQuery(string dbpath, SQLiteCommand cmd)
        {
            int ret = 0;
            using (SQLiteConnection db = new SQLiteConnection("Data Source=" + dbpath + ";"))
            {
                // This replaces any connection the command already had, and the using block
                // disposes of the connection afterwards.
                cmd.Connection = db;
                db.Open();
                ret = cmd.ExecuteNonQuery();
                db.Close();
            }
            return ret;
        }

        /// <summary>
        /// The caller must have set and opened cmd.Connection, because nothing here opens it.
        /// </summary>
        public static int NonQuery(SQLiteCommand cmd)
        {
            return cmd.ExecuteNonQuery();
        }


        public static DataRowCollection Query(string dbpath, SQLiteCommand cmd)
        {
            using (SQLiteConnection db = new SQLiteConnection("Data Source=" + dbpath + ";"))
            {
                cmd.Connection = db;
                using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
                using (SQLiteCommandBuilder ev = new SQLiteCommandBuilder(da))
                {
                    DataTable table = new DataTable();
                    db.Open();
                    da.Fill(table);
                    db.Close();
                    // The rows belong to the filled DataTable, which holds its own copy of the
                    // data, so they stay readable after the connection is disposed.
                    return table.Rows;
                }
            }
        }

        /// <summary>
        /// Fill runs on the command's own connection; no connection is created here.
        /// </summary>
        public static DataRowCollection Query(SQLiteCommand cmd)
        {
            SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);
            SQLiteCommandBuilder ev = new SQLiteCommandBuilder(da);
            DataTable table = new DataTable();
            da.Fill(table);
            return table.Rows;
        }

        public static object ExecuteScalar(SQLiteCommand cmd)
        {
            return cmd.ExecuteScalar();
        }
        public static DataTable QueryTable(string dbpath, SQLiteCommand cmd)
        {
            using (SQLiteConnection db = new SQLiteConnection("Data Source=" + dbpath + ";"))
            {
                cmd.Connection = db;
                SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);
                SQLiteCommandBuilder ev = new SQLiteCommandBuilder(da);
                DataTable table = new DataTable();
                db.Open();
                da.Fill(table);
                db.Close();
                return table;
            }
        }

        public static bool SaveSystemParameter(string dbpath, string name, string value)
        {
            try
            {
                // Deleting first collapses any existing rows for the name, so exactly one row
                // remains after the insert; true therefore means the insert affected one row.
                SQLiteCommand delete = new SQLiteCommand("DELETE FROM systemparameters WHERE name=@name");
                delete.Parameters.AddWithValue("@name", name ?? string.Empty);
                DB.NonQuery(dbpath, delete);
                SQLiteCommand insert = new SQLiteCommand("INSERT INTO systemparameters (name,value) VALUES (@name,@value)");
                insert.Parameters.AddWithValue("@name", name ?? string.Empty);
                insert.Parameters.AddWithValue("@value", value ?? string.Empty);
                int ret = DB.NonQuery(dbpath, insert);
                if (ret == 1)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static bool SaveDefaultSystemParameter(string dbpath, string name, string value)
        {
            try
            {
                string current = DB.GetSystemParameter(dbpath, name);
                // For example, a stored "5" is kept, while a missing or empty value is overwritten
                // with the default. The save's result is ignored, so true is returned unless an
                // exception escapes.
                if (current == string.Empty)
                {
                    DB.SaveSystemParameter(dbpath, name, value);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
