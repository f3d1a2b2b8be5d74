using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Linq;

namespace ReworkPro.DBProfiles
{
    /// <summary>
    /// The local profile library: a SQLite file Profiles.db beside Settings.ini. The schema is
    /// created on first use.
    /// </summary>
    public class ProfileStorage : DbContext
    {
        private readonly string _databasePath;

        public DbSet<ExtendedProfile> ExtendedProfiles { get; set; } = null!;

        public ProfileStorage()
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ReworkPro");
            Directory.CreateDirectory(directory);
            _databasePath = Path.Combine(directory, "Profiles.db");
            Database.EnsureCreated();
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite($"Data Source={_databasePath}");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // A step belongs to exactly one profile: clearing a profile's steps or removing the
            // profile deletes its step rows.
            modelBuilder.Entity<ExtendedProfile>()
                .HasMany(p => p.Steps)
                .WithOne()
                .IsRequired()
                .OnDelete(DeleteBehavior.Cascade);
        }

        public bool ExtendedProfileExists(string name)
        {
            return ExtendedProfiles.Any(p => p.Name == name);
        }

        public void StoreProfile(ExtendedProfile profile)
        {
            ExtendedProfiles.Add(profile);
            SaveChanges();
        }

        /// <summary>
        /// Throws InvalidOperationException when no profile has that name.
        /// </summary>
        public ExtendedProfile FetchExtendedProfile(string name)
        {
            return ExtendedProfiles
                .Include(p => p.Steps.OrderBy(s => s.Id))
                .First(p => p.Name == name);
        }
    }
}
