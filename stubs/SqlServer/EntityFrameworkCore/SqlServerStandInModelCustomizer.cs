// SQL Server stand-in (over SQLite): SQLite can't compare or order DateTimeOffset values, which SQL Server's
// datetimeoffset does by instant. Each DateTimeOffset property without a converter of its own is stored as its
// UTC ticks (INTEGER), so comparisons and ORDER BY keep the order of instants; values read back are in UTC.
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace SqlServerStandIn.EntityFrameworkCore;

public sealed class SqlServerStandInModelCustomizer(ModelCustomizerDependencies dependencies) : ModelCustomizer(dependencies)
{
    private static readonly ValueConverter<DateTimeOffset, long> UtcTicks =
        new(v => v.UtcTicks, v => new DateTimeOffset(v, TimeSpan.Zero));

    public override void Customize(ModelBuilder modelBuilder, DbContext context)
    {
        base.Customize(modelBuilder, context);
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            foreach (var property in entityType.GetDeclaredProperties())
                if ((Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType) == typeof(DateTimeOffset)
                    && property.GetValueConverter() == null && property.GetProviderClrType() == null)
                    property.SetValueConverter(UtcTicks);
    }
}
