using System.Collections.Generic;
using SOS.Client.Core.Domain;

namespace DorbeVex.SAgent.Transfer
{
    public interface ICloudPackageFactory
    {
        /// <summary>
        /// Builds one package from the given units.
        /// </summary>
        ICloudPackage New(IReadOnlyCollection<DataUnit> units);
    }
}
