namespace IxviTra.Common
{
    /// <summary>
    /// The name the data-platform handlers use for the same static Database calls as SqlDataAccess.
    /// </summary>
    public class MySqlDataAccess : IL.Common.SqlDataAccess
    {
    }
}
