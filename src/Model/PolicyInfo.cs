using System;
using System.Collections.Generic;

namespace DALRITRO.Server.Model
{
    /// <summary>
    /// A policy as the policy cache holds it.
    /// </summary>
    public class PolicyInfo
    {
        /// <summary>The policy's settings.</summary>
        public PolicyContentInfo PolicyContent { get; set; }

        /// <summary>Whether it is the default policy.</summary>
        public bool IsDefault { get; set; }

        /// <summary>Which clients it is deployed to.</summary>
        public PolicyDeploymentInfo Deployment { get; set; }
    }

    /// <summary>
    /// The settings of a policy, as agents and the console receive them.
    /// </summary>
    public class PolicyContentInfo
    {
        /// <summary>Policy ID.</summary>
        public Guid x_ID { get; set; }

        /// <summary>Version, raised on every change.</summary>
        public int x_Version { get; set; }

        /// <summary>Who changed the policy last.</summary>
        public string x_LastModificationPerson { get; set; }

        /// <summary>Policy name.</summary>
        public string Name { get; set; }

        /// <summary>Whether the policy is in use.</summary>
        public bool IsEnabled { get; set; }

        /// <summary>Priority among policies.</summary>
        public int Priority { get; set; }

        /// <summary>SOLSALIX objects to ignore.</summary>
        public PolicyIgnoreList IgnoreList { get; set; }

        /// <summary>MBAE exclusions.</summary>
        public MBAEExclusionList ExclusionList { get; set; }

        /// <summary>SOLSALIX protection.</summary>
        public ProtectionSetting Protection { get; set; }

        /// <summary>MBAE settings.</summary>
        public MBAESetting MBAESetting { get; set; }

        /// <summary>MELRETRO settings.</summary>
        public MELRETROSetting MELRETROSetting { get; set; }

        /// <summary>How often the agent calls the server.</summary>
        public UpdaterSetting Updater { get; set; }

        /// <summary>Where the agent takes signatures from.</summary>
        public SignatureUpdaterSetting SignatureUpdater { get; set; }
    }

    /// <summary>
    /// The SOLSALIX ignore list of a policy.
    /// </summary>
    public class PolicyIgnoreList
    {
        /// <summary>Entries as text.</summary>
        public string PlainText { get; set; }

        /// <summary>The same entries encrypted for the agent.</summary>
        public byte[] EncryptedText { get; set; }
    }

    /// <summary>
    /// The MBAE exclusion list of a policy.
    /// </summary>
    public class MBAEExclusionList
    {
        /// <summary>Entries as text.</summary>
        public string PlainText { get; set; }
    }

    /// <summary>
    /// The MELRETRO exclusion list of a policy.
    /// </summary>
    public class MELRETROExclusionList
    {
        /// <summary>Entries as text.</summary>
        public string PlainText { get; set; }

        /// <summary>The same entries encrypted for the agent.</summary>
        public byte[] EncryptedText { get; set; }
    }

    /// <summary>
    /// SOLSALIX protection settings of a policy.
    /// </summary>
    public class ProtectionSetting
    {
        /// <summary>Protection on.</summary>
        public bool IsEnabledProtection { get; set; }
    }

    /// <summary>
    /// MBAE settings of a policy.
    /// </summary>
    public class MBAESetting
    {
        /// <summary>Protection on.</summary>
        public bool IsEnableProtection { get; set; }

        /// <summary>Protection techniques.</summary>
        public MBAETechniques Techniques { get; set; }
    }

    /// <summary>
    /// The list of MBAE techniques.
    /// </summary>
    public class MBAETechniques
    {
        /// <summary>The techniques.</summary>
        public List<MBAETechnique> Techniques { get; set; }
    }

    /// <summary>
    /// One MBAE technique and the applications it applies to.
    /// </summary>
    public class MBAETechnique
    {
        /// <summary>The technique.</summary>
        public MbaeTechnique Technique { get; set; }

        /// <summary>An advanced technique's number, moved out of Technique; 0 for none.</summary>
        public int AdvancedTechnique { get; set; }

        /// <summary>Applies to browsers.</summary>
        public bool Browser { get; set; }

        /// <summary>Applies to Chrome.</summary>
        public bool ChromeBrowser { get; set; }

        /// <summary>Applies to media players.</summary>
        public bool MediaPlayer { get; set; }

        /// <summary>Applies to Office.</summary>
        public bool Office { get; set; }

        /// <summary>Applies to other applications.</summary>
        public bool Other { get; set; }

        /// <summary>Applies to PDF readers.</summary>
        public bool PdfReader { get; set; }

        /// <summary>
        /// Every technique other than DontCheck is an advanced one.
        /// </summary>
        public static bool IsAdvancedTechnique(MbaeTechnique technique)
        {
            return technique != MbaeTechnique.DontCheck;
        }
    }

    /// <summary>
    /// MELRETRO settings of a policy.
    /// </summary>
    public class MELRETROSetting
    {
        /// <summary>MELRETRO on.</summary>
        public bool IsEnabled { get; set; }

        /// <summary>Exclusions.</summary>
        public MELRETROExclusionList ExclusionList { get; set; }
    }

    /// <summary>
    /// How often the agent calls the server.
    /// </summary>
    public class UpdaterSetting
    {
        /// <summary>The server sets the interval from the number of online clients.</summary>
        public bool IsAutoCheck { get; set; }

        /// <summary>Interval in minutes.</summary>
        public int CheckInterval { get; set; }
    }

    /// <summary>
    /// Where the agent takes its signatures from.
    /// </summary>
    public class SignatureUpdaterSetting
    {
        /// <summary>From this server (otherwise from the internet).</summary>
        public bool IsFromMEEServer { get; set; }
    }

    /// <summary>
    /// Which clients a policy is deployed to.
    /// </summary>
    public class PolicyDeploymentInfo
    {
        /// <summary>Every client.</summary>
        public bool IsAllClients { get; set; }
    }
}
