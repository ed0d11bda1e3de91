/*
 * Supplies the FeatureFlagContextBuilder that FeatureFlagTask starts each evaluation from,
 * optionally configured by a caller action.
 */
using System;

namespace DORMETRO.FeatureFlag
{
    public interface IFeatureFlagContextProvider
    {
        FeatureFlagContextBuilder GetContextBuilder();
        FeatureFlagContextBuilder GetContextBuilder(Action<FeatureFlagContextBuilder> featurleFlagContextBuilderConfigurationAction);
    }
}
