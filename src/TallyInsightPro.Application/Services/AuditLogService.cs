/*
 * Records one audit row per call. LogAsync packs the optional before and after objects into one
 * JSON object, builds an AuditLog stamped with the current UTC time, adds it through the unit of
 * work's repository, and saves straight away, so each call commits on its own.
 */
using System.Text.Json;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Domain.Enums;

namespace TallyInsightPro.Application.Services;

/// <summary>
/// Writes a row to the <see cref="AuditLog"/> table, optionally with a JSON
/// snapshot of the entity before and after the change.
/// </summary>
public sealed class AuditLogService : IAuditLogService
{
    private readonly IUnitOfWork _unitOfWork;

    public AuditLogService(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task LogAsync(
        int? userId,
        AuditAction action,
        string entityName,
        string? entityId = null,
        object? before = null,
        object? after = null,
        CancellationToken ct = default)
    {
        string? changesJson = null;
        // When both snapshots are null, ChangesJson stays null rather than holding an empty pair.
        // If only one is given, the other appears as null in the JSON; for example, a create
        // logged with only after gives before as null.
        if (before is not null || after is not null)
        {
            var payload = new { before, after };
            changesJson = JsonSerializer.Serialize(payload);
        }

        var entry = new AuditLog
        {
            UserId = userId,
            Action = action,
            EntityName = entityName,
            EntityId = entityId,
            ChangesJson = changesJson,
            CreatedAt = DateTime.UtcNow
        };

        await _unitOfWork.Repository<AuditLog>().AddAsync(entry, ct);
        await _unitOfWork.SaveChangesAsync(ct);
    }
}
