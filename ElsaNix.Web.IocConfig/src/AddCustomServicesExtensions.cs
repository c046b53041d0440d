/*
 * Registers the application's dependency-injection bindings in one extension method on
 * IServiceCollection, pairing each domain interface with a concrete repository, service or facade
 * class. Most bindings are scoped, so each request scope gets one instance of each type and
 * everything resolved in that scope shares it. A few infrastructure pieces are singletons shared
 * by the whole process. Validators are found by scanning the assembly that contains
 * ProductRequestValidator and are registered as singletons. The method only records descriptors:
 * nothing is built until the provider resolves a type, so the order of the groups below does not
 * decide which dependencies are available.
 */
using ElsaNix.Web.Application.Facades;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Validators;
using ElsaNix.Web.Domain.Repositories.Audit;
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Repositories.Purchasing;
using ElsaNix.Web.Domain.Repositories.Reports;
using ElsaNix.Web.Domain.Repositories.Sales;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Domain.Services;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Infrastructure.Backup;
using ElsaNix.Web.Infrastructure.Email;
using ElsaNix.Web.Infrastructure.Persistence;
using ElsaNix.Web.Infrastructure.Repositories.Audit;
using ElsaNix.Web.Infrastructure.Repositories.Inventory;
using ElsaNix.Web.Infrastructure.Repositories.Org;
using ElsaNix.Web.Infrastructure.Repositories.Purchasing;
using ElsaNix.Web.Infrastructure.Repositories.Reports;
using ElsaNix.Web.Infrastructure.Repositories.Sales;
using ElsaNix.Web.Infrastructure.Repositories.Security;
using FluentValidation;
using ElsaNix.Web.Application.Reporting;
using ElsaNix.Web.Application.Reporting.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaNix.Web.IocConfig
{
    public static class AddCustomServicesExtensions
    {
        /// <summary>
        /// The AddScoped and AddSingleton calls append descriptors rather than replace them.
        /// Calling this method twice therefore registers duplicates, and resolving a single
        /// instance of an interface returns the last one registered.
        /// </summary>
        public static IServiceCollection AddCustomServices(this IServiceCollection services)
        {
            // HttpContextAccessor reads the current request's context through async-local flow, so
            // one singleton instance serves every concurrent request.
            services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
            // The three interceptors are registered by concrete class, not by interface, so
            // consumers must request the class itself. As singletons, one instance of each is
            // shared by every scope that resolves it.
            services.AddSingleton<SoftDeleteInterceptor>();
            services.AddSingleton<AuditableEntityInterceptor>();
            services.AddSingleton<AuditLogInterceptor>();

            // Infrastructure Services
            services.AddValidatorsFromAssemblyContaining<ProductRequestValidator>(ServiceLifetime.Singleton);
            // A scoped lifetime gives each request scope its own password hasher instance.
            services.AddScoped<IPasswordHasherService, PasswordHasherService>();
            // Product
            services.AddScoped<IProductRepository, ProductRepository>();
            // The features below mostly follow the same repository, service and facade trio, all
            // scoped, so within one request every consumer of, for example, IProductRepository
            // receives the same instance.
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<IProductFacade, ProductFacade>();

            // Category
            services.AddScoped<ICategoryRepository, CategoryRepository>();
            services.AddScoped<ICategoryService, CategoryService>();
            services.AddScoped<ICategoryFacade, CategoryFacade>();

            // Catalog Image
            services.AddScoped<ICatalogImageRepository, CatalogImageRepository>();
            services.AddScoped<ICatalogImageService, CatalogImageService>();
            services.AddScoped<ICatalogImageFacade, CatalogImageFacade>();

            // Alerts
            services.AddScoped<IAlertSeenRepository, AlertSeenRepository>();
            services.AddScoped<IAlertService, AlertService>();
            services.AddScoped<IAlertFacade, AlertFacade>();

            // Subscription Service
            services.AddScoped<ISubscriptionService, SubscriptionService>();
            services.AddScoped<ISubscriptionFacade, SubscriptionFacade>();

            // License Services
            services.AddScoped<ILicenseRepository, LicenseRepository>();
            services.AddScoped<ILicenseService, LicenseService>();
            services.AddScoped<ILicenseFacade, LicenseFacade>();
            // The payment bindings sit in the license group, but grouping is only visual; each
            // interface resolves independently of its neighbours.
            services.AddScoped<IPaymentService, PaymentService>();
            services.AddScoped<IPaymentFacade, PaymentFacade>();

            // Email Services
            services.AddSingleton<IEmailSender, SmtpEmailSender>();
            services.AddScoped<IUserEmailRepository, UserEmailRepository>();
            services.AddScoped<IEmailService, EmailService>();
            services.AddScoped<IEmailFacade, EmailFacade>();

            // Customer (مشتریان)
            services.AddScoped<ICustomerRepository, CustomerRepository>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<ICustomerFacade, CustomerFacade>();

            // Customer Account (حسابداری مشتریان)
            services.AddScoped<ICustomerAccountRepository, CustomerAccountRepository>();
            services.AddScoped<ICustomerAccountService, CustomerAccountService>();
            services.AddScoped<ICustomerAccountFacade, CustomerAccountFacade>();

            // Supplier (تأمین‌کننده)
            services.AddScoped<ISupplierRepository, SupplierRepository>();
            // This group registers supplier, purchase, data-transfer, report-export and cheque
            // bindings together, each as an independent scoped interface.
            services.AddScoped<IPurchaseRepository, PurchaseRepository>();
            services.AddScoped<ISupplierService, SupplierService>();
            services.AddScoped<IDataTransferService, DataTransferService>();
            services.AddScoped<IPurchaseService, PurchaseService>();
            services.AddScoped<ISupplierFacade, SupplierFacade>();
            services.AddScoped<IDataTransferFacade, DataTransferFacade>();
            services.AddScoped<IReportExportFacade, ReportExportFacade>();
            services.AddScoped<IPurchaseFacade, PurchaseFacade>();
            services.AddScoped<IChequeFacade, ChequeFacade>();

            // Sales (فروش)
            services.AddScoped<IInvoiceRepository, InvoiceRepository>();
            services.AddScoped<IInventoryTransactionRepository, InventoryTransactionRepository>();
            services.AddScoped<IInvoiceService, InvoiceService>();
            services.AddScoped<ISaleReturnService, SaleReturnService>();
            services.AddScoped<IInvoiceFacade, InvoiceFacade>();

            // Core Services
            services.AddScoped<IUnitOfWork, AppUnitOfWork>();
            services.AddScoped<IInventoryService, InventoryService>();
            services.AddScoped<IInventoryFacade, InventoryFacade>();
            services.AddScoped<IStockTransferService, StockTransferService>();
            services.AddScoped<IStockTransferFacade, StockTransferFacade>();

            // Reports (گزارش‌ها)
            services.AddScoped<ISaleReportRepository, SaleReportRepository>();
            services.AddScoped<ISaleReportService, SaleReportService>();
            services.AddScoped<ISaleReportFacade, SaleReportFacade>();
            services.AddScoped<IStockReportRepository, StockReportRepository>();
            services.AddScoped<IStockReportService, StockReportService>();
            services.AddScoped<IStockReportFacade, StockReportFacade>();
            services.AddScoped<IPurchaseReportRepository, PurchaseReportRepository>();
            services.AddScoped<IPurchaseReportService, PurchaseReportService>();
            services.AddScoped<IPurchaseReportFacade, PurchaseReportFacade>();

            // POS
            services.AddScoped<IPOSFacade, POSFacade>();
            services.AddScoped<IInventoryPurchaseFacade, InventoryPurchaseFacade>();

            // ✅ Auth Services
            // Repositories
            services.AddScoped<IUserRepository, UserRepository>();
            services.AddScoped<IRoleRepository, RoleRepository>();
            services.AddScoped<IUserRoleRepository, UserRoleRepository>();
            services.AddScoped<IRefreshTokenRepository, RefreshTokenRepository>();

            // Cache
            services.AddMemoryCache();

            // Domain Services
            services.AddScoped<ITokenVersionValidator, TokenVersionValidator>();
            services.AddScoped<ISessionService, SessionService>();

            // These auth services are scoped, so each request builds its own AuthService,
            // InitialAdminService and JwtService on top of the repositories registered above.
            services.AddScoped<IAuthService, AuthService>();
            services.AddScoped<IInitialAdminService, InitialAdminService>();
            services.AddScoped<IJwtService, JwtService>();

            // Facades
            services.AddScoped<IAuthFacade, AuthFacade>();

            // User Services
            services.AddScoped<IUserService, UserService>();
            services.AddScoped<IUserFacade, UserFacade>();
            
            // Seller & Branch Services
            services.AddScoped<ISellerRepository, SellerRepository>();
            services.AddScoped<IBranchRepository, BranchRepository>();
            services.AddScoped<ISellerService, SellerService>();
            services.AddScoped<IBranchService, BranchService>();
            services.AddScoped<ISellerFacade, SellerFacade>();
            services.AddScoped<IBranchFacade, BranchFacade>();

            // Reporting Services
            services.AddScoped<IReceiptService, ReceiptService>();
            // BarcodeLabelService is registered only by its concrete type, so it must be requested
            // as BarcodeLabelService rather than through an interface.
            services.AddScoped<BarcodeLabelService>();
            services.AddScoped<IFinanceReportRepository, FinanceReportRepository>();
            services.AddScoped<IFinanceReportService, FinanceReportService>();
            services.AddScoped<IFinanceReportFacade, FinanceReportFacade>();

            // Audit Log Services
            services.AddScoped<IAuditLogRepository, AuditLogRepository>();
            services.AddScoped<IAuditLogService, AuditLogService>();
            services.AddScoped<IAuditLogFacade, AuditLogFacade>();

            // Backup & Restore Services
            services.AddSingleton<IDatabaseBackupService, SqlServerBackupService>();
            services.AddScoped<IBackupFacade, BackupFacade>();

            return services;
        }
    }
}
