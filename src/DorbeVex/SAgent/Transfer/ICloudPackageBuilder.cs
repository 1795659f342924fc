using SOS.Client.Core.Domain;

namespace DorbeVex.SAgent.Transfer
{
    public interface ICloudPackageBuilder
    {
        void Add(DataUnit unit);

        ICloudPackage NextPackage();

        /// <summary>
        /// Returns the remaining units regardless of limits, or null when nothing is left.
        /// </summary>
        ICloudPackage LastPackage();
    }
}
