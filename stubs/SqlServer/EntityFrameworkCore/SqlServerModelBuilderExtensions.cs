// SQL Server stand-in (over SQLite): the SQL Server calls that EF's scaffolder writes into migrations and the
// model snapshot. They set the SQL Server annotations that the stand-in's migrations SQL generator reads
// ("SqlServer:Identity" becomes an INTEGER PRIMARY KEY AUTOINCREMENT column).
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Microsoft.EntityFrameworkCore;

public static class SqlServerModelBuilderExtensions
{
    public static ModelBuilder UseIdentityColumns(this ModelBuilder modelBuilder, long seed = 1, int increment = 1)
        => modelBuilder.HasAnnotation("SqlServer:Identity", $"{seed}, {increment}");
}

public static class SqlServerPropertyBuilderExtensions
{
    public static PropertyBuilder UseIdentityColumn(this PropertyBuilder propertyBuilder, long seed = 1, int increment = 1)
        => propertyBuilder.ValueGeneratedOnAdd().HasAnnotation("SqlServer:Identity", $"{seed}, {increment}");

    public static PropertyBuilder<TProperty> UseIdentityColumn<TProperty>(this PropertyBuilder<TProperty> propertyBuilder,
        long seed = 1, int increment = 1)
        => (PropertyBuilder<TProperty>)UseIdentityColumn((PropertyBuilder)propertyBuilder, seed, increment);
}

public static class SqlServerIndexBuilderExtensions
{
    public static IndexBuilder IsClustered(this IndexBuilder indexBuilder, bool clustered = true)
        => indexBuilder.HasAnnotation("SqlServer:Clustered", clustered);

    public static IndexBuilder<TEntity> IsClustered<TEntity>(this IndexBuilder<TEntity> indexBuilder, bool clustered = true)
        => (IndexBuilder<TEntity>)IsClustered((IndexBuilder)indexBuilder, clustered);
}

public static class SqlServerKeyBuilderExtensions
{
    public static KeyBuilder IsClustered(this KeyBuilder keyBuilder, bool clustered = true)
        => keyBuilder.HasAnnotation("SqlServer:Clustered", clustered);
}
