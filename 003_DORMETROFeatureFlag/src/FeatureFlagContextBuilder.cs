/*
 * Collects per-evaluation attributes in a name-to-value dictionary and turns them into a
 * LaunchDarkly user context. Both constructors seed the Region attribute from the environment. The
 * parameterless one also creates a random key, while the other leaves the key to its setup action.
 * Callers chain the With methods, which write into the dictionary. FeatureFlagTask later calls
 * Build, which copies every non-null entry onto a context whose Username and email attributes are
 * marked private.
 */
using System;
using System.Collections.Generic;
using LaunchDarkly.Sdk;

namespace DORMETRO.FeatureFlag
{
    public class FeatureFlagContextBuilder
    {
        /// <summary>
        /// Context key passed to Context.Builder; it is set only through WithUniqueID.
        /// </summary>
        private string _contextKey; 
        private Dictionary<string, object> _rules;
        /// <summary>
        /// Attribute names hidden as private in the built context, taken from GetRuleName so they
        /// match the dictionary keys.
        /// </summary>
        private readonly string[] _privateProperties = { ContextRules.RuleUsername.GetRuleName(), ContextRules.RuleEmail.GetRuleName() };

        /// <summary>
        /// Sets no context key itself, so the key stays unset unless setupAction calls
        /// WithUniqueID. Region is read before setupAction runs, so a WithRegion call inside
        /// setupAction overrides it.
        /// </summary>
        public FeatureFlagContextBuilder(Action<FeatureFlagContextBuilder> setupAction)
        {
            _rules = new Dictionary<string, object>();
            SetRegion();

            setupAction.Invoke(this);
        }

        public string GetRuleValue(string ruleName)
        {
            // Returns null for a name never added. Stored values come back as text, so a data
            // source key of 7 reads as "7".
            if (_rules.ContainsKey(ruleName))
            {
                return _rules[ruleName].ToString();
            }

            return null;
        }

        public string GetRuleValue(ContextRules rule)
        {
            return GetRuleValue(rule.GetRuleName());
        }

        public FeatureFlagContextBuilder()
        {
            _rules = new Dictionary<string, object>();
            WithUniqueID();
            SetRegion();
        }

        void SetRegion()
        {
            try
            {
                // The machine-level variable wins over the process one. If neither exists, region
                // is null, which is stored and later skipped by Build. Any exception while reading
                // is swallowed and leaves Region unset.
                var region = Environment.GetEnvironmentVariable("QM_LDRegion", EnvironmentVariableTarget.Machine) ??
                             Environment.GetEnvironmentVariable("QM_LDRegion");

                WithRegion(region);
            }
            catch { }
        }

        public FeatureFlagContextBuilder WithTenant(string tenantID)
        {
            // Uses Dictionary.Add, so calling WithTenant twice on one builder throws
            // ArgumentException; only WithRegion replaces an existing value.
            _rules.Add(ContextRules.RuleTenantID.GetRuleName(), tenantID);
            return this;
        }

        public FeatureFlagContextBuilder WithRegion(string region)
        {
            var ruleName = ContextRules.RuleRegion.GetRuleName();
            if (_rules.ContainsKey(ruleName))
            {
                _rules[ruleName] = region;
            }
            else
            {
                _rules.Add(ruleName, region);
            }

            return this;
        }

        public FeatureFlagContextBuilder WithDataSourceKey(int dataSourceKey)
        {
            // Stored as an int so Build sets it as a numeric attribute rather than as text.
            _rules.Add(ContextRules.RuleDataSourceKey.GetRuleName(), dataSourceKey);
            return this;
        }

        public FeatureFlagContextBuilder WithApplicationName(string applicationName)
        {
            _rules.Add(ContextRules.RuleApplicationName.GetRuleName(), applicationName);
            return this;
        }

        public FeatureFlagContextBuilder WithEtlLoadType(string type)
        {
            _rules.Add(ContextRules.RuleEtlLoadType.GetRuleName(), type);
            return this;
        }

        public FeatureFlagContextBuilder WithEmail(string email)
        {
            _rules.Add(ContextRules.RuleEmail.GetRuleName(), email);
            return this;
        }

        public FeatureFlagContextBuilder WithEtlStagingDatabseName(string name)
        {
            _rules.Add(ContextRules.RuleEtlStagingDatabseName.GetRuleName(), name);
            return this;
        }

        public FeatureFlagContextBuilder WithMonitoringType(string monitoringType)
        {
            _rules.Add(ContextRules.RuleMonitoringType.GetRuleName(), monitoringType);
            return this;
        }

        public FeatureFlagContextBuilder WithUserName(string userName)
        {
            _rules.Add(ContextRules.RuleUsername.GetRuleName(), userName);
            return this;
        }

        public FeatureFlagContextBuilder WithAssessmentId(string assessmentId)
        {
            _rules.Add(ContextRules.RuleAssessmentId.GetRuleName(), assessmentId);
            return this;
        }

        public FeatureFlagContextBuilder WithUniqueID(string? customUniqueId = null)
        {
            // Without a custom id, the key is a fresh GUID with its dashes removed, which is 32
            // hex characters.
            _contextKey = customUniqueId ?? Guid.NewGuid().ToString().Replace("-", "");
            return this;
        }

        internal Context Build()
        {
            // Every built context has kind "user".
            var ctx = Context
                .Builder(_contextKey)
                .Kind(ContextKind.Of("user"))
                .Private(_privateProperties);

            foreach (var key in _rules.Keys)
            {
                var o = _rules[key];
                // Null values, such as an unset region, are left off the context.
                if (o == null) continue;
                switch (o)
                {
                    case int:
                        ctx.Set(key, (int)_rules[key]);
                        break;
                    case bool:
                        ctx.Set(key, (bool)_rules[key]);
                        break;
                    case float:
                        // A float is widened to double before it is set; for example, 1.5f is set
                        // as 1.5.
                        ctx.Set(key, (double)(float)_rules[key]);
                        break;
                    default:
                        // Strings and any other type are set through ToString.
                        ctx.Set(key, _rules[key].ToString());
                        break;
                }
            }

            return ctx.Build();
        }
    }
}
