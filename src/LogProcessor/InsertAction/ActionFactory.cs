/*
 * Turns one action element of a NonBatchLog definition into its ICommand by the element's local
 * name, handing the node to that action kind's factory; any other name throws
 * NotSupportedException carrying the element's XML.
 */
using System;
using System.Xml.XPath;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    /// <summary>Creates the action of a NonBatchLog element: CallStoredProcedure, ForEach or Join.</summary>
    static class ActionFactory
    {
        public static ICommand Create(XPathNavigator actionNode)
        {
            // Matching is on LocalName, so a namespace prefix on the element does not change which
            // factory is picked.
            switch (actionNode.LocalName)
            {
                case LogMeta.NonCommand_CallStoredProcedure:
                    return CallStoredProcedureActionFactory.Create(actionNode);
                case LogMeta.NonCommand_ForEach:
                    return ForEachActionFactory.Create(actionNode);
                case LogMeta.NonCommand_Join:
                    return JoinValueActionFactory.Create(actionNode);
                default:
                    throw new NotSupportedException("Unsupported action: " + actionNode.OuterXml);
            }
        }
    }
}
