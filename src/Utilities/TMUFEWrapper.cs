using System;
using System.Globalization;

namespace AlmeZo.CALLEDOR.Utilities.TMUFEWrapper
{
    /// <summary>URL normalization for the URL correlation key (managed, in place of the TMUFE engine).</summary>
    public static class TM_UrlFilter_Wrapper
    {
        private static IdnMapping s_idn;

        /// <summary>Starts the normalizer; until then (and after UninitTMUFE) no URL is normalized.</summary>
        public static void InitTMUFE()
        {
            s_idn = new IdnMapping();
        }

        public static void UninitTMUFE()
        {
            s_idn = null;
        }

        /// <summary>
        /// Lower-case scheme and host (internationalized names in ASCII), no default port, no user info
        /// or fragment, dot segments resolved; "http://" is assumed when the URL has no scheme. Empty when
        /// it is no URL or the normalizer is not started.
        /// </summary>
        public static void DoNormalize(string url, ref string normalizedUrl)
        {
            normalizedUrl = string.Empty;
            IdnMapping idn = s_idn;
            if (idn == null || string.IsNullOrEmpty(url)) return;
            string candidate = url.Trim();
            if (candidate.IndexOf("://", StringComparison.Ordinal) < 0) candidate = "http://" + candidate;
            Uri uri;
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out uri) || uri.HostNameType == UriHostNameType.Unknown) return;
            UriBuilder ascii = new UriBuilder(uri) { Host = idn.GetAscii(uri.Host) };
            normalizedUrl = ascii.Uri.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.PathAndQuery,
                                                    UriFormat.UriEscaped);
        }
    }
}
