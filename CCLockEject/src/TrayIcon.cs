/*
 * Runs a notification-area icon that shows whether a docked compute card is locked and lets the
 * user lock, unlock or eject it through a Windows service. Each request is sent as a custom
 * control code with ServiceController.ExecuteCommand, and the service's Base64 reply is then read
 * from a named pipe that belongs to that request. ProcessTheReceivedMessageFromTheService decodes
 * the reply into the cached lock state and capability flags, and UpdateTrayNotificationItems turns
 * them into the icon, tooltip, status line and enabled menu items. WMI watchers for the dock's
 * eject button, in the running and the sleeping state, open a Hibernate/Shutdown prompt. Power and
 * session events restart those watchers or the whole application. When a password is set, menu
 * actions are run by an elevated second instance of the same executable, and its exit code is read
 * back in an Exited handler.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;
using System.Management;
using System.Threading;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Principal;
using System.Security.Claims;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;

namespace CCLockEject
{
    /// <summary>
    /// The form supplies a window handle: WndProc receives WM_CLOSE, and Invoke moves work from
    /// WMI, SystemEvents and process-exit threads onto the form's thread.
    /// </summary>
    class TrayIcon : Form
    {
        #region Pipe Strings
        /// <summary>
        /// Each request has its own pipe, on which the service writes its reply. The client
        /// connects to the pipe only after the matching control code has been sent.
        /// </summary>
        private static string LockCardCommunicationPipe = "Intel.ComputeCard.LockPipe";
        private static string UnlockCardCommunicationPipe = "Intel.ComputeCard.UnlockPipe";
        private static string EjectCardCommunicationPipe = "Intel.ComputeCard.EjectPipe";
        private static string QueryDockCardCommunicationPipe = "Intel.ComputeCard.QueryPipe";
        private static string EjectHandlerDockCardCommunicationPipe = "Intel.ComputeCard.EjectHandlerPipe";
        /// <summary>
        /// Matched exactly against ServiceController.ServiceName in SendCommandToService; no other
        /// service is contacted.
        /// </summary>
        private static string SERVICE_NAME = @"Intel.ComputeCardLockEjectService";
        #endregion

        /// <summary>
        /// A single shared wrapper around EjectMessageBox. Every eject prompt and confirmation in
        /// this class goes through its ShowMe.
        /// </summary>
        public sealed class CustomMessageBox
        {
            /// <summary>
            /// The field is volatile so that a thread passing the outer null check sees a fully
            /// built instance.
            /// </summary>
            private static volatile CustomMessageBox _instance = null;
            private static object padlock = new object();

            private CustomMessageBox() { }

            public static CustomMessageBox Instance
            {
                get
                {
                    if (_instance == null)
                    {
                        // The second null check inside the lock stops two threads that both saw
                        // null from each creating an instance.
                        lock(padlock)
                        {
                            if (_instance == null)
                            {
                                _instance = new CustomMessageBox();
                            }
                        }
                    }
                    return _instance;
                }
            }

            /// <summary>
            /// Builds a new modal dialog for every call and disposes it afterwards. Callers read 1,
            /// 2 and 3 as the first, second and third button. If the dialog throws, 0 is returned,
            /// which no caller treats as a choice.
            /// </summary>
            public int ShowMe(string title, string message, string buttonText1, string buttonText2, string buttonText3, int invokerID)
            {
                try
                {
                    using (EjectMessageBox ejectMessage = new EjectMessageBox(title, message, buttonText1, buttonText2, buttonText3))
                    {

                        // ShowDialog blocks the calling thread until the user answers. When a WMI
                        // handler calls it, that event thread waits here.
                        ejectMessage.ShowDialog();
                        return ejectMessage.ButtonValue;
                    }
                }
                catch
                {
                    //do nothing
                }
                return 0;
            }
        }


            #region Service Communication Values
            /// <summary>
            /// These are service control codes, which Windows requires to fall between 128 and 255.
            /// The same values are passed as requestType to the reply decoder. HANDLER also serves
            /// as a title flag, meaning "leave the status text alone".
            /// </summary>
            private const int LOCK = 233;
            private const int UNLOCK = 234;
            private const int EJECT = 235;
            private const int QUERY = 236;
            private const int HANDLER = 237;
            private const int SHUTDOWN = 238;
        #endregion
        #region General Constants
        /// <summary>
        /// Used throughout as a 100 ms Thread.Sleep, not as an error code.
        /// </summary>
        private const int APPERROR = 100;
            private const int SERVICEERROR = 101;
            /// <summary>
            /// Milliseconds that NamedPipeClientStream.Connect waits for the service's pipe; when
            /// this runs out, Connect throws TimeoutException.
            /// </summary>
            private const int DEFAULT_PIPE_TIMEOUT = 5000;
            /// <summary>
            /// 16 (0x10) is the Windows WM_CLOSE message.
            /// </summary>
            private const int WM_CLOSE = 16;
        #endregion

        #region Variables
        /// <summary>
        /// RestartTrayIconApp sets this to null, and UpdateTrayNotificationItems checks for null
        /// before touching the icon.
        /// </summary>
        private NotifyIcon ni;
            /// <summary>
            /// Static and shared, so that both WMI handlers and the menu confirmations use the same
            /// singleton.
            /// </summary>
            private static CustomMessageBox EjectMessageDialog;
            /// <summary>
            /// Kept so that RestartTrayIconApp can find and end this process after it has started
            /// the replacement.
            /// </summary>
            private Process currentProcess;

            private bool _bNonAdminUsersEnabled;
            /// <summary>
            /// True while the running-state eject watcher is subscribed. Register checks it so that
            /// only one watcher runs, and DeRegister clears it so that the next Register builds a
            /// fresh watcher.
            /// </summary>
            private bool _S0EventSubscribed;
            /// <summary>
            /// Same role as _S0EventSubscribed, for the sleep-state eject watcher.
            /// </summary>
            private bool _S3EventSubscribed;
            /// <summary>
            /// Set just before an eject prompt opens and cleared in HandleEjectMessageBoxEvent.
            /// While it is true, further button events are ignored.
            /// </summary>
            private bool _EjectMessageBoxVisible;

            /// <summary>
            /// Replaced with a new watcher object on every successful register call.
            /// </summary>
            private ManagementEventWatcher S0EventWatcher;
            private ManagementEventWatcher S3EventWatcher;
            /// <summary>
            /// Started once in the constructor and never stopped in this class.
            /// </summary>
            private ManagementEventWatcher PowerManagementEventWatcher;

            public bool S0EventSubscribed
            {
                get { return _S0EventSubscribed; }
                set
                {
                    _S0EventSubscribed = value;
                }
            }

            public bool S3EventSubscribed
            {
                get { return _S3EventSubscribed; }
                set
                {
                    _S3EventSubscribed = value;
                }
            }

            /// <summary>
            /// The lock state before the latest successful QUERY reply, -1 until then. Comparing it
            /// with CardIsCurrentlyLocked picks the icon type.
            /// </summary>
            public int PreviousLockStatus
            {
                get { return _PreviousLockStatus; }
                set
                {
                    _PreviousLockStatus = value;
                }
            }

            /// <summary>
            /// -1 until the first QUERY reply, then 0 or 1 from bit 0 of the reply's capability
            /// byte.
            /// </summary>
            public int LockUnlockCapabilitySupport
            {
                get { return _LockUnlockCapabilitySupport; }
                set
                {
                    _LockUnlockCapabilitySupport = value;
                }
            }

            /// <summary>
            /// -1 until the first QUERY reply, then 0 or 1 from bit 1 of the reply's capability
            /// byte.
            /// </summary>
            public int EjectCapabilitySupport
            {
                get { return _EjectCapabilitySupport; }
                set
                {
                    _EjectCapabilitySupport = value;
                }
            }

            /// <summary>
            /// -1 means unknown; a QUERY reply sets it to 0 (unlocked) or 1 (locked). Every value
            /// other than 1 is shown with the unlocked icon and title.
            /// </summary>
            public int CardIsCurrentlyLocked
            {
                get { return _CardIsCurrentlyLocked; }
                set
                {
                    _CardIsCurrentlyLocked = value;
                }
            }

            public bool NonAdminUsersEnabled
            {
                get { return _bNonAdminUsersEnabled; }
                set
                {
                    _bNonAdminUsersEnabled = value;
                }
            }

            /// <summary>
            /// Filled from application settings in the constructor, which replaces the default
            /// below.
            /// </summary>
            public string UserGroup
            {
                get { return _UserGroup; }
                set
                {
                    _UserGroup = value;
                }
            }

            public bool EjectMessageBoxVisible
            {
                get
                {
                    return _EjectMessageBoxVisible;
                }

                set
                {
                    _EjectMessageBoxVisible = value;
                }
            }
            /// <summary>
            /// Set when a sleep-state eject event arrives and cleared when a prompt choice is
            /// handled. RestartTrayIconApp passes it to Restart.
            /// </summary>
            private bool S3MessageBoxShouldShow { get; set; }

            #region WndProc
            /// <summary>
            /// The application exits when Windows asks the hidden form to close, for example at logoff.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                // Application.Exit ends the message loop and Close closes the form. The message is
                // still passed on to base.WndProc afterwards.
                if (m.Msg == WM_CLOSE)
                {
                    Application.Exit();
                    Close();
                }

                base.WndProc(ref m);
            }
            #endregion

            #region hard-coded variables
            /// <summary>
            /// Base text for the status item; the state-based title adds " is Locked.", " is
            /// Unlocked." or " Error.".
            /// </summary>
            private string sLockMessage = "Intel(R) Compute Card Lock/Unlock and Eject Utility";

            /// <summary>
            /// Display replaces all of these items except adminSettings. The initial objects only
            /// make sure that LocalDispose never finds a null field.
            /// </summary>
            private MenuItem currentStatusMessage = new MenuItem();
            private MenuItem menuSeparator = new MenuItem();
            private MenuItem lockMenuItem = new MenuItem();
            private MenuItem unlockMenuItem = new MenuItem();
            private MenuItem ejectMenuItem = new MenuItem();
            private MenuItem ejectHibernateMenuItem = new MenuItem();
            private MenuItem ejectShutdownMenuItem = new MenuItem();
            private MenuItem adminSettings = new MenuItem();
            private MenuItem exitMenuItem = new MenuItem();
            private MenuItem aboutMenuItem = new MenuItem();
            private MenuItem passwordMenuItem = new MenuItem();
                

            /// <summary>
            /// These resources are only used as templates. The icon code hands out copies made with
            /// new Icon, so disposing the shown icon never touches these originals.
            /// </summary>
            private Icon UNLOCKEDICON_BLACK = Resource.solid_unlock_black;
            private Icon LOCKEDICON_BLACK = Resource.solid_lock_black;

            private Icon UNLOCKEDICON_BLUE = Resource.solid_unlock_blue;
            private Icon LOCKEDICON_BLUE = Resource.solid_lock_blue;

            private string _UserGroup = "CCEject";
            /// <summary>
            /// -1 marks "not yet known". With both values at -1 they compare equal, so the first
            /// refresh uses icon type 1.
            /// </summary>
            private int _PreviousLockStatus = -1;
            private int _LockUnlockCapabilitySupport = -1;
            private int _EjectCapabilitySupport = -1;
            private int _CardIsCurrentlyLocked = -1;

            private LogWriter _log;
            private PasswordManager _passwordManager;

            #endregion

            /// <summary>
            /// The elevated child currently running a password-protected action.
            /// StartNewAdminProcess allows only one at a time.
            /// </summary>
            private Process _adminProcess;

        #endregion
        #region Constructor
        /// <summary>
        /// Order matters here. The log and the settings come first, then the dialog singleton and
        /// the power watcher, then the system event hooks. Last, RegisterSetSoftwareStatus sends
        /// HANDLER, and its successful reply starts both eject watchers.
        /// </summary>
        public TrayIcon()
        {
            _log = new LogWriter("Init", true);
            currentProcess = Process.GetCurrentProcess();

            //instantiate the "ni" ICON
            ni = new NotifyIcon();

            // The settings indexer result is converted with ToString, so a null value here throws
            // out of the constructor.
            UserGroup = Properties.Settings.Default["UserGroup"].ToString();
            _passwordManager = new PasswordManager();

            EjectMessageDialog = CustomMessageBox.Instance;
            RegisterForWMIPowerEvents();

            SystemEvents.PowerModeChanged += OnPowerChange;
            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            // Runs synchronously on the constructing thread. With the service already running it
            // sleeps 100 ms in SendCommandToService, 100 ms here and another 1000 ms, so at least
            // 1.2 s before the pipe read starts.
            RegisterSetSoftwareStatus(0);
        }

        #endregion

        #region Display the downstream icon
        /// <summary>
        /// Builds the context menu, queries the service once, and only then shows the icon, so the
        /// first visible icon and tooltip already reflect the reply or the error.
        /// </summary>
        public void Display(string[] args)
        {

                // Clicking the status line re-queries the service with errors shown. The Name set
                // below lets the title code find it as MenuItems["Status"].
                currentStatusMessage = new MenuItem(sLockMessage, new System.EventHandler(RefreshServiceConnection));
                currentStatusMessage.Name = "Status";
                menuSeparator = new MenuItem("-");

                lockMenuItem = new MenuItem("&Lock", new System.EventHandler(LockCardHandler));
                unlockMenuItem = new MenuItem("&Unlock", new System.EventHandler(UnlockCardHandler));
                // The Eject item has no click handler; it only holds the hibernate and shutdown
                // sub-items added below.
                ejectMenuItem = new MenuItem("&Eject");
                ejectHibernateMenuItem = new MenuItem("&Hibernate and Eject", new System.EventHandler(HibernateEjectHandler));
                ejectShutdownMenuItem = new MenuItem("&Shutdown and Eject", new System.EventHandler(ShutdownEjectHandler));
                exitMenuItem = new MenuItem("E&xit", new System.EventHandler(Exit));
                passwordMenuItem = new MenuItem("Manage Password", new System.EventHandler(PasswordSettingsHandler));
                aboutMenuItem = new MenuItem("Release:");
                aboutMenuItem.Name = "Version";
            
                // adminSettings is never added to the context menu built below;
                // SetApplicationUserMenuItems only toggles its flags.
                adminSettings.Enabled = false;
                adminSettings.Visible = false;

                ejectMenuItem.MenuItems.Add(ejectHibernateMenuItem);
                ejectMenuItem.MenuItems.Add(ejectShutdownMenuItem);
                
             

                    this.ni.ContextMenu = new ContextMenu(new MenuItem[] {
                           currentStatusMessage,
                           menuSeparator,
                           lockMenuItem,
                           unlockMenuItem,
                           ejectMenuItem,                         
                           passwordMenuItem
              });

                // The query reply, or the error branch, goes through UpdateTrayNotificationItems.
                // That sets the icon, tooltip and menu states before the icon becomes visible.
                GetCurrentCapabilities(true);
         

            this.ni.Visible = true;
                // Removing each handler before adding it keeps a second Display call from
                // attaching it twice.
                this.ni.MouseClick -= Icon_MouseClick;
                this.ni.MouseClick += Icon_MouseClick;
                this.ni.MouseUp -= Icon_MouseUp;
                this.ni.MouseUp += Icon_MouseUp;

        }
        #endregion

        #region Functions to update the Icon with the desired result
        /// <summary>
        /// Refreshes title, tooltip, icon and menu from the cached fields. desiredText overrides
        /// the state-based title; iResult is only used when desiredText is empty.
        /// </summary>
        private void UpdateTrayNotificationItems(string desiredText, int iResult)
        {
            if (InvokeRequired)
            {
                // WMI events and process exits arrive on other threads; the icon is only safe to change on the form's.
                Invoke(new Action<string, int>(UpdateTrayNotificationItems), desiredText, iResult);
                return;
            }
            // After RestartTrayIconApp has disposed the icon, late callbacks end here instead of
            // touching a disposed NotifyIcon.
            if (ni == null || ni.ContextMenu == null)
            {
                return;
            }
                SetComputeCardTrayNotificationTitle(desiredText, iResult);
                // Icon type 1 when the lock state is the same as before the latest query and 0
                // when it changed. Both values select the blue icons in
                // UpdateComputeCardTrayNotificationIcon.
                if (PreviousLockStatus == CardIsCurrentlyLocked)
                {
                    UpdateComputeCardTrayNotificationIcon(CardIsCurrentlyLocked, 1);
                }
                else
                {
                    UpdateComputeCardTrayNotificationIcon(CardIsCurrentlyLocked, 0);
                }
                SetApplicationUserMenuItems(CardIsCurrentlyLocked, LockUnlockCapabilitySupport, EjectCapabilitySupport);

        }

        /// <summary>
        /// Re-checks administrator rights on every refresh. Non-administrators see all card actions
        /// disabled, while the password item stays usable.
        /// </summary>
        private void SetApplicationUserMenuItems(int currentLockStatus, int lockUnlockCapabilitySupport, int ejectCapabilitySupport)
        {
            if (isAdminUser())
            {
                adminSettings.Visible = true;
                adminSettings.Enabled = true;

                // Lock is offered only when the card is known to be unlocked (0). Any other value,
                // including -1 after a failed query, enables Unlock instead.
                if (LockUnlockCapabilitySupport == 1)
                {
                    if (CardIsCurrentlyLocked == 0)
                    {
                        lockMenuItem.Enabled = true;
                        unlockMenuItem.Enabled = false;
                    }
                    else
                    {
                        lockMenuItem.Enabled = false;
                        unlockMenuItem.Enabled = true;
                    }
                }
                else
                {
                    lockMenuItem.Enabled = false;
                    unlockMenuItem.Enabled = false;
                }

                // Eject is offered only while currentLockStatus is 0, so a locked card, or one of
                // unknown state, cannot be ejected from the menu.
                if (EjectCapabilitySupport == 1)
                {
                    if (currentLockStatus == 0)
                    {
                        ejectMenuItem.Enabled = true;
                        ejectHibernateMenuItem.Enabled = true;
                        ejectShutdownMenuItem.Enabled = true;
                    }
                    else
                    {
                        ejectMenuItem.Enabled = false;
                        ejectHibernateMenuItem.Enabled = false;
                        ejectShutdownMenuItem.Enabled = false;
                    }
                }
                else
                {
                    // Only the parent item is disabled here; the two sub-items keep their earlier
                    // Enabled values.
                    ejectMenuItem.Enabled = false;
                }

            }
            else
            {
                adminSettings.Visible = false;
                adminSettings.Enabled = false;

                exitMenuItem.Visible = false;
                exitMenuItem.Enabled = false;
                
                lockMenuItem.Enabled = false;
                unlockMenuItem.Enabled = false;
                ejectMenuItem.Enabled = false;
                ejectHibernateMenuItem.Enabled = false;
                ejectShutdownMenuItem.Enabled = false;
            }
        }

        /// <summary>
        /// Explicit text always wins. Empty text together with HANDLER leaves the title unchanged,
        /// which is how the startup reply avoids overwriting it. Otherwise the title comes from the
        /// lock state and iResult. Example: a QUERY reply with the card locked passes iResult 1 and
        /// gives "... is Locked." with the tooltip "Locked".
        /// </summary>
        private void SetComputeCardTrayNotificationTitle(string desiredText, int iResult)
        {
            if (!string.IsNullOrEmpty(desiredText) || iResult != HANDLER)
            {
                if (!string.IsNullOrEmpty(desiredText))
                {
                    ni.ContextMenu.MenuItems["Status"].Text = desiredText;
                    SetComputeCardTrayMouseOverText(desiredText);
                    return;
                }
                // CardIsCurrentlyLocked -1 is not 1, so an unknown state uses the Unlocked
                // wording.
                if (CardIsCurrentlyLocked == 1)
                {
                    if (iResult == 1)
                    {
                        //  iResult in this case is confirmation the lock action was successful
                        ni.ContextMenu.MenuItems["Status"].Text = sLockMessage + " is Locked.";
                        SetComputeCardTrayMouseOverText("Locked");
                    }
                    else
                    {
                        ni.ContextMenu.MenuItems["Status"].Text = sLockMessage + " Error.";
                        SetComputeCardTrayMouseOverText("Locked");
                    }
                }
                else
                {
                    if (iResult == 1)
                    {
                        //  iResult in this case is confirmation the lock action was successful
                        ni.ContextMenu.MenuItems["Status"].Text = sLockMessage + " is Unlocked.";
                        SetComputeCardTrayMouseOverText("Unlocked");
                    }
                    else
                    {
                        ni.ContextMenu.MenuItems["Status"].Text = sLockMessage + " Error.";
                        SetComputeCardTrayMouseOverText("Unlocked");
                    };
                }
            }
        }

        /// <summary>
        /// NotifyIcon.Text accepts at most 63 characters, so longer text is shown in the status
        /// item instead. Example: "Exception while attempting to Lock the Compute Card in the Dock"
        /// is exactly 63 characters, so it still becomes the tooltip.
        /// </summary>
        private void SetComputeCardTrayMouseOverText(string desiredText)
        {
            if (desiredText.Length > 63)
            {
                ni.Text = "Compute Card Error. Check the Notification Title for more details.";
                ni.ContextMenu.MenuItems["Status"].Text = desiredText;
            }
            else
            {
                ni.Text = desiredText;
            }
        }

        /// <summary>
        /// Chooses the blue icons for iconType 0 or 1 and the black ones for any other value, and
        /// the lock icon only when isLocked is 1.
        /// </summary>
        private void UpdateComputeCardTrayNotificationIcon(int isLocked, int iconType)
        {
            // The old icon is captured first and disposed only after its replacement is set, so
            // the tray always has a valid icon and each replaced copy frees its handle.
            Icon previousIcon = ni.Icon;
            if (iconType == 0 || iconType == 1)
            {
                if (isLocked == 1)
                {
                    ni.Icon = new Icon(LOCKEDICON_BLUE, LOCKEDICON_BLUE.Size);
                }
                else
                {
                    ni.Icon = new Icon(UNLOCKEDICON_BLUE, UNLOCKEDICON_BLUE.Size);
                }
            }
            else
            {
                if (isLocked == 1)
                {
                    ni.Icon = new Icon(LOCKEDICON_BLACK, LOCKEDICON_BLACK.Size);
                }
                else
                {
                    ni.Icon = new Icon(UNLOCKEDICON_BLACK, UNLOCKEDICON_BLACK.Size);
                }
            }
            previousIcon?.Dispose();
        }

        private void Icon_MouseClick(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// A left click opens the same context menu as a right click. It does this by calling
        /// NotifyIcon's non-public ShowContextMenu through reflection. If that method cannot be
        /// found, GetMethod returns null and the click does nothing.
        /// </summary>
        private void Icon_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu",
                  BindingFlags.NonPublic | BindingFlags.Instance);
                mi?.Invoke(ni, null);
            }
        }


        #endregion

        #region restart tray icon

        /// <summary>
        /// Starts a fresh copy of this executable and then kills the current process. The new
        /// instance runs the constructor again, so every subscription and the cached state start
        /// over.
        /// </summary>
        private void RestartTrayIconApp()
        {
            if (InvokeRequired)
            {
                // The icon can only be hidden from the thread that owns the form; WMI events arrive on others.
                Invoke(new MethodInvoker(RestartTrayIconApp));
                return;
            }

            // A separate Process object for the current ID, used for Kill at the end.
            Process _proc = Process.GetProcessById(currentProcess.Id);

            try
            {
                // The icon is hidden and disposed before the kill, because Kill skips the normal
                // form shutdown and would leave a stale icon in the tray.
                if (ni != null)
                {
                    ni.Visible = false;
                    ni.Icon = null;
                    ni.Dispose();
                    ni = null;
                }
            }
            catch (Exception e)
            {
                _log.LogWrite("RestartTrayIconApp Exception: " + e.Message);
            }

            // The replacement is started before the kill, so a copy of the application is running
            // throughout.
            Restart(S3MessageBoxShouldShow, resumingFromSleep);
            _proc.Kill();
            _proc.Dispose();
            _proc = null;
        }

        /// <summary>
        /// Rebuilds the current command line for a new process. The first argument is forced to "1"
        /// and every argument is wrapped in quotes. Example: "app.exe a b" becomes Arguments "\"1\"
        /// \"b\"". With no extra arguments, Arguments is left as it was.
        /// </summary>
        public static void Restart(bool EjectBoxVisible, bool resumeS3)
        {
            ProcessStartInfo psi = Process.GetCurrentProcess().StartInfo;

            psi.FileName = System.Windows.Forms.Application.ExecutablePath;

            // Element 0 is the executable itself and is never copied into Arguments.
            string[] args = Environment.GetCommandLineArgs();
            if (args != null)
            {
                if (args.Length > 1)
                {
                    args[1] = "1";
                }
            }

            // Capacity guesses 16 characters per argument; it is 0 when only the executable is
            // present.
            StringBuilder sb = new StringBuilder((args.Length - 1) * 16);
            // Adds every argument except the last one with a trailing space; the block below adds
            // the last one without the space.
            for (int i = 1; i < args.Length - 1; i++)
            {
                sb.Append('\"');
                sb.Append(args[i]);
                sb.Append("\" ");
            }
            if (args.Length > 1)
            {
                sb.Append('\"');
                sb.Append(args[args.Length - 1]);
                sb.Append('\"');
            }

            if (sb.Length > 0)
            {
                psi.Arguments = sb.ToString();
            }
            Process.Start(psi);
        }
        #endregion

        #region Client to Service Communications
        /// <summary>
        /// Decodes one service reply from Base64 and updates the cached card state. The layout is
        /// byte 0 for the result code (0 means success), the low four bits of byte 1 for the lock
        /// state, and the low two bits of byte 2 for the capability flags. Example: bytes 00 01 03
        /// mean no error, card locked, and both lock/unlock and eject supported. Bytes after the
        /// third are ignored. Answers whether the reply reported success. Decoding or UI errors are
        /// logged and then rethrown, so callers must catch them.
        /// </summary>
        private bool ProcessTheReceivedMessageFromTheService(StringBuilder sb, int requestType)
        {
            try
            {
                //convert ASCII to byte array - this value should come from the service
                byte[] replyBytes = Convert.FromBase64String(sb.ToString());

                // Byte 0 is kept whole as the result code, the low nibble of byte 1 becomes the
                // lock state, and the low two bits of byte 2 become the capability value 0 to 3.
                byte capabilityMask = 0x03;
                byte lockStateMask = 0x0F;
                byte resultMask = 0xFF;

                int iCardResult = 0;
                int iCardIsLocked = 0;

                int iCardCanBeLockedUnlocked = 0;

                // 1 asks the state-based title to show "is Locked" or "is Unlocked". The HANDLER
                // case changes it so the title stays unchanged.
                int iSoftwareMessageStatusValue = 1;

                int iByteIndex = 0;

                // An empty reply decodes to no bytes. It then reads as result 0, unlocked and no
                // capabilities.
                foreach (byte bcardbyte in replyBytes)
                {

                    if (iByteIndex == 0)
                    {
                        // 00 means no error; anything else is the error code
                        iCardResult = bcardbyte & resultMask;
                    }

                    if (iByteIndex == 1)
                    {
                        if ((bcardbyte & lockStateMask) != 0)
                        {
                            // Values 2 to 15 are stored here, but the QUERY branch acts only on 0
                            // or 1. Example: a second byte of 0x12 gives 2, and the cached lock
                            // state stays unchanged.
                            iCardIsLocked = bcardbyte & lockStateMask;
                            //now we have card is locked value  //0 - 15
                        }
                    }

                    if (iByteIndex == 2)
                    {
                        if ((bcardbyte & capabilityMask) != 0)
                        {
                            //now we have card is locked "can be locked" value //0 - 3
                            iCardCanBeLockedUnlocked = bcardbyte & capabilityMask;
                        }
                    }
                    iByteIndex++;

                }

                if (iCardResult == 0)
                {
                    switch (requestType)
                    {
                        // Only QUERY replies update the cached state. The previous value is saved
                        // before it is overwritten, which the icon choice relies on.
                        case QUERY:
                            {

                                if (iCardIsLocked == 1)
                                {
                                    PreviousLockStatus = CardIsCurrentlyLocked;
                                    CardIsCurrentlyLocked = 1; //card is locked
                                }
                                else
                                {
                                    if (iCardIsLocked == 0)
                                    {
                                        PreviousLockStatus = CardIsCurrentlyLocked;
                                        CardIsCurrentlyLocked = 0; //card is NOT locked
                                    }
                                }
                            }

                            // This switch is still part of the QUERY case. Example: capability
                            // value 2 gives no lock/unlock support but eject support. LOCK, UNLOCK
                            // and EJECT replies leave the capabilities as they were; their callers
                            // re-query afterwards.
                            switch (iCardCanBeLockedUnlocked)
                            {
                                case 0:
                                    LockUnlockCapabilitySupport = 0;
                                    EjectCapabilitySupport = 0;
                                    break;
                                case 1:
                                    LockUnlockCapabilitySupport = 1;
                                    EjectCapabilitySupport = 0;
                                    break;
                                case 2:
                                    LockUnlockCapabilitySupport = 0;
                                    EjectCapabilitySupport = 1;
                                    break;
                                case 3:
                                    LockUnlockCapabilitySupport = 1;
                                    EjectCapabilitySupport = 1;
                                    break;
                            }

                            break;

                        //call from start up to start the services,
                        case HANDLER:
                            // The eject-button watchers are started only once the service has
                            // answered HANDLER with success. The flags inside keep a repeated
                            // HANDLER reply from adding a second watcher.
                            RegisterForWMICard_S0EJ_Event();
                            RegisterForWMICard_S3EJ_Event();
                            iSoftwareMessageStatusValue = HANDLER;
                            break;

                        case LOCK:
                            break;

                        case UNLOCK:
                            break;

                        case EJECT:
                            break;
                    }

                    // Runs for every successful reply, including LOCK, UNLOCK and EJECT, and
                    // refreshes icon and menu from whatever is cached.
                    UpdateTrayNotificationItems(string.Empty, iSoftwareMessageStatusValue);
                }
                //This is the error section; we handle error codes differently
                else
                {
                    string error = String.Empty;

                    // Maps the service's error codes to the status text. Any code not listed falls
                    // to the generic message.
                    switch (iCardResult)
                    {
                        case 0xE1:
                            error = "The Compute Card does not support this request.";
                            break;
                        case 0xE2:
                            error = "Undefined Device.";
                            break;
                        case 0xE3:
                            error = "No response from the Compute Card.";
                            break;
                        case 0xE4:
                            error = "Invalid Request.";
                            break;
                        case 0xEF:
                            error = "Unexpected Error.";
                            break;
                        case 0xF0:
                            error = "The Compute Card did not respond to the request.";
                            break;
                        case 0xF1:
                            error = "The Compute Card failed the Lock/Unlock request.";
                            break;
                        case 0xF2:
                            error = "The Compute Card failed the Eject request.";
                            break;
                        default:
                            error = "An unknown error was encountered.";
                            break;
                    }

                    // Because the text is not empty, the 3 is never used by the title code; the
                    // message always wins.
                    UpdateTrayNotificationItems(error, 3);
                }
                return iCardResult == 0;
            }
            catch (Exception e)
            {
                _log.LogWrite("ProcessTheReceivedMessageFromTheService Exception: " + e.Message);
                // Rethrown so that callers fall into their own catch blocks and show their
                // exception text.
                throw;
            }
        }

        /// <summary>
        /// Asks the service for lock state and capabilities and refreshes the tray. ReturnValue
        /// maps the send result for the title: 1 for a reply, 2 for an unknown command, 3 for a
        /// controller failure, 4 for no service, and 0 for an exception. When displayMessage is
        /// false, a failure to send is not shown.
        /// </summary>
        public void GetCurrentCapabilities(bool displayMessage)
        {
            // The reply may arrive over several lines; they are joined without separators before
            // Base64 decoding.
            StringBuilder sb = new StringBuilder();

            int ReturnValue = 1;

            int iResult = 0;

            try
            {
                iResult = SendCommandToService(QUERY);

                if (iResult == 1)
                {
                    using (NamedPipeClientStream NPClientStream = new NamedPipeClientStream(@".", QueryDockCardCommunicationPipe, PipeDirection.In))
                    using (StreamReader sr = new StreamReader(NPClientStream))
                    {
                        // Throws TimeoutException if the service has not opened the pipe within 5
                        // s. The catch below turns that into the exception title.
                        NPClientStream.Connect(DEFAULT_PIPE_TIMEOUT);
                        string temp;
                        // Reads until the service closes its end of the pipe. The reply is
                        // therefore only complete once the service disconnects.
                        while ((temp = sr.ReadLine()) != null)
                        {
                            sb.Append(temp);
                        }
                    }

                    // The reply updates the title itself, with the mapped message when it reports an error.
                    ProcessTheReceivedMessageFromTheService(sb, QUERY);

                }
                else if (iResult == -1)
                {
                    ReturnValue = 2;  //the command did not go to a service

                    if (displayMessage)
                    {
                        UpdateTrayNotificationItems("Service Communication Error.", ReturnValue);
                    }
                }
                else if (iResult == -2)
                {
                    ReturnValue = 3; //the service (service controller, actually) blew up

                    if (displayMessage)
                    {
                        UpdateTrayNotificationItems("Error sending request to the Compute Card Service.", ReturnValue);
                    }
                }
                else
                {
                    // SendCommandToService returns 0 both when the service is not installed and
                    // when it did not reach Running in time.
                    ReturnValue = 4;  //No service

                    if (displayMessage)
                    {
                        UpdateTrayNotificationItems("The Compute Card Service does not appear to be running.", ReturnValue);
                    }
                }

            }
            catch
            {
                ReturnValue = 0;
                UpdateTrayNotificationItems("Exception communicating with the Compute Card.", ReturnValue);
            }
        }
        #endregion

        #region Event Subscriptions
        /// <summary>
        /// On connect, logon, unlock or remote control, both eject watchers are restarted and the
        /// state is re-queried without showing send errors. Every other reason, such as lock,
        /// logoff or disconnect, stops only the running-state watcher; the sleep-state watcher
        /// keeps running.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.ConsoleConnect:
                case SessionSwitchReason.RemoteConnect:
                case SessionSwitchReason.SessionLogon:
                case SessionSwitchReason.SessionUnlock:
                case SessionSwitchReason.SessionRemoteControl:
                    this.ReRegisterForWMICard_S0S3EJ_Events();
                    GetCurrentCapabilities(false);
                    break;
                default:
                    this.DeRegisterForWMICard_S0EJ_Event();
                    break;
            }
        }

        /// <summary>
        /// In each case the assignment sets resumingFromSleep to true on Resume and to false on
        /// Suspend. HANDLER is sent again after every other power mode change, status changes
        /// included; not after Suspend, because its reply would subscribe the running-state watcher again.
        /// </summary>
        private void OnPowerChange(object s, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    // On resume the watchers come back first, then a quiet query runs, and then
                    // control drops to the HANDLER call below.
                    resumingFromSleep = e.Mode == PowerModes.Resume;
                    ReRegisterForWMICard_S0S3EJ_Events();
                    GetCurrentCapabilities(false);
                    break;

                case PowerModes.Suspend:
                    resumingFromSleep = e.Mode == PowerModes.Resume;
                    DeRegisterForWMICard_S0EJ_Event();
                    return;
            }

            RegisterSetSoftwareStatus(0);
        }

        /// <summary>
        /// Subscribes to Win32_PowerManagementEvent in root\CIMV2 for the life of the process. If
        /// setup fails, the error is only logged and no power events are received.
        /// </summary>
        private void RegisterForWMIPowerEvents()
        {
            try
            {
                ManagementScope PowerEventScope = new ManagementScope("root\\CIMV2");
                WqlEventQuery PowerEventQuery = new WqlEventQuery("Select * from Win32_PowerManagementEvent");

                PowerManagementEventWatcher = new ManagementEventWatcher(PowerEventScope, PowerEventQuery);

                PowerManagementEventWatcher.EventArrived -= PowerEventArrived;
                PowerManagementEventWatcher.EventArrived += PowerEventArrived;

                PowerManagementEventWatcher.Start();
            }
            catch(Exception e)
            {
                _log.LogWrite("RegisterForWMIPowerEvents Exception: " + e.Message);
            }

        }

        /// <summary>
        /// True after a resume and false after a suspend. While it is true, HandleS0Event does not
        /// show its prompt. Restart also receives it.
        /// </summary>
        private bool resumingFromSleep = false;
        /// <summary>
        /// Runs on a WMI thread. Each property of the event is checked against the values below,
        /// not only one named property.
        /// </summary>
        private void PowerEventArrived(object sender, EventArrivedEventArgs e)
        {
            foreach (PropertyData pd in e.NewEvent.Properties)
            {
                if ((pd != null) && (pd.Value != null))
                {
                    if (pd.Value.ToString() == "4") //entering suspend
                    {
                        resumingFromSleep = false;
                        //the dock power state is changing
                        DeRegisterForWMICard_S0EJ_Event();
                    }

                    // 7 and 18 are handled alike: after a 2 s pause on this WMI thread, the whole
                    // application is restarted.
                    if (pd.Value.ToString() == "7" || pd.Value.ToString() == "18")
                    {
                        //7 = resume suspend
                        resumingFromSleep = true;
                        //the dock power state is changing
                        System.Threading.Thread.Sleep(2000);
                        RestartTrayIconApp();


                    }

                }
            }
        }

        /// <summary>
        /// Announces the client to the service with HANDLER and waits for the reply that starts the
        /// eject watchers. Failures at any step are only logged, so startup goes on without the
        /// watchers.
        /// </summary>
        private void RegisterSetSoftwareStatus(int i)
        {
            StringBuilder sb = new StringBuilder();

            int iResult = 0;

            try
            {
                iResult = SendCommandToService(HANDLER);

                //wait for the service to get going before requesting quey for capabilities
                Thread.Sleep(APPERROR);

                // A failed first send is retried once at once; a successful one gets an extra
                // second before the pipe is read.
                if (iResult != 1)
                {
                    //attempt to send the request twice in case the service wasn't already running
                    iResult = SendCommandToService(HANDLER);
                }
                else
                {
                    System.Threading.Thread.Sleep(1000);
                }

                try
                {
                    //wait for the service to reply back with the capabilities.
                    if (iResult == 1)
                    {
                        // This pipe is opened in both directions, unlike the read-only pipes of
                        // the other requests.
                        using (NamedPipeClientStream NPClientStream = new NamedPipeClientStream(@".", EjectHandlerDockCardCommunicationPipe, PipeDirection.InOut))
                        using (StreamReader sr = new StreamReader(NPClientStream))
                        {
                            NPClientStream.Connect(DEFAULT_PIPE_TIMEOUT);

                            string temp;
                            while ((temp = sr.ReadLine()) != null)
                            {
                                sb.Append(temp);
                            }
                        }

                        // The HANDLER request type makes the decoder start both eject watchers and
                        // leave the title unchanged.
                        ProcessTheReceivedMessageFromTheService(sb, HANDLER);
                    }
                }
                catch (Exception e)
                {
                    _log.LogWrite("RegisterSetSoftwareStatus waiting for Service response Exception: " + e.Message);
                }
            }
            catch (Exception e)
            {
                _log.LogWrite("RegisterSetSoftwareStatus Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Subscribes to CARD_S3EJ_Event in root\WMI, the button event used while the system
        /// sleeps. The flag makes repeated calls do nothing until DeRegister clears it.
        /// </summary>
        private void RegisterForWMICard_S3EJ_Event()
        {
            try
            {
                if (!S3EventSubscribed)
                {
                    ManagementScope S3Scope = new ManagementScope("root\\WMI");
                    WqlEventQuery S3Query = new WqlEventQuery("Select * from CARD_S3EJ_Event");
                    // A new watcher object replaces the earlier one each time; the earlier one was
                    // stopped and unhooked in DeRegister.
                    S3EventWatcher = new ManagementEventWatcher(S3Scope, S3Query);
                    S3EventWatcher.EventArrived -= HandleS3Event;
                    S3EventWatcher.EventArrived += HandleS3Event;
                    S3EventSubscribed = true;
                    S3EventWatcher.Start();
                }
            }
            catch (Exception e)
            {
                _log.LogWrite("RegisterForWMICard_S3EJ_Event Exception: " + e.Message);
            }
        }

        /// <summary>
        /// The same pattern for CARD_S0EJ_Event, the button event used while the system is running.
        /// </summary>
        private void RegisterForWMICard_S0EJ_Event()
        {
            try
            {
                if (!S0EventSubscribed)
                {

                    ManagementScope S0Scope = new ManagementScope("root\\WMI");
                    WqlEventQuery S0Query = new WqlEventQuery("Select * from CARD_S0EJ_Event");
                    S0EventWatcher = new ManagementEventWatcher(S0Scope, S0Query);
                    S0EventWatcher.EventArrived -= HandleS0Event;
                    S0EventWatcher.EventArrived += HandleS0Event;
                    S0EventSubscribed = true;
                    S0EventWatcher.Start();
                }


            }
            catch (Exception e)
            {
                _log.LogWrite("RegisterForWMICard_S0EJ_Event Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Each register method catches and logs its own exceptions, so a failure in the first does
        /// not keep the second from running.
        /// </summary>
        private void ReRegisterForWMICard_S0S3EJ_Events()
        {
            try
            {
                this.RegisterForWMICard_S3EJ_Event();
                this.RegisterForWMICard_S0EJ_Event();
            }
            catch (Exception e)
            {
                _log.LogWrite("RegisterForWMICard_S0EJ_Event Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Stops the watcher before unhooking its handler, so no further events reach
        /// HandleS0Event. The cleared flag lets the next Register build a new watcher.
        /// </summary>
        private void DeRegisterForWMICard_S0EJ_Event()
        {
            try
            {
                if (S0EventSubscribed)
                {
                    this.S0EventWatcher.Stop();
                    this.S0EventWatcher.EventArrived -= HandleS0Event;
                    S0EventSubscribed = false;
                }
            }
            catch(Exception e)
            {
                _log.LogWrite("DeRegisterForWMICard_S0EJ_Event Exception: " + e.Message);
            }
        }

        private void DeRegisterForWMICard_S3EJ_Event()
        {
            try
            {
                if (S3EventSubscribed)
                {
                    this.S3EventWatcher.Stop();
                    this.S3EventWatcher.EventArrived -= HandleS3Event;
                    S3EventSubscribed = false;
                }
            }
            catch (Exception e)
            {
                _log.LogWrite("DeRegisterForWMICard_S3EJ_Event Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Runs on a WMI thread when the button is pressed while the system is running. Both
        /// watchers are stopped while the prompt is open, so repeated presses are not queued. They
        /// are subscribed again after the prompt closes and before the chosen action runs.
        /// </summary>
        public void HandleS0Event(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // A press while any eject prompt is open is ignored entirely.
                if (!EjectMessageBoxVisible)
                {
                    if (!resumingFromSleep)
                    {
                        DeRegisterForWMICard_S3EJ_Event();
                        DeRegisterForWMICard_S0EJ_Event();

                        EjectMessageBoxVisible = true;

                        int result = EjectMessageDialog.ShowMe("Eject Button Confirmation", "The eject button on the dock was pushed. Please select one of the below buttons to continue with the eject process.", "Hibernate", "Shutdown", "Cancel", 0);

                        RegisterForWMICard_S0EJ_Event();
                        RegisterForWMICard_S3EJ_Event();

                        HandleEjectMessageBoxEvent(result);
                    }
                    else
                    {
                        // After a resume, a press only cycles the two watchers and shows no
                        // prompt.
                        DeRegisterForWMICard_S3EJ_Event();
                        DeRegisterForWMICard_S0EJ_Event();

                        RegisterForWMICard_S0EJ_Event();
                        RegisterForWMICard_S3EJ_Event();
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogWrite("HandleS0Event Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on a WMI thread for a press made while the system slept. The flag is set before the
        /// visibility check, so it is set even when another prompt is already open.
        /// </summary>
        public void HandleS3Event(object sender, EventArrivedEventArgs e)
        {
            try
            {
                S3MessageBoxShouldShow = true;
                if (!EjectMessageBoxVisible)
                {
                    DeRegisterForWMICard_S0EJ_Event();
                    DeRegisterForWMICard_S3EJ_Event();


                    EjectMessageBoxVisible = true;
         
                    int result = EjectMessageDialog.ShowMe("Eject Button Confirmation", "The eject button on the dock was pushed while the system was in Sleep mode. Please select one of the below buttons to continue with the eject process.", "Hibernate", "Shutdown", "Cancel", 3);
                    // The third button, Cancel, restarts the application instead of
                    // re-subscribing. The new process rebuilds every watcher and clears the prompt
                    // flag.
                    if (result == 3)
                    {
                        RestartTrayIconApp();
                    }
                    else
                    {
                        RegisterForWMICard_S3EJ_Event();
                        RegisterForWMICard_S0EJ_Event();

                        HandleEjectMessageBoxEvent(result);

                    }
              
                }
            }
            catch (Exception ex)
            {
                _log.LogWrite("HandleS3Event Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// The eject request goes to the service before Windows is asked to hibernate; reversed,
        /// this process would be suspended before sending it.
        /// </summary>
        private void HandleHibernateEjectMessageBoxEvent()
        {
            try
            {
                RequestBIOSEjectCardAfterSystemHibernate();
                RequestWindowsToHibernate();
            }
            catch (Exception e)
            {
                _log.LogWrite("HandleHibernateEjectMessageBoxEvent Exception: " + e.Message);
            }
        }

        /// <summary>
        /// The same order applies here: the eject request first, then the shutdown.
        /// </summary>
        private void HandleShutdownEjectMessageBoxEvent()
        {
            try
            {
                RequestBIOSEjectCardAfterSystemShutdown();
                RequestWindowsToPowerDown();
            }
            catch (Exception e)
            {
                _log.LogWrite("HandleShutdownEjectMessageBoxEvent Exception: " + e.Message);
            }
        }

        #endregion Event Subscriptions

        #region Event Handlers

            /// <summary>
            /// Both flags are cleared before acting, so a later button press can prompt again even
            /// if the action throws. 1 means Hibernate and 2 means Shutdown; 0 from a failed dialog
            /// and 3 (Cancel) do nothing.
            /// </summary>
            public void HandleEjectMessageBoxEvent(int result)
        {
            try
            {
                EjectMessageBoxVisible = false;
                S3MessageBoxShouldShow = false;
                switch (result)
                {
                    case 1: // Hibernate
                        HandleHibernateEjectMessageBoxEvent();
                        break;

                    case 2: // Shutdown
                        HandleShutdownEjectMessageBoxEvent();
                        break;
                }
            }
            catch (Exception e)
            {
                _log.LogWrite("HandleEjectMessageBoxEvent Exception: " + e.Message);
            }
        }
        #endregion

        #region Eject
        /// <summary>
        /// When a password is set, the action runs in an elevated child given "Eject Shutdown",
        /// which arrives as two command-line words. ProcessCommandWithPassword accepts Eject only
        /// with exactly two entries.
        /// </summary>
        private void ShutdownEjectHandler(object sender, EventArgs e)
        {
            if (_passwordManager.PasswordProtected())
            {
                if (StartNewAdminProcess("Eject Shutdown"))
                {
                    // Attached only after a successful start. If elevation is refused, or a child
                    // is already running, the click does nothing.
                    _adminProcess.Exited += ShutdownEject_Exited;
                }
            }
            else
            {
                ShutdownEject();
            }
        }
        
        /// <summary>
        /// The first button is blank, so 2 (the Shutdown button) is the only answer that proceeds;
        /// Cancel (3) and a failed dialog (0) do nothing.
        /// </summary>
        private void ShutdownEject()
        {
            if (EjectMessageDialog.ShowMe("Shutdown - Eject Confirmation", "To continue closing all your applications and power down the Compute Card, Click Shutdown.", "", "Shutdown", "Cancel", 4) == 2)
            {

                RequestBIOSEjectCardAfterSystemShutdown();

                RequestWindowsToPowerDown();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the elevated child exits. Only exit code -2 is
        /// reported, as an invalid password; every other code is silent.
        /// </summary>
        private void ShutdownEject_Exited(object sender, EventArgs e)
        {
            int ReturnStatus = -1;
            if (sender != null)
            {
                ReturnStatus = ((Process)sender).ExitCode;
            }


            if (ReturnStatus == -2)
            {
                string message = "Invalid password entered";
                UpdateTrayNotificationItems(message, ReturnStatus);
                ni.ShowBalloonTip(10000, "Error", message, ToolTipIcon.None);
            }
        }

        /// <summary>
        /// Mirrors ShutdownEjectHandler, with the child given "Eject Hibernate".
        /// </summary>
        private void HibernateEjectHandler(object sender, EventArgs e)
        {
            if (_passwordManager.PasswordProtected())
            {
                if (StartNewAdminProcess("Eject Hibernate"))
                {
                    _adminProcess.Exited += HibernateEject_Exited;
                }
            }
            else
            {
                HibernateEject();
            }
        }

        /// <summary>
        /// As in ShutdownEject, only the second button (2) proceeds.
        /// </summary>
        private void HibernateEject()
        {
            if (EjectMessageDialog.ShowMe("Hibernate - Eject Confirmation", "To place the Compute Card into hibernation and Eject the card, Click Hibernate.", "", "Hibernate", "Cancel", 4) == 2)
                {
                RequestBIOSEjectCardAfterSystemHibernate();
                RequestWindowsToHibernate();
            }
        }

        /// <summary>
        /// Same handling as ShutdownEject_Exited: only exit code -2 is shown.
        /// </summary>
        private void HibernateEject_Exited(object sender, EventArgs e)
        {
            int ReturnStatus = -1;
            if (sender != null)
            {
                ReturnStatus = ((Process)sender).ExitCode;
            }


            if (ReturnStatus == -2)
            {
                string message = "Invalid password entered";
                UpdateTrayNotificationItems(message, ReturnStatus);
                ni.ShowBalloonTip(10000, "Error", message, ToolTipIcon.None);
            }
        }

        /// <summary>
        /// After a 100 ms pause, asks Windows to hibernate with force set and wake events disabled.
        /// </summary>
        private void RequestWindowsToHibernate()
        {
            Thread.Sleep(APPERROR);
            Application.SetSuspendState(PowerState.Hibernate, true, true);
        }

        /// <summary>
        /// Shuts Windows down through WMI's Win32Shutdown. If that throws, the SHUTDOWN control
        /// code is sent to the service instead.
        /// </summary>
        [STAThread]
        private void RequestWindowsToPowerDown()
        {
            try
            {
                Thread.Sleep(APPERROR);
                using (ManagementClass osClass =
                                new ManagementClass("Win32_OperatingSystem"))
                {
                    osClass.Get();
                    // Win32Shutdown needs the shutdown privilege enabled on the WMI connection, so
                    // EnablePrivileges is set before the method is invoked.
                    osClass.Scope.Options.EnablePrivileges = true;

                    ManagementBaseObject inParams = osClass.GetMethodParameters("Win32Shutdown");
                    inParams["Flags"] = "1"; // default with force
                    inParams["Reserved"] = "0";
                    // Unhooked before the shutdown starts, so the power changes it causes no
                    // longer reach OnPowerChange and its re-registration.
                    SystemEvents.PowerModeChanged -= OnPowerChange;
                    foreach (ManagementObject operatingSystem in osClass.GetInstances())
                    {
                        operatingSystem.InvokeMethod("Win32Shutdown", inParams,
                                                        null);
                    }
                }
            }
            catch { SendCommandToService(SHUTDOWN); }
        }

        /// <summary>
        /// Sends EJECT and lets CheckEjectStatus read the reply; the hibernate variant below does
        /// exactly the same.
        /// </summary>
        private void RequestBIOSEjectCardAfterSystemShutdown()
        {
            CheckEjectStatus(SendCommandToService(EJECT));
        }

        private void RequestBIOSEjectCardAfterSystemHibernate()
        {
            CheckEjectStatus(SendCommandToService(EJECT));
        }

        /// <summary>
        /// A send result of 0 (service missing or not running) is reported at once. Any other
        /// result goes on to read the eject pipe.
        /// </summary>
        private void CheckEjectStatus(int iRequestResult)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                if (iRequestResult != 0)
                {
                    using (NamedPipeClientStream NPClientStream = new NamedPipeClientStream(@".", EjectCardCommunicationPipe, PipeDirection.In))
                    using (StreamReader sr = new StreamReader(NPClientStream))
                    {
                        NPClientStream.Connect(DEFAULT_PIPE_TIMEOUT);
                        string temp;
                        while ((temp = sr.ReadLine()) != null)
                        {
                            sb.Append(temp);
                        }
                    }

                    // A success reply is followed by a full query, because EJECT replies do not
                    // change the cached state. An error reply has already set its own title
                    // through the decoder.
                    if (ProcessTheReceivedMessageFromTheService(sb, EJECT))
                    {
                        GetCurrentCapabilities(true);
                    }
                }
                else
                {
                    UpdateTrayNotificationItems("There was an error while attempting to Eject the Compute Card", 3);
                    GetCurrentCapabilities(false);
                }
            }
            catch
            {
                UpdateTrayNotificationItems("There was an error while attempting to Eject the Compute Card", 3);
                GetCurrentCapabilities(false);
            }
        }
        #endregion

        #region Lock
        /// <summary>
        /// Same routing as the eject handlers: an elevated child given "Lock" when a password is
        /// set, otherwise the lock runs in this process.
        /// </summary>
        private void LockCardHandler(object sender, EventArgs e)
        {
            if (_passwordManager.PasswordProtected())
            {
                if (this.StartNewAdminProcess("Lock"))
                {
                    _adminProcess.Exited += Lock_Exit;
                }
            }
            else
            {
                LockCard();
            }
        }

        /// <summary>
        /// Returns a STATUS so that the elevated child can report the outcome through
        /// ProcessCommandWithPassword. Only a sent request, a pipe reply and a success result code
        /// give SUCCESS.
        /// </summary>
        private STATUS LockCard()
        {
            StringBuilder sb = new StringBuilder();
            STATUS ReturnValue = STATUS.ERROR;

            try
            {
                // Only an exact 1 from SendCommandToService proceeds; 0, -1 and -2 all take the
                // error branch.
                if (SendCommandToService(LOCK) == 1)
                {
                    using (NamedPipeClientStream NPClientStream = new NamedPipeClientStream(@".", LockCardCommunicationPipe, PipeDirection.In))
                    using (StreamReader sr = new StreamReader(NPClientStream))
                    {
                        NPClientStream.Connect(DEFAULT_PIPE_TIMEOUT);
                        string temp;
                        while ((temp = sr.ReadLine()) != null)
                        {
                            sb.Append(temp);
                        }
                    }

                    if (ProcessTheReceivedMessageFromTheService(sb, LOCK))
                    {
                        // The LOCK reply does not update the cached lock state, so this query is
                        // what turns the icon and menu to locked.
                        GetCurrentCapabilities(true);
                        ReturnValue = STATUS.SUCCESS;
                    }
                }
                else
                {
                    UpdateTrayNotificationItems("Error while attempting to Lock the Compute Card in the Dock", 3);

                    GetCurrentCapabilities(false);

                    ReturnValue = STATUS.ERROR;
                }
            }
            catch
            {
                UpdateTrayNotificationItems("Exception while attempting to Lock the Compute Card in the Dock", 0);

                GetCurrentCapabilities(false);

                ReturnValue = STATUS.EXCEPTION;
            }

            return ReturnValue;
        }

        /// <summary>
        /// Runs on a thread-pool thread. The child's exit code is cast straight to STATUS and the
        /// message is chosen from it.
        /// </summary>
        private void Lock_Exit(object sender, EventArgs e)
        {
            STATUS ReturnStatus = STATUS.ERROR;
            if (sender != null)
            {
                ReturnStatus = (STATUS)((Process)sender).ExitCode;
            }


            string message = "";
            switch (ReturnStatus)
            {
                case STATUS.ERROR:
                    message = "Error while attempting to Lock the Compute Card in the Dock";
                    break;

                case STATUS.EXCEPTION:
                    message = "Exception while attempting to Lock the Compute Card in the Dock";
                    break;

                case STATUS.PASSWORD_FAILURE:
                    message = "Invalid password";
                    ni.ShowBalloonTip(10000, "Error", message, ToolTipIcon.None);
                    break;
            }

            // ERROR and the status with value 0 show the message with a quiet re-query. Every
            // other status, including a password failure, re-queries with errors shown.
            if (ReturnStatus == 0 || ReturnStatus == STATUS.ERROR)
            {
                UpdateTrayNotificationItems(message, (int)ReturnStatus);
                GetCurrentCapabilities(false);
            }
            else
            {
                GetCurrentCapabilities(true);
            }
        }
        #endregion

        #region Unlock
        private void UnlockCardHandler(object sender, EventArgs e)
        {
            if (_passwordManager.PasswordProtected())
            {
                if (this.StartNewAdminProcess("Unlock"))
                {
                    _adminProcess.Exited += Unlock_Exit;
                }
            }
            else
            {
                UnlockCard();
            }
        }

        /// <summary>
        /// Mirrors LockCard, using the unlock control code and pipe.
        /// </summary>
        private STATUS UnlockCard()
        {
            StringBuilder sb = new StringBuilder();
            STATUS ReturnValue = STATUS.ERROR;
            try
            {
               if (SendCommandToService(UNLOCK) == 1)
                {
                    using (NamedPipeClientStream NPClientStream = new NamedPipeClientStream(@".", UnlockCardCommunicationPipe, PipeDirection.In))
                    using (StreamReader sr = new StreamReader(NPClientStream))
                    {
                        NPClientStream.Connect(DEFAULT_PIPE_TIMEOUT);
                        string temp;
                        while ((temp = sr.ReadLine()) != null)
                        {
                            sb.Append(temp);
                        }
                    }
                    // As with lock, the follow-up query is what shows the card as unlocked.
                    if (ProcessTheReceivedMessageFromTheService(sb, UNLOCK))
                    {
                        GetCurrentCapabilities(true);
                        ReturnValue = STATUS.SUCCESS;
                    }
                }
                else
                {

                    UpdateTrayNotificationItems("Error while attempting to Unlock the Compute Card in the Dock", 3);
                    GetCurrentCapabilities(false);
                    ReturnValue = STATUS.ERROR;
                }
            }
            catch
            {
                UpdateTrayNotificationItems("Exception attempting to Unlock the Compute Card in the Dock", 3);
                GetCurrentCapabilities(false);
                ReturnValue = STATUS.EXCEPTION;
            }
            return ReturnValue;
        }

        /// <summary>
        /// Same exit-code handling as Lock_Exit, with unlock wording.
        /// </summary>
        private void Unlock_Exit(object sender, EventArgs e)
        {
            STATUS ReturnStatus = STATUS.ERROR;
            if (sender != null)
            {
                ReturnStatus = (STATUS)((Process)sender).ExitCode;
            }


            string message = "";
            switch (ReturnStatus)
            {
                case STATUS.ERROR:
                    message = "Error while attempting to Unlock the Compute Card in the Dock";
                    break;

                case STATUS.EXCEPTION:
                    message = "Exception while attempting to Unlock the Compute Card in the Dock";
                    break;

                case STATUS.PASSWORD_FAILURE:
                    message = "Invalid password";
                    ni.ShowBalloonTip(10000, "Error", message, ToolTipIcon.None);
                    break;
            }

            if (ReturnStatus == STATUS.ERROR || ReturnStatus == 0)
            {
                UpdateTrayNotificationItems(message, (int)ReturnStatus);
                GetCurrentCapabilities(false);
            }
            else
            {
                GetCurrentCapabilities(true);
            }
        }
        #endregion

        #region Refresh
        private void RefreshServiceConnection(object sender, EventArgs e)
        {
            GetCurrentCapabilities(true);
        }
        #endregion

        #region Service Communication Helper
        /// <summary>
        /// Finds the service by exact name and starts it if needed. It then sends the control code
        /// and waits 100 ms so the service can open its reply pipe. Returns 1 when sent, -1 for a
        /// code not listed, 0 when the service is missing or not running, and -2 when any call
        /// throws.
        /// </summary>
        private static int SendCommandToService(int iCustomCommand)
        {
            int iReturn = 0;

            try
            {
                ServiceController[] scServices = ServiceController.GetServices();


                foreach (ServiceController scTemp in scServices)
                {
                    if (scTemp.ServiceName == SERVICE_NAME)
                    {
                        int counter = 0;
                        //check to see if the service is running, if not attempt to start it
                        if (scTemp.Status != ServiceControllerStatus.Running)
                        {
                            // Also reached for states such as Paused. The wait below only loops
                            // while the service is Stopped or StartPending.
                            scTemp.Start();

                            //wait for the service to start
                            while (scTemp.Status == ServiceControllerStatus.Stopped || scTemp.Status == ServiceControllerStatus.StartPending)
                            {
                                //wait 1/10th of a second before checking the status of the service
                                System.Threading.Thread.Sleep(APPERROR);
                                scTemp.Refresh();
                                counter++;
                                // At most 10 checks 100 ms apart, so a service still starting
                                // after about 1 s is reported as not running.
                                if (counter >= 10)
                                    break;
                            }
                        }

                        //service is running, send request
                        if (scTemp.Status == ServiceControllerStatus.Running)
                        {
                            // Set before the switch so that the default case can override it with
                            // -1.
                            iReturn = 1;
                            switch (iCustomCommand)
                            {
                                case LOCK:
                                    scTemp.ExecuteCommand(LOCK);
                                    break;

                                case UNLOCK:
                                    scTemp.ExecuteCommand(UNLOCK);
                                    break;

                                case EJECT:
                                    scTemp.ExecuteCommand(EJECT);
                                    break;

                                case QUERY:
                                    scTemp.ExecuteCommand(QUERY);
                                    break;

                                case HANDLER:
                                    scTemp.ExecuteCommand(HANDLER);
                                    break;

                                case SHUTDOWN:
                                    scTemp.ExecuteCommand(SHUTDOWN);
                                    break;

                                default:
                                    iReturn = -1;
                                    break;
                            }

                            // Gives the service time to create its reply pipe before the caller
                            // tries to connect.
                            Thread.Sleep(APPERROR);
                        }
                        else
                        {
                            //still nothing; 
                            iReturn = 0; //no service
                        }
                    }
                }
            }
            catch
            {
                // Covers a Start refused for lack of rights as well as a failed ExecuteCommand.
                iReturn = -2; //service blew up
            }

            return iReturn;
        }
        #endregion

        #region User Rights
        /// <summary>
        /// Checks whether the current token has a claim carrying the well-known Administrators
        /// group SID (S-1-5-32-544), or is in the Administrators role. Only administrators get
        /// enabled lock, unlock and eject menu items.
        /// </summary>
        public static bool isAdminUser()
        {
            bool isAdmin = false;

            using (WindowsIdentity user = WindowsIdentity.GetCurrent())
            {
                if (user != null)
                {
                    // Matches any claim whose value contains the Administrators SID text, whatever
                    // the claim type.
                    List<Claim> claims = new List<Claim>(new WindowsPrincipal(user).Claims);
                    //indicates admin rights for this user 
                    if (claims.Find(delegate (Claim p) { return p.Value.Contains("S-1-5-32-544"); }) != null || new WindowsPrincipal(user).IsInRole(WindowsBuiltInRole.Administrator))
                    {
                        isAdmin = true;
                    }
                }
            }

            return isAdmin;
        }
        
        /// <summary>
        /// Starts this executable elevated with the given arguments and reports whether it started.
        /// If a previous child has not yet exited, nothing is started and false is returned.
        /// </summary>
        private bool StartNewAdminProcess(string args)
        {
            bool startProcess = false;
            try
            {
                // HasExited throws when the Process object has no process attached. The catch
                // treats that the same as "no child running".
                if (_adminProcess == null || _adminProcess.HasExited)
                {
                    startProcess = true;
                }
            }
            catch
            {
                startProcess = true;
            }

            if (startProcess)
            {
                try
                {
                    _adminProcess = new Process();
                    _adminProcess.StartInfo.FileName = AppDomain.CurrentDomain.FriendlyName;
                    _adminProcess.StartInfo.Arguments = args;
                    // UseShellExecute with the "runas" verb asks for elevation through a UAC
                    // prompt. A refusal throws, and the catch below returns false.
                    _adminProcess.StartInfo.UseShellExecute = true;
                    _adminProcess.StartInfo.Verb = "runas";
                    // Without EnableRaisingEvents the Exited handlers attached by callers would
                    // never run.
                    _adminProcess.EnableRaisingEvents = true;
                    _adminProcess.Start();
                    return true;
                }
                catch
                {

                }
            }
            return false;
        }
        #endregion

        #region About
        /// <summary>
        /// Shows the executable's last write time as the version, or the assembly version if the
        /// file cannot be read.
        /// </summary>
        private void About(object sender, EventArgs e)
        {
            string buildDateTime = "";
            try
            {
                buildDateTime = (new System.IO.FileInfo(Assembly.GetExecutingAssembly().Location)).LastWriteTime.ToString();
            }
            catch
            {
                buildDateTime = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }

            ni.BalloonTipText = buildDateTime;
            ni.BalloonTipTitle = "Compute Card Software Version:  ";

            ni.ShowBalloonTip(3);
        }
     
        /// <summary>
        /// Formats the last write time as a long date plus a short time; the fallback is the
        /// assembly version.
        /// </summary>
        private string BuildVersion()
        {
            string buildDateTime = "";
            try
            {
                DateTime LastWriteTime = new System.IO.FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime;
                buildDateTime = LastWriteTime.ToLongDateString() + " " + LastWriteTime.ToShortTimeString();
            }
            catch
            {
                buildDateTime = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            return buildDateTime;
        }
        #endregion

        #region Password Settings
        /// <summary>
        /// Always goes through an elevated child, whether or not a password is set. For "Password",
        /// ProcessCommandWithPassword skips the password prompt.
        /// </summary>
        private void PasswordSettingsHandler(object sender, EventArgs e)
        {
            if (this.StartNewAdminProcess("Password"))
            {
                try
                {
                    _adminProcess.Exited += PasswordUpdate_Exit;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Maps the child's exit status to a balloon. The title is always updated; an empty message
        /// makes it fall back to the lock-state text.
        /// </summary>
        private void PasswordUpdate_Exit(object sender, EventArgs e)
        {
            STATUS ReturnStatus = STATUS.ERROR;
            if (sender != null)
            {
                ReturnStatus = (STATUS)((Process)sender).ExitCode;
            }
            string message = "";
            switch (ReturnStatus)
            {
                case STATUS.PASSWORD_SUCCESS:
                    message = "Password updated successfully";
                    ni.ShowBalloonTip(10000, "Success", message, ToolTipIcon.None);
                    break;
                case STATUS.PASSWORD_FAILURE:
                    message = "Error updating the password";
                    ni.ShowBalloonTip(10000, "Error", message, ToolTipIcon.None);
                    break;
                case STATUS.PASSWORD_INVALID:
                    message = "Invalid password";
                    ni.ShowBalloonTip(10000, "Error", message, ToolTipIcon.None);
                    break;
            }

            UpdateTrayNotificationItems(message, (int)ReturnStatus);
        }
        #endregion

        #region Command With Password Validation
        /// <summary>
        /// Runs one command from commands[0]. Every command except "Password" needs a valid
        /// password first; a cancelled prompt returns CANCEL and a wrong password returns
        /// PASSWORD_FAILURE. A command not listed returns ERROR.
        /// </summary>
        public STATUS ProcessCommandWithPassword(string [] commands)
        {
            STATUS retValue = STATUS.ERROR;

            if (commands == null || commands.Length < 1)
            {
                return STATUS.ERROR;
            }

            if (!commands[0].Equals("Password"))
            {
                bool valid = false;
                using (PasswordPrompt passPrompt = new PasswordPrompt())
                {
                    if (passPrompt.ShowDialog() == DialogResult.OK)
                    {
                        valid = _passwordManager.ValidatePassword(passPrompt.Password);
                    }
                    else
                    {
                        return STATUS.CANCEL;
                    }
                }
                if (!valid)
                {
                    return STATUS.PASSWORD_FAILURE;
                }
            }

            switch(commands[0])
            {
                case "Lock":
                    retValue = LockCard();
                    break;

                case "Unlock":
                    retValue = UnlockCard();
                    break;

                case "Eject":
                    // Eject needs exactly one sub-command, "Hibernate" or "Shutdown"; any other
                    // word does nothing.
                    if (commands.Length != 2)
                    {
                        return STATUS.ERROR;
                    }
                    switch(commands[1])
                    {
                        case "Hibernate":
                            HibernateEject();
                            break;
                        case "Shutdown":
                            ShutdownEject();
                            break;
                    }
                    break;

                case "Password":
                    retValue = _passwordManager.UpdatePassword();
                    break;
            }

            return retValue;
        }
        #endregion

        #region Exit Function
        /// <summary>
        /// After 100 ms, ExitThread ends this thread's message loop and Environment.Exit ends the
        /// process with code 0.
        /// </summary>
        private void Exit(Object sender, EventArgs e)
        {
            System.Threading.Thread.Sleep(APPERROR);
            Application.ExitThread();
            Environment.Exit(0);

        }
        #endregion

        #region Cleanup
        /// <summary>
        /// Unhooks the power-mode handler, because SystemEvents is static and would otherwise keep
        /// calling this form. The icon is hidden before it is disposed, so it leaves the tray at
        /// once.
        /// </summary>
        public void LocalDispose()
        {
            SystemEvents.PowerModeChanged -= OnPowerChange;
            ni.Visible = false;
            ni.Dispose();
            ejectMenuItem.Dispose();
            lockMenuItem.Dispose();
            unlockMenuItem.Dispose();
            currentStatusMessage.Dispose();
            adminSettings.Dispose();
            ejectHibernateMenuItem.Dispose();
            ejectShutdownMenuItem.Dispose();
            exitMenuItem.Dispose();
            menuSeparator.Dispose();
        }
        #endregion
    }
}
