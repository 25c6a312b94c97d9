/*
 * Returns the path of the application's SQLite database file in the user's local application data
 * folder, creating the containing folder first if it is absent.
 */
using System;
using System.IO;

namespace TenkoNote
{
    static class Global
    {
        public static string GetPath()
        {
            string userdir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folder = Path.Combine(userdir, "TenkoNote");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return Path.Combine(folder, "tenko.db");
        }
    }
}
