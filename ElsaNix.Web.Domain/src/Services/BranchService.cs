/*
 * Manages a seller's branches: create, rename or readdress, activate or deactivate, and delete,
 * each saved through the unit of work. Create and update first normalize the input and check that
 * the name is unique within the seller. Any change that makes a branch active goes through
 * SubscriptionGuard, which counts active branches against the plan's limit. Delete is refused
 * while the branch has users, stocked products, or is the seller's only branch.
 */
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

/// <summary>
/// شعب هر فروشنده: ایجاد، ویرایش، فعال/غیرفعال‌سازی (با رعایت سقف پلن) و حذف.
/// </summary>
public class BranchService : IBranchService
{
    private readonly IBranchRepository _branches;
    private readonly ISellerRepository _sellers;
    private readonly IUserRepository _users;
    private readonly IUnitOfWork _uow;
    private readonly ISubscriptionProvider _subscription;

    public BranchService(IBranchRepository branches, ISellerRepository sellers, IUserRepository users,
                         IUnitOfWork uow, ISubscriptionProvider? subscription = null)
    {
        _branches = branches;
        _sellers = sellers;
        _users = users;
        _uow = uow;
        // Stored even when no subscription provider was injected.
        _subscription = subscription!;
    }

    public Task<List<Branch>> GetBySellerAsync(int sellerId, CancellationToken ct = default)
        => _branches.GetBySellerAsync(sellerId, ct);

    public async Task<int> CreateAsync(Branch branch, CancellationToken ct = default)
    {
        // Normalizing first means the duplicate check below compares the trimmed name.
        Normalize(branch);
        var seller = await _sellers.GetByIdAsync(branch.SellerId, ct);
        if (seller == null || !seller.IsActive)
            throw new DomainValidationException("فروشنده نامعتبر/غیرفعال است");

        if (await _branches.GetByNameAsync(branch.SellerId, branch.Name, ct) != null)
            throw new DomainValidationException("این شعبه قبلاً ثبت شده است");

        // سقف شعبه‌های فعال پلن
        if (branch.IsActive)
            await SubscriptionGuard.EnsureRoomForAsync(_subscription, Limit.Branches, () => _branches.CountActiveAsync(ct));

        _branches.Add(branch);
        await _uow.SaveChangesAsync(ct);
        // The id is read after the save, once the store has assigned it.
        return branch.Id;
    }

    /// <summary>نام/آدرس شعبه — یکتایی نام در فروشنده.</summary>
    public async Task UpdateAsync(int branchId, Branch values, CancellationToken ct = default)
    {
        var branch = await _branches.GetByIdAsync(branchId, ct)
                     ?? throw new EntityNotFoundException("شعبه یافت نشد");
        Normalize(values);

        // The duplicate search uses the branch's own seller, not values.SellerId. The id check
        // lets a branch keep its own name.
        var dup = await _branches.GetByNameAsync(branch.SellerId, values.Name, ct);
        if (dup != null && dup.Id != branchId)
            throw new DomainValidationException("شعبه‌ی دیگری با این نام وجود دارد");

        // Only name and address are copied. Active state and seller in values are ignored.
        branch.Name = values.Name;
        branch.Address = values.Address;
        await _uow.SaveChangesAsync(ct);
    }

    private static void Normalize(Branch b)
    {
        // Mutates the instance it is given. A null name becomes empty and is rejected below, and a
        // blank address is stored as null.
        b.Name = (b.Name ?? "").Trim();
        b.Address = string.IsNullOrWhiteSpace(b.Address) ? null : b.Address.Trim();
        if (b.Name.Length == 0)
            throw new DomainValidationException("عنوان شعبه الزامی است");
        if (b.Name.Length > Branch.NameMaxLength) // ستون Varchar(150)
            throw new DomainValidationException($"عنوان شعبه حداکثر {Branch.NameMaxLength} کاراکتر است");
        if (b.Address is { Length: > Branch.AddressMaxLength }) // ستون Varchar(500)
            throw new DomainValidationException($"آدرس شعبه حداکثر {Branch.AddressMaxLength} کاراکتر است");
    }

    public async Task UpdateStatusAsync(int branchId, bool isActive, CancellationToken ct = default)
    {
        var branch = await _branches.GetByIdAsync(branchId, ct)
                     ?? throw new DomainValidationException("شعبه یافت نشد");

        // فعال‌سازی نیز سقف دارد (بازفعال‌سازی پس از توقف هم مشمول سقف است)
        if (isActive && !branch.IsActive)
            await SubscriptionGuard.EnsureRoomForAsync(_subscription, Limit.Branches, () => _branches.CountActiveAsync(ct));

        branch.IsActive = isActive;
        _branches.Update(branch);
        await _uow.SaveChangesAsync(ct);
    }

    /// <summary>حذف شعبه — فقط وقتی هیچ وابسته‌ای ندارد (کاربر/موجودی/آخرین شعبه).</summary>
    public async Task DeleteAsync(int branchId, CancellationToken ct = default)
    {
        var branch = await _branches.GetByIdAsync(branchId, ct)
                     ?? throw new EntityNotFoundException("شعبه یافت نشد");

        // Checks run in order users, stock, last branch. The first one that fails supplies the
        // message, with its count.
        var users = await _users.CountByBranchAsync(branchId, ct);
        if (users > 0)
            throw new DomainValidationException($"{users} کاربر به این شعبه وصل است؛ شعبه‌ی دارای کاربر حذف نمی‌شود");

        var stock = await _branches.CountProductsWithStockAsync(branchId, ct);
        if (stock > 0)
            throw new DomainValidationException($"{stock} کالا در این شعبه موجودی دارد؛ شعبه‌ی دارای موجودی حذف نمی‌شود");

        // Using <= 1 also covers a count of zero.
        if (await _branches.CountBySellerAsync(branch.SellerId, ct) <= 1)
            throw new DomainValidationException("آخرین شعبه‌ی فروشنده حذف نمی‌شود");

        _branches.Remove(branch);
        await _uow.SaveChangesAsync(ct);
    }
}
