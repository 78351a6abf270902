// Namespaces of the Common library that files import (SCWebService.UpdatesAndLicensing.cs) but use nothing from.
namespace SC.Common.Configuration
{
}

namespace SC.Common.Configuration.SettingsHelper
{
}
