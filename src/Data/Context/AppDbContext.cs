/*
 * Entity Framework Core context over a SQLite file, exposing one set per stored entity and
 * defining how suites relate to their cases.
 */
using Microsoft.EntityFrameworkCore;
using GalmeVik.Data.Models;

namespace GalmeVik.Data.Context;

public class AppDbContext : DbContext
{
    public DbSet<CardProfile> CardProfiles { get; set; }
    public DbSet<TestSuites> TestSuites { get; set; }
    public DbSet<TestCase> TestCases { get; set; }
    public DbSet<Connection> Connections { get; set; }
    public DbSet<Spec> Specs { get; set; }
    public DbSet<MessageLog> MessageLogs { get; set; }
    public DbSet<CryptoKey> CryptoKeys { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // The path is read each time a context is configured, so a context built with no options
        // still finds its database.
        string dbPath = DatabaseConfig.GetRuntimeDatabasePath();
        optionsBuilder.UseSqlite("Data Source=" + dbPath);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Removing a suite also removes its cases, matched through TestSuiteId.
        modelBuilder.Entity<TestSuites>()
            .HasMany(ts => ts.TestCases)
            .WithOne(tc => tc.TestSuite)
            .HasForeignKey(tc => tc.TestSuiteId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<TestCase>()
            .HasIndex(tc => tc.TestSuiteId);
    }
}
