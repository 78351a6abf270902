using System;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Signature update settings.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// The stored signature update settings (never null).
        /// </summary>
        public SignatureConfigInfo GetSignatureConfigInfo()
        {
            throw new NotImplementedException("#15");
        }

        /// <summary>
        /// Stores the signature update settings.
        /// </summary>
        public void ModifySignatureConfigInfo(SignatureConfigInfo signatureConfigInfo)
        {
            throw new NotImplementedException("#15");
        }

        /// <summary>
        /// Stores the signature Version, Timestamp and LastUpdateTime.
        /// </summary>
        public void ModifySignatureVersionInfo(SignatureConfigInfo signatureConfigInfo)
        {
            throw new NotImplementedException("#15");
        }
    }
}
