/*
 * Deletes the file at a given path, behind an interface.
 */
namespace DorbeVex.SAgent.Caching
{
    public interface IFileRemover
    {
        void DeleteFile(string path);
    }
}
