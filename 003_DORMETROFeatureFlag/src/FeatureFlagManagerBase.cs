/*
 * Holds one process-wide IFeatureFlagTask and gives subclasses static helpers that evaluate flags
 * through it. Init creates or injects the task, the protected helpers delegate to it, and Shutdown
 * closes its client and clears it. Until Init runs, or after Shutdown, every helper returns its
 * default value instead of failing.
 */
using System;
using Microsoft.Extensions.Logging;

namespace DORMETRO.FeatureFlag
{
    public class FeatureFlagManagerBase
    {
        /// <summary>
        /// Shared by all subclasses. Each Init call replaces it without shutting down the previous
        /// task.
        /// </summary>
        public static IFeatureFlagTask _flagTask { get; private set; }
        public static void Init(IFeatureFlagContextProvider userProvider, ILoggerFactory? loggerFactory = null)
        {
            _flagTask = new FeatureFlagTask(userProvider, loggerFactory);
        }

        public static void Init(IFeatureFlagTask flagTask)
        {
            _flagTask = flagTask;
        }

        protected static bool FeatureIsEnabled(string feature, bool defaultValue = false)
        {
            // Passes no context action, so the provider's context is evaluated as the provider
            // returns it.
            return _flagTask?.IsEnabled(feature, defaultValue) ?? defaultValue;
        }

        protected static bool FeatureIsEnabled(string feature, Action<FeatureFlagContextBuilder> action, bool defaultValue = false)
        {
            return _flagTask?.IsEnabled(feature, action, defaultValue) ?? defaultValue;
        }

        protected static string GetFlagStringVariation(string feature, string defaultValue = null)
        {
            return _flagTask?.GetFlagStringVariation(feature, defaultValue: defaultValue) ?? defaultValue;
        }

        protected static int GetFlagIntVariation(string feature, int defaultValue = 0)
        {
            return _flagTask?.GetFlagIntVariation(feature, defaultValue: defaultValue) ?? defaultValue;
        }

        protected static string GetFlagStringVariation(string feature, Action<FeatureFlagContextBuilder>? action = null, string defaultValue = null)
        {
            return _flagTask?.GetFlagStringVariation(feature, action, defaultValue) ?? defaultValue;
        }

        protected static string GetFlagJsonVariation(string feature, string defaultValue = null)
        {
            var jsonString = _flagTask?.GetFlagJsonVariation(feature, defaultValue: defaultValue) ?? defaultValue;
            // Treats blank results and results made only of braces and whitespace as no value. For
            // example, "{}" or "{ }" yields null, while {"a":1} is returned unchanged; a blank
            // defaultValue also ends as null.
            if (string.IsNullOrWhiteSpace(jsonString) || string.IsNullOrWhiteSpace(jsonString.Replace("{", "").Replace("}", ""))) { return null; }
            return jsonString;
        }

        protected static string GetFlagJsonVariation(string feature, Action<FeatureFlagContextBuilder> action, string defaultValue = null)
        {
            var jsonString = _flagTask?.GetFlagJsonVariation(feature, action, defaultValue) ?? defaultValue;
            if (string.IsNullOrWhiteSpace(jsonString) || string.IsNullOrWhiteSpace(jsonString.Replace("{", "").Replace("}", ""))) { return null; }
            return jsonString;
        }

        public static void Shutdown()
        {
            // The null check makes a second Shutdown call do nothing. Clearing the field sends
            // later helper calls to their defaults.
            if (_flagTask != null)
            {
                _flagTask.ShutdownClient();
                _flagTask = null;
            }
        }
    }
}
