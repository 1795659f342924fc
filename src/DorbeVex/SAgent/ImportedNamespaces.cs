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
