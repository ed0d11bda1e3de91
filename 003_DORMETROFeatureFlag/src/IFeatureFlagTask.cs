/*
 * Declares the flag operations that FeatureFlagManagerBase delegates to and FeatureFlagTask
 * implements. These cover boolean, string, int and JSON evaluation with an optional action that
 * adjusts the context, a membership test on delimited string flags, and change subscriptions for
 * each flag type. They also cover reading a rule from the current context and shutting down the
 * client.
 */
using System;

namespace DORMETRO.FeatureFlag
{
    public interface IFeatureFlagTask
    {
        bool IsEnabled(string featureName, bool defaultValue);
        bool IsEnabled(string featureName, Action<FeatureFlagContextBuilder> action, bool defaultValue);
        string GetFlagStringVariation(string featureName, Action<FeatureFlagContextBuilder>? action = null, string defaultValue = null);
        int GetFlagIntVariation(string featureName, Action<FeatureFlagContextBuilder>? action = null, int defaultValue = 0);
        string GetFlagJsonVariation(string featureName, Action<FeatureFlagContextBuilder>? action = null, string defaultValue = null);
        bool IsContainedInFlagStringVariation(string featureName, string variantContent, Action<FeatureFlagContextBuilder>? action = null, char defaultDividerChar = ',', string defaultValue = null);
        void ShutdownClient();
        void RegisterForFlagJsonUpdates(string featureFlagName, Action<string> actionToInvokeOnUpdate);
        void RegisterForFlagIntUpdates(string featureFlagName, Action<int> actionToInvokeOnUpdate);
        /// <summary>
        /// currentValue is the default used each time the changed flag is re-evaluated.
        /// </summary>
        void RegisterForFlagBooleanUpdates(string featureFlagName, bool currentValue, Action<bool> actionToInvokeOnUpdate);
        void RegisterForFlagStringUpdates(string featureFlagName, Action<string> actionToInvokeOnUpdate);
        string GetCurrentContextRuleValue(ContextRules rule);
 
    }
}
