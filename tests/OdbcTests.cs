using System.Runtime.InteropServices;
using TallyInsightPro.Integration.TallyOdbc;
using Xunit;

namespace TallyInsightPro.Tests;

/// <summary>
/// Tally's ODBC server cannot run here: its stand-in is a DSN on Debian's MariaDB ODBC driver over the
/// test database, defined in an odbc.ini that ODBCINI points at.
/// </summary>
public class OdbcTests
{
    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    private static void DefineDsn(TestHost host, string dsn)
    {
        var settings = new MySqlConnector.MySqlConnectionStringBuilder(host.ConnectionString);
        var ini = Path.Combine(Path.GetTempPath(), $"odbc-{Guid.NewGuid():N}.ini");
        File.WriteAllText(ini, $"[{dsn}]\nDriver = MariaDB Unicode\nServer = {settings.Server}\n" +
            $"User = {settings.UserID}\nPassword = {settings.Password}\nDatabase = {settings.Database}\n");
        // The driver manager reads the native environment, which Environment.SetEnvironmentVariable does not change.
        setenv("ODBCINI", ini, 1);
    }

    [Fact]
    public async Task A_query_through_the_dsn_returns_its_rows_and_columns()
    {
        await using var host = await TestHost.CreateAsync();
        DefineDsn(host, "TallyQueryTest");

        var table = await new TallyOdbcClient("TallyQueryTest").RunQueryAsync("SELECT PermissionId, Code FROM Permissions ORDER BY PermissionId");

        Assert.Equal(["PermissionId", "Code"], table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(9, table.Rows.Count);
        Assert.Equal("Companies.View", table.Rows[0]["Code"]);
    }

    [Fact]
    public async Task The_connection_test_is_true_for_the_dsn_and_false_for_one_not_defined()
    {
        await using var host = await TestHost.CreateAsync();
        DefineDsn(host, "TallyPingTest");

        Assert.True(await new TallyOdbcClient("TallyPingTest").TestConnectionAsync());
        Assert.False(await new TallyOdbcClient("NoSuchDsn").TestConnectionAsync());
    }
}
