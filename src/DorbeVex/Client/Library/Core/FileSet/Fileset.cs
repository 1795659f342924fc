using System.Collections.Generic;

namespace DorbeVex.Client.Library.Core.FileSet
{
    /// <summary>
    /// A backup selection: the folders and files backed up, and the paths left out of them.
    /// </summary>
    public class Fileset
    {
        public Fileset()
        {
            IncludedDirs = new List<string>();
            IncludedFiles = new List<string>();
            Exclusions = new List<string>();
        }

        public List<string> IncludedDirs { get; private set; }

        public List<string> IncludedFiles { get; private set; }

        public List<string> Exclusions { get; private set; }

        public IEnumerable<string> GetExclusions()
        {
            return Exclusions;
        }
    }
}
