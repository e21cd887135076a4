// ReSharper disable once CheckNamespace
namespace LANLADOR.Database.SQL.OracleManagedDataAccess.Abstractions
{
    /// <summary>
    /// One error entry, as returned by IOracleDatabaseException.GetErrors. Expect -1 from
    /// ArrayBindIndex when array binding is not used, and an empty string from GetProcedure when no
    /// procedure applies.
    /// </summary>
    public interface IOracleError
    {
        /// <summary>
        /// This Index is used for Array binding.
        /// The index represents the array index in the list; the error is
        /// relevant ONLY if the batch update fails on the specified array.
        /// </summary>
        /// <remarks>-1, if Array Binding is not used</remarks>
        int ArrayBindIndex();
        /// <summary>
        /// the name of the database that raised the error
        /// </summary>
        string GetDataSource();
        /// <summary>
        /// the error message
        /// </summary>
        string GetMessage();
        /// <summary>
        /// the error number
        /// </summary>
        int GetNumber();
        /// <summary>
        /// name of the procedure where the error occurred
        /// or "" if no such procedure; for example, in the case of SQL*Plus.
        /// </summary>
        string GetProcedure();
    }
}
