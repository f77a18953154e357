/*
 * Asks WirelessCtrl.GetFirstAvailablePort for three ports, then holds the lowest on loopback and
 * asks again. The second answer must skip the held port: the other two, then one above the third.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using ScreenCopy;
using Xunit;

namespace Tests
{
    public class WirelessCtrlTests
    {
        [Fact]
        public void FirstAvailablePortsAreTheLowestFreeAndSkipAHeldPort()
        {
            List<int> free = new List<int>();
            Assert.True(WirelessCtrl.GetFirstAvailablePort(3, ref free));
            Assert.Equal(3, free.Count);
            // Ports must be at or above 1024 and strictly ascending.
            Assert.True(free[0] >= 1024 && free[0] < free[1] && free[1] < free[2]);

            TcpListener held = new TcpListener(IPAddress.Loopback, free[0]);
            held.Start();
            try
            {
                List<int> ports = new List<int>();
                Assert.True(WirelessCtrl.GetFirstAvailablePort(3, ref ports));
                Assert.Equal(free[1], ports[0]);
                Assert.Equal(free[2], ports[1]);
                // The third port only has to be higher than free[2], not exactly the next one,
                // because ports in between may be taken.
                Assert.True(ports[2] > free[2]);
            }
            finally
            {
                held.Stop();
            }
        }
    }
}
