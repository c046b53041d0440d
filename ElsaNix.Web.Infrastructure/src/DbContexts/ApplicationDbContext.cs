using System.Linq.Expressions;
using ElsaNix.Web.Domain.Entities;
using ElsaNix.Web.Domain.Entities.Audit;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Entities.Purchasing;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Entities.AuditableEntity;
using ElsaNix.Web.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.DbContexts;

/// <summary>
/// The shop database. Tables and schemas come from the entities' [Table] attributes; what they
/// cannot say is set in OnModelCreating. Soft-deleted rows are hidden by a query filter, so a
/// query that must still see them calls IgnoreQueryFilters.
/// </summary>
public class ApplicationDbContext : DbContext
{
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
    {
    }

    public DbSet<AuditLog> AuditLogs { get; set; }
    public DbSet<Product> Products { get; set; }
    public DbSet<Category> Categories { get; set; }
    public DbSet<CatalogImage> CatalogImages { get; set; }
    public DbSet<Stock> Stocks { get; set; }
    public DbSet<InventoryTransaction> InventoryTransactions { get; set; }
    public DbSet<Seller> Sellers { get; set; }
    public DbSet<Branch> Branches { get; set; }
    public DbSet<License> Licenses { get; set; }
    public DbSet<LicenseClock> LicenseClocks { get; set; }
    public DbSet<Customer> Customers { get; set; }
    public DbSet<CustomerTransaction> CustomerTransactions { get; set; }
    public DbSet<Invoice> Invoices { get; set; }
    public DbSet<InvoiceItem> InvoiceItems { get; set; }
    public DbSet<InvoicePayment> InvoicePayments { get; set; }
    public DbSet<SaleReturn> SaleReturns { get; set; }
    public DbSet<Supplier> Suppliers { get; set; }
    public DbSet<SupplierTransaction> SupplierTransactions { get; set; }
    public DbSet<PurchaseInvoice> PurchaseInvoices { get; set; }
    public DbSet<PurchasePayment> PurchasePayments { get; set; }
    public DbSet<PurchaseReturn> PurchaseReturns { get; set; }
    public DbSet<UserRole> UserRoles { get; set; }
    public DbSet<UserEmail> UserEmails { get; set; }
    public DbSet<AlertSeen> AlertSeen { get; set; }

    /// <summary>
    /// Money is decimal(18,2) unless a property says otherwise.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<decimal>().HavePrecision(18, 2);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Used through Set<T>() and RepositoryBase, with no DbSet of their own.
        modelBuilder.Entity<User>();
        modelBuilder.Entity<Role>();
        modelBuilder.Entity<RefreshToken>();
        modelBuilder.Entity<OnlineOrderRequest>();

        modelBuilder.Entity<UserRole>().HasKey(ur => new { ur.UserId, ur.RoleId });

        // One image per product or category: the owner pair is the key.
        modelBuilder.Entity<CatalogImage>(b =>
        {
            b.ToTable("CatalogImages", "Inventory");
            b.HasKey(i => new { i.OwnerType, i.OwnerId });
        });

        modelBuilder.Entity<Category>()
            .HasOne(c => c.Parent).WithMany(c => c.Children).HasForeignKey(c => c.ParentId);

        // The raw INSERT of a new stock row names only ProductId, BranchId and Qty, so the other
        // columns come from the database.
        modelBuilder.Entity<Stock>(b =>
        {
            b.HasIndex(s => new { s.ProductId, s.BranchId }).IsUnique();
            b.Property(s => s.ReservedOnlineQty).HasDefaultValue(0);
            b.Property(s => s.RowVersion).IsRowVersion();
        });

        // A resent offline sale fails on this index and InvoiceService then returns the first one.
        modelBuilder.Entity<Invoice>().HasIndex(i => i.ClientInvoiceId).IsUnique();

        // Costs are averages and keep four decimals.
        modelBuilder.Entity<Product>().Property(p => p.PurchasePrice).HasPrecision(18, 4);
        modelBuilder.Entity<Product>().Property(p => p.PurchasePriceAvg).HasPrecision(18, 4);
        modelBuilder.Entity<InvoiceItem>().Property(i => i.UnitCost).HasPrecision(18, 4);
        modelBuilder.Entity<SaleReturnItem>().Property(i => i.UnitCost).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseInvoiceItem>().Property(i => i.UnitCost).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseReturnItem>().Property(i => i.UnitCost).HasPrecision(18, 4);

        // Sales.InvoiceSequences: the per seller/branch/year counter that
        // InvoiceRepository.GetNextInvoiceNoAsync advances with MERGE. No class reads it.
        modelBuilder.SharedTypeEntity<Dictionary<string, object>>("InvoiceSequence", b =>
        {
            b.ToTable("InvoiceSequences", "Sales");
            b.IndexerProperty<int>("SellerId");
            b.IndexerProperty<int>("BranchId");
            b.IndexerProperty<int>("Year");
            b.IndexerProperty<int>("LastNo");
            b.HasKey("SellerId", "BranchId", "Year");
        });

        foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
        {
            Type clrType = entityType.ClrType;
            if (typeof(ISoftDeletable).IsAssignableFrom(clrType))
            {
                // e => !e.IsDeleted
                var e = Expression.Parameter(clrType, "e");
                modelBuilder.Entity(clrType).HasQueryFilter(
                    Expression.Lambda(Expression.Not(Expression.Property(e, nameof(ISoftDeletable.IsDeleted))), e));
            }

            if (typeof(IAuditableEntity).IsAssignableFrom(clrType))
            {
                AuditableEntityInterceptor.AddShadowProperties(modelBuilder.Entity(clrType));
            }

            // Rows are soft-deleted, never removed with their children, and SQL Server refuses
            // the several cascade paths that invoices and purchases would otherwise have.
            foreach (var foreignKey in entityType.GetForeignKeys())
            {
                foreignKey.DeleteBehavior = DeleteBehavior.Restrict;
            }
        }
    }
}
