/*
 * Adds a URL correlation key to a data row. GenURLKey picks the column holding a URL by the row's
 * table name, and AppendURLCorrelationKey normalizes that URL through the URL filter wrapper and
 * stores the MD5 hash of the result in SLF_URLCorrelationKey. Rows of tables not listed are left
 * untouched. The bulk insert commands call GenURLKey after filling a row and before adding it, so
 * any failure here leaves the row without a key.
 */
using System;
using AlmeZo.CALLEDOR.Utilities.TMUFEWrapper;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace AlmeZo.CALLEDOR.LogProcessor {
	public class URLNormalizer {
		public static void AppendURLCorrelationKey(ref string strRequest, ref System.Data.DataRow row) {
			string strNormalizedURL = string.Empty;
			TM_UrlFilter_Wrapper.DoNormalize(strRequest, ref strNormalizedURL);
			Logger.Instance.DebugFormat("Original URL : {0}, Normalized URL is : {1}", strRequest, strNormalizedURL);

			// An empty normalization result leaves the key column as it was.
			if (strNormalizedURL.Length > 0) {
				row["SLF_URLCorrelationKey"] = CALLEDORHashAlgorithm.GetMD5Hash(strNormalizedURL);
			}
		}

		public static void GenURLKey(ref System.Data.DataRow row) {
			Logger.Instance.DebugFormat(" Table Name is : {0}", row.Table.TableName);
			try {
				string strRequest = string.Empty;
				// The table name is lowercased, so any casing of the listed names matches.
				switch (row.Table.TableName.ToLower()) {
					case "tb_websecuritylog":
						// Only this table keeps an existing non-empty key; the other cases
						// overwrite it.
						if (!(!row.IsNull("SLF_URLCorrelationKey") && row["SLF_URLCorrelationKey"].ToString().Length != 0)
							&& !row.IsNull("SLF_ObjectNameURL")) {
							strRequest = row["SLF_ObjectNameURL"].ToString();
							AppendURLCorrelationKey(ref strRequest, ref row);
						}
						break;
					case "tb_logblacklistinfojournal":
						// Convert.ToInt32 throws on a non-numeric value, which the catch below
						// logs and swallows.
						if (!row.IsNull("SLF_Type") && Convert.ToInt32(row["SLF_Type"].ToString()) == 1 && !row.IsNull("SLF_Data")) {
							strRequest = row["SLF_Data"].ToString();
							AppendURLCorrelationKey(ref strRequest, ref row);
						}
						break;
					case "tb_loggeneral":
						if (!row.IsNull("SLF_CCCA_DestinationFormat") && Convert.ToInt32(row["SLF_CCCA_DestinationFormat"].ToString()) == 2
							&& !row.IsNull("SLF_CCCA_Destination")) {
							strRequest = row["SLF_CCCA_Destination"].ToString();
							AppendURLCorrelationKey(ref strRequest, ref row);
						}
						break;
					case "tb_logip":
						if (!row.IsNull("URL")) {
							strRequest = row["URL"].ToString();
							AppendURLCorrelationKey(ref strRequest, ref row);
						}
						break;
					case "tb_securitylog":
						if (!row.IsNull("SLF_CCCA_DetectedPart") && Convert.ToInt32(row["SLF_CCCA_DetectedPart"].ToString()) == 16
							&& !row.IsNull("SLF_CCCA_Destination")) {
							strRequest = row["SLF_CCCA_Destination"].ToString();
							AppendURLCorrelationKey(ref strRequest, ref row);
						}
						break;
				}
			} catch (Exception e) {
				// Only the message is logged, and the row is still added by the caller.
				Logger.Instance.ErrorFormat(" Exception : {0}", e.Message);
			}
		}
	} // end-class
} // end-namespace
