/*
 * Tests the feature flag layer in offline mode, where values come from environment variables, and
 * in online mode, where a flag client answers. SharedFlagState defines the collection that
 * serialises all tests touching the static flag state, and Reset returns that state to a clean
 * start. FeatureFlagTests swaps environment access for a per-instance dictionary, so offline flags
 * read QMFLAG_ keys from it. Online tests install a RecordingClient that answers from its own
 * table and records each flag lookup, its context and default value. InitOnline must give
 * FeatureFlagTask its client before FeatureFlagManagerBase.Init receives the context provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DORMETRO.FeatureFlag;
using LaunchDarkly.Sdk;
using LaunchDarkly.Sdk.Server.Interfaces;
using Xunit;

namespace DORMETRO.Tests
{
    /// <summary>
    /// The tests that touch the FeatureFlag part's static state (the shared client, the flag task,
    /// the environment accessor and ShareFFM's cached PaasEnabled) run one after another.
    /// </summary>
    [CollectionDefinition(Name)]
    public class SharedFlagState
    {
        /// <summary>
        /// Collection attributes refer to this string, so it must stay identical in every class
        /// that shares the state.
        /// </summary>
        public const string Name = "Shared flag state";

        public static void Reset()
        {
            // Shutdown comes first so no running flag task is left behind. Then the client is
            // cleared, real environment access is restored and PaasEnabled is set back to false.
            FeatureFlagManagerBase.Shutdown();
            FeatureFlagTask.Initialize((ILdClient)null);
            OfflineEnvironmentVariableFlagsProvider.OverrideEnvironmentVariablesAccessForTesting(key => Environment.GetEnvironmentVariable(key));
            ShareFFM.SetPaasEnabled(false);
        }
    }

    [Collection(SharedFlagState.Name)]
    public class FeatureFlagTests : IDisposable
    {
        /// <summary>
        /// The fake environment for one test, filled in as the test runs.
        /// </summary>
        private readonly Dictionary<string, string> _environment = new Dictionary<string, string>();

        public FeatureFlagTests()
        {
            SharedFlagState.Reset();
            // A missing key gives null, as Environment.GetEnvironmentVariable does.
            OfflineEnvironmentVariableFlagsProvider.OverrideEnvironmentVariablesAccessForTesting(key => _environment.TryGetValue(key, out var value) ? value : null);
        }

        /// <summary>
        /// Restores real environment access and clears the client, so later tests in the collection
        /// start clean.
        /// </summary>
        public void Dispose() => SharedFlagState.Reset();

        private class Provider : IFeatureFlagContextProvider
        {
            public FeatureFlagContextBuilder GetContextBuilder() => GetContextBuilder(builder => { });

            public FeatureFlagContextBuilder GetContextBuilder(Action<FeatureFlagContextBuilder> configure) =>
                new FeatureFlagContextBuilder(builder =>
                {
                    // The provider's user and tenant are set before the caller's action runs, so a
                    // lookup's context carries both.
                    builder.WithUniqueID("user-1").WithTenant("tenant-1");
                    configure(builder);
                });
        }

        private class Flags : FeatureFlagManagerBase
        {
            /// <summary>
            /// Exposes the base class's flag helpers so tests can call them with any flag name.
            /// </summary>
            public static int Int(string feature, int defaultValue) => GetFlagIntVariation(feature, defaultValue);

            public static string Json(string feature, string defaultValue) => GetFlagJsonVariation(feature, defaultValue);
        }

        /// <summary>
        /// A flag client that answers from its own table and records what it is asked.
        /// </summary>
        private class RecordingClient : ILdClient, IFlagTracker
        {
            public readonly Dictionary<string, object> Answers = new Dictionary<string, object>();
            public readonly List<(string Key, Context Context, object Default)> Asked = new List<(string, Context, object)>();
            public readonly List<(string Name, Context Context)> Tracked = new List<(string, Context)>();

            public bool Initialized => true;
            /// <summary>
            /// The client serves as its own flag tracker, so Raise fires the handlers the flag task
            /// registered through FlagTracker.
            /// </summary>
            public IFlagTracker FlagTracker => this;
            public event EventHandler<FlagChangeEvent> FlagChanged;
            public bool IsOffline() => false;
            public void Raise(string key) => FlagChanged?.Invoke(this, new FlagChangeEvent(key));

            private T Answer<T>(string key, Context context, T defaultValue)
            {
                Asked.Add((key, context, defaultValue));
                // Every call is recorded with its default value. The stored answer is cast without
                // a check, so it must be exactly the type requested, such as a boxed int for
                // IntVariation or an LdValue for JSON.
                return Answers.TryGetValue(key, out var answer) ? (T)answer : defaultValue;
            }

            public bool BoolVariation(string key, Context context, bool defaultValue = false) => Answer(key, context, defaultValue);
            public string StringVariation(string key, Context context, string defaultValue) => Answer(key, context, defaultValue);
            public int IntVariation(string key, Context context, int defaultValue = 0) => Answer(key, context, defaultValue);
            public LdValue JsonVariation(string key, Context context, LdValue defaultValue) => Answer(key, context, defaultValue);
            public void Track(string eventName, Context context) => Tracked.Add((eventName, context));
            public void Dispose() { }
        }

        private static RecordingClient InitOnline()
        {
            var client = new RecordingClient();
            FeatureFlagTask.Initialize(client);
            FeatureFlagManagerBase.Init(new Provider());
            return client;
        }

        [Fact]
        public void OfflineFlagsComeFromQmFlagVariablesUntilShutdown()
        {
            // Init without a client leaves the flags offline, reading from the fake environment.
            FeatureFlagManagerBase.Init(new Provider());
            Assert.False(ShareFFM.TitleCharacterLimit);
            // With no variables set, the built-in defaults apply: false and "Warning".
            Assert.Equal("Warning", ShareFFM.ConfigLogLevel());

            _environment["QMFLAG_FEATURE-TITLECHARACTERLIMITS"] = "true";
            _environment["QMFLAG_CONFIG-LOGLEVEL"] = "Debug";
            // The flag name "Number" is read from QMFLAG_NUMBER, so it is upper-cased after the
            // prefix.
            _environment["QMFLAG_NUMBER"] = "12";
            _environment["QMFLAG_DOCUMENT"] = "{\"a\":1}";
            // These values were set after Init and are still seen, so each offline lookup reads
            // the environment again.
            Assert.True(ShareFFM.TitleCharacterLimit);
            Assert.Equal("Debug", ShareFFM.ConfigLogLevel());
            Assert.Equal(12, Flags.Int("Number", 5));
            Assert.Equal("{\"a\":1}", Flags.Json("Document", null));

            // After Shutdown only the defaults come back, even though the variables are still set.
            FeatureFlagManagerBase.Shutdown();
            Assert.False(ShareFFM.TitleCharacterLimit);
            Assert.Equal("Warning", ShareFFM.ConfigLogLevel());
            Assert.Equal(5, Flags.Int("Number", 5));
            Assert.Null(Flags.Json("Document", null));
        }

        [Fact]
        public void UnparsableOrEmptyOfflineValuesGiveTheDefault()
        {
            FeatureFlagManagerBase.Init(new Provider());
            // Only a value that parses as a boolean counts, so "yes" gives false.
            _environment["QMFLAG_FEATURE-TITLECHARACTERLIMITS"] = "yes";
            _environment["QMFLAG_NUMBER"] = "twelve";
            _environment["QMFLAG_DOCUMENT"] = " { } ";
            Assert.False(ShareFFM.TitleCharacterLimit);
            Assert.Equal(5, Flags.Int("Number", 5));
            // A JSON object with no members gives null rather than the default, while a missing
            // variable gives the default.
            Assert.Null(Flags.Json("Document", "{\"b\":2}"));
            Assert.Equal("{\"b\":2}", Flags.Json("Missing", "{\"b\":2}"));
        }

        [Fact]
        public void OnlineLookupsSendTheProvidersAndTheActionsRules()
        {
            var client = InitOnline();
            client.Answers["flag"] = "on";
            var task = FeatureFlagManagerBase._flagTask;

            // The action adds an email and a null application name on top of the provider's user
            // and tenant.
            Assert.Equal("on", task.GetFlagStringVariation("flag", builder => builder.WithEmail("a@b.c").WithApplicationName(null), "off"));
            var context = client.Asked.Last(asked => asked.Key == "flag").Context;
            Assert.Equal("user-1", context.Key);
            Assert.Equal("user", context.Kind.Name);
            Assert.Equal("tenant-1", context.Attributes["TenantID"]);
            Assert.Equal("a@b.c", context.Attributes["email"]);
            // A null rule value is left out of the context rather than stored as null.
            Assert.False(context.Attributes.ContainsKey("ApplicationName"));
            // Email and Username are marked private in every context, even when Username was never
            // set.
            Assert.Contains("email", context.PrivateAttributes);
            Assert.Contains("Username", context.PrivateAttributes);

            // No answer is stored for "other", so the default true comes back and the context
            // carries DataSourceKey 7.
            Assert.True(task.IsEnabled("other", builder => builder.WithDataSourceKey(7), true));
            Assert.Equal(7, client.Asked.Last().Context.Attributes["DataSourceKey"]);
            // A null action is accepted, and the context then holds only the provider's rules.
            Assert.Equal(3, task.GetFlagIntVariation("count", null, 3));

            Assert.Equal("tenant-1", task.GetCurrentContextRuleValue(ContextRules.RuleTenantID));
            ((FeatureFlagTask)task).Track("clicked");
            Assert.Equal("clicked", client.Tracked.Single().Name);
            Assert.Equal("tenant-1", client.Tracked.Single().Context.Attributes["TenantID"]);
        }

        [Fact]
        public void OnlineJsonDefaultsReachTheClientOnlyWhenTheyParseAndTheOfflineFeatureIsOn()
        {
            var client = InitOnline();
            var task = FeatureFlagManagerBase._flagTask;

            Assert.Equal("{\"a\":1}", task.GetFlagJsonVariation("json", null, "{\"a\":1}"));
            // A default that parses as JSON is passed to the client as an LdValue.
            Assert.Equal(LdValue.Parse("{\"a\":1}"), client.Asked.Last().Default);

            Assert.Equal("not json", task.GetFlagJsonVariation("json", null, "not json"));
            // A default that does not parse is sent as LdValue.Null, yet the caller still gets
            // back the original default string.
            Assert.Equal(LdValue.Null, client.Asked.Last().Default);

            // With Feature-OfflineLDClient off, even a valid JSON default is no longer sent to the
            // client and only comes back locally.
            client.Answers["Feature-OfflineLDClient"] = false;
            Assert.Equal("{\"a\":1}", task.GetFlagJsonVariation("json", null, "{\"a\":1}"));
            Assert.Equal(LdValue.Null, client.Asked.Last().Default);

            client.Answers["json"] = LdValue.Parse("\"x\"");
            // A stored JSON answer comes back as its JSON text, so the string answer keeps its
            // quotes.
            Assert.Equal("\"x\"", task.GetFlagJsonVariation("json", null, "{\"a\":1}"));
        }

        [Fact]
        public void ContainedInAStringFlagTrimsAndIgnoresCase()
        {
            FeatureFlagManagerBase.Init(new Provider());
            var task = FeatureFlagManagerBase._flagTask;
            _environment["QMFLAG_LIST"] = "a, B ,c";
            // Items are split on commas, and both the items and the searched value are trimmed and
            // compared without case.
            Assert.True(task.IsContainedInFlagStringVariation("List", " b "));
            Assert.False(task.IsContainedInFlagStringVariation("List", "d"));
            // A flag with no value contains nothing.
            Assert.False(task.IsContainedInFlagStringVariation("Missing", "a"));

            var client = InitOnline();
            client.Answers["List"] = "x;Y";
            // Online answers are split on the given divider ';' instead of the default comma.
            Assert.True(FeatureFlagManagerBase._flagTask.IsContainedInFlagStringVariation("List", "y", defaultDividerChar: ';'));
        }

        [Fact]
        public void ChangeCallbacksFireForTheirOwnKeyWithTheValueReadBack()
        {
            var client = InitOnline();
            var task = FeatureFlagManagerBase._flagTask;
            client.Answers["Feature-OfflineLDClient"] = false;
            client.Answers["b"] = true;
            client.Answers["i"] = 4;
            client.Answers["s"] = "text";
            client.Answers["j"] = LdValue.Parse("\"v\"");
            var seen = new List<object>();
            // Each registration reads its flag again from the client when the change event
            // arrives.
            task.RegisterForFlagBooleanUpdates("b", false, value => seen.Add(value));
            task.RegisterForFlagIntUpdates("i", value => seen.Add(value));
            task.RegisterForFlagStringUpdates("s", value => seen.Add(value));
            task.RegisterForFlagJsonUpdates("j", value => seen.Add(value));

            client.Raise("unrelated");
            // An event for a key nobody registered for calls no handler.
            Assert.Empty(seen);
            client.Raise("b");
            client.Raise("i");
            client.Raise("s");
            client.Raise("j");
            // Handlers run in the order the events were raised, each with its flag's current
            // value. The JSON flag arrives as text.
            Assert.Equal(new object[] { true, 4, "text", "\"v\"" }, seen);
        }

        [Fact]
        public void ContextBuilderRules()
        {
            // QM_LDRegion gives a new builder its region when the builder is constructed.
            Environment.SetEnvironmentVariable("QM_LDRegion", "eu");
            try
            {
                var builder = new FeatureFlagContextBuilder();
                Assert.Equal("eu", builder.GetRuleValue(ContextRules.RuleRegion));
                builder.WithRegion("us").WithRegion("ap");
                // A later WithRegion replaces an earlier one, and the rule can also be read by its
                // name string.
                Assert.Equal("ap", builder.GetRuleValue("Region"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("QM_LDRegion", null);
            }

            var tenant = new FeatureFlagContextBuilder().WithTenant("t");
            // Setting the tenant a second time throws ArgumentException, even with the same value.
            Assert.Throws<ArgumentException>(() => tenant.WithTenant("t"));
            Assert.Null(tenant.GetRuleValue(ContextRules.RuleAssessmentId));
            // With QM_LDRegion cleared, a built context has no Region attribute.
            Assert.False(new FeatureFlagContextBuilder().Build().Attributes.ContainsKey("Region"));

            var names = Enum.GetValues(typeof(ContextRules)).Cast<ContextRules>().Select(rule => rule.GetRuleName());
            // Rule names follow the enum's declaration order and keep their exact spelling and
            // case.
            Assert.Equal(new[] { "TenantID", "Region", "DataSourceKey", "ApplicationName", "EtlLoadType", "email", "EtlStagingDatabseName", "MonitoringType", "Username", "AssessmentId" }, names);
        }

        [Fact]
        public void PaasEnabledIsReadFromTheEnvironmentOnceAndCanBeSet()
        {
            // PaasEnabled caches its value in this private static field. Setting it to null forces
            // the next read to consult the environment again.
            var cache = typeof(ShareFFM).GetField("_paasEnabled", BindingFlags.NonPublic | BindingFlags.Static);
            // Only "true" turns the flag on, and invalid or missing values give false. The last
            // case sets the variable to null, which removes it, so nothing leaks into later tests.
            foreach (var (raw, expected) in new[] { ("true", true), ("maybe", false), (null, false) })
            {
                Environment.SetEnvironmentVariable("QM_ODCloudEnabled", raw);
                cache.SetValue(null, null);
                Assert.Equal(expected, ShareFFM.PaasEnabled);
            }

            // SetPaasEnabled overrides the cached value without looking at the environment.
            ShareFFM.SetPaasEnabled(true);
            Assert.True(ShareFFM.PaasEnabled);
        }
    }
}
