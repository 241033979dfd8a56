/*
 * Holds directory connection settings and directory user details as plain mutable fields.
 * ADConnectInfo can be filled from a record keyed "SERVERURL", "USERNAME" and "PASSWORD", where
 * any absent key becomes an empty string. ADUserInfo starts with every string empty and IsValid
 * false, and clean() restores exactly that state on an existing instance.
 */
using System;
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
	public class ADConnectInfo
	{
		private string strLoginID;
		private string strPwd;
		private string strAddress;
		private string strDomain;

		/// <summary>
		/// Leaves all four fields null, unlike the dictionary constructor, which gives empty
		/// strings.
		/// </summary>
		public ADConnectInfo()
		{
		}
		/// <summary>
		/// adRec must not be null; Domain is not read from it and stays null.
		/// </summary>
		public ADConnectInfo(Dictionary<string, string> adRec)
		{
			strAddress = (adRec.ContainsKey("SERVERURL")) ? adRec["SERVERURL"] : string.Empty;
			strLoginID = (adRec.ContainsKey("USERNAME")) ? adRec["USERNAME"] : string.Empty;
			strPwd = (adRec.ContainsKey("PASSWORD")) ? adRec["PASSWORD"] : string.Empty;
		}
		public string LoginID
		{
			get { return strLoginID; }
			set { strLoginID = value; }
		}
		public string Password
		{
			get { return strPwd; }
			set { strPwd = value; }
		}
		public string Address
		{
			get { return strAddress; }
			set { strAddress = value; }
		}
		public string Domain
		{
			get { return strDomain; }
			set { strDomain = value; }
		}

	}
	public class ADUserInfo
	{
		private string strDN;
		private string strObjGuid;
		private string strDomain;
		private string strAccountName;
		private string strType;
		private string strManagerDN;
		private string strDisplayName;

		/// <summary>
		/// The validity flag is not tied to the field contents; callers set it, and clean() clears
		/// it.
		/// </summary>
		private bool bValid;
		public ADUserInfo()
		{
			bValid = false;
			clean();
		}
		/// <summary>
		/// Empty strings rather than null, so getters never return null until a setter stores one.
		/// </summary>
		public void clean()
		{
			strDN = string.Empty;
			strObjGuid = string.Empty;
			strDomain = string.Empty;
			strAccountName = string.Empty;
			strType = string.Empty;
			strManagerDN = string.Empty;
			strDisplayName = string.Empty;
			bValid = false;
		}
		public bool IsValid
		{
			get { return bValid; }
			set { bValid = value; }
		}

		public string DN
		{
			get { return strDN; }
			set { strDN = value; }
		}

		public string ObjGuid
		{
			get { return strObjGuid; }
			set { strObjGuid = value; }
		}
		public string Domain
		{
			get { return strDomain; }
			set { strDomain = value; }
		}
		public string AccountName
		{
			get { return strAccountName; }
			set { strAccountName = value; }
		}
		public string Type
		{
			get { return strType; }
			set { strType = value; }
		}
		public string ManagerDN
		{
			get { return strManagerDN; }
			set { strManagerDN = value; }
		}
		public string DisplayName
		{
			get { return strDisplayName; }
			set { strDisplayName = value; }
		}
	}
}
