using System.Collections;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace LANLADOR.Database.SQL.OracleManagedDataAccess.Abstractions
{

    /// <summary>
    /// Exception thrown on oracle database errors.
    /// </summary>
    public interface IOracleDatabaseException
    {
        /// <summary>
        /// Get the error code.
        /// </summary>
        /// <returns>the error code</returns>
        int GetErrorCode();
        /// <summary>
        /// Get the oracle errorCode.
        /// </summary>
        /// <returns>the number of the error</returns>
        int GetErrorNumber();
        /// <summary>
        /// Return a <see cref="IEnumerable{IOracleError}"/> containing <see cref="IOracleError"/> abstract objects
        /// </summary>
        /// <returns>the errors as a sequence of <see cref="IOracleError"/> objects</returns>
        IEnumerable<IOracleError> GetErrors();
    }
}
