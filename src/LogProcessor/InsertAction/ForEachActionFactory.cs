/*
 * Turns a ForEach XML element into a ForEachAction. It reads the path attribute and the required
 * flag, adds one action per child element other than WhenExitLoop in document order through
 * ActionFactory, and sets at most one exit action from the single child of WhenExitLoop. Any error
 * inside, including one from a nested action, is rethrown as a FormatException carrying this
 * element's XML, so nested failures are wrapped from outer to inner.
 */
using System;
using System.Xml.XPath;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    class ForEachActionFactory
    {
        public static ICommand Create(XPathNavigator foreachNode)
        {
            try
            {
                string path = foreachNode.GetAttribute("path", "");
                ForEachAction forEachAction = new ForEachAction(path);

                string required = foreachNode.GetAttribute("required", "");
                // The comparison is case-sensitive: only exactly "true" sets Required, while
                // "True" or a missing attribute leaves it false.
                forEachAction.Required = required.Equals("true");

                XPathNodeIterator childActions = foreachNode.Select("child::*[name()!='WhenExitLoop']");
                if (childActions != null)
                {
                    while (childActions.MoveNext())
                    {
                        forEachAction.AddAction(
                            ActionFactory.Create(childActions.Current));
                    }
                }

                // The path selects children across all WhenExitLoop elements, so a second child or
                // a second WhenExitLoop both make the next MoveNext succeed and raise the error.
                XPathNodeIterator whenExitLoop = foreachNode.Select("WhenExitLoop/*");
                if (whenExitLoop != null && whenExitLoop.MoveNext())
                {
                    forEachAction.WhenExitLoop = ActionFactory.Create(whenExitLoop.Current);

                    if (whenExitLoop.MoveNext())
                    {
                        throw new FormatException(
                            "<ForEach> can have only one <WhenExitLoop> and <WhenExitLoop> in turns can have only one sub action.");
                    }
                }

                return forEachAction;
            }
            catch (Exception e)
            {
                throw new FormatException("Unable to create <ForEach> action from " +
                    foreachNode.OuterXml, e);
            }
        }
    }
}
