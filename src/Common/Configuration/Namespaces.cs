// Namespaces of the Common library that files import (SCWebService.6.cs) but use nothing from.
namespace SC.Common.Configuration
{
}

namespace SC.Common.Configuration.SettingsHelper
{
}
