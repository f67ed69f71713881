using System;
using System.Collections;
using System.Runtime.Remoting.Channels;

namespace Swaf.Remoting {
    /// <summary>
    /// Transport headers that keep the four well known headers in fields and any other
    /// header in a hashtable; BaseTransportHeadersEnumerator walks both.
    /// </summary>
    [Serializable]
    internal class BaseTransportHeaders : ITransportHeaders
    {
        /// <summary>
        /// Order matters: ContentType uses index 1, and the enumerator maps indexes back to these
        /// names.
        /// </summary>
        private static readonly string[] s_headerNames = { "__RequestUri", "Content-Type", "__IPAddress", "__ConnectionId" };
        private object[] _headerValues = new object[4];
        private Hashtable _otherHeaders;

        public string ContentType
        {
            get { return (string)_headerValues[1]; }
            set { _headerValues[1] = value; }
        }

        public object this[object key]
        {
            get
            {
                // The four known names match ignoring case. Any other key lives in the hashtable,
                // which is created on the first such set and also ignores case. Reading it before
                // any set returns null.
                int index = MapHeaderNameToIndex(key as string);
                if (index != -1)
                    return _headerValues[index];
                return _otherHeaders == null ? null : _otherHeaders[key];
            }
            set
            {
                int index = MapHeaderNameToIndex(key as string);
                if (index != -1)
                    _headerValues[index] = value;
                else
                {
                    if (_otherHeaders == null)
                        _otherHeaders = new Hashtable(StringComparer.OrdinalIgnoreCase);
                    _otherHeaders[key] = value;
                }
            }
        }

        public IEnumerator GetEnumerator()
        {
            return new BaseTransportHeadersEnumerator(this);
        }

        internal IEnumerator GetOtherHeadersEnumerator()
        {
            // Null until some non-standard header has been set, so callers must check.
            return _otherHeaders == null ? null : ((IDictionary)_otherHeaders).GetEnumerator();
        }

        internal object GetValueFromHeaderIndex(int index)
        {
            return _headerValues[index];
        }

        internal string MapHeaderIndexToName(int index)
        {
            return s_headerNames[index];
        }

        internal int MapHeaderNameToIndex(string name)
        {
            for (int i = 0; i < s_headerNames.Length; i++)
                if (String.Compare(s_headerNames[i], name, true) == 0)
                    return i;
            return -1;
        }
    }
}
