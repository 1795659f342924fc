using DorbeVex.SAgent.Transfer;

#region holder, CloudPackageHolder

/// <summary>
/// Mutable holder so a single ICloudPackage reference can be shared and replaced later. It may hold
/// null.
/// </summary>
internal sealed class CloudPackageHolder
{
	#region Constructors (1) 

	public CloudPackageHolder()
	{
	}

	#endregion

	#region Methods (2) 

    public ICloudPackage GetPackage()
    {
        return package;
    }

    public void SetPackage(ICloudPackage value)
    {
        package = value;
    }

	#endregion

    private ICloudPackage package;
}

#endregion
