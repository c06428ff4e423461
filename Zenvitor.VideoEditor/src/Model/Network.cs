/*
 * Judges whether the network is good enough by sending up to 100 pings to one fixed host, and
 * stores the verdict in a static flag. SetNetworkAvailable runs the check on a thread-pool task
 * and does not wait for it. IsNetworkGreat keeps its previous value, which starts as true, until
 * that check finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Zenvitor.VideoEditor.Model
{
    class Network
    {
        internal static bool IsNetworkGreat { get; set; } = true;
        public static void SetNetworkAvailable()
        {
            Task<bool>.Run(() =>
            {
                bool isnetworkGreat = JudgeNetworkAvailable();
                IsNetworkGreat = isnetworkGreat;
                return isnetworkGreat;
            });
        }

        public static bool JudgeNetworkAvailable()
        {
            try
            {
                List<long> pingTime = new List<long>();

                string domain = "www.baidu.com";
                var ping = new Ping();
                var options = new PingOptions();
                options.DontFragment = true;
                string data = "test data abcabc";
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                int time0utMs = 2000;
                // The configured test time is in seconds. It becomes a millisecond budget for the
                // whole batch, not for each ping.
                int detectTime = Globals.ConfigFiles.NetworkTestTime*1000;
                double failRate = 0.03;
                int detectCount = 100;
                int loopIndex = 0;
                DateTime startTime = DateTime.Now;
                while (loopIndex < detectCount)
                {
                    var reply = ping.Send(domain, time0utMs, buffer, options);
                    if (reply.Status == IPStatus.Success)
                    {
                        pingTime.Add(reply.RoundtripTime);
                    }
                    else
                    {
                        pingTime.Add(0);
                    }

                    // The batch fails as soon as the budget is used up, even if every reply so far
                    // succeeded. A slow link therefore fails before the loss rate is looked at.
                    if ((DateTime.Now - startTime).TotalMilliseconds > detectTime)
                    {
                        return false;
                    }
                    loopIndex++;
                }
                // Failed pings were recorded as 0. Four failures out of 100 gives 0.04, which is
                // above 0.03 and returns false. Three failures gives exactly 0.03 and still
                // passes.
                if (pingTime.Where(time => time == 0).Count() * 1.0 / detectCount > failRate)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception, such as a failed name lookup, counts as no usable network.
                return false;
            }
        }
    }
}
