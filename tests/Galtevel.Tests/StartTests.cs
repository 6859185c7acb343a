/*
 * Boots the app through the test factory and makes one request. It then opens the SQLite file
 * galtevel.db in the factory's data directory directly, to check that the migrations ran and left
 * the expected tables and columns.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galtevel.Tests;

public sealed class StartTests
{
    [Fact]
    public async Task Starts_on_an_empty_data_directory_migrates_and_answers()
    {
        using var factory = new GaltevelAppFactory();
        using var client = factory.CreateClient();

        var response = await client.GetAsync("/app/profiles");
        response.EnsureSuccessStatusCode();
        // The body is a JSON envelope whose code field is 0 on success, checked in addition to the
        // HTTP status above.
        Assert.Equal(0, JObject.Parse(await response.Content.ReadAsStringAsync())["code"]!.Value<int>());

        using var connection = new SqliteConnection($"Data Source={Path.Combine(factory.DataDirectory, "galtevel.db")}");
        connection.Open();
        var tables = new List<string>();
        using (var command = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", connection))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read()) tables.Add(reader.GetString(0));
        }

        Assert.Contains("AcquisitionTasks", tables);
        Assert.Contains("ProcessingPlanRevisions", tables);
        using var applied = new SqliteCommand("SELECT COUNT(*) FROM __EFMigrationsHistory", connection);
        // Counting history rows instead of naming migrations lets new migrations keep passing;
        // fewer than 10 applied fails.
        Assert.True((long)applied.ExecuteScalar()! >= 10);
        using var columns = new SqliteCommand("SELECT COUNT(*) FROM pragma_table_info('AcquisitionTasks') WHERE name IN ('DeletedAt', 'PlanRevision', 'DeletedCleanupReasons')", connection);
        Assert.Equal(3L, columns.ExecuteScalar());
    }
}
