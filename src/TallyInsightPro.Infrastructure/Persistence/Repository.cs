/*
 * Wraps Entity Framework Core access behind generic repositories and a unit of work that all share
 * one AppDbContext, and also opens raw MySQL connections. Repository methods only stage changes on
 * the context, and nothing is written until UnitOfWork.SaveChangesAsync runs. A transaction begun
 * through the unit of work is committed when its returned handle is disposed.
 */
using System.Data;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using MySqlConnector;
using TallyInsightPro.Application.Interfaces;

namespace TallyInsightPro.Infrastructure.Persistence;

public sealed class Repository<TEntity>(AppDbContext context) : IRepository<TEntity> where TEntity : class
{
    private readonly DbSet<TEntity> _set = context.Set<TEntity>();

    /// <summary>
    /// Queries default to no tracking, so entities read this way must go through Update before
    /// SaveChangesAsync will persist edits to them.
    /// </summary>
    public IQueryable<TEntity> Query(bool asNoTracking = true) => asNoTracking ? _set.AsNoTracking() : _set;

    /// <summary>
    /// The id is wrapped as a one-element key array, so this fits single-column keys. FindAsync
    /// returns an already tracked instance without a database round trip.
    /// </summary>
    public async Task<TEntity?> GetByIdAsync(object id, CancellationToken ct = default) => await _set.FindAsync([id], ct);

    public Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken ct = default)
        => _set.FirstOrDefaultAsync(predicate, ct);

    /// <summary>
    /// This only marks the entity as Added, and the insert happens on SaveChangesAsync.
    /// </summary>
    public async Task AddAsync(TEntity entity, CancellationToken ct = default) => await _set.AddAsync(entity, ct);

    public Task AddRangeAsync(IEnumerable<TEntity> entities, CancellationToken ct = default) => _set.AddRangeAsync(entities, ct);

    public void Update(TEntity entity) => _set.Update(entity);

    public void Remove(TEntity entity) => _set.Remove(entity);
}

/// <summary>Every repository it hands out works on the one scoped <see cref="AppDbContext"/>.</summary>
public sealed class UnitOfWork(AppDbContext context) : IUnitOfWork
{
    /// <summary>
    /// A new wrapper is built on each call, which is cheap because it holds only the context's set.
    /// </summary>
    public IRepository<TEntity> Repository<TEntity>() where TEntity : class => new Repository<TEntity>(context);

    public Task<int> SaveChangesAsync(CancellationToken ct = default) => context.SaveChangesAsync(ct);

    /// <summary>
    /// There is no separate commit call: disposing the returned handle, for example at the end of a
    /// using block, commits whatever was saved inside it.
    /// </summary>
    public async Task<IDisposable> BeginTransactionAsync(CancellationToken ct = default)
        => new CommitOnDispose(await context.Database.BeginTransactionAsync(ct));

    private sealed class CommitOnDispose(IDbContextTransaction transaction) : IDisposable
    {
        public void Dispose()
        {
            // Commit must come before Dispose, because disposing an uncommitted EF Core
            // transaction rolls it back.
            transaction.Commit();
            transaction.Dispose();
        }
    }
}

/// <summary>Opens plain MySqlConnector connections for the report builder's own SQL.</summary>
public sealed class MySqlConnectionFactory(string connectionString) : IDbConnectionFactory
{
    public IDbConnection CreateOpenConnection()
    {
        // The connection is returned already open, and the caller owns it and must dispose it.
        var connection = new MySqlConnection(connectionString);
        connection.Open();
        return connection;
    }
}
