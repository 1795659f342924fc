using SOS.Client.Core.DB.Repositories.Protect.Items;

namespace SOS.Client.Core.DB.Repositories.Protect
{
    /// <summary>
    /// What the protect database holds of a protected file that a retention policy looks at: the
    /// path it was protected under.
    /// </summary>
    public class RetentionPolicyFingerprintData : ProtectRecordBase
    {
    }
}
