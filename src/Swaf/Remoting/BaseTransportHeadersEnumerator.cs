/*
 * Enumerates transport headers in two phases. First it walks the fixed header slots 0 to 3,
 * skipping any slot whose value is null. Then it hands off to the enumerator of the other headers.
 * The _currentIndex field becomes -1 once the fixed slots are done. _bStarted is false until the
 * first MoveNext, so before that call Current returns null.
 */
using System;
using System.Collections;
using System.Runtime.Remoting.Channels;

namespace Swaf.Remoting {
    internal class BaseTransportHeadersEnumerator : IEnumerator
    {
        private bool _bStarted;
        private int _currentIndex;
        private BaseTransportHeaders _headers;
        private IEnumerator _otherHeadersEnumerator;

        public BaseTransportHeadersEnumerator(BaseTransportHeaders headers)
        {
            _headers = headers;
            Reset();
        }

        /// <summary>
        /// Example: if only slot 2 holds a value, the first call checks slots 0, 1 and 2 and
        /// returns true. The next call checks slot 3, reaches 4 and switches to the other headers.
        /// </summary>
        public bool MoveNext()
        {
            if (_currentIndex != -1)
            {
                if(_bStarted)
                {
                _currentIndex++;
                }
                else
                {
                    _bStarted = true;
                }
            
                // Once the index passes slot 3, it is set to -1 so that later calls skip the fixed
                // slots entirely.
                for (; _currentIndex != -1; _currentIndex++)
                {
                    if (_currentIndex >= 4)
                    {
                // switch to _extraHeaders
                        _otherHeadersEnumerator = _headers.GetOtherHeadersEnumerator();
                        _currentIndex = -1;
                        break;
                    }
                    else if (_headers.GetValueFromHeaderIndex(_currentIndex) != null)
                        return true;

                }
            }

            if (_otherHeadersEnumerator == null)
                return false;

            // Clearing the other-headers enumerator once it is exhausted makes later calls return
            // false and makes Current return null.
            if (!_otherHeadersEnumerator.MoveNext())
            {
                _otherHeadersEnumerator = null;
                return false;
            }
            else
                return true;
        }

        public void Reset()
        {
            _bStarted = false;
            _currentIndex = 0;
            _otherHeadersEnumerator = null;
        }

        /// <summary>
        /// For a fixed slot, Current builds a DictionaryEntry of the slot's name and value. After
        /// the switch, it returns the other enumerator's current entry.
        /// </summary>
        public Object Current
        {
            get
            {
                if (_bStarted)
                {
                    if (_currentIndex != -1)
                        return new DictionaryEntry(_headers.MapHeaderIndexToName(_currentIndex), _headers.GetValueFromHeaderIndex(_currentIndex));
                    else if (_otherHeadersEnumerator != null)
                        return _otherHeadersEnumerator.Current;
                }

                return null;
            }
        }
    }
}
