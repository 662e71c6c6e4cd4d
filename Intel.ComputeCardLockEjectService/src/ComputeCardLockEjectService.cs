using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Management;
using System.Linq;

namespace Intel.ComputeCardLockEjectService
{
    public class ComputeCardLockEjectService : ServiceBase
    {
        private static String LockCardCommunicationPipe = "Intel.ComputeCard.LockPipe";
        private static String UnlockCardCommunicationPipe = "Intel.ComputeCard.UnlockPipe";
        private static String EjectCardCommunicationPipe = "Intel.ComputeCard.EjectPipe";
        private static String QueryDockCardCommunicationPipe = "Intel.ComputeCard.QueryPipe";
        private static String EjectHandlerDockCardCommunicationPipe = "Intel.ComputeCard.EjectHandlerPipe";

        private const int LOCK = 0xE9;
        private const int UNLOCK = 0xEA;
        private const int EJECT = 0xEB;
        private const int QUERY = 0xEC;
        private const int HANDLER = 0xED;
        private const int SHUTDOWN = 0xEE;
        private const int ACTIVE_PIPES = 10;
        private const int DEFAULT_PIPE_TIMEOUT = 5000;

        private System.ComponentModel.IContainer components;

        String sSource = "Intel Compute Card Dock Lock/Unlock and Eject Service";
        String sLog = "Intel Compute Card Dock Lock/Unlock and Eject Service";
        public ComputeCardLockEjectService()
        {
            try
            {
                if (!EventLog.SourceExists(sSource))
                {
                    EventLog.CreateEventSource(sSource, sLog);
                }

                AppDomain currentDomain = AppDomain.CurrentDomain;
                currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                InitializeComponent();

                EventLog.WriteEntry(sSource, "The Intel(R) Compute Card Dock Lock/Unlock and Eject Service has been initialized.");
            }
            catch
            {

            }
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e != null && e.ExceptionObject != null)
            {
                try
                {
                    EventLog.WriteEntry(sSource, "The Intel(R) Compute Card Dock Lock/Unlock and Eject Service has encountered an error. Exception: " + e.ExceptionObject.ToString());
                }
                catch
                {
                    EventLog.WriteEntry(sSource, "The Intel(R) Compute Card Dock Lock/Unlock and Eject Service has encountered an error. Unknown Exception");
                }
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                EventLog.WriteEntry(sSource, "The Intel(R) Compute Card Dock Lock/Unlock and Eject Service has started");
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "There was an error attempting to start the Intel(R) Compute Card Dock Lock/Unlock and Eject Service. The reported error is: " + ex.Message);
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                EventLog.WriteEntry(sSource, "The Intel(R) Compute Card Dock Lock/Unlock and Eject Service has stopped");
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "There was an error attempting to stop the Intel(R) Compute Card Dock Lock/Unlock and Eject Service. The reported error is: " + ex.Message);
            }
        }

        protected override void OnCustomCommand(int iCommandType)
        {
            String sResult = null;
            try
            {
                byte[] lock_command = new byte[4];   // word size
                byte[] query_command = new byte[4];   // word size
                byte[] eject_command = new byte[4];
                
                // check to see a user is logged in
                if (!ValidateUserRights())
                {
                    byte[] noUserLoggedIn = new byte[128];
                    noUserLoggedIn[0] = 0xF3;
                    string GetCapabilityReturnData = Convert.ToBase64String(noUserLoggedIn);
                    CreatePipeAndSendResponse(GetCapabilityReturnData, QueryDockCardCommunicationPipe);
                }
                else
                {
                    switch (iCommandType)
                    {
                        case LOCK:
                            lock_command[0] = 17;
                            lock_command[1] = 1;

                            sResult = SetSoftwareLock(lock_command);

                            // respond to caller
                            CreatePipeAndSendResponse(sResult, LockCardCommunicationPipe);
                            break;

                        case UNLOCK:
                            lock_command[0] = 17;
                            lock_command[1] = 2;

                            sResult = SetSoftwareLock(lock_command);

                            // respond to caller
                            CreatePipeAndSendResponse(sResult, UnlockCardCommunicationPipe);
                            break;

                        case EJECT:
                            eject_command[0] = 18;
                            sResult = EjectComputeCard(eject_command);

                            // respond to caller
                            CreatePipeAndSendResponse(sResult, EjectCardCommunicationPipe);
                            break;

                        case QUERY:
                            query_command[0] = 16;
                            string GetCapabilityReturnData = QueryDockCapability(query_command);
                            
                            // respond to caller
                            CreatePipeAndSendResponse(GetCapabilityReturnData, QueryDockCardCommunicationPipe);
                            break;

                        case HANDLER:
                            byte[] EjectHandlerCommand = new byte[4];
                            EjectHandlerCommand[0] = 19;
                            EjectHandlerCommand[1] = 1;
                            string response = EjectHandlerSetSoftwareStatus(EjectHandlerCommand);

                            // respond to caller
                            CreatePipeAndSendResponse(response, EjectHandlerDockCardCommunicationPipe);
                            break;
                        case SHUTDOWN:
                            RequestServiceToPowerDownWindows();
                            break;
                        default:
                            // unknown message. do not do action
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                switch(iCommandType)
                {
                    case (LOCK):
                        EventLog.WriteEntry(sSource, "The Intel(R) Compute Card Dock Lock/Unlock and Eject Service encountered an error while attempting to execute the Lock command. The reported error is: " + ex.Message);
                        break;
                    case (UNLOCK):
                        EventLog.WriteEntry(sSource, "The Intel(R) Compute Card Dock Lock/Unlock and Eject Service encountered an error while attempting to execute the Unlock command. The reported error is: " + ex.Message);
                        break;
                    case (EJECT):
                        EventLog.WriteEntry(sSource, "The Intel(R) Compute Card Dock Lock/Unlock and Eject Service encountered an error while attempting to execute the Eject command. The reported error is: " + ex.Message);
                        break;
                    case (QUERY):
                        EventLog.WriteEntry(sSource, "The Intel(R) Compute Card Dock Lock/Unlock and Eject Service encountered an error while attempting to execute the Query command. The reported error is: " + ex.Message);
                        break;
                    default:
                        EventLog.WriteEntry(sSource, "The Intel(R) Compute Card Dock Lock/Unlock and Eject Service encountered an error while attempting to execute unknown command " + iCommandType.ToString() + ". The reported error is: " + ex.Message);
                        break;
                }
            }
        }

        /// <summary>
        /// Communicate with WMI service to set the eject handler status
        /// </summary>
        private string EjectHandlerSetSoftwareStatus(byte[] data)
        {
            StringBuilder sbResult = new StringBuilder();
            Object[] setStateParameter = new Object[128];

            try
            {
                setStateParameter[0] = BitConverter.ToInt32(data, 0);

                // Create Management Scope via Connection Object
                System.Management.ConnectionOptions connOptions = new System.Management.ConnectionOptions();
                ManagementScope mScope = new ManagementScope("root\\WMI", connOptions);

                // Create Management path to WMI CISD_WMI class
                ManagementPath cisdPath = new ManagementPath("CISD_WMI");

                // Create a management class from the management scope and path
                ManagementClass cisdClass = new ManagementClass(mScope, cisdPath, null);

                // initialize a new object based on the method's inputs as specified in the device
                // tool. 
                ManagementBaseObject inParams = cisdClass.GetMethodParameters("SetState");
                inParams["Cmd"] = setStateParameter[0];

                // get a collection of objects
                var instances = cisdClass.GetInstances();

                // iterate through the instances of WMI CISD_WMI class (there should only be one)
                foreach (ManagementObject queryobj in instances)
                {
                    // invoke the device WMI CISD_WMI class' SetState method, passing in the "Cmd" value
                    ManagementBaseObject WMIReturnValue = queryobj.InvokeMethod("SetState", inParams, null);

                    //parse the results of the device response into a byte array
                    byte[] returnedData = DecodeReturnedResults(WMIReturnValue);
                    sbResult.Append(Convert.ToBase64String(returnedData));
                }
            }
            catch
            {
                sbResult.Clear();
                byte[] errorMessage = new byte[128];
                errorMessage[0] = 0xF1;
                
                sbResult.Append(Convert.ToBase64String(errorMessage));
            }

            return sbResult.ToString();
        }

        bool CreatePipeAndSendResponse(String ClientMessage, string pipeName)
        {
            try
            {
                PipeSecurity ps = new PipeSecurity();

                var sidAU = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                PipeAccessRule parAU = new PipeAccessRule(sidAU, PipeAccessRights.ReadWrite, AccessControlType.Allow);

                var sidNW = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
                PipeAccessRule parNW = new PipeAccessRule(sidNW, PipeAccessRights.ReadWrite, AccessControlType.Deny);

                var sidNS = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
                PipeAccessRule parNS = new PipeAccessRule(sidNS, PipeAccessRights.ReadWrite, AccessControlType.Deny);

                var sidNCO = new SecurityIdentifier(WellKnownSidType.BuiltinNetworkConfigurationOperatorsSid, null);
                PipeAccessRule parNCO = new PipeAccessRule(sidNCO, PipeAccessRights.ReadWrite, AccessControlType.Deny);

                var sidWS = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                PipeAccessRule parWS = new PipeAccessRule(sidWS, PipeAccessRights.ReadWrite, AccessControlType.Allow);

                ps.AddAccessRule(parAU);
                ps.AddAccessRule(parNW);
                ps.AddAccessRule(parNS);
                ps.AddAccessRule(parNCO);
                ps.AddAccessRule(parWS);

                using (NamedPipeServerStream pipeStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                                                                      ACTIVE_PIPES, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                                                                      0, 4096, Environment.OSVersion.Platform == PlatformID.Win32NT ? ps : null))
                {
                    // wait for a client to connect to pipe; a reply nobody collects is given up
                    if (!pipeStream.WaitForConnectionAsync().Wait(DEFAULT_PIPE_TIMEOUT))
                    {
                        return false;
                    }

                    //write back the response 
                    try
                    {
                        //connect to the client process's pipe
                        using (StreamWriter sw = new StreamWriter(pipeStream))
                        {
                            sw.AutoFlush = true;
                            sw.WriteLine(ClientMessage.ToString());
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Communicate with the WMI CISD Service
        /// </summary>
        public string QueryDockCapability(byte[] actualData)
        {
            StringBuilder data = new StringBuilder();
            Object[] parameters = new Object[128];

            try
            {
                parameters[0] = BitConverter.ToInt32(actualData, 0);
                parameters[1] = 0;
                parameters[2] = 0;
                parameters[3] = 0;

                // Create Management Scope via Connection Object
                System.Management.ConnectionOptions connOptions = new System.Management.ConnectionOptions();
                ManagementScope mScope = new ManagementScope("root\\WMI", connOptions);

                // Create Management path to WMI CISD_WMI class
                ManagementPath cisdPath = new ManagementPath("CISD_WMI");

                // Create a management class from the management scope and path
                ManagementClass cisdClass = new ManagementClass(mScope, cisdPath, null);

                // initialize a new object based on the method's inputs as specified in the device
                // tool. 
                ManagementBaseObject inParams = cisdClass.GetMethodParameters("GetState");
                inParams["Cmd"] = parameters[0];

                // get a collection of objects
                var instances = cisdClass.GetInstances();

                // iterate through the instances of WMI CISD_WMI class (there should only be one)
                foreach (ManagementObject queryobj in instances)
                {
                    // invoke the device WMI CISD_WMI class' GetState method, passing in the "Cmd" value
                    ManagementBaseObject WMIReturnValue = queryobj.InvokeMethod("GetState", inParams, null);

                    //parse the results of the device response into a byte array
                    byte[] returnedData = DecodeReturnedResults(WMIReturnValue);
                    data.Append(Convert.ToBase64String(returnedData));
                }
            }
            catch(Exception ex)
            {
                EventLog.WriteEntry(sSource, "The Intel(R) Compute Card Dock Lock/Unlock and Eject Service encountered an error: " + ex.Message);

                data.Clear();
                byte[] errorMessage = new byte[128];
                errorMessage[0] = 0xF0;

                data.Append(Convert.ToBase64String(errorMessage));
            }

            return data.ToString();
        }

        /// <summary>
        /// Communicate with WMI service to set the software lock
        /// </summary>
        private string SetSoftwareLock(byte[] data)
        {
            StringBuilder sbResult = new StringBuilder();
            Object[] setStateParameter = new Object[128];

            try
            {
                setStateParameter[0] = BitConverter.ToInt32(data, 0);

                // Create Management Scope via Connection Object
                System.Management.ConnectionOptions connOptions = new System.Management.ConnectionOptions();
                ManagementScope mScope = new ManagementScope("root\\WMI", connOptions);

                // Create Management path to WMI CISD_WMI class
                ManagementPath cisdPath = new ManagementPath("CISD_WMI");

                // Create a management class from the management scope and path
                ManagementClass cisdClass = new ManagementClass(mScope, cisdPath, null);

                // initialize a new object based on the method's inputs as specified in the device
                // tool. 
                ManagementBaseObject inParams = cisdClass.GetMethodParameters("SetState");
                inParams["Cmd"] = setStateParameter[0];

                // get a collection of objects
                var instances = cisdClass.GetInstances();

                // iterate through the instances of WMI CISD_WMI class (there should only be one)
                foreach (ManagementObject queryobj in instances)
                {
                    // invoke the device WMI CISD_WMI class' SetState method, passing in the "Cmd" value
                    ManagementBaseObject WMIReturnValue = queryobj.InvokeMethod("SetState", inParams, null);

                    //parse the results of the device response into a byte array
                    byte[] returnedData = DecodeReturnedResults(WMIReturnValue);
                    sbResult.Append(Convert.ToBase64String(returnedData));
                }
            }
            catch(Exception ex)
            {
                sbResult.Clear();
                byte[] errorMessage = new byte[128];
                errorMessage[0] = 0xF1;
                
                sbResult.Append(Convert.ToBase64String(errorMessage));

                EventLog.WriteEntry(this.sSource, "The Intel(R) Compute Card Dock Lock/Unlock and Eject Service encountered an error: " + ex.Message);
            }

            return sbResult.ToString();
        }

        private byte[] DecodeReturnedResults(ManagementBaseObject wmiRequestResult)
        {
            //Iterate through returned properties
            foreach (PropertyData PropValue in wmiRequestResult.Properties)
            {
                //Data is name of what we are looking for
                if (PropValue.Name.Equals("Data"))
                {
                    //Iterate through the properties of the EmbeddedBytes WMI Object
                    foreach (PropertyData PropValue2 in ((ManagementBaseObject)PropValue.Value).Properties)
                    {
                        if (PropValue2.Name.Equals("Bytes"))
                        {
                            //return the bytes returned from the underlying request
                            if (PropValue2.Value.GetType() == typeof(byte[]))
                            {
                                return (byte[])PropValue2.Value;
                            }
                            else
                            {
                                return new byte[] { };
                            }
                        }
                    }
                    //return an empty array if we did not find anything expected
                    return new byte[] { };
                }
            }

            //return default value
            return new byte[] { };
        }

        private string EjectComputeCard(byte[] data)
        {
            StringBuilder sbResult = new StringBuilder();
            Object[] setStateParameter = new Object[128];

            try
            {
                setStateParameter[0] = BitConverter.ToInt32(data, 0);

                // Create Management Scope via Connection Object
                System.Management.ConnectionOptions connOptions = new System.Management.ConnectionOptions();
                ManagementScope mScope = new ManagementScope("root\\WMI", connOptions);

                // Create Management path to WMI CISD_WMI class
                ManagementPath cisdPath = new ManagementPath("CISD_WMI");

                // Create a management class from the management scope and path
                ManagementClass cisdClass = new ManagementClass(mScope, cisdPath, null);

                // initialize a new object based on the method's inputs as specified in the device
                // tool. 
                ManagementBaseObject inParams = cisdClass.GetMethodParameters("SetState");
                inParams["Cmd"] = setStateParameter[0];

                // get a collection of objects
                var instances = cisdClass.GetInstances();

                // iterate through the instances of WMI CISD_WMI class (there should only be one)
                foreach (ManagementObject queryobj in instances)
                {
                    // invoke the device WMI CISD_WMI class' SetState method, passing in the "Cmd" value
                    ManagementBaseObject WMIReturnValue = queryobj.InvokeMethod("SetState", inParams, null);

                    //parse the results of the device response into a byte array
                    byte[] returnedData = DecodeReturnedResults(WMIReturnValue);
                    sbResult.Append(Convert.ToBase64String(returnedData));
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "The Intel(R) Compute Card Dock Lock/Unlock and Eject Service encountered an error: " + ex.Message);

                sbResult.Clear();
                byte[] errorMessage = new byte[128];
                errorMessage[0] = 0xF2;

                sbResult.Append(Convert.ToBase64String(errorMessage));
            }

            return sbResult.ToString();
        }

        private bool ValidateUserRights()
        {
            return true;
        }

        private String GetCurrentUser()
        {
            string sResult = String.Empty;

            try
            {
                // set up a query
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    // perform query and enumerate results
                    sResult = (String) results.Cast<ManagementBaseObject>().First()["UserName"];
                }
            }
            catch
            {
 
            }
            return sResult;
        }

        /// <summary>
        /// Power down the system on behalf of the logged-in user
        /// </summary>
        [STAThread]
        private void RequestServiceToPowerDownWindows()
        {
            try
            {
                EventLog.WriteEntry(sSource, "The Intel(R) Compute Card Dock Lock/Unlock and Eject Service is shutting down the system. This action was requested by user " + GetCurrentUser());
                Process.Start("shutdown.exe", "-s -t 00");
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(sSource, "The Intel(R) Compute Card Dock Lock/Unlock and Eject Service encountered an error while attempting to power down the system: " + ex.Message);
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoLog = false;
            this.CanShutdown = true;
            this.ServiceName = "ComputeCardLockEjectService";
        }
        #endregion
    }
}
