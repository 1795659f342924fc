// Stand-in for the Windows Volume Shadow Copy Service, which does not exist here: a snapshot of a
// volume is the volume itself, and its files are read shared with whoever holds them open.
using System;
using System.IO;

namespace Vss
{
    public sealed class ShadowCopy : IDisposable
    {
        private ShadowCopy(string volume)
        {
            Volume = volume;
        }

        public string Volume { get; private set; }

        /// <summary>
        /// Takes a snapshot of the volume that holds the path.
        /// </summary>
        public static ShadowCopy Create(string path)
        {
            return new ShadowCopy(Path.GetPathRoot(Path.GetFullPath(path)));
        }

        /// <summary>
        /// Opens a file of the volume as the snapshot holds it.
        /// </summary>
        public Stream OpenRead(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        public void Dispose()
        {
        }
    }
}
