/*
 * Builds the additionaldropdowns table, whose rows hold value, text and dropdownname strings, then
 * indexes _id, all on the caller's open connection.
 */
using System.Data.SQLite;

public class AdditionalDropdownsTable
{
    public static string TABLE_NAME = "additionaldropdowns";
    public static string COL_ID = "_id";
    public static string COL_Value = "value";
    public static string COL_DropdownName = "dropdownname";
    public static string COL_Text = "text";
    public static string IDX_CODE = "idxDropdownsID";

    public static void onCreate(SQLiteConnection mservConnection)
    {
        SQLiteCommand cmdor;

        cmdor = new SQLiteCommand("CREATE TABLE IF NOT EXISTS " + TABLE_NAME + " (" +
        COL_ID + " INTEGER PRIMARY KEY AUTOINCREMENT, " +
        COL_Value + " TEXT, " +
        COL_DropdownName + " TEXT, " +
        COL_Text + " TEXT)", mservConnection);
        cmdor.ExecuteNonQuery();
        // Runs on the same command after the table exists; a second onCreate on one database fails
        // here because the index name is already taken.
        cmdor.CommandText = "CREATE UNIQUE INDEX " + IDX_CODE + " ON " + TABLE_NAME + " (" + COL_ID + " ASC);";
        cmdor.ExecuteNonQuery();

    }

    /// <summary>
    /// Does nothing for any version pair.
    /// </summary>
    public static void onUpgrade(SQLiteConnection mservConnection, int oldVersion, int newVersion)
    {
    }

}
