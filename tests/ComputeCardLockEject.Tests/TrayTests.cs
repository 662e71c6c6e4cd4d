/*
 * Drives the tray application as a user would, against the running service. TrayFixture builds one
 * TrayIcon on an STA thread with its own message loop and keeps its start-up state in static
 * fields. The tests reach that tray's private NotifyIcon by reflection, marshal menu clicks onto
 * its thread, press buttons in the eject dialogs, and read the files the service writes. Tests for
 * the elevated instance run CCLockEject.exe as a separate mono process and use xdotool to act on
 * its windows. Restart tests launch separate tray processes, each with its own folder, and count
 * the " Init" lines in that folder's log.
 */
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
    /// the service control manager stand-in (started first, by the collection's fixture).
    /// </summary>
    public class TrayFixture : IDisposable
    {
        /// <summary>
        /// The dock is written unlocked before the tray exists, so the start-up values captured
        /// below are known. The constructor blocks on ready until they are captured.
        /// </summary>
        public TrayFixture()
        {
            string dock = Path.Combine(Environment.GetEnvironmentVariable("WMI_STANDIN_DIR"), "CISD_WMI");
            File.WriteAllText(dock, "Locked=0\n");
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                TrayTests.tray = new TrayIcon();
                // Reading Handle creates the window handle, which Invoke and BeginInvoke from test
                // threads need.
                IntPtr handle = TrayTests.tray.Handle;
                TrayTests.tray.Display(new string[0]);
                // Start-up status, enabled flags and dock text are copied now, because later tests
                // change the dock.
                TrayTests.startStatus = TrayTests.Item(0).Text;
                TrayTests.startEnabled = new[] { TrayTests.Item(2).Enabled, TrayTests.Item(3).Enabled, TrayTests.Item(4).Enabled };
                TrayTests.startDock = File.ReadAllText(dock);
                ready.Set();
                // Runs a message loop with no main form until Dispose calls ExitThread on this
                // thread.
                Application.Run();
            }) { IsBackground = true };
            // WinForms menus and dialogs need a single-threaded apartment. IsBackground keeps the
            // thread from holding the test process open.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
        }

        public void Dispose()
        {
            // Disposal runs on the tray's own thread, and ExitThread there ends the
            // Application.Run loop.
            TrayTests.tray.Invoke(new Action(() =>
            {
                TrayTests.tray.LocalDispose();
                Application.ExitThread();
            }));
        }
    }

    /// <summary>The tests click the tray's menu and answer its dialogs, as a user would.</summary>
    [Collection("service")]
    public class TrayTests : IClassFixture<TrayFixture>
    {
        const string Utility = "Intel(R) Compute Card Lock/Unlock and Eject Utility";
        /// <summary>
        /// These are static so the fixture's UI thread can fill them and every test instance can
        /// read them.
        /// </summary>
        internal static TrayIcon tray;
        internal static string startStatus, startDock;
        internal static bool[] startEnabled;
        readonly ServiceFixture service;

        public TrayTests(ServiceFixture service)
        {
            this.service = service;
            // Each test starts unlocked with the default capabilities from the fixture.
            service.Dock("Locked=0\n");
        }

        static NotifyIcon Icon()
        {
            // ni is a private field of TrayIcon, so it is read by reflection.
            return (NotifyIcon)typeof(TrayIcon).GetField("ni", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
        }

        /// <summary>Status, Lock, Unlock, Eject (Hibernate and Eject, Shutdown and Eject), Manage Password.</summary>
        internal static MenuItem Item(int index, int sub = -1)
        {
            MenuItem item = Icon().ContextMenu.MenuItems[index];
            // sub picks an entry under the item. Item(4, 0) is Hibernate and Eject and Item(4, 1)
            // is Shutdown and Eject, as the dialog titles in the eject test show.
            return sub < 0 ? item : item.MenuItems[sub];
        }

        static string Status()
        {
            return (string)tray.Invoke(new Func<string>(() => Item(0).Text));
        }

        static void Click(int index, int sub = -1)
        {
            // PerformClick runs on the tray thread through Invoke, so the call returns only after
            // the click handler finishes.
            tray.Invoke(new Action(() => Item(index, sub).PerformClick()));
        }

        internal static void WaitFor(Func<bool> condition)
        {
            // Polls up to 150 times at 100 ms, about 15 seconds. The final assert then fails the
            // test if the condition never held.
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
            // The dialog is found among the application's open forms by its exact title.
            WaitFor(() => (box = Application.OpenForms.OfType<EjectMessageBox>().FirstOrDefault(f => f.Text == title)) != null);
            // BeginInvoke runs the click on the dialog's own thread without blocking on the modal
            // loop. The button is picked by its position in Controls, so button 2 is ElementAt(1).
            box.BeginInvoke(new Action(() => box.Controls.OfType<Button>().ElementAt(button - 1).PerformClick()));
            // Waiting until no dialog is open keeps the next step from finding this one again.
            WaitFor(() => !Application.OpenForms.OfType<EjectMessageBox>().Any());
        }

        string Record()
        {
            // A missing record reads as "", so length comparisons still work before the first
            // power-down.
            return File.Exists(service.Wmi("Win32Shutdown.record")) ? File.ReadAllText(service.Wmi("Win32Shutdown.record")) : "";
        }

        [Fact]
        public void StartShowsTheDockStateAndRegistersTheEjectHandler()
        {
            Assert.Equal(Utility + " is Unlocked.", startStatus);
            // The flags are Lock, Unlock and Eject. When unlocked, Lock and Eject are enabled and
            // Unlock is not.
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
        public void LeftMouseUpOnTheIconKeepsTheTrayAndItsMenu()
        {
            MethodInfo onMouseUp = typeof(NotifyIcon).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance);
            // Calls the NotifyIcon's protected OnMouseUp with a left click, since no real mouse
            // event can be raised here. The status click that follows shows the menu still works.
            tray.Invoke(new Action(() => onMouseUp.Invoke(Icon(), new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) })));
            Click(0);
            Assert.Equal(Utility + " is Unlocked.", Status());
        }

        [Fact]
        public void LockAndUnlockFollowTheDock()
        {
            Click(2);
            Assert.Contains("Locked=1", File.ReadAllText(service.Wmi("CISD_WMI")));
            Assert.Equal(Utility + " is Locked.", Status());
            // The icon's tooltip text follows the lock state too.
            Assert.Equal("Locked", tray.Invoke(new Func<string>(() => Icon().Text)));
            Assert.Equal(new[] { false, true, false }, new[] { Item(2).Enabled, Item(3).Enabled, Item(4).Enabled });

            Click(3);
            Assert.Contains("Locked=0", File.ReadAllText(service.Wmi("CISD_WMI")));
            Assert.Equal(Utility + " is Unlocked.", Status());
            Assert.Equal(new[] { true, false, true }, new[] { Item(2).Enabled, Item(3).Enabled, Item(4).Enabled });

            // the dock refuses the request: its answer stays on the status line
            service.Dock("Locked=0\nCapabilities=2\n");
            Click(2);
            Assert.Equal("The Compute Card does not support this request.", Status());
        }

        [Fact]
        public void EjectMenuConfirmsThenArmsTheEjectAndPowersDown()
        {
            string before = Record();
            // BeginInvoke is used because the click opens a modal dialog, which would block Invoke
            // until it is answered. Answer presses the button from the test thread.
            tray.BeginInvoke(new Action(() => Item(4, 1).PerformClick()));
            Answer("Shutdown - Eject Confirmation", 3);
            // Button 3 leaves the eject unarmed.
            Assert.DoesNotContain("EjectArmed=1", File.ReadAllText(service.Wmi("CISD_WMI")));

            tray.BeginInvoke(new Action(() => Item(4, 1).PerformClick()));
            Answer("Shutdown - Eject Confirmation", 2);
            // Button 2 arms the eject and adds to the Win32Shutdown record, so the test waits for
            // the record to grow.
            WaitFor(() => Record().Length > before.Length);
            Assert.Contains("EjectArmed=1", File.ReadAllText(service.Wmi("CISD_WMI")));
            Assert.EndsWith("Flags=1\n", Record());

            service.Dock("Locked=0\n");
            before = Record();
            tray.BeginInvoke(new Action(() => Item(4, 0).PerformClick()));
            Answer("Hibernate - Eject Confirmation", 2);
            WaitFor(() => File.ReadAllText(service.Wmi("CISD_WMI")).Contains("EjectArmed=1"));
            // Hibernate and Eject arms the eject but leaves the Win32Shutdown record unchanged.
            Assert.Equal(before, Record());
        }

        [Fact]
        public void StatusLineShowsWhyTheDockCannotBeReached()
        {
            // With the dock file gone the service answers, but the dock does not. With the manager
            // stopped, the pipe itself fails, which gives a different status line.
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
                // The manager is started again even when the assertion fails, so the other tests
                // in the collection still have a service.
                service.StartManager();
            }
        }

        [Fact]
        public void EjectButtonShowsTheDialogUntilAnActionIsChosen()
        {
            string before = Record();
            // Writing the event file is followed by the eject dialog. Button 3 closes it, and a
            // second event must open it again.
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
            // EventType=4 is written, and the test waits until the file is taken, which shows the
            // event was handled.
            File.WriteAllText(service.Wmi("Win32_PowerManagementEvent"), "EventType=4\n");
            WaitFor(() => !File.Exists(service.Wmi("Win32_PowerManagementEvent")));
            File.WriteAllText(service.Wmi("CARD_S0EJ_Event"), "");
            Thread.Sleep(1000);
            // The eject event file is still there a second later and no dialog opened, so the
            // eject button is no longer watched.
            Assert.True(File.Exists(service.Wmi("CARD_S0EJ_Event")));
            Assert.Empty(Application.OpenForms.OfType<EjectMessageBox>());

            // Calling the private re-registration method on the tray thread picks up the waiting
            // eject event, and its dialog must then appear.
            tray.Invoke(new Action(() => typeof(TrayIcon).GetMethod("ReRegisterForWMICard_S0S3EJ_Events", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, null)));
            Answer("Eject Button Confirmation", 3);
        }

        static string Xdotool(string arguments)
        {
            using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // search --sync waits for the window, so a process still running after 20 seconds
                // means no window appeared. It is killed and the test fails.
                if (!xdotool.WaitForExit(20000))
                {
                    xdotool.Kill();
                    Assert.True(false, "no window for: xdotool " + arguments);
                }
                return xdotool.StandardOutput.ReadToEnd();
            }
        }

        /// <summary>Clicks at a point of the window with this title, as a user would.</summary>
        static void ClickIn(string title, int x, int y)
        {
            // The name pattern is anchored at both ends so only the exact title matches, and the
            // first window id in the output is used.
            string window = Xdotool("search --sync --name \"^" + title + "$\"").Split('\n')[0];
            Xdotool("mousemove --window " + window + " " + x + " " + y);
            Xdotool("click 1");
        }

        /// <summary>Types a password into the prompt with this title; null presses Cancel.</summary>
        static Action Type(string title, string password)
        {
            return () =>
            {
                // The click inside the prompt focuses it before typing. Escape dismisses it for
                // null, and Return submits the typed password.
                ClickIn(title, 150, 48);
                if (password != null)
                {
                    Xdotool("type " + password);
                }
                Xdotool(password == null ? "key Escape" : "key Return");
            };
        }

        /// <summary>Clicks button 1, 2 or 3 of the eject dialog with this title.</summary>
        static Action Press(string title, int button)
        {
            // Buttons sit 86 pixels apart from x = 202 at y = 117, so button 2 is at (288, 117)
            // and button 3 at (374, 117).
            return () => ClickIn(title, 202 + (button - 1) * 86, 117);
        }

        /// <summary>Runs the elevated instance as StartNewAdminProcess does and acts on its windows in turn.</summary>
        Process Elevated(string arguments, params Action[] actions)
        {
            // The elevated instance runs from the service's Bin folder. Each action is followed by
            // 500 ms so the next window can appear before it is acted on.
            Process process = Process.Start(new ProcessStartInfo("mono", "CCLockEject.exe " + arguments) { WorkingDirectory = service.Bin, UseShellExecute = false });
            foreach (Action action in actions)
            {
                action();
                Thread.Sleep(500);
            }
            // Waiting for exit makes ExitCode available to the caller.
            Assert.True(process.WaitForExit(30000));
            return process;
        }

        static void Exited(string handler, Process process)
        {
            // The tray's private exit handler is called on its thread, with the finished process
            // as sender.
            tray.Invoke(new Action(() => typeof(TrayIcon).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, new object[] { process, EventArgs.Empty })));
        }

        void ClearPassword()
        {
            // The stored password lives under the registry folder. Deleting it makes the next
            // prompt ask for a new password instead of the current one.
            if (Directory.Exists(Path.Combine(service.Folder, "registry")))
            {
                Directory.Delete(Path.Combine(service.Folder, "registry"), true);
            }
        }

        [Fact]
        public void ManagePasswordKeepsAHashAndReportsTheResult()
        {
            ClearPassword();
            try
            {
                Process set = Elevated("Password", Type("New Password", "secret"));
                Assert.Equal((int)STATUS.PASSWORD_SUCCESS, set.ExitCode);
                // The text of every stored file is joined, so the hash key must appear and the
                // plain password must not.
                string stored = string.Join("", Directory.GetFiles(Path.Combine(service.Folder, "registry"), "*", SearchOption.AllDirectories).Select(File.ReadAllText));
                Assert.Contains("PasswordHash", stored);
                Assert.DoesNotContain("secret", stored);
                Exited("PasswordUpdate_Exit", set);
                Assert.Equal("Password updated successfully", Status());

                // With a password stored, the prompt asks for the current one, and a wrong entry
                // exits with PASSWORD_INVALID.
                Process wrong = Elevated("Password", Type("Current Password", "nope"));
                Assert.Equal((int)STATUS.PASSWORD_INVALID, wrong.ExitCode);
                Exited("PasswordUpdate_Exit", wrong);
                Assert.Equal("Invalid password", Status());
            }
            finally
            {
                ClearPassword();
            }
        }

        [Fact]
        public void PasswordProtectedActionsNeedTheRightPassword()
        {
            ClearPassword();
            try
            {
                Elevated("Password", Type("New Password", "secret"));
                // A null password presses Escape, which exits with CANCEL.
                Assert.Equal((int)STATUS.CANCEL, Elevated("Lock", Type("Compute Card Password", null)).ExitCode);
                // PASSWORD_FAILURE (-2) arrives as 254 on Linux
                Assert.Equal(254, Elevated("Lock", Type("Compute Card Password", "nope")).ExitCode);
                // After the cancelled and failed attempts, the dock is still unlocked.
                Assert.Contains("Locked=0", File.ReadAllText(service.Wmi("CISD_WMI")));

                Process locked = Elevated("Lock", Type("Compute Card Password", "secret"));
                Assert.Equal((int)STATUS.SUCCESS, locked.ExitCode);
                Assert.Contains("Locked=1", File.ReadAllText(service.Wmi("CISD_WMI")));
                Exited("Lock_Exit", locked);
                Assert.Equal(Utility + " is Locked.", Status());

                service.Dock("Locked=0\nCapabilities=2\n");
                // Even with the right password, capabilities 2 make the lock exit with ERROR.
                Assert.Equal((int)STATUS.ERROR, Elevated("Lock", Type("Compute Card Password", "secret")).ExitCode);

                service.Dock("Locked=0\n");
                string before = Record();
                // The actions run in order: first the password prompt, then button 2 of the
                // shutdown confirmation.
                Elevated("Eject Shutdown", Type("Compute Card Password", "secret"), Press("Shutdown - Eject Confirmation", 2));
                Assert.Contains("EjectArmed=1", File.ReadAllText(service.Wmi("CISD_WMI")));
                Assert.NotEqual(before, Record());
            }
            finally
            {
                ClearPassword();
            }
        }

        /// <summary>Starts the tray as its own process with its own events folder and log; answers that folder.</summary>
        Process StartTray(out string folder)
        {
            // A GUID-named folder keeps each tray's events and log apart. WMI_STANDIN_DIR points
            // the tray at its wmi subfolder, and XDG_DATA_HOME places its log under this folder.
            folder = Path.Combine(service.Folder, "tray-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "wmi"));
            ProcessStartInfo start = new ProcessStartInfo("mono", "CCLockEject.exe") { WorkingDirectory = service.Bin, UseShellExecute = false };
            start.EnvironmentVariables["WMI_STANDIN_DIR"] = Path.Combine(folder, "wmi");
            start.EnvironmentVariables["XDG_DATA_HOME"] = folder;
            return Process.Start(start);
        }

        /// <summary>Waits for the first tray to end and a second one to start, then ends that one.</summary>
        static void AssertRestarted(Process first, string folder)
        {
            string log = Path.Combine(folder, "CCLockEject", "CCLockEject.log");
            Assert.True(first.WaitForExit(20000));
            // Two " Init" lines mean the first tray started and a second one started after it.
            WaitFor(() => File.ReadAllText(log).Split('\n').Count(l => l.EndsWith(" Init")) == 2);
            // The restarted tray is not a Process this test holds, so it is found by the folder
            // path in its /proc environment and killed.
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (File.ReadAllText(Path.Combine(proc, "environ")).Contains(folder))
                    {
                        Process.GetProcessById(int.Parse(Path.GetFileName(proc))).Kill();
                    }
                }
                catch (Exception)
                {
                    // not a process, or gone
                }
            }
        }

        [Fact]
        public void EjectButtonDuringSleepCancelRestartsTheTray()
        {
            string folder;
            Process first = StartTray(out folder);
            // An eject event during sleep, answered with button 3, must end the first tray and
            // start another.
            File.WriteAllText(Path.Combine(folder, "wmi", "CARD_S3EJ_Event"), "");
            Press("Eject Button Confirmation", 3)();
            AssertRestarted(first, folder);
        }

        [Fact]
        public void ResumeRestartsTheTray()
        {
            string folder;
            Process first = StartTray(out folder);
            // The pause gives the new tray time to subscribe before the EventType=7 event file is
            // written.
            Thread.Sleep(3000);
            File.WriteAllText(Path.Combine(folder, "wmi", "Win32_PowerManagementEvent"), "EventType=7\n");
            AssertRestarted(first, folder);
        }
    }
}
