using System.Reflection;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using MediatR;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Application.Services;

namespace TallyInsightPro.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        var assembly = typeof(DependencyInjection).Assembly;

        // Handlers are found by scanning this assembly, so a handler in another assembly is never
        // registered here.
        services.AddMediatR(cfg => cfg.RegisterServicesFromAssembly(assembly));

        // Registers every AbstractValidator<T> in the Application assembly.
        services.AddValidatorsFromAssembly(assembly);

        // One session for the whole desktop app, so every screen sees the same signed-in user.
        services.AddSingleton<ICurrentUserContext, SessionManager>();
        services.AddScoped<IAuthService, AuthService>();
        services.AddScoped<IPermissionResolver, PermissionResolver>();
        services.AddScoped<IAuditLogService, AuditLogService>();
        services.AddScoped<IGstService, GstService>();

        // Returns the same collection so registration calls can be chained.
        return services;
    }
}
