// Namespaces that first-commit files import but take nothing from: declared here so that their usings resolve.
namespace DALRITRO.Server.WindowsService.Properties { }
namespace DALRITRO.Server.WindowsService.Resources { }
namespace DALRITRO.Server.Business.Software.Patch { }
namespace DALRITRO.Server.Business.GroupPolicy { }
namespace DALRITRO.Server.Business.EventUtility.Reporting { }
namespace DALRITRO.Server.DataAccess.WebServices { }
namespace DALRITRO.Server.AdContainer { }
