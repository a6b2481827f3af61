using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TallyInsightPro.Application;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Infrastructure;
using TallyInsightPro.Infrastructure.Persistence;

namespace TallyInsightPro.Tests;

/// <summary>
/// The services as App.BuildHost registers them, on a fresh MariaDB database migrated for this
/// test alone and dropped afterwards. TIP_TEST_MYSQL names the server (without a database).
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    public static string ServerConnectionString { get; } =
        Environment.GetEnvironmentVariable("TIP_TEST_MYSQL") ?? "Server=localhost;User ID=tip;Password=tip";

    public string ConnectionString { get; }
    /// <summary>Built but not started; a test that needs the hosted services starts it.</summary>
    public IHost Host { get; }
    public IServiceProvider Provider => Host.Services;
    public IServiceScope Scope { get; }

    private TestHost(string connectionString, IHost host)
    {
        ConnectionString = connectionString;
        Host = host;
        Scope = host.Services.CreateScope();
    }

    public static async Task<TestHost> CreateAsync(Action<IServiceCollection>? configure = null)
    {
        var connectionString = $"{ServerConnectionString};Database=tip_{Guid.NewGuid():N}";
        var host = new TestHost(connectionString, new HostBuilder().ConfigureServices(services =>
        {
            services.AddApplication();
            services.AddInfrastructure(connectionString);
            configure?.Invoke(services);
            // Quartz keeps the logger factory of the first host in a static, so every test's host
            // shares one that no host disposes.
            services.AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        }).Build());
        await host.Get<AppDbContext>().Database.MigrateAsync();
        return host;
    }

    public T Get<T>() where T : notnull => Scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>A context of its own, so reads see what was saved rather than what is tracked.</summary>
    public AppDbContext NewContext() => Provider.CreateScope().ServiceProvider.GetRequiredService<AppDbContext>();

    public async Task SeedAsync(params object[] entities)
    {
        await using var db = NewContext();
        db.AddRange(entities);
        await db.SaveChangesAsync();
    }

    /// <summary>Stores a user with a hashed password (roles: 1 Administrator, 5 Viewer) and returns its id.</summary>
    public async Task<int> AddUserAsync(string username, string password, int roleId = 5, bool isActive = true)
    {
        var (hash, salt) = Get<IPasswordHasher>().HashPassword(password);
        var user = new User { Username = username, PasswordHash = hash, PasswordSalt = salt, RoleId = roleId, IsActive = isActive, CreatedAt = DateTime.UtcNow };
        await SeedAsync(user);
        return user.UserId;
    }

    public async ValueTask DisposeAsync()
    {
        await using (var db = NewContext())
        {
            await db.Database.EnsureDeletedAsync();
        }
        Scope.Dispose();
        Host.Dispose();
    }
}
