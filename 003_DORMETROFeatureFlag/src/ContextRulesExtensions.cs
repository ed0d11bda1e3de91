/*
 * Maps each ContextRules value to the attribute name used as a key in the context builder's rule
 * dictionary and in the built LaunchDarkly context. FeatureFlagContextBuilder calls it for every
 * rule it stores, reads or marks private.
 */
namespace DORMETRO.FeatureFlag
{
    internal static class ContextRulesExtensions
    {
        public static string GetRuleName(this ContextRules rule)
        {
            switch (rule)
            {
                case ContextRules.RuleTenantID:
                    return "TenantID";
                case ContextRules.RuleRegion:
                    return "Region";
                case ContextRules.RuleDataSourceKey:
                    return "DataSourceKey";
                case ContextRules.RuleApplicationName:
                    return "ApplicationName";
                case ContextRules.RuleEtlLoadType:
                    return "EtlLoadType";
                case ContextRules.RuleEmail:
                    // Unlike the other names this one is lowercase, and it must stay in step with
                    // the private-attribute list in FeatureFlagContextBuilder.
                    return "email";
                case ContextRules.RuleEtlStagingDatabseName:
                    return "EtlStagingDatabseName";
                case ContextRules.RuleMonitoringType:
                    return "MonitoringType";
                case ContextRules.RuleUsername:
                    return "Username";
                case ContextRules.RuleAssessmentId:
                    return "AssessmentId";
                default:
                    // Reached only for values outside the ten named members; for example
                    // (ContextRules)42 yields "42".
                    return rule.ToString();
            }
        }
    }
}
