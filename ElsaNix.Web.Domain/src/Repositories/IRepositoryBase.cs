using ElsaNix.Web.Domain.Models.Common;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System;
namespace ElsaNix.Web.Domain.Repositories;

/// <summary>
/// This is disposable, so whoever creates an instance must dispose it.
/// </summary>
public interface IRepositoryBase<TEntity> : IDisposable
    where TEntity : class
{
    /// <summary>
    /// Stages an entity for insert; the caller saves with
    /// <see cref="SaveChangesAsync"/>. Identity is assigned on save.
    /// </summary>
    Task AddAsync(
        TEntity entity,
        CancellationToken cancellationToken
    );

    /// <summary>
    /// Sync counterpart of <see cref="AddAsync"/> for use inside manual transactions.
    /// </summary>
    void Add(TEntity entity);

    /// <summary>
    /// Returns the entity with the given <c>long</c> key, or <c>null</c> when not found.
    /// </summary>
    /// <param name="id">The primary-key value to look up.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <returns>Async task yielding the matching entity or <c>null</c>.</returns>
    Task<TEntity?> GetByIdAsync(
        long id,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns the entity with the given <c>int</c> key, or <c>null</c> when not found.
    /// </summary>
    /// <param name="id">The primary-key value to look up.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <returns>Async task yielding the matching entity or <c>null</c>.</returns>
    Task<TEntity?> GetByIdAsync(
        int id,
        CancellationToken cancellationToken);

    /// <summary>
    /// The element type is nullable, so callers should tolerate null entries in the list.
    /// </summary>
    Task<IList<TEntity?>> GetAllAsync(
        CancellationToken cancellationToken);
    /// <summary>
    /// The column is named by a string at run time, so a property rename won't flag callers still
    /// passing the old name. Returns null when no row matches.
    /// </summary>
    Task<TEntity?> GetLatestByColumnAsync(
        string columnName, object value,
        CancellationToken cancellationToken);

    /// <summary>
    /// Update and Remove only mark pending changes, which reach the store when SaveChangesAsync
    /// runs.
    /// </summary>
    void Update(TEntity entity);

    void Remove(TEntity entity);

    /// <summary>
    /// Commits all pending changes to the persistence layer.
    /// Returns the number of entities written.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken);
}
