/*
 * EF Core context over four tables: records, user sessions, seen message ids and reminders. Each
 * DbSet property returns Set<T>() for its entity. OnModelCreating sets table names, keys, string
 * length limits, enum-to-int storage and indexes, so a change there changes the database schema.
 */
using Microsoft.EntityFrameworkCore;

namespace RecordBot.Data;

public sealed class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    public DbSet<RecordEntity> Records => Set<RecordEntity>();

    public DbSet<UserSessionEntity> UserSessions => Set<UserSessionEntity>();

    public DbSet<SeenMessageEntity> SeenMessages => Set<SeenMessageEntity>();

    public DbSet<ReminderEntity> Reminders => Set<ReminderEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<RecordEntity>(e =>
        {
            e.ToTable("records");
            e.HasKey(x => x.Id);
            e.Property(x => x.MessageId).HasMaxLength(128);
            e.Property(x => x.FromUserId).HasMaxLength(128);
            e.Property(x => x.Category).HasMaxLength(64);
            e.Property(x => x.ContentType).HasMaxLength(32);
            e.Property(x => x.Content).HasMaxLength(4000);
            e.Property(x => x.MediaPath).HasMaxLength(512);
            // Precision 18, scale 2: two fractional digits and at most 16 integer digits.
            e.Property(x => x.Amount).HasPrecision(18, 2);
            e.Property(x => x.TodoStatus).HasConversion<int>();
            // Unique index: the database rejects saving a second record whose MessageId is already
            // stored.
            e.HasIndex(x => x.MessageId).IsUnique();
            e.HasIndex(x => x.Category);
            e.HasIndex(x => x.CreatedAt);
            e.HasIndex(x => x.FromUserId);
            e.HasIndex(x => x.TodoStatus);
        });

        modelBuilder.Entity<UserSessionEntity>(e =>
        {
            e.ToTable("user_sessions");
            // UserId is the key, so each user has at most one session row.
            e.HasKey(x => x.UserId);
            e.Property(x => x.UserId).HasMaxLength(128);
            e.Property(x => x.Mode).HasConversion<int>();
        });

        modelBuilder.Entity<SeenMessageEntity>(e =>
        {
            e.ToTable("seen_messages");
            // MessageId is the key, so each id can appear only once in this table.
            e.HasKey(x => x.MessageId);
            e.Property(x => x.MessageId).HasMaxLength(128);
        });

        modelBuilder.Entity<ReminderEntity>(e =>
        {
            e.ToTable("reminders");
            e.HasKey(x => x.Id);
            e.Property(x => x.FromUserId).HasMaxLength(128);
            e.Property(x => x.Content).HasMaxLength(1000);
            e.Property(x => x.ContextToken).HasMaxLength(512);
            e.Property(x => x.SourceMessageId).HasMaxLength(128);
            e.Property(x => x.LastError).HasMaxLength(500);
            e.Property(x => x.Status).HasConversion<int>();
            e.Property(x => x.Recurrence).HasConversion<int>();
            // Composite index with Status first and FireAt second, for lookups of reminders in one
            // status ordered or bounded by fire time.
            e.HasIndex(x => new { x.Status, x.FireAt });
            e.HasIndex(x => x.FromUserId);
        });
    }
}
