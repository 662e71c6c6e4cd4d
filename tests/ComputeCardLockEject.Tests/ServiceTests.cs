/*
 * Tests the service's pipe commands end to end: each test sets a dock state, sends a command code
 * over its pipe and checks the first three reply bytes, the files the service writes and its event
 * log. The tests share one ServiceFixture through the "service" collection, so they run one at a
 * time, and any test that stops the manager must start it again.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ComputeCardLockEject.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
            // Every test starts from an unlocked dock with capabilities 3, so a plain query
            // answers {0, 0, 3}: status 0, lock state 0, capabilities 3.
            service.Dock("Locked=0\nCapabilities=3\n");
        }

        byte[] Send(int command, string pipe)
        {
            // Only three bytes are kept, so tests compare just status, lock state and
            // capabilities.
            return service.Send(command, pipe).Take(3).ToArray();
        }

        [Fact]
        public void QueryAnswersLockStateAndCapabilities()
        {
            Assert.Equal(new byte[] { 0, 0, 3 }, Send(236, "QueryPipe"));

            // a reply nobody collects is given up, so it does not answer the next query
            service.Controller().ExecuteCommand(236);
            // The wait must outlast the time the service holds an uncollected reply. The dock then
            // turns locked, so a stale {0, 0, 3} would fail the next assertion.
            System.Threading.Thread.Sleep(7000);
            service.Dock("Locked=1\n");
            Assert.Equal(new byte[] { 0, 1, 3 }, Send(236, "QueryPipe"));
        }

        [Fact]
        public void LockThenQueryShowsLocked()
        {
            Assert.Equal(new byte[] { 0, 1, 3 }, Send(233, "LockPipe"));
            Assert.Equal(new byte[] { 0, 1, 3 }, Send(236, "QueryPipe"));
        }

        [Fact]
        public void UnlockUnlocks()
        {
            service.Dock("Locked=1\n");
            Assert.Equal(new byte[] { 0, 0, 3 }, Send(234, "UnlockPipe"));
        }

        [Fact]
        public void EjectIsRefusedWhileLockedAndArmedWhenUnlocked()
        {
            service.Dock("Locked=1\n");
            // While locked, eject answers 0xE4 and EjectArmed stays 0.
            Assert.Equal(0xE4, Send(235, "EjectPipe")[0]);
            Assert.Contains("EjectArmed=0", File.ReadAllText(service.Wmi("CISD_WMI")));

            service.Dock("Locked=0\n");
            Assert.Equal(0, Send(235, "EjectPipe")[0]);
            Assert.Contains("EjectArmed=1", File.ReadAllText(service.Wmi("CISD_WMI")));
        }

        [Fact]
        public void HandlerRecordsTheEjectHandler()
        {
            Assert.Equal(0, Send(237, "EjectHandlerPipe")[0]);
            Assert.Contains("HandlerPresent=1", File.ReadAllText(service.Wmi("CISD_WMI")));
        }

        [Fact]
        public void ShutdownRunsShutdownExeAndLogsTheUser()
        {
            // The query comes first so the service is answering before command 238 goes through
            // the controller.
            service.Send(236, "QueryPipe");
            service.Controller().ExecuteCommand(238);
            System.Threading.Thread.Sleep(2000);
            Assert.Contains("shutdown.exe -s -t 00", File.ReadAllText(service.Wmi("shutdown.record")));
            Assert.Contains("requested by user " + Environment.UserName, service.EventLog());
        }

        [Fact]
        public void WithoutTheDockEachCommandAnswersItsError()
        {
            File.Delete(service.Wmi("CISD_WMI"));
            // Without the dock file each pipe answers its own status: query 0xF0; lock, unlock and
            // handler 0xF1; eject 0xF2.
            Assert.Equal(0xF0, Send(236, "QueryPipe")[0]);
            Assert.Equal(0xF1, Send(233, "LockPipe")[0]);
            Assert.Equal(0xF1, Send(234, "UnlockPipe")[0]);
            Assert.Equal(0xF1, Send(237, "EjectHandlerPipe")[0]);
            Assert.Equal(0xF2, Send(235, "EjectPipe")[0]);
        }

        [Fact]
        public void StartAndStopAreLogged()
        {
            service.Send(236, "QueryPipe");
            Assert.Contains("Service has started", service.EventLog());
            service.StopManager();
            try
            {
                Assert.Contains("Service has stopped", service.EventLog());
            }
            finally
            {
                // Starting the manager in finally keeps it running for later tests in the shared
                // collection, even when the assertion fails.
                service.StartManager();
            }
        }
    }
}
