/*
 * Creates the additionalconditionals table and then a unique index on _id. Both statements run in
 * turn through one SQLiteCommand on the caller's connection, and onUpgrade leaves the schema as it
 * is.
 */
using System.Data.SQLite;

public class AdditionalConditionalsTable
{
    public static string TABLE_NAME = "additionalconditionals";
    public static string COL_ID = "_id";
    public static string COL_Actions = "actions";
    public static string COL_QuestionsID = "questionsID";
    public static string COL_Answer = "answer";
    public static string IDX_CODE = "idxConditionalsID";

    public static void onCreate(SQLiteConnection mservConnection)
    {
        SQLiteCommand cmdor;
        cmdor = new SQLiteCommand("CREATE TABLE IF NOT EXISTS " + TABLE_NAME + " (" +
        COL_ID + " INTEGER PRIMARY KEY AUTOINCREMENT, " +
        COL_QuestionsID + " INTEGER, " +
        COL_Answer + " TEXT, " +
        COL_Actions + " TEXT)", mservConnection);
        cmdor.ExecuteNonQuery();
        // Reuses the same command once the table exists; this statement has no IF NOT EXISTS, so
        // onCreate may run only once per database or SQLite rejects the repeated index name.
        cmdor.CommandText = "CREATE UNIQUE INDEX " + IDX_CODE + " ON " + TABLE_NAME + " (" + COL_ID + " ASC);";
        cmdor.ExecuteNonQuery();
    }

    public static void onUpgrade(SQLiteConnection mservConnection, int oldVersion, int newVersion)
    {
    }

}
