using DuckDB.NET.Data;

namespace Dalnono.Infrastructure.Database;

public static class DuckDbTransactionExtensions
{
    /// <summary>
    /// Runs a block inside a DuckDB transaction with a cancellation token.
    /// The body delegate receives a CancellationToken and can check it between statements.
    /// Exceptions are re-thrown after rollback.
    /// </summary>
    public static async Task ExecuteInTransactionAsync(
        this DuckDBConnection connection,
        Func<CancellationToken, Task> body,
        CancellationToken ct)
    {
        // The transaction is begun synchronously and not bound to ct. Cancellation only takes
        // effect if body observes the token and throws.
        using var tx = connection.BeginTransaction();
        try
        {
            await body(ct);
            tx.Commit();
        }
        catch
        {
            // Any exception from body or from Commit triggers a rollback, and then the original
            // exception is rethrown.
            tx.Rollback();
            throw;
        }
    }
}
