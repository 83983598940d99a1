/*
 * Entity Framework Core context that stores caches, cache types, per-state cache links and manager
 * settings in SQLite. OnModelCreating maps each entity to a snake_case table and defines the
 * composite keys. The context falls back to a local data.db file whenever no options are supplied.
 * Two static helpers read and upsert manager settings by key, each through its own short-lived
 * context. Writes go through a process-wide lock; reads do not.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace QuaroTix.DataSource.Models
{
    public class DataContext : DbContext
    {
        /// <summary>
        /// Shared by every instance, so all InsertManagerSettings calls in this process run one at
        /// a time.
        /// </summary>
        private static readonly object _syncRoot = new object();
        /// <summary>
        /// Used by the static helpers. With no options supplied, OnConfiguring picks the SQLite
        /// file.
        /// </summary>
        public DataContext()
        {
        }

        public DataContext(DbContextOptions<DataContext> options)
            : base(options)
        {
        }

        public virtual DbSet<CacheInfo> CacheInfo { get; set; }
        public virtual DbSet<CacheStateInformation> CacheStateInformation { get; set; }
        public virtual DbSet<CacheType> CacheType { get; set; }
        public virtual DbSet<ManagerSettings> ManagerSettings { get; set; }
        public virtual DbSet<StateIdTrack> StateIdTrack { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Options passed through the other constructor take precedence; the fallback applies
            // only when nothing was configured.
            if (!optionsBuilder.IsConfigured)
            {
                // The relative file name ties the database location to the process's working
                // directory.
                optionsBuilder.UseSqlite("Filename=data.db");
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "2.2.2-servicing-10034");

            modelBuilder.Entity<CacheInfo>(entity =>
            {
                entity.ToTable("cache_info");

                // On insert, a zero Id is left for the database to assign.
                entity.Property(e => e.Id)
                    .HasColumnName("id")
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.CacheName)
                    .IsRequired()
                    .HasColumnName("cache_name")
                    .HasColumnType("string(100)");

                entity.Property(e => e.CacheNodes)
                    .IsRequired()
                    .HasColumnName("cache_nodes")
                    .HasColumnType("string(5120)");

                entity.Property(e => e.CacheTypeId).HasColumnName("cache_type_id");

                entity.Property(e => e.ConfigId)
                    .IsRequired()
                    .HasColumnName("config_id")
                    .HasColumnType("string(100)");
            });

            modelBuilder.Entity<CacheStateInformation>(entity =>
            {
                // Composite key: the same state id can appear once per cache and type combination.
                entity.HasKey(e => new { e.StateId, e.CacheInfoId, e.CacheTypeId });

                entity.ToTable("cache_state_information");

                entity.Property(e => e.StateId)
                    .HasColumnName("state_id")
                    .HasColumnType("string(100)");

                entity.Property(e => e.CacheInfoId).HasColumnName("cache_info_id");

                entity.Property(e => e.CacheTypeId).HasColumnName("cache_type_id");

                // When CreatedOn is null on insert, EF leaves the column out and SQLite fills in
                // the current timestamp.
                entity.Property(e => e.CreatedOn)
                    .IsRequired()
                    .HasColumnName("created_on")
                    .HasColumnType("timestamp")
                    .HasDefaultValueSql("CURRENT_TIMESTAMP");
            });

            modelBuilder.Entity<CacheType>(entity =>
            {
                entity.ToTable("cache_type");

                entity.Property(e => e.Id)
                    .HasColumnName("id")
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.CacheType1)
                    .IsRequired()
                    .HasColumnName("cache_type")
                    .HasColumnType("varchar(254)");
            });

            modelBuilder.Entity<ManagerSettings>(entity =>
            {
                entity.HasKey(e => e.Key);

                entity.ToTable("manager_settings");

                // Keys are never generated, so callers must always supply one.
                entity.Property(e => e.Key)
                    .HasColumnName("key")
                    .HasColumnType("varchar")
                    .ValueGeneratedNever();

                entity.Property(e => e.Value).HasColumnName("value");
            });

            modelBuilder.Entity<StateIdTrack>(entity =>
            {
                // One tracking row per state id and cache type pair.
                entity.HasKey(e => new { e.StateId, e.CacheTypeId });

                entity.ToTable("state_id_track");

                entity.Property(e => e.StateId)
                    .HasColumnName("state_id")
                    .HasColumnType("string(100)")
                    .ValueGeneratedNever();

                entity.Property(e => e.CacheTypeId).HasColumnName("cache_type_id");

                entity.Property(e => e.CreatedOn)
                    .IsRequired()
                    .HasColumnName("created_on")
                    .HasColumnType("timestamp")
                    .HasDefaultValueSql("CURRENT_TIMESTAMP");
            });
        }

        /// <summary>
        /// Upsert. The first call ("k","a") adds a row; a later call ("k","b") updates that row's
        /// Value to "b". It returns true once the change is saved; any exception propagates to the
        /// caller.
        /// </summary>
        public static bool InsertManagerSettings(string key, string value)
        {
            try
            {
                // The lock keeps the find-then-add pair from racing within this process, since two
                // unsynchronised callers could both miss and both add. It does not coordinate with
                // other processes using the same file.
                lock (_syncRoot)
                {
                    using (var context = new DataContext())
                    {
                        ManagerSettings managerSetting = null;
                        managerSetting = context.ManagerSettings.Find(key);
                        if (managerSetting == null)
                        {
                            managerSetting = new ManagerSettings() { Key = key, Value = value };
                            context.ManagerSettings.Add(managerSetting);
                        }
                        else
                        {
                            managerSetting.Value = value;
                        }
                        // A single save either inserts the new row or updates the tracked one.
                        context.SaveChanges();
                        return true;

                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Unlike the insert, this read takes no lock.
        /// </summary>
        public static string GetManagerSettings(string key)
        {
            try
            {
                using (var context = new DataContext())
                {
                    var setting = context.ManagerSettings.Find(key);
                    // A missing key and a null stored value both need care here: a missing key
                    // gives an empty string, while a null Value is returned as null.
                    return setting != null ? setting.Value : string.Empty;

                }

            }
            catch (Exception)
            {
                // Any failure, such as an unreadable database, also comes back as an empty string,
                // so callers cannot tell it apart from a missing key.
                return string.Empty;
            }
        }
    }
}
