/*
 * Checks that Global.GetPath points into a temporary data folder and that SQLite can create and
 * open the database there.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace TenkoNote.Tests
{
    public class GlobalTests
    {
        [Fact]
        public void GetPath_CreatesFolderAndDatabaseOpensThere()
        {
            // LocalApplicationData follows XDG_DATA_HOME on Linux, so the real user's folder is not touched.
            string dataHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            try
            {
                string path = Global.GetPath();
                using (var conn = new SqliteConnection("Data Source=" + path))
                {
                    // Opening in the default read-write-create mode makes SQLite create the file,
                    // which the existence check relies on.
                    conn.Open();
                }

                Assert.Equal(Path.Combine(dataHome, "TenkoNote", "tenko.db"), path);
                Assert.True(File.Exists(path));
            }
            finally
            {
                // Pooled connections can keep the file open, so the pool is cleared before the
                // folder is deleted.
                SqliteConnection.ClearAllPools();
                Directory.Delete(dataHome, true);
            }
        }
    }
}
