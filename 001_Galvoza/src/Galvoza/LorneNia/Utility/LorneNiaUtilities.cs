/*
 * Captures the call stack once, when a StackTraceInfo is constructed, and keeps it as text.
 * ToString hands back that saved text, so it shows where the object was created, not where it is
 * later printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;
using System.Diagnostics;
using System.Management;
using System.Xml.XPath;
using System.Xml.Xsl;
using CyneTro.Logging;

namespace Galvoza.LorneNia.Utility {
    //*----- Declaration Section ------------------------------------------------------*
    internal class StackTraceInfo {
        #region Class Private Fields
        private string m_traceStr;
        #endregion Class Private Fields

        #region Constructor
        public StackTraceInfo() {
            //Save the stack trace string
            StackTrace st = new StackTrace();
            m_traceStr = st.ToString();
        }
        #endregion Constructor

        #region object method overrides
        /// <summary>
        /// Returns the string stored by the constructor, so repeated calls give the same snapshot
        /// instead of a new trace.
        /// </summary>
        public override string ToString() {
            return m_traceStr;
        }
        #endregion object method overrides

    }


}
