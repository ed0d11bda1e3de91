/*
 * Reads flag values from environment variables so flags still resolve while the LaunchDarkly
 * client is offline. Each typed getter looks up the variable for the flag name and falls back to
 * the caller's default when it is missing, empty or does not parse. The lookup function is a
 * static field that can be swapped for the whole process.
 */
using System;

namespace DORMETRO.FeatureFlag
{
    public class OfflineEnvironmentVariableFlagsProvider
    {
        internal static void OverrideEnvironmentVariablesAccessForTesting(Func<string, string> accessor)
        {
            GetSystemEnvironmentVariableValue = accessor;
        }

        internal static bool TryGetBoolFlagValue(string featureName, bool defaultValue)
        {
            // bool.TryParse accepts only true or false in any letter case, so "1" or "yes" yields
            // defaultValue.
            var result = bool.TryParse(GetEnvironmentVariableValue(featureName), out var envVariableValue);
            return result ? envVariableValue : defaultValue;
        }

        internal static int TryGetIntFlagValue(string featureName, int defaultValue)
        {
            // "42" yields 42, while "4.2" or an out-of-range number yields defaultValue.
            var result = int.TryParse(GetEnvironmentVariableValue(featureName), out var envVariableValue);
            return result ? envVariableValue : defaultValue;
        }

        internal static string TryGetJsonFlagValue(string featureName, string defaultValue)
        {
            var result = GetEnvironmentVariableValue(featureName);
            // The text is returned without checking that it is valid JSON.
            return string.IsNullOrEmpty(result) ? defaultValue : result;
        }

        internal static string TryGetStringFlagValue(string featureName, string defaultValue)
        {
            var result = GetEnvironmentVariableValue(featureName);
            return string.IsNullOrEmpty(result) ? defaultValue : result;
        }

        private static string GetEnvironmentVariableValue(string featureName)
        {
            try
            {
                // For example, flag Feature-X is read from QMFLAG_FEATURE-X. An exception from the
                // accessor yields null and so the caller's default.
                var key = ("QMFlag_" + featureName).ToUpperInvariant();
                return GetSystemEnvironmentVariableValue.Invoke(key);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks the machine-level variable first, then the process one.
        /// </summary>
        private static Func<string, string> GetSystemEnvironmentVariableValue = key =>
            Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.Machine) ??
            Environment.GetEnvironmentVariable(key);
    }
}
