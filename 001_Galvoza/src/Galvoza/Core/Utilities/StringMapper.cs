/*
 * Loads two-way tables between 16-bit codes and names, from an embedded resource or a file, and
 * groups them by map type. A Map reads its lines once in LoadMapTable, filling one table from code
 * to name and one from lowercased name to code. StringMapper holds Maps keyed by MapType, loads
 * them all, and lowercases a name before asking a Map. Lookups only give fallbacks until AddMap
 * and LoadMapTables have run.
 */
using System;
using System.Collections;

using System.IO;
using System.Reflection;

namespace Galvoza.Core.Utilities
{
    internal class Map
    {
        private UInt16 m_MapType;
        private string m_FileName;
        /// <summary>
        /// Keyed by boxed UInt16 codes, which is why the int indexer converts its key to UInt16
        /// before the lookup.
        /// </summary>
        private Hashtable m_ValueTable;
        private Hashtable m_StringTable;

        public Map(UInt16 nType, String FileName)
        {
            m_MapType = nType;
            m_FileName = FileName;
            m_ValueTable = new Hashtable();
            m_StringTable = new Hashtable();
        }
        
        /// <summary>
        /// Returns the number if items stored
        /// </summary>
        public int Count
        {
            get
            {
                lock (m_ValueTable)
                {
                    return (m_ValueTable.Count);
                }
            }
        }

        public Int32 this[String strKey]
        {
            get
            {
                lock (m_StringTable)
                {
                    // An unknown name gives -1, and every 16-bit code, 0xFFFF too, its own value.
                    if (m_StringTable[strKey] == null)
                        return (-1);
                    else
                        return ((UInt16)m_StringTable[strKey]);
                }
            }
        }
        /// <summary>
        /// Convert.ToUInt16 throws OverflowException for a negative code or one above 65535; a code
        /// in range with no entry gives null.
        /// </summary>
        public string this[Int32 nKey]
        {
            get
            {
                lock (m_ValueTable)
                {
                    return ((String)m_ValueTable[Convert.ToUInt16(nKey)]);
                }
            }

        }
        public UInt16 MapType
        {
            get { return (m_MapType); }
        }

        public String FileName
        {
            get { return(m_FileName);}
        }

        public bool IsValidData(char ch)
        {
            return (!Char.IsWhiteSpace(ch) && !Char.IsControl(ch));
        }

        public bool IsEndOfLine(char ch)
        {
            return (Char.IsControl(ch));
        }

        public bool IsDataLeft(Stream str)
        {
            return (str.Position < str.Length);
        }

        /// <summary>
        /// The name is tried first as a manifest resource of this assembly and only then as a file
        /// path. Each line is a hex code, whitespace, then a name, so "1A  Open Port" gives code 26
        /// and name "Open Port", stored under "open port".
        /// </summary>
        public void LoadMapTable()
        {
            Assembly _assembly;
            Stream str;
            BinaryReader br;

            _assembly = Assembly.GetExecutingAssembly();
            str = _assembly.GetManifestResourceStream(m_FileName);
            if (str == null)
            {
                str = new FileStream(m_FileName, FileMode.Open,
                    FileAccess.Read, FileShare.Read);
            }
            br = new BinaryReader(str);
            UInt16 nKey = 0;
            String strKey;
            String strValue;
            while (IsDataLeft(str))
            {
                strValue = null;
                strKey = null;
                // Key chars are gathered up to the first whitespace or control byte; such bytes
                // are then stepped over one by one until the next data char, which starts the
                // value.
                while (IsDataLeft(str))
                {
                    if (IsValidData((char)br.PeekChar()))
                    {
                        strKey += br.ReadChar().ToString();
                        continue;
                    }
                    br.BaseStream.Position++;
                    if (!IsDataLeft(str)) break;
                    if (IsValidData((char)br.PeekChar()))
                        break;
                }
                // A key with no chars leaves strKey null, which converts to 0; a non-hex key
                // throws FormatException.
                nKey = Convert.ToUInt16(strKey, 16);
                // The value keeps inner spaces and ends at a control char; a run of them, as in
                // CRLF, is skipped whole.
                while (IsDataLeft(str))
                {
                    if (IsEndOfLine((char)br.PeekChar()))
                    {
                        br.BaseStream.Position++;
                        if (!IsDataLeft(str)) break;
                        if (IsEndOfLine((char)br.PeekChar())) continue;
                        break;
                    }
                    strValue += br.ReadChar().ToString();
                }

                // Hashtable.Add throws ArgumentException if a code repeats or two names match once
                // lowercased.
                m_ValueTable.Add(nKey, strValue);
                m_StringTable.Add(strValue.ToLower(), nKey);
            }
            br.Close();
            str.Close();
        }
    }

    internal class StringMapper
    {
        Hashtable m_aMaps;

        public StringMapper()
        {
            m_aMaps = new Hashtable();
        }
        public void AddMap(Map StrMap)
        {
            lock(m_aMaps)
            {
                m_aMaps.Add(StrMap.MapType,StrMap);
            }
        }
        public void LoadMapTables()
        {
            lock (m_aMaps)
            {
                foreach (Map mapEntry in m_aMaps.Values)
                {
                    mapEntry.LoadMapTable();
                }
            }
        }
        /// <summary>
        /// Returns 0 when no map has this type, the same as a name mapped to code 0, and -1 when
        /// the map lacks the name.
        /// </summary>
        public Int32 StringToValue(UInt16 nType, String strVal)
        {
            Map strMap = (Map)m_aMaps[nType];
            if (strMap != null)
                return (strMap[strVal.ToLower()]);

            return (0);
        }
        /// <summary>
        /// The UInt16 widens to int, so Map's int indexer answers.
        /// </summary>
        public String ValueToString(UInt16 nType, UInt16 nValue)
        {
            Map strMap = (Map)m_aMaps[nType];
            if (strMap != null)
                return (strMap[nValue]);

            return (null);
        }
    }
}
