using System.Collections.Generic;
using log4net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System;

namespace OBRELIA.Obdario.NetManager.Driver.Bluetooth
{
    /// <summary>
    /// Allow-list of regular expressions matched against MAC addresses. While disabled, every
    /// address matches. All list access locks _macFilter.
    /// </summary>
    public class MacFilter
    {
        /// <summary>
        /// Enables or disables MAC address filtering.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Removes all entries from the filter.
        /// </summary>
        public void Clear()
        {
            lock (_macFilter) {
                _macFilter.Clear();
            }
        }

        /// <summary>
        /// Gets or replaces the current list of regular expressions to be matched against the MAC address.
        /// </summary>
        /// <returns>The current list of expressions.</returns>
        public List<string> Entries
        {
            get
            {
                List<string> theCopy = new List<string>();
                lock (_macFilter) {
                    theCopy.AddRange(_macFilter);
                }
                return theCopy;
            }
            // Replaces the whole list under a single lock, so IsMatching never sees a half-filled
            // list. AddEntry takes the same lock again, which Monitor allows on the same thread.
            set
            {
                lock (_macFilter) {
                    _macFilter.Clear();
                    foreach (string entry in value) {
                        AddEntry(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Adds an entry to the filter.
        /// </summary>
        /// <param name="entry">Regular Expression that will added to the filter.</param>
        public void AddEntry(string entry)
        {
            // PhysicalAddress.ToString() yields bare hex digits, so colons are stripped:
            // "00:11:22" becomes "001122". A null entry throws here.
            string filter = entry.Replace(":", "");
            Log.DebugFormat("AddPrefix {0} / {1}", entry, filter);
            lock (_macFilter) {
                _macFilter.Add(filter);
            }
        }

        /// <summary>
        /// Determines whether the specified MAC address is matching the filter.
        /// </summary>
        /// <param name="address">MAC address of interest.</param>
        public bool IsMatching(PhysicalAddress address)
        {
            // A null address throws here, even when filtering is disabled.
            string mac = address.ToString();
            if (Enabled) {
                lock (_macFilter) {
                    foreach (string pattern in _macFilter) {
                        // Matching is unanchored, so a pattern matches anywhere in the hex string
                        // unless it uses ^ or $. An empty list matches nothing while enabled.
                        if (Regex.IsMatch(mac, pattern, RegexOptions.IgnoreCase)) {
                            return true;
                        }
                    }
                }
                return false;
            } else {
                return true;
            }
        }

        #region Private
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly List<string> _macFilter = new List<string>();
        #endregion
    }
}
