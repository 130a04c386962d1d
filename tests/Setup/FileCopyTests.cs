/*
 * Checks SetupUtils.FileCopy, reached through the extern alias for the setup assembly. A 3000-byte
 * source with a fixed UTC write time must replace an existing destination, keep that write time
 * and leave no .backup file beside it. SetupProcess provides the temporary home and deletes it
 * afterwards.
 */
extern alias setup;
using System;
using System.IO;
using setup::SetupImmersiveExplorer;
using Xunit;

namespace Tests.Setup
{
    public class FileCopyTests
    {
        [Fact]
        public void FileCopyReplacesAnExistingDestinationAndKeepsTheSourceWriteTime()
        {
            using (var setup = new SetupProcess())
            {
                string source = setup.Touch("a/source.conf");
                File.WriteAllBytes(source, new byte[3000]);
                // Given in UTC, so the comparison below does not depend on the local time zone.
                DateTime written = new DateTime(2015, 3, 4, 5, 6, 7, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(source, written);
                // The destination already exists with different content and a different length, so
                // the length check proves it was replaced.
                string dest = setup.Touch("b/dest.conf");

                SetupUtils.FileCopy(source, dest);

                Assert.Equal(3000, new FileInfo(dest).Length);
                Assert.Equal(written, File.GetLastWriteTimeUtc(dest));
                Assert.False(File.Exists(dest + ".backup"));
            }
        }
    }
}
