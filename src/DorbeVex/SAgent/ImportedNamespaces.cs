// Namespaces that first-commit files import although nothing they use lives there.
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
