/*
 * Creates the additionalpages table, each row carrying a name, an integer sectionsID and an
 * integer sort, then indexes _id; onUpgrade changes nothing.
 */
using System.Data.SQLite;

public class AdditionalPagesTable
{
    public static string TABLE_NAME = "additionalpages";
    public static string COL_ID = "_id";
    public static string COL_Name = "name";
    /// <summary>
    /// Stored as a plain INTEGER with no foreign key, so SQLite accepts any value, including one
    /// with no matching row elsewhere.
    /// </summary>
    public static string COL_SectionsID = "sectionsID";
    public static string COL_Sort = "sort";

    public static string IDX_CODE = "idxPagesID";

    public static void onCreate(SQLiteConnection mservConnection)
    {
        SQLiteCommand cmdor;

        cmdor = new SQLiteCommand("CREATE TABLE IF NOT EXISTS " + TABLE_NAME + " (" +
        COL_ID + " INTEGER PRIMARY KEY AUTOINCREMENT, " +
        COL_Name + " TEXT, " +
        COL_SectionsID + " INTEGER, " +
        COL_Sort + " INTEGER)", mservConnection);
        cmdor.ExecuteNonQuery();

        // Fails if the index already exists, so onCreate must run once per database.
        cmdor.CommandText = "CREATE UNIQUE INDEX " + IDX_CODE + " ON " + TABLE_NAME + " (" + COL_ID + " ASC);";
        cmdor.ExecuteNonQuery();
    }

    public static void onUpgrade(SQLiteConnection mservConnection, int oldVersion, int newVersion)
    {
    }

}
