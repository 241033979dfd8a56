/*
 * Builds an ICommand from an XML element that carries slfid and dataType attributes and exactly
 * one child element, which must be specialValue. The child's text names a special value, and the
 * result is an AddValueCommand that later adds that value under the slfid. The XML overload parses
 * and checks the node, then hands the name, slfid and parsed type to the string overload, which
 * constructs the command. Malformed input surfaces as FormatException, and an unknown child
 * element as NotSupportedException.
 */
using System;
using System.Xml.XPath;

namespace AlmeZo.CALLEDOR.LogProcessor
{                       
    public class AddFieldFactory
    {
        public static ICommand GetSpecialValue(XPathNavigator xpn)
        {
            if (null == xpn)
            {
                throw new System.ArgumentNullException();
            }
            // int.Parse throws if slfid is not numeric; a missing attribute comes back from
            // GetAttribute as an empty string, which also fails to parse.
            int slfId = int.Parse(xpn.GetAttribute("slfid", ""));
            string dataType = xpn.GetAttribute("dataType", "");
            FieldDataType valueType = convertDataTypeString(slfId, dataType);

            XPathNodeIterator iterator =
                xpn.SelectChildren(XPathNodeType.Element);
            if (null == iterator)
            {
                throw new FormatException("no value defined.");
            }
            // Count is checked before MoveNext so that two or more children are rejected instead
            // of quietly using the first; zero children fall through to the MoveNext check below.
            if (iterator.Count > 1)
            {
                throw new FormatException("more than one value defined.");
            }
            if (!iterator.MoveNext())
            {
                throw new FormatException("no value defined.");
            }
            XPathNavigator valueOption = iterator.Current;

            if (valueOption.LocalName.Equals("specialValue"))
            {
                return AddFieldFactory.GetSpecialValue(
                    valueOption.Value, slfId, valueType);
            }
            else
            {
                throw new NotSupportedException(
                    "Not support under <AddField>: " + valueOption.LocalName);
            }
        }

        /// <summary>
        /// Matching is case-insensitive, so "string" and "STRING" both map to FieldDataType.String;
        /// any parse failure, including an empty attribute, is rethrown as a FormatException naming
        /// the slfid.
        /// </summary>
        private static FieldDataType convertDataTypeString(int slfid, string dataType)
        {
            try
            {
                return (FieldDataType)Enum.Parse(typeof(FieldDataType), dataType, true);
            }
            catch
            {
                string errMsg = String.Format("<AddField slfid='{0}'> has invalid 'dataType' attribute: {1}", 
                    slfid, dataType);
                throw new FormatException(errMsg);
            }
        }

        public static ICommand GetSpecialValue(
            string specialValueName, int slfid, FieldDataType valueType)
        {
            if (null == specialValueName)
            {
                throw new System.ArgumentNullException();
            }
            return new AddValueCommand(slfid, valueType, specialValueName);
        }
    }
}
