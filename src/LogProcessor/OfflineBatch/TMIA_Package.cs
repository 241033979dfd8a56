/*
 * Holds one record of malware families, groups, locations and first/last-seen times parsed from
 * JSON, and copies it into a DataSet row. SetJSONInfo fills the fields from a JSON object.
 * FillDataInDataRow then writes them into the row at a given index of a named table, so it is
 * called after parsing. The destination type passed to the constructor governs both steps: it
 * decides which JSON keys are read and which columns are written. List-valued fields reach the row
 * writer as semicolon-joined strings that are null when there is nothing to write, and the writer
 * then leaves those columns untouched.
 */
using System;
using System.Text;
using System.Data;
using Newtonsoft.Json.Linq;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    class TMIA_Package
    {
        private string strCreateTime;
        private string strModifyTime;
        private string strModifier;
        private string[] strGroups;//APT Groups
        private string strCreator;
        private string strFirstSeen;
        private string strLastSeen;
        private TMIA_MalInfo[] malInfos;
        private TMIA_Location[] locations;
        /// <summary>
        /// Set by the constructor. Email, URL, unknown and IP/domain/port are the values handled
        /// below, and SetJSONInfo throws for any other.
        /// </summary>
        private CCCA_DEST destType;

        public TMIA_Package(CCCA_DEST destType)
        {
            this.destType = destType;
        }
        public string CreateTime
        {
            get
            {
                return this.strCreateTime;
            }
            set
            {
                this.strCreateTime = value;
            }
        }

        public string ModifyTime
        {
            get
            {
                return this.strModifyTime;
            }
            set
            {
                this.strModifyTime = value;
            }
        }

        public string Modifier
        {
            get
            {
                return this.strModifier;
            }
            set
            {
                this.strModifier = value;
            }
        }

        public string[] Groups
        {
            get
            {
                return this.strGroups;
            }
            set
            {
                this.strGroups = value;
            }
        }

        public string GroupsString
        {
            get
            {
                // A null or empty array gives null rather than "", so FillDataInDataRow skips the
                // CnCGroups column; for example ["G1","G2"] gives "G1;G2".
                if (null == this.strGroups || 0 == this.strGroups.Length)
                {
                    return null;
                }
                else
                {
                    return String.Join(";", this.strGroups);
                }
            }
        }

        public string Creator
        {
            get
            {
                return this.strCreator;
            }
            set
            {
                this.strCreator = value;
            }
        }

        public string FirstSeen
        {
            get
            {
                return this.strFirstSeen;
            }
            set
            {
                this.strFirstSeen = value;
            }
        }

        public string LastSeen
        {
            get
            {
                return this.strLastSeen;
            }
            set
            {
                this.strLastSeen = value;
            }
        }

        public CCCA_DEST DestType
        {
            get
            {
                return this.destType;
            }
            set
            {
                this.destType = value;
            }
        }

        public TMIA_MalInfo[] MalInfos
        {
            get
            {
                return this.malInfos;
            }
            set
            {
                this.malInfos = value;
            }
        }

        public TMIA_Location[] Locations
        {
            get
            {
                return this.locations;
            }
            set
            {
                this.locations = value;
            }
        }

        public string Location_CityString
        {
            get
            {
                if (null == this.Locations || 0 == this.Locations.Length)
                    return null;
                else
                {
                    StringBuilder sb = new StringBuilder();
                    // Each City is followed by a separator and the final character is then cut
                    // off, so cities "A" and "B" give "A;B". A null City contributes just ";".
                    // Length is at least 1 here because at least one separator was appended.
                    for (int i = 0; i < this.Locations.Length; i++)
                    {
                        sb.Append(this.Locations[i].City + ";");
                    }
                    return sb.ToString(0, sb.Length - 1);
                }
            }
        }

        public string Location_CountryString
        {
            get
            {
                if (null == this.Locations || 0 == this.Locations.Length)
                    return null;
                else
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < this.Locations.Length; i++)
                    {
                        // Same join as the city list, over Country.
                        sb.Append(this.Locations[i].Country + ";");
                    }
                    return sb.ToString(0, sb.Length - 1);
                }
            }
        }

        public string FamiliesString
        {
            get
            {
                if (null == this.MalInfos || 0 == this.MalInfos.Length)
                    return null;
                else
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < this.MalInfos.Length; i++)
                    {
                        sb.Append(this.MalInfos[i].Family + ";");
                    }
                    // Unlike the location strings, TrimEnd strips every trailing semicolon.
                    // Families "A" and "" give "A;;" and then "A", and a single empty family gives
                    // "" rather than null.
                    return sb.ToString().TrimEnd(new char[] { ';' });
                }
            }
        }

        /// <summary>
        /// The row at iRowCount in table strTableName must already exist, or the indexer throws. ds
        /// is passed by ref, but only that row's cells change. Columns whose source value is null
        /// keep whatever they held, and the method returns true whenever it completes.
        /// </summary>
        public bool FillDataInDataRow(ref DataSet ds, string strTableName, int iRowCount, int iSLF_Status)
        {
            DataRow dr = ds.Tables[strTableName].Rows[iRowCount];
            //General columns for URL & EMAIL
            if (this.LastSeen != null && this.FirstSeen != null)
            {
                // The two seen columns are written together or not at all, so a record with only
                // one of the timestamps writes neither.
                dr["SLF_LastSeen"] = this.LastSeen;
                dr["SLF_FirstSeen"] = this.FirstSeen;
            }

            // Email rows get families, groups and status. URL, unknown and IP/domain/port rows
            // also get the location columns. Any other type writes only the seen columns.
            if (this.destType == CCCA_DEST.SLF_CCCA_DEST_FORMAT_EMAIL)
            {
                if (null != this.FamiliesString)
                {
                    dr["MalwareFamilies"] = this.FamiliesString;
                }

                if (null != this.GroupsString)
                {
                    dr["CnCGroups"] = this.GroupsString;
                }
               
                dr["SLF_Status"] = iSLF_Status;
            }
            else if (this.destType == CCCA_DEST.SLF_CCCA_DEST_FORMAT_URL ||
                     this.destType == CCCA_DEST.SLF_CCCA_DEST_FORMAT_UNKNOW ||
                     this.destType == CCCA_DEST.SLF_CCCA_DEST_FORMAT_IP_DOMAIN_PORT)
            {
                if (null != this.FamiliesString)
                {
                    dr["MalwareFamilies"] = this.FamiliesString;
                }

                // Both location strings come from the same Locations array, so with no locations
                // neither column is written.
                if (null != this.Location_CountryString && null != this.Location_CityString)
                {
                    dr["SLF_CnCServer_Country"] = this.Location_CountryString;
                    dr["SLF_CnCServer_City"] = this.Location_CityString;
                }
                else if (null != this.Location_CountryString && null == this.Location_CityString)
                {
                    dr["SLF_CnCServer_Country"] = this.Location_CountryString;
                }
                
                if (null != this.GroupsString)
                {
                    dr["CnCGroups"] = this.GroupsString;
                }

                dr["SLF_Status"] = iSLF_Status;
            }

            return true;
        }

        public bool SetJSONInfo(string strJSON)
        {
            // Every failure inside the try is rethrown, so the method returns true whenever it
            // returns at all; callers must handle exceptions rather than a false result.
            bool bRet = false;
            try
            {
                // Each key read below must be present: a missing key yields a null token, whose
                // ToString call throws, and the exception reaches the caller.
                JObject obj = JObject.Parse(strJSON);
                // Empty strings become null so that FillDataInDataRow's null checks skip them; for
                // example "first_seen": "" leaves both seen columns unwritten.
                this.strCreateTime = obj["create_time"].ToString() == "" ? null : obj["create_time"].ToString();
                this.strModifyTime = obj["modify_time"].ToString() == "" ? null : obj["modify_time"].ToString();
                this.strFirstSeen = obj["first_seen"].ToString() == "" ? null : obj["first_seen"].ToString();
                this.strLastSeen = obj["last_seen"].ToString() == "" ? null : obj["last_seen"].ToString();

                // The cast throws if apt_group is not an array. An empty array stores null, which
                // GroupsString reports as null.
                JArray APTGroups = (JArray)obj["apt_group"];
                if (APTGroups.Count == 0)
                {
                    this.strGroups = null;
                }
                else
                {
                    this.strGroups = new string[APTGroups.Count];
                    for (int i = 0; i < this.strGroups.Length; i++)
                        this.strGroups[i] = APTGroups[i].ToString();
                }


                // Only the family value of each mal entry is kept, and each entry must have that
                // key. An empty array stores null, so FamiliesString returns null.
                JArray malJArray = (JArray)(obj["mal"]);
                if (0 == malJArray.Count)
                    this.malInfos = null;
                else
                {
                    this.malInfos = new TMIA_MalInfo[malJArray.Count];
                    for (int i = 0; i < this.malInfos.Length; i ++)
                    {
                        TMIA_MalInfo item = new TMIA_MalInfo();
                        item.Family = malJArray[i]["family"].ToString();
                        this.malInfos[i] = item;
                    }
                }

                // Creator, modifier and locations are read only for these three types. For email
                // they keep their previous values, which are null on a new instance. Any type
                // other than these and email throws with its numeric value.
                if (destType == CCCA_DEST.SLF_CCCA_DEST_FORMAT_URL || destType == CCCA_DEST.SLF_CCCA_DEST_FORMAT_UNKNOW || destType == CCCA_DEST.SLF_CCCA_DEST_FORMAT_IP_DOMAIN_PORT)
                {
                    this.strCreator = obj["creator"].ToString() == "" ? null : obj["creator"].ToString();
                    this.strModifier = obj["modifier"].ToString() == "" ? null : obj["modifier"].ToString();

                    // Each location entry must have country and city keys. An empty array stores
                    // null, so both location strings return null.
                    JArray locJArray = (JArray)(obj["location"]);
                    if (0 == locJArray.Count)
                        this.locations = null;
                    else
                    {
                        this.locations = new TMIA_Location[locJArray.Count];
                        for (int i = 0; i < this.locations.Length; i++)
                        {
                            TMIA_Location item = new TMIA_Location();
                            item.Country = locJArray[i]["country"].ToString();
                            item.City = locJArray[i]["city"].ToString();
                            this.locations[i] = item;
                        }
                    }
                }
                else if (destType != CCCA_DEST.SLF_CCCA_DEST_FORMAT_EMAIL)
                    throw new Exception("[TMIARetriver]: Unknow type - " + (int)destType);

                bRet = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return bRet;
        }
    }
}
