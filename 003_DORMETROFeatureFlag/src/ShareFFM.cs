/*
 * Defines the context rule names and ShareFFM, whose static properties evaluate specific flags
 * through FeatureFlagManagerBase or read the environment. Flag properties are evaluated on every
 * access, whereas PaasEnabled is read once and cached.
 */
using System;

namespace DORMETRO.FeatureFlag
{
    public enum ContextRules
    {
        RuleTenantID,
        RuleRegion,
        RuleDataSourceKey,
        RuleApplicationName,
        RuleEtlLoadType,
        RuleEmail,
        RuleEtlStagingDatabseName,
        RuleMonitoringType,
        RuleUsername,
        RuleAssessmentId
    }

    public class ShareFFM : FeatureFlagManagerBase
    {
        public static string ConfigLogLevel() => GetFlagStringVariation("Config-LogLevel", "Warning");
        /// <summary>
        /// Constant; no flag is evaluated.
        /// </summary>
        public static bool FixLobbyErrorTurkish => true;
        public static bool TitleCharacterLimit => FeatureIsEnabled("Feature-TItleCharacterLimits");
        /// <summary>
        /// Defaults to true, so before Init, or when the flag has no value, offline clients use
        /// environment variables.
        /// </summary>
        public static bool OfflineClientFeatureEnabled => FeatureIsEnabled("Feature-OfflineLDClient", true);

        private static bool? _paasEnabled;

        public static bool PaasEnabled
        {
            get
            {
                if (_paasEnabled == null)
                {
                    // Read on first access only; later changes to QM_ODCloudEnabled are not seen
                    // unless SetPaasEnabled replaces the cached value.
                    _paasEnabled = ReadPaasEnabledFromEnvironment();
                }
                return _paasEnabled.Value;
            }
        }

        private static bool ReadPaasEnabledFromEnvironment()
        {
            const string envKey = "QM_ODCloudEnabled";
            var raw = Environment.GetEnvironmentVariable(envKey, EnvironmentVariableTarget.Machine) ??
                      Environment.GetEnvironmentVariable(envKey);
            // A missing or unparsable value gives false.
            return bool.TryParse(raw, out var value) && value;
        }

        internal static void SetPaasEnabled(bool value) => _paasEnabled = value;
    }

}
