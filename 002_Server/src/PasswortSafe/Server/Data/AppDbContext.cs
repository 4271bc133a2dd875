using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace PasswortSafe.Server.Data;

/// <summary>Datenbank des Servers (SQLite, per Einstellung SQL Server).</summary>
public partial class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<User> Users => Set<User>();
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<Invitation> Invitations => Set<Invitation>();
    public DbSet<VaultItem> VaultItems => Set<VaultItem>();
    public DbSet<Department> Departments => Set<Department>();
    public DbSet<DepartmentMembership> DepartmentMemberships => Set<DepartmentMembership>();
    public DbSet<DepartmentItem> DepartmentItems => Set<DepartmentItem>();
    public DbSet<SecureSend> SecureSends => Set<SecureSend>();
    public DbSet<EventLog> EventLogs => Set<EventLog>();
    public DbSet<Attachment> Attachments => Set<Attachment>();
    public DbSet<AdSyncSchedule> AdSyncSchedules => Set<AdSyncSchedule>();

    /// <summary>
    /// This conversion covers every DateTimeOffset property in the model, so in-database
    /// comparisons of these columns compare the converted numbers.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // SQLite kann DateTimeOffset weder sortieren noch vergleichen: als Zahl ablegen.
        configurationBuilder.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetToBinaryConverter>();
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Email is unique across all users, so saving a second user with the same address fails at
        // SaveChanges.
        b.Entity<User>().HasIndex(u => u.Email).IsUnique();
        b.Entity<Setting>().HasKey(s => s.Key);
        // The composite key lets a user hold at most one membership per department.
        b.Entity<DepartmentMembership>().HasKey(m => new { m.DepartmentId, m.UserId });
        b.Entity<DepartmentMembership>().HasOne(m => m.Department).WithMany(d => d.Memberships).HasForeignKey(m => m.DepartmentId);
        // DepartmentItem has no navigation back to its Department, so the relationship is wired
        // only through the DepartmentId foreign key.
        b.Entity<DepartmentItem>().HasOne<Department>().WithMany(d => d.Items).HasForeignKey(i => i.DepartmentId);
    }
}
