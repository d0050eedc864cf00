/*
 * A tree of named nodes, each holding an optional value and a table of children keyed by name.
 * Every node of one tree points at the same root, and that root is the lock (SyncRoot) for
 * whole-tree work such as writing XML, removing and clearing. Single child-table changes lock that
 * node's table, and value changes lock the node itself. AddTree grafts a separate tree under a
 * node and moves all its nodes to the new root. WriteData turns a node and everything below it
 * into nested XML elements, carrying the name, value and type as text and attributes.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using CyneTro.Logging;

namespace Galvoza.Core.Utilities {
    //*----- Declaration Section ------------------------------------------------------*
    internal sealed class STNode:object {
        #region Constructors
        public STNode():
            this(null) {
        }

        /// <summary>
        /// A node made here is its own root and so its own lock, forming a separate tree until
        /// AddTree grafts it in.
        /// </summary>
        public STNode(string name) {            
            m_name = name;
            m_value = null;
            m_parent = null;
            m_root = this;
        }

        /// <summary>
        /// Used by AddNode, which passes its own root so the child shares the tree's lock; a null
        /// root makes the node a root of its own.
        /// </summary>
        private STNode(string name, STNode parent, STNode root) {
            m_parent = parent;
            m_name = name;
            if(root == null) {
                m_root = this;
            } else {
                m_root = root;
            }
        }
        #endregion

        #region Serialization Methods
        public void WriteData(string path) {
            WriteData(path, System.Text.Encoding.UTF8);
        }
        public void WriteData(string path, System.Text.Encoding enc) {
            // FileMode.Create truncates an existing file. FileShare.None keeps other openers out
            // until the stream is closed.
            // The stream is closed even when writing throws.
            using(FileStream fs = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None)) {
                WriteData(fs, enc);
            }
        }
        public void WriteData(Stream stream, System.Text.Encoding enc) {
            TextWriter tw = new StreamWriter(stream, enc);
            WriteData(tw);
        }
        public void WriteData(TextWriter tw) {
            XmlWriter xw = new XmlTextWriter(tw);
            this.WriteData(xw);
        }
        /// <summary>
        /// Each child is written by calling this again, which takes the same SyncRoot lock; the
        /// lock is reentrant for the thread, so the nesting does not block. A node named "a" with
        /// the value 5 and no children gives an STNode element with name "a" and a value element of
        /// type Int32 holding the text 5.
        /// </summary>
        public void WriteData(XmlWriter xw) {
            lock(SyncRoot) {
                xw.WriteStartElement(this.GetType().Name);
                xw.WriteAttributeString("name", m_name);
                //write value
                if(m_value != null) {
                    xw.WriteStartElement("value");
                    // The full type name is kept so a reader can find the class, and the value
                    // writes itself inside an element named after its short type name.
                    if(m_value is IXmlSerializable) {
                        xw.WriteAttributeString("type", m_value.GetType().FullName);
                        xw.WriteStartElement(m_value.GetType().Name);
                        ((IXmlSerializable)m_value).WriteXml(xw);
                        xw.WriteEndElement();
                    } else {
                        // Enums carry the full type name, other values only the short one, and the
                        // text is the plain ToString.
                        if(m_value is Enum) {
                            xw.WriteAttributeString("type", m_value.GetType().FullName);
                        } else {
                            xw.WriteAttributeString("type", m_value.GetType().Name);
                        }
                        xw.WriteString(m_value.ToString());
                    }
                    xw.WriteEndElement();
                }
                //write children
                if(m_children.Count > 0) {
                    xw.WriteStartElement("children");
                    xw.WriteAttributeString("count", m_children.Count.ToString());
                    // Hashtable enumeration order is not the order the children were added, so the
                    // XML order can differ from it.
                    foreach(STNode n in m_children.Values) {
                        n.WriteData(xw);
                    }
                    xw.WriteEndElement();
                }
                xw.WriteEndElement();
            }
            xw.Flush();
        }
        #endregion
        
        
        #region Properties

        /// <summary>
        /// Every node of a tree returns the same root here, so locking SyncRoot on any node
        /// excludes whole-tree work on all the others.
        /// </summary>
        public object SyncRoot {
            get { return m_root; }
        }
        

        public string Name {
            get { return m_name; }
        }
        /// <summary>
        /// The child is built and given its value before the Add. Hashtable.Add throws
        /// ArgumentException for a name already present, and then no child is added.
        /// </summary>
        public STNode AddNode(string name, object value) {                                    
            STNode child = new STNode(name, this, m_root);
            child.Value = value;
            lock(m_children) {
                m_children.Add(name, child);
            }
            return child;
        }
        public STNode AddNode(string name) {
            STNode child = new STNode(name, this, m_root);
            lock(m_children) {
                m_children.Add(name, child);
            }
            return child;
        }
        public bool Contains(string child) {
            lock(m_children) {
                return m_children.Contains(child);
            }
        }        
        public STNode Root {
            get { return m_root; }
        }
        public bool IsRoot {
            get { 
                lock(SyncRoot) {                  
                    return (m_root == this);
                }
            }
        }        
        //Index Operator
        public STNode this[string name] {
            // Hashtable returns null for a missing name instead of throwing, and Remove relies on
            // that to do nothing for an unknown child.
            get {
                lock(m_children) {
                    return (STNode)m_children[name];
                }
            }
        }
        public STNode Parent {
            get { return m_parent; }
        }
        /// <summary>
        /// Hashtable.Values refers back to the table rather than copying it, so it changes as
        /// children are added or removed.
        /// </summary>
        public ICollection Children {
            get {
                lock(m_children) {
                    return m_children.Values;
                }
            }
        }
        /// <summary>
        /// The setter stores the string itself as the value, so it replaces any typed value with a
        /// string.
        /// </summary>
        public string ValueString {
            get {
                lock(this) {
                    if(m_value != null) {
                        return m_value.ToString();
                    } else {
                        return null;
                    }
                }
            }
            set {
                lock(this) {
                    m_value = value;
                }
            }
        }

        public object Value {
            get {
                lock(this) {
                    return m_value;
                }
            }
            set {
                lock(this) {
                    m_value = value;
                }
            }
        }

        public void Remove(string name) {
            Remove(name, false);
        }
        /// <summary>
        /// An unknown name is ignored. With dispose, the removed subtree is then cleared, which
        /// disposes every IDisposable value in it.
        /// </summary>
        public void Remove(string name, bool dispose) {
            STNode n = this[name];
            if(n != null) {
                // the locks that Clear and AddNode take
                lock(SyncRoot) {
                    lock(m_children) {
                        m_children.Remove(n.Name);
                    }
                }
                if(dispose) {
                    n.Clear(true);
                }
            }
        }

        public void Clear() {
            Clear(false);
        }
        /// <summary>
        /// Works depth first: this node's value is disposed if asked, each child clears its own
        /// subtree, then the table is emptied. The node's own value stays set.
        /// </summary>
        public void Clear(bool disposeValues) {
            lock(SyncRoot) {
                if(disposeValues) {
                    if(this.Value is IDisposable) {
                        ((IDisposable)this.Value).Dispose();
                    }
                }
                foreach(STNode n in this.Children) {
                    n.Clear(disposeValues);
                }
                m_children.Clear();
            }
        }

        /// <summary>
        /// The tree must be a root and come from another tree. For example, with roots a and b
        /// where b has a child c, a.AddTree(b) makes a the parent of b and the root of both b and
        /// c; a second a.AddTree(b) then throws because b is no longer a root. A name already under
        /// this node makes Add throw before the parent and root change.
        /// </summary>
        public void AddTree(STNode tree) {
            if(!tree.IsRoot) {
                LOG.ERROR("Can only add root nodes");
                throw new ArgumentException("Node to add must be root");
            }
            if(tree.Root == this.Root) {
                LOG.ERROR("Cannot add a tree to itself");
                throw new InvalidOperationException("Cannot add a tree to itself");
            }
            lock(SyncRoot) {
                // Locks the target tree's root, then the grafted tree's root, which until SetRoot
                // is the grafted node itself.
                lock(tree.SyncRoot) {
                    m_children.Add(tree.Name, tree);
                    tree.m_parent = this;
                    tree.SetRoot(m_root);
                }
            }
        }
        /// <summary>
        /// Walks the whole grafted subtree so each node's SyncRoot becomes the new root.
        /// </summary>
        private void SetRoot(STNode root) {
            m_root = root;
            foreach(STNode node in m_children.Values) {
                node.SetRoot(root);
            }
        }

        #endregion

        #region Private Data Members
        /// <summary>
        /// Keys are child names and values are STNode objects; the indexer casts them back.
        /// </summary>
        Hashtable m_children = new Hashtable();
        object m_value;
        STNode m_parent;
        string m_name;
        STNode m_root;
        #endregion                
    }




    //*----- End of File --------------------------------------------------------------*    
}//end of namespace Galvoza.Core.Utilities
