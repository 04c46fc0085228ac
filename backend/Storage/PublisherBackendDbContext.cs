/*
 * Maps the backend's entities to PostgreSQL tables for Entity Framework Core. OnModelCreating
 * gives each entity its table name and, where there is no single Id, its key. The payroll view
 * with customer statistics is keyless and bound to no table.
 */
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage.Models;
using PublisherBackend.Storage.Views;

namespace PublisherBackend.Storage;

/// <summary>The backend's PostgreSQL database; table and column names are snake_case.</summary>
public class PublisherBackendDbContext(DbContextOptions<PublisherBackendDbContext> options) : DbContext(options)
{
    public DbSet<DbPayroll> Payrolls => Set<DbPayroll>();
    public DbSet<DbCustomerRegistration> CustomerRegistrations => Set<DbCustomerRegistration>();
    public DbSet<DbCustomerCard> CustomerCards => Set<DbCustomerCard>();
    public DbSet<PayrollDocument> PayrollDocuments => Set<PayrollDocument>();
    public DbSet<DbCustomerStatistic> CustomerStatistic => Set<DbCustomerStatistic>();
    public DbSet<DbFraudReport> FraudReports => Set<DbFraudReport>();
    public DbSet<PayrollQiwiCardPanPending> QiwiCardPanPendingPayrolls => Set<PayrollQiwiCardPanPending>();
    public DbSet<DbCustomerBalance> CustomerBalances => Set<DbCustomerBalance>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DbPayroll>(payroll =>
        {
            payroll.ToTable("payrolls");
            // A payout has at most one document. PayrollDocument.PayrollId is the foreign key and,
            // below, also the document's primary key.
            payroll.HasOne(x => x.PayrollDocument).WithOne().HasForeignKey<PayrollDocument>(x => x.PayrollId);
        });
        modelBuilder.Entity<DbCustomerRegistration>().ToTable("customer_registrations");
        modelBuilder.Entity<DbCustomerCard>().ToTable("customer_cards");
        modelBuilder.Entity<PayrollDocument>(document =>
        {
            document.ToTable("payroll_documents");
            document.HasKey(x => x.PayrollId);
        });
        modelBuilder.Entity<DbCustomerStatistic>(statistic =>
        {
            statistic.ToTable("customer_statistic");
            // One statistics row per customer and publisher. The jsonb column holds
            // TotalCashback's by-currency object as JSON.
            statistic.HasKey(x => new { x.CustomerId, x.PublisherId });
            statistic.Property(x => x.TotalCashback).HasColumnType("jsonb");
        });
        modelBuilder.Entity<DbFraudReport>().ToTable("fraud_reports");
        modelBuilder.Entity<PayrollQiwiCardPanPending>().ToTable("qiwi_card_pan_pending_payrolls");
        modelBuilder.Entity<DbCustomerBalance>(balance =>
        {
            balance.ToTable("customer_balances");
            // IncrementCustomerBalance passes FindAsync the key values in this order: publisher,
            // customer, currency. Reordering the key here would break that lookup.
            balance.HasKey(x => new { x.PublisherId, x.CustomerId, x.Currency });
        });

        // Raw SQL aliases this view's columns by property name, so the names are kept as they are.
        modelBuilder.Entity<PayrollWithCustomerStatistic>(view =>
        {
            // ToTable(null) keeps EF from mapping the view to a table. HasNoKey means its rows are
            // never tracked or saved, only read.
            view.HasNoKey().ToTable((string?)null);
            foreach (var property in view.Metadata.GetProperties())
            {
                property.SetColumnName(property.Name);
            }
        });
    }
}
