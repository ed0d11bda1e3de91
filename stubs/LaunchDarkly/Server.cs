// Stand-in for the LaunchDarkly server SDK's client (not served by NuGet here), written from the
// FeatureFlag part's calls. There is no flag service to reach: an offline client is initialized
// and answers every variation with the caller's default; a client given an SDK key never becomes
// initialized and answers defaults too; nothing raises FlagChanged by itself.
using System;
using LaunchDarkly.Logging;
using LaunchDarkly.Sdk;
using LaunchDarkly.Sdk.Server.Interfaces;

namespace LaunchDarkly.Sdk.Server.Interfaces
{
    public interface ILdClient : IDisposable
    {
        bool Initialized { get; }

        IFlagTracker FlagTracker { get; }

        bool IsOffline();

        bool BoolVariation(string key, Context context, bool defaultValue = false);

        string StringVariation(string key, Context context, string defaultValue);

        int IntVariation(string key, Context context, int defaultValue = 0);

        LdValue JsonVariation(string key, Context context, LdValue defaultValue);

        void Track(string eventName, Context context);
    }

    public interface IFlagTracker
    {
        event EventHandler<FlagChangeEvent> FlagChanged;
    }

    public sealed class FlagChangeEvent
    {
        public FlagChangeEvent(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }
}

namespace LaunchDarkly.Sdk.Server
{
    public sealed class Configuration
    {
        internal Configuration(bool offline, ILogAdapter logAdapter)
        {
            Offline = offline;
            LogAdapter = logAdapter;
        }

        public bool Offline { get; }

        public ILogAdapter LogAdapter { get; }

        public static ConfigurationBuilder Builder(string sdkKey) => new ConfigurationBuilder(sdkKey);
    }

    public sealed class ConfigurationBuilder
    {
        private bool _offline;
        private ILogAdapter _logAdapter = Logs.ToConsole;

        /// <summary>
        /// The SDK key is not kept: there is no flag service to send it to.
        /// </summary>
        internal ConfigurationBuilder(string sdkKey)
        {
        }

        public ConfigurationBuilder Offline(bool offline)
        {
            _offline = offline;
            return this;
        }

        public ConfigurationBuilder Logging(ILogAdapter logAdapter)
        {
            _logAdapter = logAdapter;
            return this;
        }

        public Configuration Build() => new Configuration(_offline, _logAdapter);
    }

    public sealed class LdClient : ILdClient
    {
        private readonly Configuration _configuration;

        public LdClient(Configuration configuration)
        {
            _configuration = configuration;
            if (!configuration.Offline)
            {
                configuration.LogAdapter.Logger("LdClient").Warn("No flag service can be reached; every variation gives its default.");
            }
        }

        public bool Initialized => _configuration.Offline;

        public IFlagTracker FlagTracker { get; } = new Tracker();

        public bool IsOffline() => _configuration.Offline;

        public bool BoolVariation(string key, Context context, bool defaultValue = false) => defaultValue;

        public string StringVariation(string key, Context context, string defaultValue) => defaultValue;

        public int IntVariation(string key, Context context, int defaultValue = 0) => defaultValue;

        public LdValue JsonVariation(string key, Context context, LdValue defaultValue) => defaultValue;

        public void Track(string eventName, Context context)
        {
        }

        public void Dispose()
        {
        }

        private sealed class Tracker : IFlagTracker
        {
            public event EventHandler<FlagChangeEvent> FlagChanged
            {
                add { }
                remove { }
            }
        }
    }
}
