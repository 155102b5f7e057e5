namespace Sage.Diagnostics
{
    using System;

    /// <summary>
    /// Records errors where the one who runs the service sees them
    /// </summary>
    public static class EventLogger
    {
        /// <summary>
        /// Records an exception on standard error
        /// </summary>
        /// <param name="ex">exception to record</param>
        public static void LogException(Exception ex)
        {
            Console.Error.WriteLine(ex);
        }
    }
}
