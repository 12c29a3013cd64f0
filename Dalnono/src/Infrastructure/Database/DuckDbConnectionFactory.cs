using DuckDB.NET.Data;

namespace Dalnono.Infrastructure.Database;

/// <summary>
/// Hands out a new, unopened connection to the one DuckDB file per call, so each repository
/// operation owns and disposes its own connection.
/// </summary>
public sealed class DuckDbConnectionFactory
{
    private readonly string _connectionString;

    public DuckDbConnectionFactory(string dbPath)
    {
        if (string.IsNullOrWhiteSpace(dbPath))
            throw new ArgumentException("Database path cannot be null or empty.", nameof(dbPath));

        // The same form DuckDbInitializer uses, so both reach the same file.
        _connectionString = $"Data Source={dbPath}";
    }

    /// <summary>
    /// The caller opens and disposes the connection.
    /// </summary>
    public DuckDBConnection Create() => new(_connectionString);
}
