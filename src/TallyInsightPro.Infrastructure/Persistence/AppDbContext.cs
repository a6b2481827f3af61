/*
 * Maps the domain entities to MySQL tables and seeds the permission codes, two roles, their grants
 * and a first administrator. Every decimal maps to decimal(18,4), and every entity with a
 * CompanyId gets a required link to Company. The other relationships, composite keys and unique
 * indexes are set explicitly in OnModelCreating. The seed rows are fixed values and match the
 * InitialCreate migration, so changing them or PermissionCodes changes the model and needs a new
 * migration.
 */
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Domain.Entities;

namespace TallyInsightPro.Infrastructure.Persistence;

/// <summary>
/// The local mirror of Tally data plus users, reports and dashboards. Table names are the DbSet
/// names, which the report builder's own SQL (ReportFieldCatalog) names directly.
/// </summary>
public sealed class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Each DbSet property name is also the table's name in the migration, so renaming a property
    /// renames its table.
    /// </summary>
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<Group> Groups => Set<Group>();
    public DbSet<Ledger> Ledgers => Set<Ledger>();
    public DbSet<StockGroup> StockGroups => Set<StockGroup>();
    public DbSet<StockItem> StockItems => Set<StockItem>();
    public DbSet<Unit> Units => Set<Unit>();
    public DbSet<Godown> Godowns => Set<Godown>();
    public DbSet<CostCentre> CostCentres => Set<CostCentre>();
    public DbSet<VoucherType> VoucherTypes => Set<VoucherType>();
    public DbSet<Voucher> Vouchers => Set<Voucher>();
    public DbSet<VoucherEntry> VoucherEntries => Set<VoucherEntry>();
    public DbSet<GstDetail> GstDetails => Set<GstDetail>();
    public DbSet<SyncHistory> SyncHistories => Set<SyncHistory>();
    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<UserPermissionOverride> UserPermissionOverrides => Set<UserPermissionOverride>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<ReportTemplate> ReportTemplates => Set<ReportTemplate>();
    public DbSet<Report> Reports => Set<Report>();
    public DbSet<Dashboard> Dashboards => Set<Dashboard>();
    public DbSet<Widget> Widgets => Set<Widget>();

    /// <summary>The nine permission codes the program checks, with their seeded ids.</summary>
    private static readonly string[] PermissionCodes =
    [
        "Companies.View", "Companies.Sync", "Ledgers.View", "StockItems.View", "Vouchers.View",
        "ReportBuilder.View", "DashboardBuilder.View", "Users.Manage", "Settings.Manage"
    ];

    /// <summary>
    /// Applies to every decimal property: 14 digits before the point and 4 after, so 1234.56789
    /// cannot be stored exactly.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        => configurationBuilder.Properties<decimal>().HavePrecision(18, 4);

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Every entity with a CompanyId belongs to one company.
        foreach (var type in modelBuilder.Model.GetEntityTypes().Where(t => t.ClrType != typeof(Company) && t.FindProperty("CompanyId") is not null).ToList())
        {
            // Company is skipped because its own key is CompanyId, and ToList copies the entity
            // list before the loop changes the model. Because WithMany() is used with a
            // non-nullable int, each link is required and cascades from Company.
            modelBuilder.Entity(type.ClrType).HasOne(typeof(Company)).WithMany().HasForeignKey("CompanyId");
        }

        modelBuilder.Entity<Voucher>().HasMany(v => v.Entries).WithOne(e => e.Voucher).HasForeignKey(e => e.VoucherId);
        // The LedgerId and StockItemId keys are nullable, so these links are optional and carry no
        // delete action in the migration.
        modelBuilder.Entity<Ledger>().HasMany(l => l.VoucherEntries).WithOne(e => e.Ledger).HasForeignKey(e => e.LedgerId);
        modelBuilder.Entity<StockItem>().HasMany(s => s.VoucherEntries).WithOne(e => e.StockItem).HasForeignKey(e => e.StockItemId);
        modelBuilder.Entity<StockItem>().HasOne(s => s.BaseUnit).WithMany().HasForeignKey(s => s.BaseUnitId);
        // Composite keys: a role holds a given permission at most once, and a user has at most one
        // override (grant or deny) per permission.
        modelBuilder.Entity<RolePermission>().HasKey(rp => new { rp.RoleId, rp.PermissionId });
        modelBuilder.Entity<UserPermissionOverride>().HasKey(o => new { o.UserId, o.PermissionId });
        modelBuilder.Entity<User>().HasMany(u => u.PermissionOverrides).WithOne().HasForeignKey(o => o.UserId);
        // UserManagement relies on a taken name failing the insert.
        modelBuilder.Entity<User>().Property(u => u.Username).HasMaxLength(100);
        // MySQL cannot put an index on a longtext column without a prefix length, which is why
        // Username has a 100-character bound set before its unique index.
        modelBuilder.Entity<User>().HasIndex(u => u.Username).IsUnique();
        modelBuilder.Entity<Permission>().Property(p => p.Code).HasMaxLength(100);
        modelBuilder.Entity<Permission>().HasIndex(p => p.Code).IsUnique();

        // Ids follow array position: index 0 "Companies.View" becomes 1 and index 8
        // "Settings.Manage" becomes 9. Reordering or inserting codes renumbers the seeded
        // permissions and the role grants built from them.
        modelBuilder.Entity<Permission>().HasData(PermissionCodes.Select((code, i) => new Permission { PermissionId = i + 1, Code = code }));
        // Administrator (id 1) holds every code; Viewer (id 5, the default for new users) the .View ones.
        modelBuilder.Entity<Role>().HasData(new Role { RoleId = 1, Name = "Administrator" }, new Role { RoleId = 5, Name = "Viewer" });
        // Role 1 gets all nine ids, and role 5 gets only codes ending in ".View", which are ids 1,
        // 3, 4, 5, 6 and 7. For example, "Companies.Sync" at index 1 fails the filter, so
        // permission 2 stays with Administrator only. That makes 15 rows in total.
        modelBuilder.Entity<RolePermission>().HasData(
            PermissionCodes.Select((_, i) => new RolePermission { RoleId = 1, PermissionId = i + 1 })
                .Concat(PermissionCodes.Select((code, i) => (code, i)).Where(p => p.code.EndsWith(".View"))
                    .Select(p => new RolePermission { RoleId = 5, PermissionId = p.i + 1 })));
        // The first administrator; the password (see README) must be changed at first sign-in.
        modelBuilder.Entity<User>().HasData(new User
        {
            UserId = 1,
            Username = "admin",
            PasswordHash = "Q78DyrrH/j7YOeAJGDmN0Ekwi0l0/GzjBe0Ik2n2IqU=",
            PasswordSalt = "LVHo0Z8P7Si+cibz37Fk2t==",
            RoleId = 1,
            IsActive = true,
            MustChangePassword = true,
            CreatedAt = new DateTime(2026, 9, 11, 0, 0, 0, DateTimeKind.Utc)
        });
    }
}
