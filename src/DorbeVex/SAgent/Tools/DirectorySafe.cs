/*
 * Deletes a directory only if it exists, logging any failure from Directory.Delete as a warning
 * instead of throwing. Because recursive defaults to false, a non-empty directory is not deleted,
 * and the failure is only logged.
 */
namespace DorbeVex.SAgent.Tools
{
    using System.IO;

    public static class DirectorySafe
    {
        public static void Delete(string path, bool recursive = false)
        {
            if (!Directory.Exists(path))
                return;
            try
            {
                Directory.Delete(path, recursive);
            }
            catch (System.Exception ex)
            {
                SysLog.Warn(ex);
            }
        }
    }
}
