using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Infrastructure.Persistence;
using TallyInsightPro.Infrastructure.Security;
using TallyInsightPro.Infrastructure.Updates;
using TallyInsightPro.Utilities.Settings;

namespace TallyInsightPro.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, string connectionString)
    {
        // The server version is read from the server once, so MySQL and MariaDB both work; a
        // failed read is not cached, so a server started later is still found.
        var serverVersion = new Lazy<ServerVersion>(() => ServerVersion.AutoDetect(connectionString), LazyThreadSafetyMode.PublicationOnly);
        services.AddDbContext<AppDbContext>(options => options.UseMySql(connectionString, serverVersion.Value));
        services.AddScoped<IUnitOfWork, UnitOfWork>();
        services.AddScoped(typeof(IRepository<>), typeof(Repository<>));
        services.AddSingleton<IDbConnectionFactory>(new MySqlConnectionFactory(connectionString));
        services.AddSingleton<IPasswordHasher, Pbkdf2PasswordHasher>();
        services.AddSingleton<ITotpService, TotpService>();
        services.AddSingleton<IProtectedSettingStore>(new DataProtectionSettingStore(DataProtectionSettingStore.KeysFolder));
        services.AddSingleton<IUpdateCheckService, UpdateCheckService>();
        return services;
    }
}
