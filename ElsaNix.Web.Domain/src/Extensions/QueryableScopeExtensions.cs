/*
 * Narrows any queryable to a request scope by building a Where predicate as an expression tree
 * over members named SellerId and BranchId, so the filter stays translatable rather than a
 * compiled delegate.
 */
using System.Linq.Expressions;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Domain.Extensions;

public static class QueryableScopeExtensions
{
    public static IQueryable<TEntity> WhereScoped<TEntity>(this IQueryable<TEntity> source, RequestScopeModel? scope)
        where TEntity : class
    {
        // A null scope, or one with neither id positive, leaves the query unfiltered.
        if (scope == null || (scope.SellerId <= 0 && scope.BranchId <= 0))
            return source;

        var parameter = Expression.Parameter(typeof(TEntity), "x");

        Expression? predicateExp = null;

        if (scope.SellerId > 0)
        {
            // Members are found by name at runtime, so an entity type without SellerId or BranchId
            // makes PropertyOrField throw ArgumentException.
            var sellerProperty = Expression.PropertyOrField(parameter, "SellerId");
            var sellerValue = Expression.Constant(scope.SellerId);
            predicateExp = Expression.Equal(sellerProperty, sellerValue);
        }

        if (scope.BranchId > 0)
        {
            var branchProperty = Expression.PropertyOrField(parameter, "BranchId");
            var branchValue = Expression.Constant(scope.BranchId);
            var branchEq = Expression.Equal(branchProperty, branchValue);
            // With SellerId 5 and BranchId 7 the lambda becomes x => x.SellerId == 5 && x.BranchId
            // == 7; with only one positive id, just that comparison.
            predicateExp = predicateExp == null ? branchEq : Expression.AndAlso(predicateExp, branchEq);
        }

        if (predicateExp == null)
            return source;

        var predicate = Expression.Lambda<Func<TEntity, bool>>(predicateExp, parameter);
        return source.Where(predicate);
    }
}
