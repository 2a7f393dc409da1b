/*
 * Looks up nodes in XML files under the Bin\XML folder of the main program path, using a
 * dot-separated path. Each step matches a child element by its tag name or by its name attribute,
 * ignoring case. getXMLValue and getXMLList build on getXMLNode and return error messages as their
 * string result instead of throwing.
 */
using System;
using System.Web;
using System.Xml;
using System.Windows.Forms;

using System.Collections.Generic;
using System.Xml.XPath;

/// <summary>
/// Summary description for u_dakoxml.
/// </summary>
public class uXML
{

    /// <summary>
    /// Example: for "db.server", the first step searches the root's child elements and takes the
    /// first element whose tag or name attribute equals "db". The next step searches that element's
    /// children for "server". The root element itself is never matched against the first step.
    /// </summary>
    static public XmlNode getXMLNode(string aFilename, string aNode)
    {
        List<string> path = new List<string>();
        XmlDocument xmlFile = new XmlDocument();
        XmlNode currentNode;
        string foundnodename;

        try
        {
            // .xml is appended when absent, so "config" and "config.xml" load the same file.
            path.AddRange(aNode.Split('.'));
            if (!aFilename.ToLower().EndsWith(".xml"))
            {
                aFilename = aFilename + ".xml";
            }
            xmlFile.Load(uGeneral.getGarteniaMainPath() + @"Bin\XML\" + aFilename);
            currentNode = xmlFile.DocumentElement;
            try
            {
                foreach (string pathItem in path)
                {
                    foundnodename = "";
                    foreach (XmlNode vXMLNode in currentNode.ChildNodes)
                    {
                        if (vXMLNode.NodeType != XmlNodeType.Element) continue;
                        string nodetitle = "";
                        if (vXMLNode.Attributes["name"] != null)
                        {
                            nodetitle = vXMLNode.Attributes["name"].InnerText;
                        }
                        if (vXMLNode.Name.ToLower() == pathItem.ToLower() || pathItem.ToLower() == nodetitle.ToLower())
                        {
                            currentNode = vXMLNode;
                            foundnodename = pathItem;
                            break;
                        }
                    }
                    // A step with no matching child leaves foundnodename unequal to the step and
                    // raises "not found". The message is then prefixed with "Node not found" and
                    // rethrown. File load errors keep only their message.
                    if (foundnodename != pathItem)
                    {
                        throw new Exception(pathItem + " not found");
                    }
                }
                return currentNode;
            }
            catch (Exception foundException)
            {
                throw new Exception("Node not found \n" + foundException.Message);
            }
        }
        catch (Exception UnexpectedException)
        {
            throw new Exception(UnexpectedException.Message);
        }

    }
    /// <summary>
    /// Returns the node's concatenated inner text, or the error message when the lookup fails, so a
    /// failed lookup also comes back as a string.
    /// </summary>
    static public string getXMLValue(string aFilename, string aNode)
    {
        try
        {
            return getXMLNode(aFilename, aNode).InnerText;
        }
        catch (Exception foundException)
        {
            return foundException.Message;
        }
    }
    /// <summary>
    /// Returns the identifiers of the child elements joined by semicolons, using each child's name
    /// attribute if present and its tag name otherwise. Example: children a with name "x" and b
    /// without a name give "x;b". An error returns its message instead.
    /// </summary>
    static public string getXMLList(string aFilename, string aParentNode)
    {
        string Result = "";
        XmlNode vNode = null;
        XmlNode vSubNode = null;
        try
        {
            // check if it contains subNodes
            try
            {
                vNode = getXMLNode(aFilename, aParentNode);
                Int32 teller = vNode.ChildNodes.Count;
            }
            catch
            {
                vNode = getXMLNode(aFilename, aParentNode);
            }
            if (vNode != null)
            {
                if (vNode.HasChildNodes)
                {
                    for (int i = 0; i < vNode.ChildNodes.Count; i++)
                    {
                        vSubNode = vNode.ChildNodes.Item(i);
                        // Comments, text and other non-element children are skipped, so they add
                        // neither an entry nor a separator.
                        if (vSubNode.NodeType != XmlNodeType.Element) continue;
                        // A separator goes before every item except the first, so the result has
                        // no trailing semicolon.
                        Result += (Result != "" ? ";" : "");
                        if (vSubNode.Attributes["name"] != null)
                        {
                            Result += vSubNode.Attributes["name"].Value;
                        }
                        else
                        {
                            Result += vSubNode.Name;
                        }

                    }
                }
            }
        }
        catch (Exception aException)
        {
            Result = aException.Message;
        }
        return Result;
    }
}
