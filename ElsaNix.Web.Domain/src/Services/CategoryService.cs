/*
 * Manages product categories as a tree linked by a nullable ParentId, going through the category
 * repository and persisting each change with SaveChangesAsync. GetTreeAsync loads every category
 * and keeps only those without a parent. UpdateAsync checks the title and then loads all
 * categories once. It uses that in-memory list both to find the target and to walk the proposed
 * parent's ancestor chain before saving. DeleteAsync checks existence, then subcategories, then
 * products, each through a separate repository query.
 */
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services
{
    /// <summary>
    /// سرویس دسته‌بندی کالاها.
    /// </summary>
    public class CategoryService : ICategoryService
    {
        private readonly ICategoryRepository _categoryRepository;

        public CategoryService(ICategoryRepository categoryRepository)
        {
            _categoryRepository = categoryRepository;
        }

        /// <summary>
        /// Roots of the product-category tree.
        /// </summary>
        public async Task<List<Category>> GetTreeAsync(CancellationToken cancellationToken = default)
        {
            var all = await _categoryRepository.GetAllAsync(cancellationToken);
            // The filter runs in memory after every category has been loaded, so the returned list
            // holds only the entries whose ParentId is null.
            return all.Where(c => !c.ParentId.HasValue).ToList();
        }

        public async Task<int> CreateAsync(Category category, CancellationToken cancellationToken = default)
        {
            // A null, empty or whitespace-only title is refused before anything is added to the
            // repository.
            if (string.IsNullOrWhiteSpace(category.Title))
            {
                throw new DomainValidationException("عنوان دسته بندی الزامی است");
            }

            _categoryRepository.Add(category);
            await _categoryRepository.SaveChangesAsync(cancellationToken);

            // Id is read only after the save has completed.
            return category.Id;
        }

        /// <summary>
        /// Rename and/or re-parent a category. The new parent's ancestor
        /// chain is walked so that a category is never moved under itself
        /// or one of its own subcategories.
        /// </summary>
        public async Task UpdateAsync(int id, string title, int? parentId,
            CancellationToken ct = default)
        {
            // A null title becomes empty and hits the required-title error, the same as an
            // all-space title. The length limit is checked after trimming, so 150 characters
            // wrapped in spaces still pass.
            title = title?.Trim() ?? "";
            if (title.Length == 0)
                throw new DomainValidationException("عنوان دسته بندی الزامی است");
            if (title.Length > 150)
                throw new DomainValidationException("عنوان دسته‌بندی حداکثر ۱۵۰ حرف است");
            // A parent id of 0 is treated as no parent, which makes the category a root.
            if (parentId == 0) parentId = null;

            // This single snapshot serves the lookup, the parent-existence check and the ancestor
            // walk, so the cycle scan needs no further queries.
            var all = await _categoryRepository.GetAllAsync(ct);
            var cat = all.FirstOrDefault(c => c.Id == id)
                ?? throw new EntityNotFoundException("دسته‌بندی یافت نشد");

            if (parentId is int pid)
            {
                // A parent outside the tree is refused outright.
                if (!all.Any(c => c.Id == pid))
                    throw new EntityNotFoundException("دسته‌ی والد یافت نشد");

                // Cycle scan over the ancestor chain.
                for (int? p = pid; p is int step;
                     p = all.First(c => c.Id == step).ParentId)
                {
                    // The walk starts at the proposed parent and follows ParentId until a root is
                    // reached. Example: moving category 3 under 7, where 7's parent is 5 and 5's
                    // parent is 3, visits 7, 5, 3 and throws at 3. Choosing the category itself as
                    // parent throws on the first step.
                    if (step == id)
                        throw new DomainValidationException(
                            "دسته‌بندی را نمی‌توان زیر خودش یا زیردسته‌های خودش برد");
                }
            }

            // The entity changes only after every check has passed, so a refused update leaves it
            // as it was.
            cat.Title = title;
            cat.ParentId = parentId;
            _categoryRepository.Update(cat);
            await _categoryRepository.SaveChangesAsync(ct);
        }

        /// <summary>
        /// شمارش کالاها به تفکیک دسته‌بندی.
        /// </summary>
        public Task<Dictionary<int, int>> CountProductsByCategoryAsync(CancellationToken ct = default)
            => _categoryRepository.CountProductsByCategoryAsync(ct);

        /// <summary>
        /// Refuses while the category has subcategories or products;
        /// callers move the items first.
        /// </summary>
        public async Task DeleteAsync(int id, CancellationToken ct = default)
        {
            var cat = await _categoryRepository.GetByIdAsync(id, ct)
                ?? throw new EntityNotFoundException("دسته‌بندی یافت نشد");

            // Subcategories are checked before products, so a category that has both reports the
            // subcategory error first.
            if (await _categoryRepository.HasChildrenAsync(id, ct))
                throw new DomainValidationException(
                    "دسته‌بندی دارای زیردسته حذف نمی‌شود؛ اول زیردسته‌ها را حذف کنید");

            var productCount = await _categoryRepository.CountProductsAsync(id, ct);
            // The product count is placed in the message so the caller sees how many items must be
            // moved or removed.
            if (productCount > 0)
                throw new DomainValidationException(
                    $"{productCount} کالا در این دسته‌بندی است؛ " +
                    "اول دسته‌بندی آن‌ها را عوض کنید یا کالاها را حذف کنید");

            _categoryRepository.Remove(cat);
            await _categoryRepository.SaveChangesAsync(ct);
        }
    }
}
