namespace Sage.Configuration
{
    using System;
    using System.IO;

    /// <summary>
    /// Folders the service keeps its files in
    /// </summary>
    public static class Paths
    {
        /// <summary>
        /// Folders of the accounting side
        /// </summary>
        public static class Accounting
        {
            /// <summary>
            /// Folder under the user's local application data folder
            /// </summary>
            public static string LocalApplicationDataFolder
            {
                get
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Accounting");
                }
            }
        }
    }
}
