/*
 * Defines bit flags for kinds of refresh data that can be combined, for example RefreshClient |
 * RefreshPolicy gives 0x0003.
 */
using System;

namespace DALRITRO.Server.WindowsService
{
    [Flags()]
    public enum NotifyDataTypeEnum
    {
        None = 0x0000,
        RefreshClient = 0x0001,
        RefreshPolicy = 0x0002,
        RefreshAdmin = 0x0004,
        NewClientPackageAvailable = 0x0008,
        RefreshClientPackage = 0x0010,
        RefreshLicense = 0x0020
    }
}
