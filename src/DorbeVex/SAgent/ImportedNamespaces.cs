// Namespaces that some files import although nothing they use lives there.
namespace Common
{
}

namespace SOS.SharedEverywhere.Localization
{
}

namespace SOS.Client.Core.DB.Entities
{
}

namespace DorbeVex.Common.Localization
{
}

namespace DorbeVex.Common.Migrations
{
}

namespace SOS.Operations.EventBusExtensions
{
}

namespace DorbeVex.Client.Library.Core.Extensions
{
}

namespace DorbeVex.Client.Library.Model
{
}

namespace SOS.Client.DebugLogging
{
}

namespace Common.DataTypes
{
}

namespace DorbeVex.Common.Scheduler
{
}

namespace DorbeVex.Client.Library.Common
{
}

namespace DorbeVex.SAgent.SDK.WcfExportWriters
{
}

namespace SOS.Common.Logging
{
}

namespace SOS.Common.DataContracts
{
}

namespace SOS.Common.Helpers
{
}

namespace SOS.Client.Core.Recovery
{
}

namespace SOS.Client.Core.DataContracts.Update
{
}

namespace DorbeVex.Client.Library.Core.AccountPlanService
{
}

namespace SOS.Client.Core.Domain.Exceptions
{
}

namespace SOS.Client.Core.Domain.Utils
{
}

namespace DorbeVex.SAgent.GlobalEvents
{
}

namespace DorbeVex.SAgent.GlobalEvents.Items
{
}

namespace SOS.Contracts.Exceptions
{
}

namespace DorbeVex.Common.Settings
{
}
