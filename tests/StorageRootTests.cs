/*
 * Checks that StorageRoot.MigrateOnce copies old roaming and local roots into the pinned root,
 * keeps a pinned file whose content differs, logs that to its migration log, and leaves a marker,
 * after which a second run copies and logs nothing.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

public class StorageRootTests
{
    [Fact]
    public void MigrationCopiesOldRootsIntoThePinnedRootOnceAndKeepsDifferingPinnedFiles()
    {
        using (var folders = new TempFolders())
        {
            var pinned = Path.Combine(folders.Local, "CalreRo", "IXTADOR Speaker Design");
            folders.File("roaming/DRABETRO/CrossoverDesignSuite/projects/a.json", "old a");
            folders.File("local/IXTADOR Speaker Design/b.json", "old b");
            // A pinned b.json with different text is kept rather than overwritten, which gives the
            // counts "1 copied, 0 identical, 1 kept".
            folders.File("local/CalreRo/IXTADOR Speaker Design/IXTADOR Speaker Design/b.json", "pinned b");
            var log = new List<string>();
            StorageRoot.MigrateOnce(log.Add);
            Assert.Equal(new[] { "storage root: 1 copied, 0 identical, 1 kept" }, log);
            Assert.Equal("old a", File.ReadAllText(Path.Combine(pinned, "CrossoverDesignSuite", "projects", "a.json")));
            Assert.Equal("pinned b", File.ReadAllText(Path.Combine(pinned, "IXTADOR Speaker Design", "b.json")));
            Assert.Contains("kept pinned", File.ReadAllText(Path.Combine(pinned, "storage-root-migration.log")));
            Assert.True(File.Exists(Path.Combine(pinned, ".storage-root-migrated")));

            // Added after the marker exists, so the second run neither copies it nor adds a log
            // line.
            folders.File("roaming/DRABETRO/CrossoverDesignSuite/c.json", "later");
            StorageRoot.MigrateOnce(log.Add);
            Assert.Single(log);
            Assert.False(File.Exists(Path.Combine(pinned, "CrossoverDesignSuite", "c.json")));
        }
    }
}
