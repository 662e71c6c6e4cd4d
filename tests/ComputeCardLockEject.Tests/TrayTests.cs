using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CCLockEject;
using Xunit;

namespace ComputeCardLockEject.Tests
{
    /// <summary>
    /// Runs one TrayIcon the way Program does, on a UI thread of its own, against the service under
    /// the service control manager stand-in; the tests click its menu and answer its dialogs.
    /// </summary>
    [Collection("service")]
    public class TrayTests
    {
        const string Utility = "Intel(R) Compute Card Lock/Unlock and Eject Utility";
        static TrayIcon tray;
        static string startStatus, startDock;
        static bool[] startEnabled;
        readonly ServiceFixture service;

        public TrayTests(ServiceFixture service)
        {
            this.service = service;
            service.Dock("Locked=0\n");
            if (tray == null)
            {
                ManualResetEvent ready = new ManualResetEvent(false);
                Thread ui = new Thread(() =>
                {
                    tray = new TrayIcon();
                    IntPtr handle = tray.Handle;
                    tray.Display(new string[0]);
                    startStatus = Item(0).Text;
                    startEnabled = new[] { Item(2).Enabled, Item(3).Enabled, Item(4).Enabled };
                    startDock = File.ReadAllText(service.Wmi("CISD_WMI"));
                    ready.Set();
                    Application.Run();
                }) { IsBackground = true };
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                ready.WaitOne();
            }
        }

        /// <summary>Status, Lock, Unlock, Eject (Hibernate and Eject, Shutdown and Eject), Manage Password.</summary>
        static MenuItem Item(int index, int sub = -1)
        {
            NotifyIcon ni = (NotifyIcon)typeof(TrayIcon).GetField("ni", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
            MenuItem item = ni.ContextMenu.MenuItems[index];
            return sub < 0 ? item : item.MenuItems[sub];
        }

        static string Status()
        {
            return (string)tray.Invoke(new Func<string>(() => Item(0).Text));
        }

        static void Click(int index, int sub = -1)
        {
            tray.Invoke(new Action(() => Item(index, sub).PerformClick()));
        }

        internal static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        /// <summary>Presses button 1, 2 or 3 of the eject dialog with this title, wherever it runs.</summary>
        static void Answer(string title, int button)
        {
            EjectMessageBox box = null;
            WaitFor(() => (box = Application.OpenForms.OfType<EjectMessageBox>().FirstOrDefault(f => f.Text == title)) != null);
            box.BeginInvoke(new Action(() => box.Controls.OfType<Button>().ElementAt(button - 1).PerformClick()));
            WaitFor(() => !Application.OpenForms.OfType<EjectMessageBox>().Any());
        }

        string Record()
        {
            return File.Exists(service.Wmi("Win32Shutdown.record")) ? File.ReadAllText(service.Wmi("Win32Shutdown.record")) : "";
        }

        [Fact]
        public void StartShowsTheDockStateAndRegistersTheEjectHandler()
        {
            Assert.Equal(Utility + " is Unlocked.", startStatus);
            Assert.Equal(new[] { true, false, true }, startEnabled);
            Assert.Contains("HandlerPresent=1", startDock);
        }

        [Fact]
        public void ClickingTheStatusLineRefreshesIt()
        {
            service.Dock("Locked=1\n");
            Click(0);
            Assert.Equal(Utility + " is Locked.", Status());
            Assert.False(Item(4).Enabled);
        }

        [Fact]
        public void LockAndUnlockFollowTheDock()
        {
            Click(2);
            Assert.Contains("Locked=1", File.ReadAllText(service.Wmi("CISD_WMI")));
            Assert.Equal(Utility + " is Locked.", Status());
            Assert.Equal("Locked", tray.Invoke(new Func<string>(() => ((NotifyIcon)typeof(TrayIcon).GetField("ni", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray)).Text)));
            Assert.Equal(new[] { false, true, false }, new[] { Item(2).Enabled, Item(3).Enabled, Item(4).Enabled });

            Click(3);
            Assert.Contains("Locked=0", File.ReadAllText(service.Wmi("CISD_WMI")));
            Assert.Equal(Utility + " is Unlocked.", Status());
            Assert.Equal(new[] { true, false, true }, new[] { Item(2).Enabled, Item(3).Enabled, Item(4).Enabled });
        }

        [Fact]
        public void EjectMenuConfirmsThenArmsTheEjectAndPowersDown()
        {
            string before = Record();
            tray.BeginInvoke(new Action(() => Item(4, 1).PerformClick()));
            Answer("Shutdown - Eject Confirmation", 3);
            Assert.Contains("EjectArmed=0", File.ReadAllText(service.Wmi("CISD_WMI")));

            tray.BeginInvoke(new Action(() => Item(4, 1).PerformClick()));
            Answer("Shutdown - Eject Confirmation", 2);
            WaitFor(() => Record().Length > before.Length);
            Assert.Contains("EjectArmed=1", File.ReadAllText(service.Wmi("CISD_WMI")));
            Assert.EndsWith("Flags=1\n", Record());

            service.Dock("Locked=0\n");
            before = Record();
            tray.BeginInvoke(new Action(() => Item(4, 0).PerformClick()));
            Answer("Hibernate - Eject Confirmation", 2);
            WaitFor(() => File.ReadAllText(service.Wmi("CISD_WMI")).Contains("EjectArmed=1"));
            Assert.Equal(before, Record());
        }

        [Fact]
        public void StatusLineShowsWhyTheDockCannotBeReached()
        {
            File.Delete(service.Wmi("CISD_WMI"));
            Click(0);
            Assert.Equal("The Compute Card did not respond to the request.", Status());

            service.StopManager();
            try
            {
                Click(0);
                Assert.Equal("Error sending request to the Compute Card Service.", Status());
            }
            finally
            {
                service.StartManager();
            }
        }

        [Fact]
        public void EjectButtonShowsTheDialogUntilAnActionIsChosen()
        {
            string before = Record();
            File.WriteAllText(service.Wmi("CARD_S0EJ_Event"), "");
            Answer("Eject Button Confirmation", 3);
            File.WriteAllText(service.Wmi("CARD_S0EJ_Event"), "");
            Answer("Eject Button Confirmation", 2);
            WaitFor(() => Record().Length > before.Length);
            Assert.Contains("EjectArmed=1", File.ReadAllText(service.Wmi("CISD_WMI")));
        }

        [Fact]
        public void SuspendStopsTheRunningEjectButtonUntilResubscribed()
        {
            File.WriteAllText(service.Wmi("Win32_PowerManagementEvent"), "EventType=4\n");
            WaitFor(() => !File.Exists(service.Wmi("Win32_PowerManagementEvent")));
            File.WriteAllText(service.Wmi("CARD_S0EJ_Event"), "");
            Thread.Sleep(1000);
            Assert.True(File.Exists(service.Wmi("CARD_S0EJ_Event")));
            Assert.Empty(Application.OpenForms.OfType<EjectMessageBox>());

            tray.Invoke(new Action(() => typeof(TrayIcon).GetMethod("ReRegisterForWMICard_S0S3EJ_Events", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, null)));
            Answer("Eject Button Confirmation", 3);
        }
    }
}
