/*
 * Creates the additionalsections table and then a unique index on _id, through a single
 * SQLiteCommand on the caller's connection; onUpgrade is empty for every version pair. Each row
 * ties to a form through the integer formsID and keeps mandatory, repeatable and visible as
 * INTEGER columns.
 */
using System.Data.SQLite;

public class AdditionalSectionsTable
{
    public static string TABLE_NAME = "additionalsections";
    public static string COL_ID = "_id";
    public static string COL_Mandatory = "mandatory";
    public static string COL_PDFSort = "pdfsort";
    public static string COL_PDFType = "pdftype";
    public static string COL_Title = "title";
    /// <summary>
    /// NUMERIC affinity keeps a whole number like 3 as INTEGER and 2.5 as REAL.
    /// </summary>
    public static string COL_StartingAmount = "startingamount";  
    public static string COL_Repeatable = "repeatable"; 
    public static string COL_FormsID = "formsID";
    public static string COL_Name = "name";  
    public static string COL_Sort = "sort";  
    public static string COL_Visible = "visible"; 
    public static string IDX_CODE = "idxSectionsID";

    public static void onCreate(SQLiteConnection mservConnection)
    {
        SQLiteCommand cmdor;

        // _id is seventh in the list, but position does not change its role: INTEGER PRIMARY KEY
        // AUTOINCREMENT still makes it the rowid and keeps deleted ids from being reused.
        cmdor = new SQLiteCommand("CREATE TABLE IF NOT EXISTS " + TABLE_NAME + " (" +
            COL_Mandatory + " INTEGER, " +
            COL_PDFSort + " INTEGER, " +
            COL_PDFType + " TEXT, " +
            COL_Title + " TEXT, " +
            COL_StartingAmount + " NUMERIC, " +
            COL_Repeatable + " INTEGER, " +
            COL_ID + " INTEGER PRIMARY KEY AUTOINCREMENT, " +
            COL_FormsID + " INTEGER, " +
            COL_Name + " TEXT, " +
            COL_Sort + " INTEGER, " +
            COL_Visible + " INTEGER)", mservConnection);
        cmdor.ExecuteNonQuery();

        // Must follow the CREATE TABLE; it lacks IF NOT EXISTS, so a second onCreate on one
        // database throws here.
        cmdor.CommandText = "CREATE UNIQUE INDEX " + IDX_CODE + " ON " + TABLE_NAME + " (" + COL_ID + " ASC);";
        cmdor.ExecuteNonQuery();
    }

    public static void onUpgrade(SQLiteConnection mservConnection, int oldVersion, int newVersion)
    {
    }

}
