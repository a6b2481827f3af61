using System.Data;
using System.Data.Odbc;

namespace TallyInsightPro.Integration.TallyOdbc;

/// <summary>
/// Read-only ODBC client for TallyPrime.
///
/// Connects through a DSN configured in the Windows ODBC manager rather than a raw
/// host/port.
///
/// Caller owns the DataTable lifetime.
/// </summary>
public sealed class TallyOdbcClient(string dsn)
{
    private readonly string _dsn = dsn;

    /// <summary>Runs <paramref name="sql"/> and returns the result set.</summary>
    public async Task<DataTable> RunQueryAsync(string sql, CancellationToken ct = default)
    {
        // Each call opens and disposes its own connection, so no state carries between queries.
        await using var connection = new OdbcConnection($"DSN={_dsn}");
        await connection.OpenAsync(ct);

        using var command = new OdbcCommand(sql, connection);
        using var adapter = new OdbcDataAdapter(command);

        var table = new DataTable();
        // Fill runs synchronously and loads every row into memory; the token only covers opening
        // the connection.
        adapter.Fill(table);
        return table;
    }

    /// <summary>Quick reachability check: returns whether a connection can be opened.</summary>
    public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            await using var connection = new OdbcConnection($"DSN={_dsn}");
            await connection.OpenAsync(ct);
            return true;
        }
        catch (OdbcException)
        {
            return false;
        }
    }
}
