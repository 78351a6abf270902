/*
 * Builds a notification for signature update failures. The constructor creates a
 * SignatureOutdatedSender from the last signature check time. It then initializes that sender with
 * the signature failure alert type, the signature update category, no admin event, the engine's
 * host, domain and IP, and this item's description. Finally it marks the item for sending only if
 * the sender reports itself enabled under the engine's notification setting.
 * GetSignatureOutdatedDays reads the outdated threshold from the parameters of that same alert
 * type.
 */
using System;
using SC.Common;
using DALRITRO.Server.Model;
using System.Web.Services;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;
using SC.Common.SCHelper;

namespace DALRITRO.Server.WindowsService.Notification_
{
    class SignatureOutdatedItem : NotificationItem
    {
        public SignatureOutdatedItem(
            NotificationEngine engine, DateTime lastCheckSignatureTime
        ) : base(engine)
        {
            this.Sender = new SignatureOutdatedSender(lastCheckSignatureTime);
            
            this.Sender.InitNotificationSender(
                AlertTypeEnum.SOLSALIX_MELRETRO_Signature_Update_Failure,
                AdminEventCategoryEnum.SignatureUpdate, null,
                engine.ServerHost, engine.ServerDomain, engine.ServerIP,
                ToString()
            );

            // Decided once, at construction, from the engine's notification setting at that
            // moment.
            this.RequireSend = this.Sender.IsEnabled(engine.NotificationSetting);
        }

       

        public override string ToString()
        {
            return "signature outdated notification";
        }

        private int GetSignatureOutdatedDays(Notification notificationSetting)
        {
            // Kept when no alert matches, when no SignatureOutdated parameter exists, or when no
            // value parses.
            int signatureOutdatedDays = 2; //default signature outdated days          
            foreach (Alert alert in notificationSetting.AlertList)
            {
                if (alert.AlertType == (long)AlertTypeEnum.SOLSALIX_MELRETRO_Signature_Update_Failure)
                {
                    //get signatureOutdated in alert parameter
                    int parsedDays = -1;
                    // Every SignatureOutdated parameter of every matching alert is read in order,
                    // so the last one that parses wins. For example, the values "3" then "x" give
                    // 3, and "3" then "7" give 7.
                    foreach (Parameter parameter in alert.Parameters)
                    {
                        if (parameter.Name != "SignatureOutdated")
                        {
                            continue;
                        }

                        // TryParse sets parsedDays to 0 on failure, so it is assigned
                        // only on success. For example, "5" gives 5 days, while "abc" keeps the
                        // default of 2.
                        if (Int32.TryParse(parameter.Value, out parsedDays))
                        {
                            signatureOutdatedDays = parsedDays;
                        }
                        else
                        {
                            Logger.Instance.Error("Failed to parse SignatureOutdated in database, value: {0}", parameter.Value);
                        }
                    }
                }
            }

            return signatureOutdatedDays;
        }
    }
}
