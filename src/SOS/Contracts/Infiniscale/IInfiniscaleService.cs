using System.ServiceModel;
using SOS.Contracts.Infiniscale.BackupPolicy;
using SOS.Contracts.Infiniscale.DataContracts.BareMetal.Business;
using SOS.Contracts.Infiniscale.DataContracts.Ransomware.Business;
using SOS.Contracts.Infiniscale.ImageStream;

namespace SOS.Contracts.Infiniscale
{
    /// <summary>
    /// The settings the provider keeps for an account's backups. A call with an invalid token
    /// fails with a fault.
    /// </summary>
    [ServiceContract]
    public interface IInfiniscaleService
    {
        [OperationContract]
        RansomwareSettings GetRansomwareSettings(string login, string authToken);

        [OperationContract]
        ImageStreamSettings GetImageStreamSettings(string login, string authToken);

        /// <summary>
        /// Null when the account has no policy.
        /// </summary>
        [OperationContract]
        AccountBackupPolicyInfo GetBackupPolicy(string login, string authToken);

        [OperationContract]
        BareMetalSettings GetBareMetalSettings(string login, string authToken);
    }
}
