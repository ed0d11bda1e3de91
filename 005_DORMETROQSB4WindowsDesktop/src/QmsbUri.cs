using System;

namespace DORMETRO.QSB4WindowsDesktop
{
    /// <summary>
    /// How the program was started: through a link in its own protocol, or with a plain link.
    /// </summary>
    public enum ActivationKind
    {
        Launch,
        Protocol
    }

    /// <summary>
    /// The launch link, from the program's first argument. A link in the program's own protocol
    /// (qsb or qsbs, standing for http and https) is turned into the http(s) link it stands for.
    /// </summary>
    public class QmsbUri
    {
        public QmsbUri(string link)
        {
            var uri = new Uri(link);
            var scheme = uri.Scheme == "qsb" ? Uri.UriSchemeHttp : uri.Scheme == "qsbs" ? Uri.UriSchemeHttps : null;
            ActivationKind = scheme == null ? ActivationKind.Launch : ActivationKind.Protocol;
            Uri = scheme == null ? uri : new UriBuilder(uri) { Scheme = scheme, Port = uri.IsDefaultPort ? -1 : uri.Port }.Uri;

            foreach (var pair in Uri.Query.TrimStart('?').Split('&'))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                if (parts.Length == 2 && parts[0] == "launchSig")
                {
                    LaunchSig = Uri.UnescapeDataString(parts[1]);
                }
            }
        }

        public Uri Uri { get; }

        public ActivationKind ActivationKind { get; }

        public string LaunchSig { get; }
    }
}
