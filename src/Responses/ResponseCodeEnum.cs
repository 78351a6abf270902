/*
 * Lists serializable response codes, with None as the zero value.
 */
using System;

namespace DALRITRO.Server.WindowsService.Responses
{
    [Serializable]
    public enum ResponseCodeEnum
    {
        None = 0,
        LicenseKeyIsInvalid = 1,
        KeystoneIsUnreachable = 2
    }
}
