/*
 * TaskRunner runs asynchronous work so that failures are traced to the trace output instead of
 * escaping, and IsFatal sorts out exceptions that must still propagate. WindowsServiceHost adapts
 * the Windows service lifecycle to two callbacks given by its creator. It runs the start callback
 * in OnStart and the stop callback in OnStop, and records both events in the Application event
 * log.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading.Tasks;



namespace App.Pipeline {
    partial class TaskRunner
        {
        /// <summary>
        /// The factory is called inside the try, so exceptions thrown before its first await are
        /// caught too. Callers that await this always see it complete normally.
        /// </summary>
        internal static async Task RunAsync(Func<Task> taskFactory)
            {
            try
                {
                await taskFactory();
                }
            catch (Exception ex)
                {
                HandleException(ex);
                }
            }
        /// <summary>
        /// The exceptions after which the process cannot go on; callers rethrow them instead of
        /// handling them.
        /// </summary>
        internal static bool IsFatal(Exception ex)
            {
            return ex is OutOfMemoryException
                || ex is StackOverflowException
                || ex is System.Threading.ThreadAbortException
                || ex is AccessViolationException
                || ex is AppDomainUnloadedException
                || ex is BadImageFormatException
                || ex is InvalidProgramException
                || ex is System.Runtime.InteropServices.SEHException;
            }
        internal static void HandleException(Exception ex)
            {
            // ToString includes the type, message, stack trace and any inner exceptions.
            Trace.TraceError(ex.ToString());
            }
        }

    partial class WindowsServiceHost : ServiceBase
        {
        internal const string ServiceInstanceName = "S7_OPCUA_TelneRex_Service_TIS";
        internal const string ServiceDescription = "S7 OPC UA & TelneRex TIS Service";
        internal const string RunAsServiceArgument = @"-RunAsService";
        EventLog eventLog;
        /// <summary>
        /// Run is invoked from OnStart and stop from OnStop; neither is called anywhere else in
        /// this class.
        /// </summary>
        readonly Action runContinuation,
                        stopContinuation;
        public WindowsServiceHost(Action run, Action stop)
            {
            this.InitializeComponent();
            this.runContinuation = run;
            this.stopContinuation = stop;
            }
        /// <summary>
        /// The service writes its start and stop to the Application event log under its own name.
        /// </summary>
        void InitializeComponent()
            {
            this.ServiceName = ServiceInstanceName;
            this.eventLog = new EventLog("Application", ".", ServiceInstanceName);
            }
        protected override void OnStart(string[] args)
            {
            // The entry is written before runContinuation, so it appears even when starting then
            // fails.
            eventLog.WriteEntry("in OnStart", EventLogEntryType.Information);
            this.runContinuation();
            }
        protected override void OnStop()
            {
            // The stop callback runs first; the "in OnStop" entry is written only after it
            // returns.
            stopContinuation();
            eventLog.WriteEntry("in OnStop", EventLogEntryType.Information);
            }
        }
    }
