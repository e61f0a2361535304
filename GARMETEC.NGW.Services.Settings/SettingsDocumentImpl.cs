/*
 * Keeps one XML settings document in memory behind a reader/writer lock, and lets callers read and
 * write text values and XML fragments addressed by XPath. Open, Recover and Initialise load or
 * create the document. XmlDocumentRevisionManager handles the files, named
 * settings.{application}.{user}.xml, and Save hands the document to that manager. Every read and
 * write calls CheckOpen, so the document must first be opened, recovered or initialised; until
 * then the root-less document from the field initialiser makes them throw. Writes to a missing
 * path build the missing elements below the root through CreateValueNode, CreateNodesAlongPath and
 * TokenisePath.
 */
namespace GARMETEC.NGW.Services.Settings
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.XPath;
    using System.Collections;
    using System.Threading;
    using System.Diagnostics;
    using System.Windows.Forms;

    using GARMETEC.NGW.Services.Settings.Properties;
    using GARMETEC.Service.Api;
    using log4net;

    /// <summary>
    /// Class used to store settings.
    /// </summary>
    public class SettingsDocumentImpl : MarshalByRefObject, ISettingsDocument
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsDocumentImpl"/> class.
        /// </summary>
        public SettingsDocumentImpl()
        {
        }

        #region Implementation of ISettingsDocument

        /// <inheritdoc/>
        public void Initialise()
        {
            if (_log.IsDebugEnabled)
                _log.Debug("Creating new settings XML Document");

            // The writer lock keeps every reader out while the document is swapped.
            _lock.AcquireWriterLock(LOCK_TIMEOUT);
            try
            {
                try
                {
                    m_document = new XmlDocument();
                    // The bare settings root is what CreateValueNode requires as the first segment
                    // of every path written later.
                    m_document.LoadXml("<settings/>");
                    if (_log.IsDebugEnabled)
                        _log.Debug("New settings document created");
                }
                catch (Exception e)
                {
                    // Failures are logged and swallowed, so the caller gets no exception and must
                    // check IsOpen to learn whether the document is usable.
                    _log.Fatal("Failed to create settings XML Document", e);
                }
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }
        }

        /// <inheritdoc/>
        public void Open(string application, string user)
        {
            // Opens without creating: even when the file is missing, the name is still passed to
            // the revision manager's GetCurrent, which decides the outcome.
            Open(application, user, false);
        }

        /// <inheritdoc/>
        public void Open(string application, string user, bool create)
        {
            // For example, application 'App' and user 'u1' give 'settings.App.u1.xml'. Recover and
            // Save build the name the same way, so all three must be given the same pair.
            string filename = string.Format("settings.{0}.{1}.xml", application, user);
            if (_log.IsDebugEnabled)
                _log.DebugFormat("Open settings for application '{0}' and user '{1}'", application, user);
            
            _lock.AcquireWriterLock(LOCK_TIMEOUT);
            try
            {
                // check for the existence of the file
                string path = Path.Combine(XmlDocumentRevisionManager.Instance.ApplicationDataPath, filename);

                // a file doesn't exist, check to see if file creation is requested
                if (!File.Exists(path))
                {
                    // create the settings file, desired if no one has written settings yet
                    if (create)
                    {
                        // Initialise takes the writer lock again; ReaderWriterLock lets the thread
                        // that already holds it do so. The return still runs the finally that
                        // releases this outer hold.
                        Initialise();
                        return;
                    }
                }

                // otherwise, grab the latest revision from the necessary file
                m_document = XmlDocumentRevisionManager.Instance.GetCurrent(filename);
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }
        }

        /// <inheritdoc/>
        public bool Recover(string application, string user)
        {
            string filename = string.Format("settings.{0}.{1}.xml", application, user);
            _log.DebugFormat("Attempting recovery of {0}", filename);

            _lock.AcquireWriterLock(LOCK_TIMEOUT);
            try
            {
                // Replaces the in-memory document with whatever GetMostRecentGoodRevision returns.
                // A null result leaves m_document null, so IsOpen is false and the method returns
                // false.
                m_document = XmlDocumentRevisionManager.Instance.GetMostRecentGoodRevision(filename);
                return (m_document != null);
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }
        }

        /// <inheritdoc/>
        public void Close()
        {
            _lock.AcquireWriterLock(LOCK_TIMEOUT);
            try
            {
                // After this, every accessor that calls CheckOpen throws until Open, Recover or
                // Initialise runs again.
                m_document = null;
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }
        }

        /// <inheritdoc/>
        public bool IsOpen
        {
            get
            {
                // A reader lock is enough, so several callers may test this at once. A document
                // with no root element counts as closed, just as in CheckOpen.
                _lock.AcquireReaderLock(LOCK_TIMEOUT);
                try
                {
                    return (m_document != null) && (m_document.DocumentElement != null);
                }
                finally
                {
                    _lock.ReleaseReaderLock();
                }
            }
        }

        /// <inheritdoc/>
        public void Save(string application, string user)
        {
            string filename = string.Format("settings.{0}.{1}.xml", application, user);
            // Only a reader lock is taken, so GetValue and GetXML calls run during the save while
            // the writing methods wait.
            _lock.AcquireReaderLock(LOCK_TIMEOUT);
            try
            {
                try
                {
                    XmlDocumentRevisionManager.Instance.Store(m_document, filename);
                }
                catch (Exception e)
                {
                    // Store failures are not rethrown. They are logged and written to the Windows
                    // event log under the product name, and if the event-log write fails that
                    // failure is only logged.
                    _log.ErrorFormat("Unable to save document '{0}'", filename, e);

                    string desc = string.Format(Resources.String_Log_Error_SaveDocument, filename);
                    try
                    {
                        EventLog.WriteEntry(Application.ProductName, desc, EventLogEntryType.Error);
                    }
                    catch
                    {
                        _log.ErrorFormat("Unable to write an entry to the event log: '{0}'", desc);
                    }
                }
            }
            finally
            {
                _lock.ReleaseReaderLock();
            }
        }

        /// <inheritdoc/>
        public string GetValue(string xpath, string defaultValue)
        {
            // The XPath is evaluated against the document element. An absolute path such as
            // '/settings/a' still resolves from the document root.
            _lock.AcquireReaderLock(LOCK_TIMEOUT);

            try
            {
                CheckOpen();

                XmlElement	docElement	= m_document.DocumentElement;
                XmlNode		node		= docElement.SelectSingleNode(xpath);

                if (node == null)
                {
                    // if node is null, return the default value
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("Failed to get value from '{0}' because node is null, returning default value of '{1}' instead", xpath, defaultValue);
                    return defaultValue;
                }

                // A node whose first child is an element holds structure, not a value, so the
                // default is returned. For example, with a containing 5, '/settings/a' gives '5';
                // if a instead contains an element b, it gives the default. An empty element has
                // no first child and yields the empty string.
                if (node.FirstChild != null)
                {
                    if (node.FirstChild.NodeType == XmlNodeType.Element)
                    {
                        if (_log.IsDebugEnabled)
                            _log.DebugFormat("Failed to get value from '{0}' because FirstChild node is not an element, returning default value of '{1}' instead", xpath, defaultValue);
                        return defaultValue;
                    }
                }
                return node.InnerText;
            }
            finally
            {
                _lock.ReleaseReaderLock();
            }
        }

        /// <inheritdoc/>
        public void SetValue(string xpath, string strValue)
        {
            _lock.AcquireWriterLock(LOCK_TIMEOUT);

            try
            {
                CheckOpen();

                XmlElement	docElement	= m_document.DocumentElement;
                XmlNode		node		= docElement.SelectSingleNode(xpath);

                // Missing nodes are created along the path: SetValue on '/settings/x/y' against an
                // empty settings root yields settings, then x, then y holding the value.
                if (node == null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("node for path '{0}' does not exist, creating value node", xpath);
                    // node doesn't exist
                    // must create it
                    node = CreateValueNode(xpath);
                }

                // Setting InnerText replaces all existing children of the node, child elements
                // included, with a single text node.
                node.InnerText = strValue;
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }
        }


        /// <inheritdoc/>
        public string GetXML(string xpath, string deflt)
        {
            return GetXML(xpath, deflt, false);
        }

        /// <inheritdoc/>
        public string GetOuterXML(string xpath, string deflt)
        {
            return GetXML(xpath, deflt, true);
        }

        /// <inheritdoc/>
        public void SetXML(string xpath, string xml)
        {
            _lock.AcquireWriterLock(LOCK_TIMEOUT);

            try
            {
                CheckOpen();

                // create an XML document object
                // import the given XML to ensure same document for all appended data
                // then find the element in the given path and append the data
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external references in the fragment, such as an external DTD,
                // are not fetched during parsing.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(xml);

                // A node built by another XmlDocument cannot be inserted into m_document, so a
                // deep copy owned by m_document is made first.
                XmlNode objectNode = m_document.ImportNode(xmlDoc.DocumentElement, true);
                RemoveNonContent(objectNode);

                XmlElement docElement = m_document.DocumentElement;
                XmlNode valueNode = docElement.SelectSingleNode(xpath);

                if (valueNode == null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("Failed to set xml for '{0}' because node is null, creating value node instead.", xpath);
                    // find the last element in the xpath expression
                    // create all the value nodes until this point
                    valueNode = CreateValueNode(xpath);
                }

                // Only one child per element name is kept under the value node. An existing child
                // with the fragment root's name is replaced; otherwise the fragment is appended.
                // For example, storing a dictionary element twice at the same path leaves a single
                // dictionary.
                XmlNode child = valueNode.SelectSingleNode(string.Format("./{0}", objectNode.Name));
                if (child != null)
                {
                    valueNode.ReplaceChild(objectNode, child);
                }
                else
                {
                    valueNode.AppendChild(objectNode);
                }
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }
        }

        /// <inheritdoc/>
        public void Remove(string xpath)
        {
            _lock.AcquireWriterLock(LOCK_TIMEOUT);
            try
            {
                CheckOpen();
                // Unlike the other accessors, this selects from the document node rather than the
                // document element. A path that matches nothing is silently ignored.
                XmlNode n = m_document.SelectSingleNode(xpath);
                if (n != null)
                {
                    // A node with no parent cannot be detached, so InvalidOperationException is
                    // thrown instead.
                    if (n.ParentNode == null)
                        throw new InvalidOperationException("attempt to remove the root node");
                    n.ParentNode.RemoveChild(n);
                }
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }
        }
        #endregion

        #region Private members

        /// <summary>
        /// Works only on the top node it is given, not its descendants. Any exception is logged and
        /// swallowed, so SetXML goes on to store the node as far as it was cleaned.
        /// </summary>
        private static void RemoveNonContent(XmlNode objectNode)
        {
            try
            {
                objectNode.Prefix = "";

                XmlAttributeCollection coll = objectNode.Attributes;
                // Attributes are walked from last to first so that removing one does not shift the
                // indices still to be visited.
                int i = coll.Count;
                while (i > 0)
                {
                    i--;
                    XmlAttribute attrib = coll[i];
                    System.Xml.XPath.XPathNavigator navigator = attrib.CreateNavigator();
                    System.Xml.XPath.XPathNodeType xtype = navigator.NodeType;
                    // xmlns declarations report the Namespace node type through their navigator
                    // and are dropped; ordinary attributes stay.
                    if ((xtype == System.Xml.XPath.XPathNodeType.Namespace) ||
                        (xtype == System.Xml.XPath.XPathNodeType.ProcessingInstruction))
                    {
                        coll.Remove(attrib);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Problem setting xml", e);
            }
        }

        /// <summary>
        /// Needs an absolute path whose first segment names the root, such as '/settings/a/b'. Any
        /// other first segment throws ApplicationException; after the check, only the remaining
        /// segments are walked.
        /// </summary>
        private XmlNode CreateValueNode(string xpath)
        {
            // tokenise into categories
            ArrayList categories = new ArrayList();
            TokenisePath(xpath, categories, "/");

            XmlNode current = m_document.DocumentElement;
            if (current.Name != (string)categories[0])
            {
                if (_log.IsErrorEnabled)
                    _log.ErrorFormat("Problem creating value node. Root node of '{0}' does not match '{1}' for xpath '{2}'", current.Name, categories[0], xpath);
                throw new ApplicationException("Root node of settings file does not match the XPATH expression : " + categories[0]);
            }

            // first element should now be root
            categories.RemoveAt(0);

            // traverse tree, creating missing elements where neccessary
            return CreateNodesAlongPath(current, categories);
        }

        /// <summary>
        /// Each segment serves both as a relative XPath for finding an existing child and as the
        /// name of the element to create. Segments must therefore be plain element names with no
        /// predicates or axes. The first matching child is reused, and created elements have no
        /// namespace.
        /// </summary>
        private XmlNode CreateNodesAlongPath(XmlNode current, ArrayList catTokens)
        {
            foreach (string cat in catTokens)
            {
                XmlNode child = current.SelectSingleNode(cat);
                if (child == null)
                {
                    child = m_document.CreateNode(XmlNodeType.Element, cat, "");
                    current.AppendChild(child);
                }
                current = child;
            }

            return current;
        }

        /// <summary>
        /// Splits on the separator, starting after its first occurrence. Trace for '/settings/a':
        /// start is 0 and next is 9, giving 'settings'. No separator follows, so the length
        /// (11-1)-9 = 1 gives 'a', and next is set to 11, which ends the loop. A path without a
        /// leading separator loses its first segment, so 'settings/a' yields only 'a'. A string
        /// with no separator yields itself as the only token.
        /// </summary>
        private static void TokenisePath(string xpath, IList tokens, string seperator)
        {
            int start = xpath.IndexOf(seperator);

            // tokenise the strong into categories
            int next = 0;
            int totalLength = xpath.Length;
            while (next != totalLength)
            {
                next = xpath.IndexOf(seperator, start+1);

                if (next == -1)
                {
                    // at end, no more seperators
                    int len = (totalLength - 1) - start;
                    string substr = xpath.Substring(start+1, len);
                    next = totalLength;
                    tokens.Add(substr);
                }
                else
                {
                    int len = (next - 1) - start;
                    string substr = xpath.Substring(start + 1, len);
                    tokens.Add(substr);
                }

                start = next;
            }
        }

        /// <summary>
        /// Callers hold the lock when calling this, so the open test and the use that follows see
        /// the same document.
        /// </summary>
        private void CheckOpen()
        {
            bool bOpen = (m_document != null) && (m_document.DocumentElement != null);

            if (!bOpen)
            {
                string desc = "A settings document is being accessed but has not been opened";
                _log.Error(desc);
                throw new ApplicationException(desc);
            }
        }

        /// <summary>
        /// Shared body of GetXML and GetOuterXML. When outer is set, OuterXml includes the node's
        /// own tags; otherwise InnerXml gives only the markup of its children. A missing node
        /// returns deflt.
        /// </summary>
        private string GetXML(string xpath, string deflt, bool outer)
        {
            _lock.AcquireReaderLock(LOCK_TIMEOUT);

            try
            {
                CheckOpen();

                XmlElement docElement = m_document.DocumentElement;
                XmlNode node = docElement.SelectSingleNode(xpath);

                if (node == null)
                {
                    if (_log.IsDebugEnabled)
                        _log.DebugFormat("Failed to get xml from '{0}' because node is null, returning default value of '{1}' instead", xpath, deflt);
                    return deflt;
                }

                return ((outer) ? node.OuterXml : node.InnerXml);
            }
            finally
            {
                _lock.ReleaseReaderLock();
            }
        }

        #endregion

        #region Member variables

        /// <summary>
        /// Replaced as a whole by Initialise, Open and Recover, and set to null by Close; every
        /// access goes through _lock.
        /// </summary>
        private XmlDocument m_document = new XmlDocument();
        /// <summary>
        /// Readers share this lock, while Initialise, Open, Recover, Close, SetValue, SetXML and
        /// Remove take it exclusively.
        /// </summary>
        private readonly ReaderWriterLock _lock = new ReaderWriterLock();
        /// <summary>
        /// -1 is the infinite timeout, so lock calls wait instead of timing out.
        /// </summary>
        private const int LOCK_TIMEOUT = -1;

        #endregion

        private static readonly ILog _log = LogManager.GetLogger(typeof(SettingsDocumentImpl));
    }
}
