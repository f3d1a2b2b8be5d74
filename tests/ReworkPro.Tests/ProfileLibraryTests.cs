/*
 * Exercises ProfileStorage, an Entity Framework context, and opens a new context for each stage so
 * that every check reads what the previous stage saved rather than objects the context still
 * tracks. One test walks through store, fetch, step replacement and delete. The other serializes
 * profiles with their steps to JSON and imports one back over the profile of the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ReworkPro.DBProfiles;
using Xunit;

namespace ReworkPro.Tests
{
    /// <summary>
    /// The profile library as MainWindow's save, load, update, delete, export and import use it.
    /// </summary>
    public class ProfileLibraryTests
    {
        /// <summary>
        /// Step values differ by index i: dwell is 30 + i and temperature is 100 + 20i. Only step 0
        /// has no bed temperature and only step 1 waits for the bed; for example, step 1 gets dwell
        /// 31, temperature 120 and bed 150.
        /// </summary>
        private static ExtendedProfile MakeProfile(string name, params string[] stepNames)
        {
            return new ExtendedProfile
            {
                Name = name,
                Steps = stepNames.Select((s, i) => new ExtendedProfileStep
                {
                    Name = s,
                    Ramp = "1.5",
                    Dwell = (30 + i).ToString(),
                    Temperature = (100 + 20 * i).ToString(),
                    BedTemperature = i == 0 ? null : "150",
                    WaitForBed = i == 1
                }).ToList()
            };
        }

        [Fact]
        public void SaveLoadUpdateAndDelete()
        {
            using (var ps = new ProfileStorage())
            {
                Assert.False(ps.ExtendedProfileExists("Leaded"));
                // StoreProfile must persist by itself, since the next context finds the profile
                // without a SaveChanges here.
                ps.StoreProfile(MakeProfile("Leaded", "Preheat", "Soak", "Reflow"));
            }

            using (var ps = new ProfileStorage())
            {
                Assert.True(ps.ExtendedProfileExists("Leaded"));
                var profile = ps.FetchExtendedProfile("Leaded");
                // Steps come back in the order they were stored.
                Assert.Equal(new[] { "Preheat", "Soak", "Reflow" }, profile.Steps.Select(s => s.Name));
                Assert.Equal("31", profile.Steps[1].Dwell);
                Assert.True(profile.Steps[1].WaitForBed);
                Assert.Null(profile.Steps[0].BedTemperature);

                // Update replaces all the steps, as UpdateProfileButton_Click does.
                profile.Steps.Clear();
                profile.Steps.Add(new ExtendedProfileStep { Name = "Only", Ramp = "2", Dwell = "10", Temperature = "200" });
                // The profile is tracked by this context, so SaveChanges writes the cleared
                // collection and the new step.
                ps.SaveChanges();
            }

            using (var ps = new ProfileStorage())
            {
                var profile = ps.FetchExtendedProfile("Leaded");
                Assert.Equal("Only", Assert.Single(profile.Steps).Name);
                // Clearing the collection must delete the old step rows, not merely unlink them,
                // so no Soak row remains.
                Assert.Equal(0, ps.Set<ExtendedProfileStep>().Count(s => s.Name == "Soak"));

                // Removing the profile must also delete its steps, as the last context checks.
                ps.Remove(profile);
                ps.SaveChanges();
            }

            using (var ps = new ProfileStorage())
            {
                Assert.False(ps.ExtendedProfileExists("Leaded"));
                Assert.Equal(0, ps.Set<ExtendedProfileStep>().Count(s => s.Name == "Only"));
                // Fetching a missing name throws instead of returning null.
                Assert.ThrowsAny<InvalidOperationException>(() => ps.FetchExtendedProfile("Leaded"));
            }
        }

        [Fact]
        public void ExportedProfilesImportOverAProfileOfTheSameName()
        {
            using (var ps = new ProfileStorage())
                ps.StoreProfile(MakeProfile("Lead free", "Heat", "Peak"));

            string json;
            using (var ps = new ProfileStorage())
                json = JsonSerializer.Serialize(ps.ExtendedProfiles.Include("Steps").ToList());

            var profiles = (List<ExtendedProfile>?)JsonSerializer.Deserialize(json, typeof(List<ExtendedProfile>));
            Assert.NotNull(profiles);
            var imported = profiles!.Single(p => p.Name == "Lead free");
            Assert.Equal(2, imported.Steps.Count);
            imported.Steps.Add(new ExtendedProfileStep { Name = "Cool", Ramp = "1", Dwell = "20", Temperature = "50" });

            // The import's overwrite path: clear the ids, remove the old profile, store the new.
            using (var ps = new ProfileStorage())
            {
                // Ids are cleared so the context inserts the profile and its steps as new rows
                // instead of using keys that belonged to the removed rows.
                imported.Id = null;
                foreach (var step in imported.Steps)
                    step.Id = null;

                Assert.True(ps.ExtendedProfiles.Where(p => p.Name == imported.Name).Count() > 0);
                var existing = ps.FetchExtendedProfile(imported.Name);
                ps.Remove(existing);
                // The removal is saved before the import is stored, so two profiles of the same
                // name are never saved together.
                ps.SaveChanges();
                ps.StoreProfile(imported);
                ps.SaveChanges();
            }

            using (var ps = new ProfileStorage())
            {
                // After the import only one "Lead free" profile exists, and it holds the imported
                // three steps.
                Assert.Equal(1, ps.ExtendedProfiles.Count(p => p.Name == "Lead free"));
                var profile = ps.FetchExtendedProfile("Lead free");
                Assert.Equal(new[] { "Heat", "Peak", "Cool" }, profile.Steps.Select(s => s.Name));
            }
        }
    }
}
