/*
 * Evaluates feature flags against one LaunchDarkly client shared by every instance in the process.
 * The first constructor to run creates the client under a lock and waits up to ten seconds for it,
 * and later instances reuse it whatever SDK key they get. Each evaluation asks the context
 * provider for a builder, lets the caller's action add attributes, builds the context and queries
 * the client. When the client is offline and ShareFFM.OfflineClientFeatureEnabled is true, values
 * come from environment variables through OfflineEnvironmentVariableFlagsProvider instead.
 * ShutdownClient disposes the shared client and clears it, so the next construction makes a new
 * one.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using LaunchDarkly.Logging;
using LaunchDarkly.Sdk.Server;
using LaunchDarkly.Sdk.Server.Interfaces;
using Microsoft.Extensions.Logging;

namespace DORMETRO.FeatureFlag
{
    public class FeatureFlagTask : IFeatureFlagTask
    {
        /// <summary>
        /// Static, so construction, evaluation and shutdown on any instance all act on the same
        /// client.
        /// </summary>
        private static ILdClient _singletonLdClient = null;

        private const string LD_ENV_KEY = "QM_LDSDKKEY";

        private static object lockObject = new object();
        private readonly IFeatureFlagContextProvider _userProvider;

        public FeatureFlagTask(IFeatureFlagContextProvider userProvider, ILoggerFactory? loggerFactory = null)
        {
            // The SDK key is read from the machine-level variable first, then from the process; a
            // missing key makes the client offline.
            Initialize(
                Environment.GetEnvironmentVariable(LD_ENV_KEY, EnvironmentVariableTarget.Machine) ?? Environment.GetEnvironmentVariable(LD_ENV_KEY),
                loggerFactory);
            _userProvider = userProvider;
        }

        internal FeatureFlagTask(string sdkKey, IFeatureFlagContextProvider userProvider, ILoggerFactory? loggerFactory = null)
        {
            Initialize(sdkKey, loggerFactory);
            _userProvider = userProvider;
        }

        private static void Initialize(string sdkKey, ILoggerFactory? loggerFactory = null)
        {
            lock (lockObject)
            {
                // Only the first caller creates a client; an existing one is kept even if sdkKey
                // differs.
                if (_singletonLdClient != null) { return; }

                var sw = new Stopwatch();
                sw.Start();

                // Console logging is the fallback; a supplied logger factory replaces both the
                // adapter and the logger.
                var logAdapter = Logs.ToConsole;
                var logger = logAdapter.Logger(nameof(FeatureFlagTask) + " console logger");

                if (loggerFactory != null)
                {
                    logAdapter = loggerFactory.Adapter();
                    logger = logAdapter.Logger(nameof(FeatureFlagTask));

                    logger?.Info("LaunchDarkly client initialization with logger factory adapter in progress...");
                }

                logger?.Info("LaunchDarkly client initialization");

                // A null, empty or whitespace key switches the client to offline mode instead of
                // connecting.
                bool isOffline = string.IsNullOrWhiteSpace(sdkKey);
                var onlineType = isOffline ? "offline" : "online";

                logger?.Info($"LaunchDarkly client will be set to work {onlineType}...");

                _singletonLdClient = new LdClient(
                    Configuration
                    .Builder(sdkKey)
                    .Offline(isOffline)
                    .Logging(logAdapter)
                    .Build());

                // Polls every 500 ms for at most 10000 ms, so construction can block for about ten
                // seconds while holding the lock.
                while (!_singletonLdClient.Initialized && sw.ElapsedMilliseconds < 10000)
                {
                    Thread.Sleep(500);
                    logger?.Info("Waiting for LaunchDarkly client initialization...");
                }
                sw.Stop();

                // An uninitialized client is still kept and used; the outcome is only logged.
                if (_singletonLdClient.Initialized)
                {
                    logger?.Info("LaunchDarkly client successfully initialized");
                }
                else
                {
                    logger?.Warn("LaunchDarkly client failed to initialize within 10 seconds, feature falgs might not work!");
                }
            }
        }

        internal static void Initialize(ILdClient client)
        {
            // Replaces the shared client directly, without the lock, the startup wait or disposal
            // of the previous client.
            _singletonLdClient = client;
        }

        public void Track(string featureName)
        {
            // Uses the provider's context as returned; no caller action is applied.
            _singletonLdClient.Track(featureName, _userProvider.GetContextBuilder().Build());
        }

        public string GetCurrentContextRuleValue(ContextRules rule)
        {
            return _userProvider.GetContextBuilder().GetRuleValue(rule);
        }

        public bool IsEnabled(string featureName, bool defaultValue)
        {
            // Unlike the other evaluators, this check does not consult
            // ShareFFM.OfflineClientFeatureEnabled, which is itself evaluated through this
            // overload. An offline client therefore always reads the environment here.
            if (_singletonLdClient.IsOffline()) // offline context
            {
                return OfflineEnvironmentVariableFlagsProvider.TryGetBoolFlagValue(featureName, defaultValue); 
            }

            // online context
            return _singletonLdClient.BoolVariation(featureName, _userProvider.GetContextBuilder().Build(), defaultValue);
        }

        public bool IsEnabled(string featureName, Action<FeatureFlagContextBuilder> action, bool defaultValue)
        {
            // Both conditions must hold. An offline client with the switch off is still queried
            // through BoolVariation, and evaluating the switch is itself a flag lookup.
            if (ShareFFM.OfflineClientFeatureEnabled && _singletonLdClient.IsOffline()) // offline context
            {
                return OfflineEnvironmentVariableFlagsProvider.TryGetBoolFlagValue(featureName, defaultValue); 
            }

            // online context
            var contextBuilder = _userProvider.GetContextBuilder();
            // The action runs on the provider's builder before Build, so the attributes it sets
            // are part of the context evaluated here.
            action?.Invoke(contextBuilder);
            return _singletonLdClient.BoolVariation(featureName, contextBuilder.Build(), defaultValue);
        }

        public string GetFlagStringVariation(string featureName, Action<FeatureFlagContextBuilder>? action = null, string defaultValue = null)
        {
            if (ShareFFM.OfflineClientFeatureEnabled && _singletonLdClient.IsOffline()) // offline context
            {
                return OfflineEnvironmentVariableFlagsProvider.TryGetStringFlagValue(featureName, defaultValue);
            }

            // online context
            var contextBuilder = _userProvider.GetContextBuilder();
            action?.Invoke(contextBuilder);
            return _singletonLdClient.StringVariation(featureName, contextBuilder.Build(), defaultValue);
        }

        public string GetFlagJsonVariation(string featureName, Action<FeatureFlagContextBuilder>? action = null, string defaultValue = null)
        {
            if (ShareFFM.OfflineClientFeatureEnabled && _singletonLdClient.IsOffline()) // offline context
            {
                return OfflineEnvironmentVariableFlagsProvider.TryGetJsonFlagValue(featureName, defaultValue);
            }

            // online context
            var contextBuilder = _userProvider.GetContextBuilder();
            action?.Invoke(contextBuilder);

            // With the offline switch off, the client gets a null default, and a null result maps
            // back to the caller's defaultValue string unchanged.
            if (!ShareFFM.OfflineClientFeatureEnabled)
            {
                var jsonValue = _singletonLdClient.JsonVariation(featureName, contextBuilder.Build(), LaunchDarkly.Sdk.LdValue.Null);
                return jsonValue.IsNull ? defaultValue : jsonValue.ToJsonString();
            }

            var ldDefaultValue = LaunchDarkly.Sdk.LdValue.Null;
            // defaultValue becomes an LdValue only if it parses as JSON. Text such as abc leaves
            // the default null.
            if (!string.IsNullOrEmpty(defaultValue))
            {
                try
                {
                    System.Text.Json.JsonDocument.Parse(defaultValue);
                    ldDefaultValue = LaunchDarkly.Sdk.LdValue.Parse(defaultValue);
                }
                catch
                {
                    // ignored
                }
            }

            var value = _singletonLdClient.JsonVariation(featureName, contextBuilder.Build(), ldDefaultValue);
            // For example, a flag holding {"x":1} returns that JSON text, while a missing flag
            // with defaultValue "abc" gets a null result and returns "abc".
            return value.IsNull ? defaultValue : value.ToJsonString();
        }

        public bool IsContainedInFlagStringVariation(string featureName, string variantContent, Action<FeatureFlagContextBuilder>? action = null, char defaultDividerChar = ',', string defaultValue = null)
        {
            var flag = "";
            if (ShareFFM.OfflineClientFeatureEnabled && _singletonLdClient.IsOffline())
            {
                flag = OfflineEnvironmentVariableFlagsProvider.TryGetStringFlagValue(featureName, defaultValue);// offline context
            }
            else
            {
                flag = GetFlagStringVariation(featureName, action, defaultValue); //online context
            }

            variantContent = variantContent.Trim();

            // Splits on the divider, trims each part and compares ignoring case. The flag "a, B
            // ,c" with variantContent " b " gives true, and a null flag gives false.
            return flag?.Split(defaultDividerChar)?.Select(s => s.Trim())?.Contains(variantContent, StringComparer.InvariantCultureIgnoreCase) ?? false;
        }

        public void ShutdownClient()
        {
            // Dispose runs only when the client implements IDisposable. The field is cleared
            // either way, so every instance loses the client and the next constructor creates a
            // new one.
            if (_singletonLdClient != null && _singletonLdClient is IDisposable)
            {
                ((IDisposable)_singletonLdClient).Dispose();
            }
            _singletonLdClient = null;
        }

        public int GetFlagIntVariation(string featureName, Action<FeatureFlagContextBuilder>? action = null, int defaultValue = 0)
        {
            if (ShareFFM.OfflineClientFeatureEnabled && _singletonLdClient.IsOffline()) // offline context
            {
                return OfflineEnvironmentVariableFlagsProvider.TryGetIntFlagValue(featureName, defaultValue);
            }

            // online context
            var contextBuilder = _userProvider.GetContextBuilder();
            action?.Invoke(contextBuilder);
            return _singletonLdClient.IntVariation(featureName, contextBuilder.Build(), defaultValue);
        }

        public void RegisterForFlagJsonUpdates(string featureFlagName, Action<string> actionToInvokeOnUpdate)
        {
            // Each Register call adds a handler that is not detached here. The handler filters on
            // the flag key and re-evaluates with the provider's context, no action and a fixed
            // default.
            _singletonLdClient.FlagTracker.FlagChanged += (sender, args) =>
            {
                if (args.Key == featureFlagName && actionToInvokeOnUpdate != null)
                {
                    // Passes a null default, so a flag that resolves to no value delivers null.
                    actionToInvokeOnUpdate.Invoke(GetFlagJsonVariation(args.Key));
                }
            };
        }

        public void RegisterForFlagIntUpdates(string featureFlagName, Action<int> actionToInvokeOnUpdate)
        {
            _singletonLdClient.FlagTracker.FlagChanged += (sender, args) =>
            {
                if (args.Key == featureFlagName && actionToInvokeOnUpdate != null)
                {
                    actionToInvokeOnUpdate.Invoke(GetFlagIntVariation(args.Key, null, 0));
                }
            };
        }

        public void RegisterForFlagBooleanUpdates(string featureFlagName, bool currentValue, Action<bool> actionToInvokeOnUpdate)
        {
            _singletonLdClient.FlagTracker.FlagChanged += (sender, args) =>
            {
                // currentValue serves as the default on every change, not the last delivered
                // value.
                var flagCurrentValue = currentValue;
                if (args.Key == featureFlagName && actionToInvokeOnUpdate != null)
                {
                    // This handler reads the environment whenever the client is offline, without
                    // consulting ShareFFM.OfflineClientFeatureEnabled.
                    if (_singletonLdClient.IsOffline())
                    {
                        flagCurrentValue = OfflineEnvironmentVariableFlagsProvider.TryGetBoolFlagValue(featureFlagName, flagCurrentValue);
                    }
                    else
                    {
                        flagCurrentValue = _singletonLdClient.BoolVariation(featureFlagName, _userProvider.GetContextBuilder().Build(), flagCurrentValue);
                    }

                    actionToInvokeOnUpdate.Invoke(flagCurrentValue);
                }
            };
        }

        public void RegisterForFlagStringUpdates(string featureFlagName, Action<string> actionToInvokeOnUpdate)
        {
            _singletonLdClient.FlagTracker.FlagChanged += (sender, args) =>
            {
                if (args.Key == featureFlagName && actionToInvokeOnUpdate != null)
                {
                    actionToInvokeOnUpdate.Invoke(GetFlagStringVariation(args.Key));
                }
            };
        }
    }
}
