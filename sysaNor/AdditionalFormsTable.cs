/*
 * Creates the additionalforms table from the column-name fields, then a unique index on _id,
 * running both statements through one SQLiteCommand on the caller's connection. The column strings
 * are read only when onCreate builds its SQL, so reassigning these public static fields affects
 * only tables created afterwards.
 */
using System.Data.SQLite;

public class AdditionalFormsTable
{
    public static string TABLE_NAME = "additionalforms";
    public static string COL_ID = "_id";
    public static string COL_SendBack = "sendback";
    public static string COL_Listable = "listable";
    public static string COL_Visible = "visible";
    public static string COL_Version = "version";
    public static string COL_Name = "name";
    public static string COL_AbortAction = "abortaction";
    public static string COL_BackAction = "backaction";
    public static string COL_NextAction = "nextaction";
    public static string COL_CompleteAction = "completeaction";
    /// <summary>
    /// Declared with DEFAULT 0, so a row inserted without a revision stores 0, while the other
    /// non-key columns are left NULL when omitted.
    /// </summary>
    public static string COL_Revision = "revision";
    public static string IDX_CODE = "idxFormsID";

    public static void onCreate(SQLiteConnection mservConnection)
    {
        SQLiteCommand cmdor;
        cmdor = new SQLiteCommand("CREATE TABLE IF NOT EXISTS " + TABLE_NAME + " (" +
        COL_ID + " INTEGER PRIMARY KEY AUTOINCREMENT, " +
        COL_SendBack + " INTEGER, " +
        COL_Listable + " INTEGER, " +
        COL_Name + " TEXT, " +
        COL_Visible + " INTEGER, " +
        COL_Version + " INTEGER, " +
        COL_AbortAction + " TEXT, " +
        COL_BackAction + " TEXT, " +
        COL_NextAction + " TEXT, " +
        COL_CompleteAction + " TEXT, " +
        COL_Revision + " INTEGER DEFAULT 0)", mservConnection);
        cmdor.ExecuteNonQuery();

        // Has no IF NOT EXISTS, so calling onCreate twice on one database throws here even though
        // the table statement succeeds.
        cmdor.CommandText = "CREATE UNIQUE INDEX " + IDX_CODE + " ON " + TABLE_NAME + " (" + COL_ID + " ASC);";
        cmdor.ExecuteNonQuery();
    }

    /// <summary>
    /// Empty, so an upgrade leaves existing rows and columns as they are.
    /// </summary>
    public static void onUpgrade(SQLiteConnection mservConnection, int oldVersion, int newVersion)
    {
    }

}
