/*
 * Declares an empty class with only a parameterless constructor and no state.
 */
using Oracle.ManagedDataAccess.Client;

class Resfinder
{
   public Resfinder()
	{
	}
}
