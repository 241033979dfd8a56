// Stand-in for the product-registration (licence) library ALMEZO.PR.SERVER, which cannot be had here.
// It refuses every activation code and licence profile: decomposition and activation return an
// error, DecomposeAC throws PRException. There is no key that passes it. See README "Stand-ins".
using System;

namespace ALMEZO.PR.SERVER
{
    public class PrLicenseInfo
    {
        public string ProductCode;
        public string ApplicationName;
        public string OSVersion;
        public string VersionType;
        public string SeatsNumber;
    }

    public class TmPRWrapper
    {
        private const int PR_ERR_INVALID_AC = -1;

        public enum PR_STATE_LF
        {
            PR_NON_EXPIRED = 0,
            PR_GRACE = 1,
            PR_EXPIRED = 2,
            PR_NONACTIVATED = 3,
            PR_INVALID_AC = 4,
        }

        public struct PrActivationCode
        {
            public string ApplicationName;
            public string ProductCode;
            public string OSVersion;
            public string LanguageVersion;
        }

        public struct PrProductImageProfile
        {
            public string ApplicationName;
            public string ProductCode;
            public string OSVersion;
            public string LanguageVersion;
            public string ProductVersion;
        }

        public struct PrLicenseProfile
        {
            public byte[] lic;
        }

        public class PRException : Exception
        {
            public PRException(string message) : base(message) { }
        }

        /// <summary>The decomposed licence; none can be decomposed here.</summary>
        public PrLicenseInfo LicenseInfo { get; private set; }

        public static int PR_decomposeActivationCode(string ac, ref PrActivationCode code)
        {
            return PR_ERR_INVALID_AC;
        }

        public static void PR_initializeLicenseProfile(ref PrLicenseProfile profile)
        {
            profile.lic = new byte[0];
        }

        public static int PR_activation(string ac, ref PrProductImageProfile image, ref PrLicenseProfile profile, ref int seatCount)
        {
            seatCount = 0;
            return PR_ERR_INVALID_AC;
        }

        public void DecomposeAC(string profile)
        {
            throw new PRException("The licence profile of the activation code is refused: " + (profile.Length == 0 ? "(empty)" : profile));
        }

        public PR_STATE_LF GetLicenseStatus()
        {
            throw new PRException("No licence is decomposed.");
        }

        public DateTime GetExpirationDate()
        {
            throw new PRException("No licence is decomposed.");
        }
    }
}
