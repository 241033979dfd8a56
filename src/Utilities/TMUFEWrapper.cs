using System;

namespace AlmeZo.CALLEDOR.Utilities.TMUFEWrapper
{
    /// <summary>URL normalization for the URL correlation key (managed, in place of the TMUFE engine).</summary>
    public static class TM_UrlFilter_Wrapper
    {
        /// <summary>
        /// Lower-case scheme and host, no default port, no user info or fragment, dot segments
        /// resolved; "http://" is assumed when the URL has no scheme. Empty when it is no URL.
        /// </summary>
        public static void DoNormalize(string url, ref string normalizedUrl)
        {
            normalizedUrl = string.Empty;
            if (string.IsNullOrEmpty(url)) return;
            string candidate = url.Trim();
            if (candidate.IndexOf("://", StringComparison.Ordinal) < 0) candidate = "http://" + candidate;
            Uri uri;
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out uri) || uri.HostNameType == UriHostNameType.Unknown) return;
            normalizedUrl = uri.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.PathAndQuery,
                                              UriFormat.UriEscaped);
        }
    }
}
