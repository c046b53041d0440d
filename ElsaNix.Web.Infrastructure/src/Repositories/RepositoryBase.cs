using System.Linq.Expressions;
using System.Text;
using ElsaNix.Web.Domain.Entities;
using ElsaNix.Web.Domain.Repositories;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories;

/// <summary>
/// Shares one ApplicationDbContext. Add, Update and Remove only stage changes, and nothing reaches
/// the database until SaveChangesAsync runs.
/// </summary>
public class RepositoryBase<TEntity> : IRepositoryBase<TEntity>, IDisposable where TEntity : class
{
    protected readonly ApplicationDbContext DbContext;
    protected readonly DbSet<TEntity> DbSet;
    
    public RepositoryBase(ApplicationDbContext context)
    {
        DbContext = context;
        DbSet = DbContext.Set<TEntity>();
    }
    
    /// <summary>
    /// Add method
    /// </summary>
    /// <param name="entity"></param>
    public void Add(TEntity entity)
    {
        DbSet.Add(entity);
    }
    
    /// <summary>
    /// AddAsync Method
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task AddAsync(TEntity entity, CancellationToken cancellationToken)
    {
        await DbSet.AddAsync(entity, cancellationToken);
    }
    
    /// <summary>
    /// GetById method with long id
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<TEntity> GetByIdAsync(long id, CancellationToken cancellationToken)
    {
        // FindAsync returns an already tracked instance without a query and null when no row has
        // the key. The id type must match the entity's key type, hence the int and long overloads.
        return await DbSet.FindAsync([id], cancellationToken);
    }
    
    /// <summary>
    /// GetById method with int id
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<TEntity> GetByIdAsync(int id, CancellationToken cancellationToken)
    {
        return await DbSet.FindAsync([id], cancellationToken);
    }
    
    /// <summary>
    /// GetAll method
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public virtual async Task<IList<TEntity>> GetAllAsync(CancellationToken cancellationToken)
    {
        return await DbSet.ToListAsync(cancellationToken);
    }
    
    /// <summary>
    /// GetLatestByColumnAsync method
    /// </summary>
    /// <param name="columnName"></param>
    /// <param name="value"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public virtual async Task<TEntity> GetLatestByColumnAsync(string columnName, object value,
        CancellationToken cancellationToken)
    {
        var entityType = typeof(TEntity);

        // Find the property on the entity that matches the column name
        var property = entityType.GetProperty(columnName,
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.IgnoreCase);
        if (property == null)
            throw new ArgumentException($"Property '{columnName}' not found on type '{entityType.Name}'.");

        // Find the Id property
        var idProperty = entityType.GetProperty("Id",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.IgnoreCase);
        if (idProperty == null)
            throw new InvalidOperationException($"Entity type '{entityType.Name}' must have an 'Id' property for ordering.");

        // e => e.Property == value
        var parameter = Expression.Parameter(entityType, "e");
        var propertyAccess = Expression.Property(parameter, property);
        // The value is converted to the property's type so both sides of Expression.Equal match,
        // e.g. the string "42" becomes 42 for an int column. An unconvertible value throws here.
        var targetType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        var valueExpression = Expression.Constant(Convert.ChangeType(value, targetType), property.PropertyType);
        var predicate = Expression.Lambda<Func<TEntity, bool>>(
            Expression.Equal(propertyAccess, valueExpression), parameter);
        
        // e => e.Id
        var idAccess = Expression.Property(parameter, idProperty);
        // Id is boxed to object so one selector type serves any key type. The row with the highest
        // Id counts as the latest.
        var idPropertySelector = Expression.Lambda<Func<TEntity, object>>(
            Expression.Convert(idAccess, typeof(object)), parameter);

        var latest = await DbSet.Where(predicate)
            .OrderByDescending(idPropertySelector)
            .FirstOrDefaultAsync(cancellationToken);
        
        // This throws instead of returning null, so callers must expect an exception when nothing
        // matches.
        if (latest == null)
            throw new InvalidOperationException(
                $"Entity of type '{entityType.Name}' with {columnName} = '{value}' was not found.");

        return latest;
    }
    
    /// <summary>
    /// Update method
    /// </summary>
    /// <param name="entity"></param>
    public virtual void Update(TEntity entity)
    {
        DbSet.Update(entity);
    }
    
    /// <summary>
    /// Remove method
    /// </summary>
    /// <param name="entity"></param>
    public virtual void Remove(TEntity entity)
    {
        if (entity is ISoftDeletable soft)
        {
            // Ensure tracking
            var entry = DbContext.Entry(entity);
            // Attaching marks the entity Unchanged, so the UPDATE carries only the two columns
            // flagged below and no other column.
            if (entry.State == EntityState.Detached)
                DbSet.Attach(entity);

            soft.IsDeleted = true;
            // The deletion time is stored in UTC.
            soft.DeletedAtUtc = DateTime.UtcNow;

            // Mark modified so only these columns update
            entry.Property(nameof(ISoftDeletable.IsDeleted)).IsModified = true;
            entry.Property(nameof(ISoftDeletable.DeletedAtUtc)).IsModified = true;
            return;
        }

        // Fallback: hard delete for entities that don't support soft delete
        DbSet.Remove(entity);
    }
    
    /// <summary>
    /// SaveChangesAsync method
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<int> SaveChangesAsync(CancellationToken cancellationToken)
    {
        return await DbContext.SaveChangesAsync(cancellationToken);
    }
    
    /// <summary>
    /// Dispose method
    /// </summary>
    public void Dispose()
    {
        // This disposes the context passed to the constructor, so that context cannot be used
        // after this repository is disposed.
        DbContext.Dispose();
        GC.SuppressFinalize(this);
    }
    
    /// <summary>
    /// Add multiple entities asynchronously.
    /// </summary>
    /// <param name="entities">The list of entities to add.</param>
    public virtual async Task AddRangeAsync(IList<TEntity> entities)
    {
        // This takes no cancellation token, unlike AddAsync.
        await DbSet.AddRangeAsync(entities);
    }
}
