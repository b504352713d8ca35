/*
 * Runs a quit callback and turns any exception it throws into a false result.
 */
using System;
using System.Threading.Tasks;

namespace QuariMex.App;

public static class QuitConfirmation
{
    public static async Task<bool> TryAsync(Func<Task<bool>> quit)
    {
        try
        {
            return await quit();
        }
        catch (Exception)
        {
            return false;
        }
    }
}
