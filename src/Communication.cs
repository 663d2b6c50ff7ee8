using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using RALMEDEX.DASLib;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.Utilities.Logging;
using RALMEDEX.DASLib.Utility;
using System.Collections.Concurrent;

using RALMEDEX.DASLib.DASResource;
using System.Diagnostics;
using RALMEDEX.Utilities;

namespace RALMEDEX.DASLib.Communication
{
    public abstract class ProtocolLimited
    {
        public enum Commands
        {
            DiangosShuntDAC,
            QueryMSP430Firmware,
            MultipleAndHybridEvents,
            AutoArm,
            FlashCardInfo,
            Arm,
            OnOverride,
            EnableFaultChecking,
            OMAP_GPIO,
            VoltageInsertion,
            SetDefaultMIF,
            StackFirmwareUpdate,
            FileData,
            StackSensors,
            BaseSystemTime,
            PhysicalStartAddress,
            TestCommunication,
            StackLowPowerMode,
            StackChannelTypeConfiguration,
            SetRealtimeSampleRate,
            SLICE2_OneWireID,
            QueryBatteryVoltage,
            HardwareRevision,
            HardwareConfiguration,
            ProgramStackChannels,
            EventFaultFlags,
            EventArmAttempts,
            QueryActualSampleRateImmediate,
            InitHardwareInputLines,
            VoltageSysAttributes,
            DiagnosticTwoVoltExcitation,
            ExcitationLevel,
            MultipleEvents,
            LevelTrigger,
            Diagnostics,
            AttributeStoreBlocks,
            QueryArmAndTriggerStatus_VoltageReadings,
            MaxEvents,
            AutoArmDiagnosticDelay,
            StackChannelAutoArmDiagLevel,
            FlashClear,
            DiagnosticsMode,
            MultipleSamplesRealtime,
            ResetAttributeStore,
            IgnoreShortedStartEvent,
            BaseCalibrationDate,
            QATSCurrentAndMaxSample,
            UDPRealtimeStream,
            QueryTempLogFile,
            QueryEthernetMacTable,
            DBTiltSensor,
            GenerateEvent,
            IEPE,
            AutoArmRepeatEnable,
            PTPTimestamp,
            StartRecDelayInSecond,
            QueryTiltSensorData,
            InSliceTiltSensorADCPre,            //OT version = 4
            StartRealtimeStream,
            QueryClockSyncStatus,
            SetClockSyncConfig,
            QueryUARTDownload,
            GetUARTSettings,
            SetUARTSettings,
            SetDSPFilterSettings,
            RecordAndStreamSubSample,
            MaxEventsPossible,  //code version = 1
            AdcClockSource,     //code version = 3
            SliceBusEnabled,
            BistTestCmd,
        };


        protected ProtocolLimited() { }

    };



    /// <summary>
    /// The return value matters only for ReceiveOK reports. There, true asks the receive loop to
    /// keep reading.
    /// </summary>
    public delegate bool CommunicationCallback(ICommunicationReport report);

    // the types of results communication can return, either success(XXXOK)
    // or failure (XXXFailed) or timeout (XXXTimeout)
    public enum CommunicationResult
    {
        ConnectOK,
        ConnectFailed,
        ConnectTimeout,
        DisconnectOK,
        DisconnectFailed,
        DisconnectTimeout,
        SendOK,
        SendFailed,
        SendTimeout,
        ReceiveOK,
        ReceiveFailed,
        ReceiveTimeout,
        Canceled,
    }

    public interface ICommunication : System.IComparable<ICommunication>, System.IComparable<string>
    {
        #region interface properties
        IConnection Transport { get; set; }
        int ReceiveBufferSize { get; set; }
        /// <summary>
        /// If we know serial number may specify it
        /// </summary>
        string SerialNumber { get; set; }
        /// <summary>
        /// If we know firmware version may specify it
        /// </summary>
        string FirmwareVersion { get; set; }
        /// <summary>
        /// If we know protocol version may specify it
        /// </summary>
        byte ProtocolVersion { get; set; }
        ICommunication_DASInfo DASInfo { get; set; }
        /// <summary>
        /// If we know the stuff from above, might as well get a little fancy
        /// </summary>
        Dictionary<ProtocolLimited.Commands, Byte> MinimumProtocols { get; set; }
        void InitMinProto();
        bool IsCommandSupported(ProtocolLimited.Commands command);
        byte GetMinProto(ProtocolLimited.Commands command);

        #endregion

        event EventHandler OnDisconnected;
        string ConnectString { get; }
        bool Connected { get; }

        /// <summary> connects engine to recorder at speficied 
        /// ConnectString and calls Callback when done
        /// </summary>
        /// <param name="ConnectString"></param>
        /// <param name="Callback"></param>
        /// <param name="CallbackObject"></param>
        /// <param name="CallbackTimeout"></param>
		void Connect(string ConnectString, CommunicationCallback Callback, object CallbackObject, int CallbackTimeout);

        /// <summary> disconnects engine from recorder and
        /// calls Callback when done
        /// </summary>
        /// <param name="Callback"></param>
        /// <param name="CallbackObject"></param>
        /// <param name="CallbackTimeout"></param>
		void Disconnect(bool reuseSocket, CommunicationCallback Callback, object CallbackObject, int CallbackTimeout);

        /// <summary> closes engine connection and all underlying
        /// derived classes'/hardware's connections.
        /// </summary>
        /// <param name="Timeout"></param>
		void Close(int Timeout);

        /// <summary> flush the network stream, throws away
        /// whatever bytes it doesn't need for some amount of
        /// time after the last one, timeout is specified in ms.
        /// </summary>
        /// <param name="Timeout"></param>
		void Flush(int Timeout);

        // Added to make the code more thread safe, places real pain on who is using the communication
        // to make sure the command is around multiple threads, but that is hopefully the only real
        // change we need to make
        bool ExecuteIsBusy
        {
            get;
            set;
        }

        /// <summary> executes the byte command in byteData on
        /// recorder and calls Callback when done with response.
        /// </summary>
        /// <param name="byteData"></param>
        /// <param name="Callback"></param>
        /// <param name="CallbackObject"></param>
        /// <param name="CallbackTimeout"></param>
		void Execute(byte[] byteData, CommunicationCallback Callback, object CallbackObject, int CallbackTimeout);

        /// <summary> executes the byte command in byteData on
        /// recorder and Blocks until complete or the Timeout in ms is passed.
        /// </summary>
        /// <param name="byteData"></param>
        /// <param name="Timeout"></param>
        byte[] SyncExecute(byte[] byteData, int Timeout);

        void PseudoExecute(byte[] byteData, CommunicationCallback Callback, object CallbackObject, int CallbackTimeout);

        /// <summary>
        /// Allows outside caller to request command be canceled
        /// once underlying command has returned, Command will notify
        /// caller that command is canceled using exact same callback
        /// as success or failute, this routine may be called from
        /// another thread so that Blocking commands may be canceled
        /// as well
        /// </summary>
        void Cancel();
        /// <summary>
        /// Check to see if we were cancelled
        /// </summary>
        /// <returns></returns>
        bool IsCanceled();
        /// <summary>
        /// When someone calls Cancel, Commands get aborted, Use this to start
        /// issuing commands again
        /// </summary>
        void ClearCancel();
    }

	#region Implementation
	public interface ICommunicationReport
	{
		object UserState	{get; set;}
		CommunicationResult Result	{get;set;}
		byte[] Data			{get;set;}
	}

	public class CommunicationReport : ICommunicationReport
	{
		public CommunicationReport(object state, CommunicationResult res)
		{
			this.UserState = state;
			this.Result = res;
		}

		public object UserState	{get;set;}
		public CommunicationResult Result {get;set;}
		public byte[] Data	{get;set;}
	}

	public class CanceledException : System.ApplicationException
	{
		public CanceledException() : base() { }
	}

    public class ICommunication_DASInfo
    {
        public string[] SerialNumbers { get; set; }
        public string[] FirmwareVersions { get; set; }


        // returns 0) first serialnumber of set if the real serial number is needed for whatever reason
        // returns 1) generated serial number format 1000/1000::E1
        public string StackSerialNumber(int devid)
        {
            if (SerialNumbers == null || SerialNumbers.Length < 1)
            {
                return "N/A";
            }
            if (devid == 0)
            {
                return (SerialNumbers[0]);
            }
            return (SerialNumbers[0] + "::" + SerialNumbers[devid]);
        }

        public ICommunication_DASInfo()
        {
        }

        /// <summary>
        /// Clone makes a shallow copy of the arrays, so later changes to the caller's arrays do not
        /// show here. A null argument throws.
        /// </summary>
        public ICommunication_DASInfo(string[] serials, string[] fwnums)
        {
            // I am not  entirely sure why but this is the best way I found to clone the string array w/o having to loop through the array
            SerialNumbers = (string[])serials.Clone();
            FirmwareVersions = (string[])fwnums.Clone();
        }
    }


	public abstract partial class Communication<T> : ICommunication, System.IComparable<ICommunication>, System.IComparable<string> where T:IConnection, new()
	{
		#region AfterICommunicationChange

		public abstract void InitMinProto();
		protected T sock;
		protected RALMEDEX.DASLib.Utility.SecureQueue<byte> SockDataBuffer;
		protected ManualResetEvent SyncEvent;                   // signaled when the message we are waiting for comes in.

		protected void Lock()
		{
		}

		protected void Release()
		{
		}

		#region Trace
		// for tracing queue, removal and timeout messages to log file for tracking down Sections dropped while Previous is still being added
		// (this is problem, resolved by removing UDT data element, now don't need a pipe quite so big.

		class TraceEntry
		{
			public long     elap ;
			public string   action ;
			public int      id ;
			public int      tID ;
			public TraceEntry(long _elap, string _action, int _id, int _tId) {elap = _elap; action = _action; id = _id; tID = _tId; }
		}
		private readonly LinkedList<TraceEntry> tracer = new LinkedList<TraceEntry>();
		private const int TraceCapacity = 1000;     // only the newest entries are kept
		private readonly Stopwatch traceWatch = Stopwatch.StartNew();
		private readonly object traceLock = new object();

		private void AddTrace(string action)
		{
			lock (traceLock)
			{
				tracer.AddLast(new TraceEntry(traceWatch.ElapsedTicks, action, Thread.CurrentThread.ManagedThreadId, System.AppDomain.GetCurrentThreadId()));
				if (tracer.Count > TraceCapacity)
				{
					tracer.RemoveFirst();
				}
			}
		}
		private void LogTrace(string loc)
		{
			lock (traceLock)
			{
				var s = new StringBuilder();
				s.AppendLine(loc + " IsHighPerf: " + Stopwatch.IsHighResolution.ToString() + " TicksPerSec: " + Stopwatch.Frequency.ToString());
				foreach (var item in tracer)
				{
					// Converts stopwatch ticks to milliseconds with three decimals. Example: 2500
					// ticks at 1,000,000 ticks per second gives 2.500.
					var elapsedMs = (decimal)item.elap / Stopwatch.Frequency * 1000M;
					var line = string.Format("Thread: {0,2} {1,5} Elapsed: {2,8} Action: {3}", item.id, item.tID, elapsedMs.ToString("#.000"), item.action);
					s.AppendLine(line);
				}
				RALMEDEX.Utilities.Logging.APILogger.LogString(s.ToString());
			}
		}
		#endregion

		#region Events
		public event EventHandler OnDisconnected;
		#endregion

		#region thread safe execute busy property

		// object for locking the ExecuteIsBusy property
		readonly object executeIsBusyLock = new object();
		bool executeIsBusy;
		public bool ExecuteIsBusy
		{
			get
			{
				lock (executeIsBusyLock)
				{
					return executeIsBusy;
				}
			}
			set
			{
				lock (this.executeIsBusyLock)
				{
					if (value)
					{
						this.executeIsBusy = true;
					}
					else
					{
						this.executeIsBusy = false;
					}
				}
			}
		}
		#endregion

        #region ProtocolVersion
        public byte ProtocolVersion { get; set; }
        #endregion ProtocolVersion

        #region DASInfo
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public ICommunication_DASInfo DASInfo { get; set; }
        public Dictionary<ProtocolLimited.Commands, Byte> MinimumProtocols { get; set; }

        /// <summary>
        /// Compares the recorder's protocol version against the command's minimum. Example: a
        /// minimum of 3 with ProtocolVersion 2 gives false.
        /// </summary>
        public bool IsCommandSupported(ProtocolLimited.Commands command)
        {
            if (ProtocolVersion >= GetMinProto(command))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Commands missing from the table get 255, the highest byte value, so IsCommandSupported
        /// reports them as supported only when ProtocolVersion is 255. A null table throws, so
        /// InitMinProto must fill it in.
        /// </summary>
        public byte GetMinProto(ProtocolLimited.Commands command)
        {
            if (MinimumProtocols == null)
            {
                throw new NotImplementedException();
            }
            if (!MinimumProtocols.ContainsKey(command))
            {
                return byte.MaxValue;
            }
            return MinimumProtocols[command];
        }
        #endregion DASInfo

        #region Transport
        public IConnection Transport
        {
            get { return this.sock; }
            set { throw new NotImplementedException("Can't replace socket"); }
        }

        public int ReceiveBufferSize
        {
            get;
            set;
        }
        #endregion Transport

		public string ConnectString
		{
			get { return sock.ConnectString; }
		}

		public bool Connected
		{
			get { return sock.Connected; }
		}

		/// <summary>
		/// The comparison ignores case, so connect strings that differ only in letter case compare
		/// as equal.
		/// </summary>
		public int CompareTo(ICommunication dev)
		{
            return sock.ConnectString.ToUpper().CompareTo(dev.ConnectString.ToUpper());
		}

		public int CompareTo(string conStr)
		{
			return sock.ConnectString.ToUpper().CompareTo(conStr.ToUpper());
		}

		private bool disposed = false;
        public System.Net.Sockets.SocketError TimedOut { get; private set; }
		private bool CommandsAreCanceled = false;

		#region constructor, destructor and dispose
		public Communication()
		{
			sock = new T();
			sock.OnDisconnected += this.sock_OnDisconnected;

			this.SockDataBuffer = new RALMEDEX.DASLib.Utility.SecureQueue<byte>(1, "Communication.SockDataBuffer");
			this.FlushTimeoutMilliSec = 5;
            this.ReceiveBufferSize = (int)(Math.Pow(2, 16)) ;
			SyncEvent = new ManualResetEvent(false);    // nonsignaled initial state

            // This is a virtual call from the base constructor, so the derived InitMinProto runs
            // before the derived constructor's body and must not rely on fields that body sets.
            InitMinProto();
		}

		public void Close(int Timeout)
		{
			sock.Close(Timeout);
		}

		private void sock_OnDisconnected(object sender, EventArgs e)
		{
			if (OnDisconnected != null)
				OnDisconnected(this, null);
		}

		~Communication()
		{
			AddTrace("~Communication");
			Dispose(false);
		}
		public void Dispose()
		{
			AddTrace("Communication.Dispose");
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Runs once; when disposing, it closes the connection and releases SyncEvent.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}
			disposed = true;
			if (disposing)
			{
				Close(Timeout.Infinite);
				SyncEvent.Close();
			}
		}
		#endregion

		#region Connect

		public void Connect(string ConnectString, CommunicationCallback Callback, object CallbackObject, int CallbackTimeout)
		{
			System.Diagnostics.Trace.WriteLine(ConnectString + " is connecting");
			// Connecting while already connected throws rather than reporting through the
			// callback.
			if ((sock == null) || (sock.Connected == true))
			{
				throw new System.Exception("Communication.Connect: Socket not initialized or already connected");
			}

			ConnectActionData conActData = new ConnectActionData(Callback, CallbackObject, CallbackTimeout);

			try
			{
				// create, this MUST be before "Created" flag set in BeginConnect in order to
				// provide thread safe behavior for ConnectString property.
				sock.Create(ConnectString);
				conActData.StartTimer();
				// begin connect, use AsyncCallbackData, which derives from IAsyncResult so we call EndConnect
				sock.BeginConnect(ConnectCallback, conActData);
			}
			catch
			{
				conActData.Dispose();
				throw;
			}

		}
		/// <summary>
		/// The completion callback kills the timer before reporting. If the timer has already
		/// fired, the user already got ConnectTimeout and nothing more is reported. SetupReader is
		/// skipped in that case too, so no receive loop runs after a timed-out connect.
		/// </summary>
		private void ConnectCallback(IAsyncResult ar)
		{
			ActionData actionData = ar.AsyncState as ActionData;
				
			try
			{
				// this blocks until connect returns, which should be VERY fast.
				// tho if there isn't a DAS out there it will wait until the connect does go through
				// which should be in the ~ 0.5 to 2.0 second range if DAS is there, not sure about miss
				sock.EndConnect(ar);

				// be sure to dispose of this first thing or else we will continuously gen timer callbacks
				actionData.KillTimer();
			}
			catch(Exception ex)
			{
				RALMEDEX.Utilities.Logging.APILogger.LogException(ex);
				// be sure to dispose of this first thing or else we will continuously gen timer callbacks
				actionData.KillTimer();
				// need the "successful" final connect to inform user we are done
				if(actionData.TimerExpired == false)
				{
					actionData.ReportFailure();
				}

				return;
			}

			if(actionData.TimerExpired == false)
			{
				// The receive loop must be running before ConnectOK is reported, so that a command
				// issued from the callback can see its reply.
				SetupReader();

				// need the "successful" final connect to inform user we are done
				actionData.ReportSuccess();
			}
		}

		#endregion

		#region Disconnect

		public void Disconnect(bool reuseSocket, CommunicationCallback Callback, object CallbackObject, int CallbackTimeout)
		{
			if ((sock == null))
			{
				throw new System.Exception("Communication.Disconnect: Socket not initialized or already disconnected");
			}

			DisconnectActionData disconActData = new DisconnectActionData(Callback, CallbackObject, CallbackTimeout);

			try
			{
				disconActData.StartTimer();
				sock.BeginDisconnect(reuseSocket, this.DisconnectCallback, disconActData);
            }
			catch
			{
				disconActData.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Follows the same pattern as the connect callback: kill the timer, then report only if
		/// the timeout has not already been reported.
		/// </summary>
		private void DisconnectCallback(IAsyncResult ar)
		{
			ActionData actionData = ar.AsyncState as ActionData;
				
			try
			{
				sock.EndDisconnect(ar);

				// be sure to dispose of this first thing or else we will continuously gen timer callbacks
				actionData.KillTimer();
			}
			catch
			{
				// be sure to dispose of this first thing or else we will continuously gen timer callbacks
				actionData.KillTimer();

				if(actionData.TimerExpired == false)
				{
					actionData.ReportFailure();
				}
				return;
			}
				
			if(actionData.TimerExpired == false)
			{
				actionData.ReportSuccess();
			}
		}

		#endregion

		#region Cancel 
		/// <summary>
		/// Sets a flag and nothing else. Pending receive waits see it through their wait condition,
		/// and new Execute calls see it on entry.
		/// </summary>
		public void Cancel()
		{
			this.CommandsAreCanceled = true;
		}
		public bool IsCanceled()
		{
			return this.CommandsAreCanceled;
		}
		/// <summary>
		/// Clears the cancel flag only after a one-second wait, which gives a receive wait that is
		/// still in progress time to see the cancel and exit first. This blocks the caller for that
		/// second, and does nothing if no cancel is set.
		/// </summary>
		public void ClearCancel()
		{
			//require it be canceled for one second before clearing
			if (this.CommandsAreCanceled)
			{
				Thread.Sleep(1000);
				APILogger.LogString("Communication.ClearCancel: Waited 1sec, clearing");
				this.CommandsAreCanceled = false;
			}
		}
		#endregion

		#region Flush
		public int FlushTimeoutMilliSec
		{
			get;
			set;
		}

		/// <summary>
		/// Discards queued data, then keeps discarding until a whole TimeoutMS passes with nothing
		/// new arriving. A recorder that never stops sending keeps this loop running.
		/// </summary>
		public void Flush(int TimeoutMS)
		{
			SockDataBuffer.Flush();
			while(SockDataBuffer.WaitForData(TimeoutMS))
			{
				//throwing away bytes in an inexplicable manner..
				SockDataBuffer.Flush();
			}
		}
		#endregion

		#region SyncExecute
		/// <summary>
		/// Sends the command and blocks until its first report, which the command's own timeouts
		/// bound. Returns the reply's bytes, or null when no reply came.
		/// </summary>
		public byte[] SyncExecute(byte[] byteData, int cbTimeout)
		{
			byte[] reply = null;
			SyncEvent.Reset();
			Execute(byteData, report =>
			{
				reply = report.Data;
				SyncEvent.Set();
				return false;
			}, null, cbTimeout);
			SyncEvent.WaitOne();
			return reply;
		}
		#endregion

		#region PseudoExecute
		public void PseudoExecute(byte[] byteData, CommunicationCallback cb, object cbObject, int cbTimeout)
		{
			if(IsCanceled())
			{
				throw new CanceledException();
			}

			if( Connected == false)
			{
				throw new NotConnectedException(Strings.Communication_Execute_Err1);
			}
			
			ExecuteActionData actionData = new ExecuteActionData(cb, cbObject, cbTimeout);

			try
			{
				actionData.StartTimer();

				PseudoSRSendCallback(new MyAsyncResult(actionData));
			}
			catch
			{
				actionData.Dispose();
				throw;
			}

		}
		#endregion

		#region Execute
		/// <summary>
		/// Singular routine for a synchronous send and recieve, executed within thread.
		/// Call to deal with any remaining datain the buffer and then timestamp the time
		/// of the send What we want to avoid is waiting (up to userTimeout) for the response
		/// </summary>
		public void Execute(byte[] byteData, CommunicationCallback cb, object cbObject, int cbTimeout)
		{
				// Commands are refused with CanceledException while a cancel is in force.
				// ClearCancel must be called before new commands go through.
				if(IsCanceled())
				{
					throw new CanceledException();
				}
				if( Connected == false)
				{
					throw new NotConnectedException(Strings.Communication_Execute_Err1);
				}
			
				ExecuteActionData actionData = new ExecuteActionData(cb, cbObject, cbTimeout);

				try
				{
					// be sure to flush this out first thing, that way we don't get leftovers on write
					if(!SockDataBuffer.IsEmpty())
					{
						// Flush returns only once no data has arrived for FlushTimeoutMilliSec (5
						// ms by default), so this adds at least that delay.
						Flush(FlushTimeoutMilliSec);
					}

					// The timer starts after the flush, so flush time does not count against the
					// caller's timeout.
					actionData.StartTimer();

					sock.BeginSend(byteData, 0, byteData.Length,
						this.SRSendCallback,
						actionData);
									
				}
				catch
				{
					actionData.Dispose();
					throw;
				}
		}

		private void SRSendCallback(IAsyncResult ar)
		{
			AddTrace("Send.enter");
			ExecuteActionData actionData = ar.AsyncState as ExecuteActionData;
			try
			{
				sock.EndSend(ar);
				actionData.KillTimer();

				// The send has finished, but a Cancel that arrived meanwhile takes priority over
				// waiting for the reply. The receive worker is never queued.
				if (IsCanceled())
				{
					actionData.ReportCanceled();
					return;
				}

                // If the send timer already fired, the user got SendTimeout from the timer thread,
                // and no read is started for this command.
                if (actionData.TimerExpired == false)
                {
                    AddTrace("Send.QueueUserWorkItem");
					// The receive wait blocks, so it runs on a pool thread rather than on the
					// socket's completion thread.
					ThreadPool.QueueUserWorkItem(SRRecvCallback, actionData);
				}
			}
			catch (Exception ex)
			{
				try
				{
					actionData.KillTimer();
					RALMEDEX.Utilities.Logging.APILogger.LogString("Communication.SRSendCallback: sock.EndSend threw an exception");
					RALMEDEX.Utilities.Logging.APILogger.LogException(ex);
					if (IsCanceled())
                    {
                        actionData.ReportCanceled();
                    }
					else
					{
						actionData.ReportFailure();
					}
                    return;
				}
				catch (Exception realex)
				{
                    RALMEDEX.Utilities.Logging.APILogger.LogString("Communication.SRSendCallback: Exception handler threw exception!");
                    RALMEDEX.Utilities.Logging.APILogger.LogException(realex);
                }
            }
		}

		private void PseudoSRSendCallback(IAsyncResult ar)
		{
			AddTrace("PseudoSend.enter");
			ExecuteActionData actionData = ar.AsyncState as ExecuteActionData;
			try
			{
                // Nothing is sent here, so the timer is stopped right away and the path goes
                // straight to waiting for data the recorder sends on its own.
                actionData.KillTimer();

                if (IsCanceled())
				{
					actionData.ReportCanceled();
					return;
				}

				if (actionData.TimerExpired == false)
                {
                    AddTrace("Send.QueueUserWorkItem");
					ThreadPool.QueueUserWorkItem(SRRecvCallback, actionData);
				}
			}
			catch (Exception ex)
			{
				try
				{
					actionData.KillTimer();
					RALMEDEX.Utilities.Logging.APILogger.LogString("Communication.SRSendCallback: sock.EndSend threw an exception");
					RALMEDEX.Utilities.Logging.APILogger.LogException(ex);
					if (IsCanceled())
                    {
                        actionData.ReportCanceled();
                    }
					else
					{
						actionData.ReportFailure();
					}
				}
				catch (Exception realex)
				{
                    RALMEDEX.Utilities.Logging.APILogger.LogString("Communication.SRSendCallback: Exception handler threw exception!");
                    RALMEDEX.Utilities.Logging.APILogger.LogException(realex);
                }
            }
		}

		/// <summary>
		/// Writes each byte as two uppercase hex digits, then appends CR LF. The bit trick adds 55
		/// to a nibble of 10 or more ('A' for 10) and adds 48 to a smaller one ('0' for 0).
		/// Example: 0x3F gives "3F\r\n".
		/// </summary>
		static string ByteToHexBitFiddle(byte[] bytes)
		{
			char[] c = new char[bytes.Length * 2+2];
			int b;
			for(int i = 0; i < bytes.Length; ++i )
			{
				b = bytes[i] >> 4;
				c[i * 2] =(char)(55 + b + (((b - 10) >> 31) & -7));
				b = bytes[i] & 0xF;
				c[i * 2 + 1] = (char)(55 + b + (((b - 10) >> 31) & -7));
			}
			c[c.Length - 2] = '\r';
			c[c.Length - 1] = '\n';
			return new string(c);
		}
		bool ReceiveCallbackRunning = false;
		private void SRRecvCallback(object _action)
		{
			try
			{
				ExecuteActionData action = _action as ExecuteActionData;
				bool dataArrived;
				byte[] data;
				do
				{
					try
					{
						int beforeID = Thread.CurrentThread.ManagedThreadId;
						// Waits for received data for up to the command's timeout, but stops early
						// by throwing ConditionMetException once a cancel is requested, the socket
						// drops, or the receive loop has ended. A true result means data arrived;
						// false means the timeout passed.
						dataArrived = WaitWithCondition.Wait(SockDataBuffer.QueueWaitHandle, action.UserTimeout, () => IsCanceled() || !sock.Connected || !ReceiveCallbackRunning);
						// The worker compares its thread id before and after the wait; each worker
						// keeps its own beforeID, so workers running at once don't disturb each other.
						if (Thread.CurrentThread.ManagedThreadId != beforeID)
						{
							APILogger.LogString("Communication.SRRecvCallback: Before and after ID doesn't match, exiting");
							return;
						}

					}
					catch (WaitWithCondition.ConditionMetException)
					{
						// A dropped socket or an ended receive loop counts as a read failure
						// (ReceiveFailed). Otherwise the wake-up came from Cancel and is reported
						// as Canceled.
						if (sock.Connected == false || !ReceiveCallbackRunning)
						{
							//Socket is in a potentially an unknown state, say we got a disconnect so the socket is recycled before being used again
							APILogger.LogString("Communication.SRRecvCallback: recorder is not connected");
							action.ReportReadDisconnected();
						}
						else
						{
							APILogger.LogString("Communication.SRRecvCallback: WaitWithCancel threw a CanceledException");
							action.ReportCanceled();
						}
						return; //don't do anything else, we need to get this off our queue
					}
					// The wait result is true when data arrived, so false here means the user
					// timeout passed with nothing received.
					if (!dataArrived)
					{
						action.ReportReadTimeout();
						return;
					}
					// Each dequeue returns one received chunk. Empty chunks are skipped, and the
					// loop keeps waiting for as long as the user callback returns true. So the
					// callback returns false once it has the response it wanted, and true to ask
					// for more data under a fresh timeout.
					data = SockDataBuffer.Dequeue(true);
				} while (data == null || data.Length == 0 || action.ReportReadSuccess(data));
				//sometimes data might===null.Length==0, so read again to get the response we wanted. If data wasn't a response we wanted, retry to get the right response
			}
			catch (Exception ex)
			{
                APILogger.Log(new object[] { "MessageBox", Strings.Communication_SRRecvCallbackFailed, ex, Strings.Communication_SRRecvCallbackFailed + ex.Message});
            }
		}

		#region Public Nested Types
		/// <summary>
		/// An IAsyncResult that is already complete, so PseudoExecute can call the send callback
		/// directly. AsyncWaitHandle throws and must not be waited on.
		/// </summary>
		public class MyAsyncResult : IAsyncResult
		{
			private readonly ExecuteActionData _action;

			public MyAsyncResult(ExecuteActionData action)
			{
				this._action = action;
			}

			public bool IsCompleted
			{
				get { return true; }
			}

			public WaitHandle AsyncWaitHandle
			{
				get { throw new NotImplementedException(); }
			}

			public object AsyncState
			{
				get { return this._action; }
			}

			public bool CompletedSynchronously
			{
				get { return true; }
			}
		}
		#endregion
		#endregion
		/// <summary>
		/// Starts the continuous receive loop into one buffer of ReceiveBufferSize bytes (65536 by
		/// default). ReceiveCallbackRunning is set only after BeginReceive succeeds.
		/// </summary>
		private void SetupReader()
		{
			try
			{
			
				byte[] buf = new byte[this.ReceiveBufferSize];
                RALMEDEX.Utilities.Logging.APILogger.LogString("Communication.SetupReader: ReceiveBufferSize is "+this.ReceiveBufferSize);
                sock.BeginReceive(buf, 0, this.ReceiveBufferSize,
					new AsyncCallback(ReceiveCallback),
					buf);
                ReceiveCallbackRunning = true;
			}
			catch
			{
				throw;
			}
		}
		/** receive is done, so call end receive and clean up
		 * 
		 * @param[in] ar - handle for a previous receive call
		 */
		private void ReceiveCallback(IAsyncResult ar)
		{
			try
			{
				// get our buffer we allocated in async call
				byte[] buf = ar.AsyncState as byte[];

				int n = 0;
                if(this.sock != null)
				{
                    
                    n = sock.EndReceive(ar);
                }
				// number of bytes actually read.
				if (n > 0)
				{
					// allocate a new buffer of exactly "n" bytes that was read (do we really want to do one of these? (Maybe do one big one and mem copy? It's next on our list.
					byte[] buf2 = new byte[n];
					// copy buf over to buf2, but only n.  Buf is MAX_BUFSIZE long full of garbage, so need strict copy
					Buffer.BlockCopy(buf, 0, buf2, 0, n);

					// insert it into our DataBuffer queue for processing by various "sync comm" executes hooked off of data received events.
					SockDataBuffer.Enqueue(buf2);
					
					// call us back with same buffer
					sock.BeginReceive(buf, 0, this.ReceiveBufferSize,
						this.ReceiveCallback,
						buf);
				}
				else
				{	
					RALMEDEX.Utilities.Logging.APILogger.LogString("Communication.ReceiveCallback: sock.EndReceive returned 0, exiting");
					// "reset" waiting for data boolean, so if we executed again, we wouldn't "stop" on this executes read request
					// giving "up" afterthe receivefinish immediately, instead forcing the previous executes to give up right now.

                    ReceiveCallbackRunning = false;
                }
			}
			catch (System.Net.Sockets.SocketException se)
            {
                // A keep-alive timeout is treated as a lost link and raises OnDisconnected for
                // users of this class.
                if (System.Net.Sockets.SocketError.TimedOut == se.SocketErrorCode)
                {
                    APILogger.LogString("KeepAlive timeout received.");
                    ReceiveCallbackRunning = false;
                    sock_OnDisconnected(this, null);
                }
                else
                {
                    RALMEDEX.Utilities.Logging.APILogger.LogString("Communication.ReceiveCallback: Socket Exception caught");
                    RALMEDEX.Utilities.Logging.APILogger.LogException(se);
					// "reset" waiting for data boolean, so if we executed again, we wouldn't "stop" on this executes read request
					// giving "up" afterthe receivefinish immediately, instead forcing the previous executes to give up right now.
                    ReceiveCallbackRunning = false;
                }
			}
			catch(Exception ex)
			{
				RALMEDEX.Utilities.Logging.APILogger.LogString("Communication.ReceiveCallback: Exception caught");
				RALMEDEX.Utilities.Logging.APILogger.LogException(ex);
				// "reset" waiting for data boolean, so if we executed again, we wouldn't "stop" on this executes read request
				// giving "up" afterthe receivefinish immediately, instead forcing the previous executes to give up right now.
				ReceiveCallbackRunning = false;
            }
		}
		#endregion

		#region ActionData
		/// <summary>
		/// /an abstract base to notify applications/derived classes of the success/failure of the queued job.  Really a hook for callback architecture and timers.
		/// </summary>
		/// <returns></returns>
		public abstract class ActionData : IDisposable
		{
            #region data elements

			public ActionData(CommunicationCallback cb, object obj, int to)
			{
                UserCallback = cb;
                UserCallbackObject = obj;
                UserTimeout = to;
			}
            public void Dispose()
			{
				KillTimer();
			}
            protected CommunicationCallback UserCallback;
            protected object UserCallbackObject;
            public int UserTimeout;
            protected Timer CallbackTimer;
            protected bool TimerFired;

            //  one of several locking objects to keep cmd thread and timeout thread from colliding
            protected object TimerLock;
            public abstract bool ReportFailure();
            public abstract bool ReportSuccess();
            #endregion data elements

            #region timer stuff
            /// <summary>
            /// Each start creates a new lock and clears TimerFired, so an ActionData holds one
            /// timeout per command.
            /// </summary>
            public void StartTimer()
			{
					TimerLock = new object();
					TimerFired = false;
					// This is a one-shot timer: a period of Timeout.Infinite means it fires once after
					// UserTimeout ms.
					CallbackTimer = new Timer(this.TimerCallback, this, this.UserTimeout, Timeout.Infinite);
			}

            /// <summary>
            /// Runs on a thread-pool timer thread. Under TimerLock it reports the subclass's
            /// timeout result exactly once and disposes the timer. TimerFired then tells the
            /// completion callbacks not to report again.
            /// </summary>
            protected void TimerCallback(object state)
			{
				lock(TimerLock)
				{
					// if called when not a window event(exe is running) then Null here and may have been killed
					// in various races with other execute requests so return without doing anything.
					if((CallbackTimer == null) || (TimerFired == true))
					{
						return;
					}

					TimerFired = true;

					// NOTE: this doesn't seem to be enough to kill the callbacks.
					// which we need to do because "reuse the socket works.
					// we will get 2x - although maybe that's correct and enough? not sure
					CallbackTimer.Change(Timeout.Infinite, Timeout.Infinite);
					CallbackTimer.Dispose();
					CallbackTimer = null;

					CommunicationReport report = new CommunicationReport(UserCallbackObject, GetTimeoutResult());
					// The user callback runs while TimerLock is held, so a KillTimer on another
					// thread waits until the callback returns.
					if (UserCallback != null)
					{
						UserCallback(report);
					}
				}
			}

			protected abstract CommunicationResult GetTimeoutResult();

			// Note: this is called within proper protections from inside one of the callbacks.
			// So don't just Killtimer() within another timer callback!!!
			public void KillTimer()
			{
				if (TimerLock == null)
				{
					return;
				}

				lock(TimerLock)
				{
					// don't kill last timer of failed sequence, when the timer is "dying"
					if((CallbackTimer == null) || (TimerFired == true))
					{
						return;
					}

					try
					{
						// NOTE: this doesn't seem to be enough to kill the callbacks.
						// which we need to do because "reuse the socket works.
						// we will get 2x - although maybe that's correct and enough? not sure
						CallbackTimer.Change(Timeout.Infinite, Timeout.Infinite);
						CallbackTimer.Dispose();
						CallbackTimer = null;
					}
					catch
					{
						//not sure why this throws exceptions on one of two machines
					}
				}
			}
			public bool TimerExpired
			{
				get
				{
					return this.TimerFired;
				}
			}
            #endregion timer stuff

            public bool ReportCanceled()
            {
                if (UserCallback != null)
                {
                    CommunicationReport report = new CommunicationReport(UserCallbackObject, CommunicationResult.Canceled);
                    return UserCallback(report);
                }
                return false;
            }
            #endregion ActionData class
		}

		#region ConnectActionData : ActionData

		private class ConnectActionData : ActionData
		{
			public ConnectActionData(CommunicationCallback cb, object obj, int to) : base(cb, obj, to) {}
			public override bool ReportFailure()
			{
				if(UserCallback != null)
				{
					CommunicationReport report = new CommunicationReport(UserCallbackObject, CommunicationResult.ConnectFailed);
					// report the connect failure up error
					// NOTE: our user's callback owns this data memory and cleans it up when they are done.
					return UserCallback(report);
				}
				return false;
			}

			public override bool ReportSuccess()
			{
				if(UserCallback != null)
				{
					CommunicationReport report = new CommunicationReport(UserCallbackObject, CommunicationResult.ConnectOK);
					// NOTE: our user's callback owns this data memory and cleans it up when they are done.
					return UserCallback(report);
				}
				return false;
			}
			protected override CommunicationResult GetTimeoutResult()
			{
				return CommunicationResult.ConnectTimeout;
			}
		}
		#endregion

		#region DisconnectActionData : ActionData

		private class DisconnectActionData : ActionData
		{
			public DisconnectActionData(CommunicationCallback cb, object obj, int to) : base(cb, obj, to) {}
			public override bool ReportFailure()
			{
				if(UserCallback != null)
				{
					CommunicationReport report = new CommunicationReport(UserCallbackObject, CommunicationResult.DisconnectFailed);
					// report the disconnect failure up error
					// NOTE: our user's callback owns this data memory and cleans it up when they are done.
					return UserCallback(report);
				}
				return false;
			}

			public override bool ReportSuccess()
			{
				if(UserCallback != null)
				{
					CommunicationReport report = new CommunicationReport(UserCallbackObject, CommunicationResult.DisconnectOK);
					// report the disconnect success up error
					// NOTE: our user's callback owns this data memory and cleans it up when they are done.
					return UserCallback(report);
				}
				return false;
			}
			protected override CommunicationResult GetTimeoutResult()
			{
				return CommunicationResult.DisconnectTimeout;
			}

		}

		#endregion

		#region ExecuteActionData : ActionData
        /// <summary>
        /// Timeouts are reported as SendTimeout, because this timer covers the send only. Read
        /// timeouts are reported separately as ReceiveTimeout by SRRecvCallback.
        /// </summary>
        public class ExecuteActionData : ActionData
        {
            public ExecuteActionData(CommunicationCallback cb, object obj, int to) : base(cb, obj, to) { }
            public override bool ReportFailure()
            {
                if (UserCallback != null)
                {
                    CommunicationReport report = new CommunicationReport(UserCallbackObject, CommunicationResult.SendFailed);
                    // NOTE: our user's callback owns this data memory and cleans it up when they are done.
                    return UserCallback(report);
                }
                return false;
            }

            public override bool ReportSuccess()
            {
                if (UserCallback != null)
                {
                    CommunicationReport report = new CommunicationReport(UserCallbackObject, CommunicationResult.SendOK);
                    // NOTE: our user's callback owns this data memory and cleans it up when they are done.
                    return UserCallback(report);
                }
                return false;
            }

            /// <summary>
            /// The callback's return value controls the read loop: true keeps waiting for more
            /// data, false ends the command.
            /// </summary>
            public bool ReportReadSuccess(byte[] data)
            {
                if (UserCallback != null)
                {
                    CommunicationReport report = new CommunicationReport(UserCallbackObject, CommunicationResult.ReceiveOK);
                    // NOTE: our user's callback owns this data memory and cleans it up when they are done.
                    report.Data = data;
                    return UserCallback(report);
                }
                return false;
            }

            public bool ReportReadTimeout()
            {
                if (UserCallback != null)
                {
                    CommunicationReport report = new CommunicationReport(UserCallbackObject, CommunicationResult.ReceiveTimeout);
                    // NOTE: our user's callback owns this data memory and cleans it up when they are done.
                    return UserCallback(report);
                }
                return false;
            }

            public bool ReportReadDisconnected()
            {
                if (UserCallback != null)
                {
                    CommunicationReport report = new CommunicationReport(UserCallbackObject, CommunicationResult.ReceiveFailed);
                    // NOTE: our user's callback owns this data memory and cleans it up when they are done.
                    return UserCallback(report);
                }
                return false;
            }

            protected override CommunicationResult GetTimeoutResult()
            {
                return CommunicationResult.SendTimeout;
            }
        }
        #endregion
    }
    #endregion

}
