/*
 * Fills the activation-code table from entity license records. Process reads distinct rows of
 * tb_EntityPRInfo whose code is missing from tb_ACInfo or whose profile is empty. For rows that
 * lack a profile, it generates a hex license profile through the TmPRWrapper library. It then
 * decomposes each profile and passes the product details, status, expiry and seat count to
 * sp_UpdateACInfo, and any profile it generated is also written back. GetPrStatus maps the
 * wrapper's license state to the local enum, and ByteArrayToString turns raw license bytes into
 * uppercase hex.
 */
using AlmeZo.CALLEDOR.Utilities.DB;
using ALMEZO.PR.SERVER;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    class ParseACInfo
    {
        public enum CALLEDOR_PR_STATE
        {
            PR_UNKNOWN = -1, // Unknown
            PR_NON_EXPIRED = 0,
            PR_GRACE,
            PR_EXPIRED,
            PR_NONACTIVATED,
            PR_INVALID_AC
        }

        /// <summary>
        /// Maps each state by name, one to one; any other wrapper value, including one cast from an
        /// arbitrary stored integer, becomes PR_UNKNOWN.
        /// </summary>
        public static CALLEDOR_PR_STATE GetPrStatus(TmPRWrapper.PR_STATE_LF prState)
        {
            CALLEDOR_PR_STATE license_status = CALLEDOR_PR_STATE.PR_UNKNOWN;

            switch (prState)
            {
                case TmPRWrapper.PR_STATE_LF.PR_NONACTIVATED:
                    license_status = CALLEDOR_PR_STATE.PR_NONACTIVATED;
                    break;
                case TmPRWrapper.PR_STATE_LF.PR_EXPIRED:
                    license_status = CALLEDOR_PR_STATE.PR_EXPIRED;
                    break;
                case TmPRWrapper.PR_STATE_LF.PR_NON_EXPIRED:
                    license_status = CALLEDOR_PR_STATE.PR_NON_EXPIRED;
                    break;
                case TmPRWrapper.PR_STATE_LF.PR_GRACE:
                    license_status = CALLEDOR_PR_STATE.PR_GRACE;
                    break;
                case TmPRWrapper.PR_STATE_LF.PR_INVALID_AC:
                    license_status = CALLEDOR_PR_STATE.PR_INVALID_AC;
                    break;
                default:
                    license_status = CALLEDOR_PR_STATE.PR_UNKNOWN;
                    break;
            }
            return license_status;
        }

        /*
         * Convert ByteArray to String
         */
        private string ByteArrayToString(byte[] ba)
        {
            // Writes two hex digits per byte, so capacity is preset to twice the length; for
            // example, {0x0A, 0xFF} becomes "0AFF".
            System.Text.StringBuilder hex = new System.Text.StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:X2}", b);
            return hex.ToString();
        }

        /*
        * Description    : Generate the PR license profile
        * return         : strProfile - The generated license profile string
        */
        private bool GenerateLicenseProfile(string strAC, ref string strProfile)
        {
            // Decomposes the activation code and builds a product image from its application name,
            // product code, OS and language plus a fixed product version. It activates that image
            // to get a license profile and returns the license bytes as hex in strProfile. It
            // returns false and leaves strProfile as passed in when decomposition gives a negative
            // code or the wrapper throws.
            string strVersion = "01.100.1000";
            int nRet = -1;
            bool bRet = false;
            TmPRWrapper.PrProductImageProfile objProductImageProfile = new TmPRWrapper.PrProductImageProfile();
            TmPRWrapper.PrActivationCode objPrInputAC = new TmPRWrapper.PrActivationCode();

            try
            {
                Logger.Instance.DebugFormat(" Start to Generate License Profile. AC : {0}", strAC);

                nRet = TmPRWrapper.PR_decomposeActivationCode(strAC, ref objPrInputAC);

                if (nRet >= 0)
                {
                    objProductImageProfile.ApplicationName = objPrInputAC.ApplicationName;
                    objProductImageProfile.ProductCode = objPrInputAC.ProductCode;
                    objProductImageProfile.OSVersion = objPrInputAC.OSVersion;
                    objProductImageProfile.LanguageVersion = objPrInputAC.LanguageVersion;
                    // The product version always comes from strVersion, not from the activation
                    // code.
                    objProductImageProfile.ProductVersion = strVersion;
                    Logger.Instance.DebugFormat(" AC Information. ApplicationName:{0}, ProductCode:{1}, OSVersion:{2}, LanguageVersion:{3}",
                                        objProductImageProfile.ApplicationName, objProductImageProfile.ProductCode, objProductImageProfile.OSVersion, objProductImageProfile.LanguageVersion);
                    int nSeatCount = 0;
                    TmPRWrapper.PrLicenseProfile objPrLicentProfile = new TmPRWrapper.PrLicenseProfile();
                    // The wrapper initialises the license profile before activation fills it.
                    TmPRWrapper.PR_initializeLicenseProfile(ref objPrLicentProfile);
                    nRet = TmPRWrapper.PR_activation(strAC, ref objProductImageProfile, ref objPrLicentProfile, ref nSeatCount);

                    // lic holds the raw license bytes, which are stored as uppercase hex text.
                    strProfile = ByteArrayToString(objPrLicentProfile.lic);
                    bRet = true;
                }
            }
            catch (System.Exception e)
            {
                Logger.Instance.ErrorFormat(" Can not generate the license profile. Error : {0}", e.Message);
            }
            return bRet;
        }



        /*
         * Description      : Start to parse the AC inforamtion
         */
        public bool Process()
        {
            // Always returns true. A PRException skips only the row that raised it, but any other
            // failure, such as a lost connection or a parse error, is logged as a warning and ends
            // the whole pass.
            try
            {
                using (IAutoConn cp = ConnectionPoolSingleton.Instance().ConnPool.GetConnection())
                {
                    // ISNULL turns a null state into -1, which later means no stored state;
                    // DISTINCT spans all three columns, so one code can appear twice if its
                    // profile or state differs.
                    string szSQL = "SELECT DISTINCT EI_AC, EI_PRProfile, ISNULL(EI_PRState, -1) FROM tb_EntityPRInfo WHERE (EI_AC NOT IN (SELECT DISTINCT AC FROM tb_ACInfo)) OR (EI_PRProfile = '')";

                    System.Data.SqlClient.SqlCommand selectCommand = cp.SqlConn.CreateCommand();
                    selectCommand.CommandText = szSQL;
                    // The three lists are filled in step, so position i refers to the same row in
                    // each; every row is buffered and the reader closed before any other command
                    // runs on this connection.
                    System.Collections.ArrayList alAC = new System.Collections.ArrayList();
                    System.Collections.ArrayList alState = new System.Collections.ArrayList();
                    System.Collections.ArrayList alPRProfile = new System.Collections.ArrayList();
                    using (System.Data.SqlClient.SqlDataReader reader = selectCommand.ExecuteReader())
                    {
                        while (reader.HasRows && reader.Read())
                        {
                            // GetString throws on a database null, so a null EI_AC or EI_PRProfile
                            // ends the pass through the outer catch.
                            alAC.Add(reader.GetString(0));
                            alPRProfile.Add(reader.GetString(1));
                            alState.Add(reader.GetInt32(2));
                        }
                    }

                    int i = 0;
                    int index = 0;
                    foreach (string szProfile in alPRProfile)
                    {
                        bool bNeedUpdate = false;
                        string strProfile = szProfile;
                        // i takes the current position in alPRProfile, so the matching code and
                        // state can be read from the parallel lists.
                        i = index++;
                        string strAC = (string)alAC[i];
                        int nState = -1;
                        // Only rows with an empty profile take their status from the stored state;
                        // rows that already have a profile keep nState at -1.
                        if (strProfile.Length == 0)
                        {
                            bNeedUpdate = true;
                            //Generate Profile.
                            GenerateLicenseProfile(strAC, ref strProfile);
                            #region For debugger
                            Logger.Instance.DebugFormat(" The decompose license profile is : {0}", strProfile);
                            #endregion

                            // alState holds boxed ints read back through ToString and int.Parse,
                            // and a -1 from ISNULL leaves status detection to the profile.
                            nState = int.Parse(alState[i].ToString());
                        }

                        TmPRWrapper cTmPRWrapper = new TmPRWrapper();
                        try
                        {
                            // A PRException from this call or any wrapper call below is logged and
                            // skips only this row.
                            cTmPRWrapper.DecomposeAC(strProfile);
                            // One command object is reused: first for the sp_UpdateACInfo
                            // procedure, then, when a profile was generated, for a text update.
                            System.Data.SqlClient.SqlCommand insertCmd = cp.SqlConn.CreateCommand();
                            insertCmd.CommandType = System.Data.CommandType.StoredProcedure;
                            insertCmd.CommandText = "sp_UpdateACInfo";
                            // No sizes are set on these parameters, so ADO.NET infers each size
                            // from the value assigned.
                            System.Data.SqlClient.SqlParameter parameter = new System.Data.SqlClient.SqlParameter(
                                        "@AC", System.Data.SqlDbType.Char);
                            parameter.Value = (string)alAC[i];
                            insertCmd.Parameters.Add(parameter);

                            parameter = new System.Data.SqlClient.SqlParameter(
                                        "@ProductCode", System.Data.SqlDbType.VarChar);
                            parameter.Value = cTmPRWrapper.LicenseInfo.ProductCode;
                            insertCmd.Parameters.Add(parameter);

                            parameter = new System.Data.SqlClient.SqlParameter(
                                        "@APName", System.Data.SqlDbType.VarChar);
                            parameter.Value = cTmPRWrapper.LicenseInfo.ApplicationName;
                            insertCmd.Parameters.Add(parameter);

                            parameter = new System.Data.SqlClient.SqlParameter(
                                        "@OSVersion", System.Data.SqlDbType.VarChar);
                            parameter.Value = cTmPRWrapper.LicenseInfo.OSVersion;
                            insertCmd.Parameters.Add(parameter);

                            parameter = new System.Data.SqlClient.SqlParameter(
                                        "@Profile", System.Data.SqlDbType.VarChar);
                            parameter.Value = strProfile;
                            insertCmd.Parameters.Add(parameter);

                            parameter = new System.Data.SqlClient.SqlParameter(
                                        "@Status", System.Data.SqlDbType.Int);

                            //Prevent can not get the license status from generated license profile( Ex. NON-PR)
                            if (nState != -1)
                            {
                                // A stored state takes precedence; only when none was read (-1)
                                // does the else branch take the status from the decomposed
                                // profile.
                                parameter.Value = (int)GetPrStatus((TmPRWrapper.PR_STATE_LF)nState);
                                Logger.Instance.DebugFormat(" Status : {0}", (int)GetPrStatus((TmPRWrapper.PR_STATE_LF)nState));
                            }
                            else
                                parameter.Value = (int)GetPrStatus(cTmPRWrapper.GetLicenseStatus());
                                

                            insertCmd.Parameters.Add(parameter);

                            parameter = new System.Data.SqlClient.SqlParameter(
                                        "@ExpiredDate", System.Data.SqlDbType.DateTime);
                            parameter.Value = cTmPRWrapper.GetExpirationDate();
                            insertCmd.Parameters.Add(parameter);

                            parameter = new System.Data.SqlClient.SqlParameter(
                                        "@VersionType", System.Data.SqlDbType.SmallInt);
                            // VersionType and SeatsNumber arrive as text; short.Parse and
                            // int.Parse throw FormatException or OverflowException, which are not
                            // PRException, so bad text ends the whole pass. For example, "25"
                            // becomes 25.
                            parameter.Value = short.Parse(cTmPRWrapper.LicenseInfo.VersionType);
                            insertCmd.Parameters.Add(parameter);

                            parameter = new System.Data.SqlClient.SqlParameter(
                                        "@SeatCount", System.Data.SqlDbType.Int);
                            parameter.Value = int.Parse(cTmPRWrapper.LicenseInfo.SeatsNumber);
                            insertCmd.Parameters.Add(parameter);


                            parameter = new System.Data.SqlClient.SqlParameter(
                                        "@Note", System.Data.SqlDbType.NVarChar);
                            // Note is always sent as an empty string.
                            parameter.Value = "";
                            insertCmd.Parameters.Add(parameter);

                            // The procedure runs for every selected row, whether or not a profile
                            // was generated.
                            insertCmd.ExecuteNonQuery();

                            //Update the Profile to tb_EntityPRInfo
                            if (bNeedUpdate)
                            {
                                // Clearing the parameters lets the same command be rebuilt as a
                                // plain text update.
                                insertCmd.Parameters.Clear();
                                insertCmd.CommandType = System.Data.CommandType.Text;
                                // Updates every tb_EntityPRInfo row with this code, not only the
                                // selected one, so duplicate rows from the select all get the same
                                // profile.
                                insertCmd.CommandText = "update tb_EntityPRinfo SET EI_PRProfile = @profile WHERE EI_AC = @ac";
                                parameter = new System.Data.SqlClient.SqlParameter(
                                            "@profile", System.Data.SqlDbType.Char);
                                parameter.Value = strProfile;
                                insertCmd.Parameters.Add(parameter);

                                parameter = new System.Data.SqlClient.SqlParameter(
                                            "@ac", System.Data.SqlDbType.Char);
                                parameter.Value = strAC;
                                insertCmd.Parameters.Add(parameter);

                                insertCmd.ExecuteNonQuery();
                            }
                        }
                        catch (TmPRWrapper.PRException ex)
                        {
                            // Logged at error level, then the loop moves on to the next row.
                            Logger.Instance.Error(ex.Message);
                            continue;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Logger.Instance.Warn("Failed to parse from tb_EntityPRInfo to tb_ACInfo.", e);
            }
            return true;
        }
    }
}
