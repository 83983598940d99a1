/*
 * Hands out UDP ports from a single range, preferring ports returned earlier through
 * AddToReleasedPorts and otherwise scanning upward from a moving counter. A port counts as taken
 * only if the operating system reports an active UDP listener on it. One lock guards both the
 * counter and the released list. GetNextPort takes that lock again while GetNextAvailablePort
 * already holds it, which works because C# lock is reentrant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp
{
    class SnmpPortsContainer
    {
        /// <summary>
        /// Next candidate for a fresh port; it only ever moves upward.
        /// </summary>
        int _startingPort = 0;

        IList<int> _releasedPorts = new List<int>();

        object _mutex = new object();

        public SnmpPortsContainer(int startingPort)
        {
            _startingPort = startingPort;
        }

        public int GetNextAvailablePort()
        {
            lock (_mutex)
            {
                if (_releasedPorts != null && _releasedPorts.Count > 0)
                {
                    // 0 marks that none of the released ports was free.
                    int port = 0;
                    foreach (var p in _releasedPorts)
                    {
                        if(!IsPortInUse(p))
                        {
                            port = p;
                            break;
                        }
                    }

                    if (port != 0)
                    {
                        // Only the chosen port leaves the list, so released ports that are still
                        // bound elsewhere stay for a later call.
                        _releasedPorts.Remove(port);
                        return port;
                    }
                }

                return GetNextPort();
            }
        }


        private int GetNextPort()
        {
            lock (_mutex)
            {
                while (true)
                {
                    // Any exception while probing a port is treated as the port being unusable,
                    // and that port is skipped.
                    try
                    {
                        if (!IsPortInUse(_startingPort))
                        {
                            break;
                        }

                        _startingPort += 1;
                    }
                    catch (Exception)
                    {
                        _startingPort += 1;
                    }
                }

                // Returns the free port and advances past it. For example, starting at 11000 with
                // 11000 busy and 11001 free, this returns 11001 and leaves the counter at 11002.
                return _startingPort++;
            }
        }

        public void AddToReleasedPorts(int port)
        {
            lock (_mutex)
            {
                _releasedPorts.Add(port);
            }
        }

        private bool IsPortInUse(int port)
        {
            bool inUse = false;

            // Only active UDP listeners on local addresses are checked; TCP use of a port is not
            // considered.
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            // Evaluate current system udp listeners.
            IPEndPoint[] udpEndPointsInfo = ipGlobalProperties.GetActiveUdpListeners();

            inUse = udpEndPointsInfo.Any(p => p.Port == port);

            return inUse;
        }

    }
}
