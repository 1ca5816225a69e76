/*
 * Creates the additionalquestions table, one row per question with its type, text, default answer,
 * sort order and integer pagesID, then a unique index on _id. Both statements share one
 * SQLiteCommand bound to the caller's connection and must run in that order, since the index needs
 * the table to exist.
 */
using System.Data.SQLite;

public class AdditionalQuestionsTable
{
    public static string TABLE_NAME = "additionalquestions";
    public static string COL_ID = "_id";
    public static string COL_ReadOnly = "readonly";
    public static string COL_Lines = "lines";
    public static string COL_DropDownName = "dropdownname";
    /// <summary>
    /// Given NUMERIC affinity, so SQLite stores 2.0 as integer 2 and keeps 1.5 as REAL.
    /// </summary>
    public static string COL_LabelWidth = "labelwidth";
    public static string COL_Type = "type";
    public static string COL_PagesID = "pagesID";
    public static string COL_Text = "text";
    public static string COL_DefaultAnswer = "defaultanswer";
    public static string COL_Sort = "sort";
    /// <summary>
    /// In the CREATE statement no space follows this column's comma; SQL needs none before the next
    /// column name.
    /// </summary>
    public static string COL_PDF = "pdf";
    /// <summary>
    /// Created as TEXT here, while the sections table stores its mandatory column as INTEGER.
    /// </summary>
    public static string COL_Mandatory = "mandatory";


    public static string IDX_CODE = "idxQuestionsID";

    public static void onCreate(SQLiteConnection mservConnection)
    {
        SQLiteCommand cmdor;

        cmdor = new SQLiteCommand("CREATE TABLE IF NOT EXISTS " + TABLE_NAME + " (" +
        COL_ID + " INTEGER PRIMARY KEY AUTOINCREMENT, " +
        COL_ReadOnly + " INTEGER, " +
        COL_Lines + " INTEGER, " +
        COL_DropDownName + " TEXT, " +
        COL_LabelWidth + " NUMERIC, " +
        COL_Type + " TEXT, " +
        COL_PagesID + " INTEGER, " +
        COL_Text + " TEXT, " +
        COL_DefaultAnswer + " TEXT, " +
        COL_Sort + " INTEGER, " +
        COL_PDF + " TEXT," + 
        COL_Mandatory + " TEXT)",  mservConnection);

        cmdor.ExecuteNonQuery();
        // A repeated onCreate stops here, as the index statement has no IF NOT EXISTS.
        cmdor.CommandText = "CREATE UNIQUE INDEX " + IDX_CODE + " ON " + TABLE_NAME + " (" + COL_ID + " ASC);";
        cmdor.ExecuteNonQuery();
    }

    public static void onUpgrade(SQLiteConnection mservConnection, int oldVersion, int newVersion)
    {
    }

}
