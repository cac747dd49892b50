/*
 * Presents a remote device, reached through a RACS session manager, as a device view whose own
 * properties and child objects are filled by synchronous read transactions. The constructor
 * subscribes handlers to the manager's session and data events; those handlers run on the
 * manager's callbacks and only set boolean flags and the last accepted answer, while
 * RequestSession, Send and Receive poll those flags in sleep loops on the caller's thread. Each
 * transaction first ensures a session, then sends one frame and waits until DataFrameReceived
 * accepts an answer matching the object and property recorded by EpsoReadTransaction. Update calls
 * UpdateDevice first because the number of objects it enumerates comes from the device's answers.
 * Dispose removes the same handlers the constructor added.
 */
namespace Dratara.Infrastructure.Communication.Epso3Net.Views
{
	using Core.Communication;
	using Core.Communication.Implementation;
	using Dratara.Infrastructure.Communication.Racs4Net;
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Net;
	using System.Text;
	using System.Threading;
	using NLog;

	/// <remarks>
	/// Provides <see href="https://www.websequencediagrams.com/?lz=dGl0bGUgVUkgbWFuYWdlbWVudCBtb2RlbCBkaWFncmFtCgptYWluIC0-IFJhY3M0TmV0Q29ubmVjdGlvblBhcmFtZXRlcnM6IG5ldyBSYWNzNE5ldENvbm5lY3Rpb25QYXJhbWV0ZXJzKCkKUmFjczROZXRDb25uZWN0aW9uUGFyYW1ldGVycyAtPiBSYWNzNE5ldE1hbmFnZXI6IG5ldyBSYWNzNE5ldE1hbmFnZXIoKQosIG1haW4gLT4gUmFjc0VwU29EZXZpY2VWaWV3OiBuZXcgUmFjczROZXRDb25uZWN0aW9uUGFyYW1ldGVycygpClJhY3M0TmV0Q29ubmVjdGlvblBhcmFtZXRlcnMgLT4gUmFjc0VwU29EZXZpY2VWaWV3OiBuZXcgUmFjc0VwU29EZXZpY2VWaWV3KCkKCnRoZW5SZXF1ZXN0IGV2ZW50cyAKUmFjc0VwU29EZXZpY2VWaWV3IC0-IFJhY3M0TmV0TWFuYWdlcjogR2V0U2Vzc2lvbkhhbmRsZSgpCmFjdGl2YXRlIFJhY3M0TmV0TWFuYWdlcgpSYWNzNE5ldE1hbmFnZXIgLT5Sb3VuZHRyaXBmcmFtZUhhbmRsZXI6IG5ldyBSb3VuZHRyaXBmcmFtZUhhbmRsZXIoKQpSYWNzNE5ldE1hbmFnZXIgLT4KCldoaWxlIFRydWU6CgogIGJsb2NrIE9uRXZlbnQgICAKICAgIE9uRXZlbnQgLT4gUmFjczROZXRNYW5hZ2VyOiBSZWdpc3RlcgogIGVuZAoKICBibG9jayBPbkV2ZW50U3VjY2VzcyAyMDBtcwoKICAgIGJsb2NrIFRpbmdzIAogICAgICBPbkV2ZW50U3VjY2VzcyAtPgogICAgICBSYWNzNE5ldE1hbmFnZXI6IEdldFNlc3Npb25TdGF0ZQogICAgICBhY3RpdmF0ZSBSYWNzNE5ldE1hbmFnZXIKCgogICAgZW5kCiAgCiAgICBibG9jayBUaGluZ3MgCiAgICAgIE9uRXZlbnRTdWNjZXNzIC0-IFJhY3M0TmV0TWFuYWdlcjogU2VuZERhdGEoKQogICAgICBhY3RpdmF0ZSBSYWNzNE5ldE1hbmFnZXIKICAgICAgUmFjczROZXRNYW5hZ2VyIC0-IFJhY3M0TmV0TWFuYWdlcjogU2VuZChUcmFuc2FjdGlvbiBJZCkKICAgICAgUmFjczROZXRNYW5hZ2VyIC0-IFJhY3M0TmV0TWFuYWdlcjogVGltZW91dCgyMDAwKQogIAogICAgZW5kCgogICAgYmxvY2sgVGhpbmdzIAogICAgICBPbkV2ZW50U3VjY2VzcyAtPiBSYWNzNE5ldE1hbmFnZXI6IFJlYWREYXRhKCkKICAgICAgYWN0aXZhdGUgUmFjczROZXRNYW5hZ2VyCiAgICAgIFJhY3M0TmV0TWFuYWdlciAtPiBSb3VuZHRyaXBmcmFtZUhhbmRsZXI6IERhdGFSZWNlaXZlZChUcmFuc2FjdGlvbiBJRCkKICAgIGVuZAoKICBlbmQKCmVuZAo">Diagram</see>.
	/// <seealso cref="IEpsoDeviceView" />
	public class RacsEpsoDeviceView : IEpsoDeviceView
	{
		#region Private class (types)
		private class Session
		{
			#region Properties 
			public int Handle { get; set; }
			public  Boolean Connected { get; set; }
			public IPEndPoint Host { get; set; }
			public ConcurrentQueue<byte[]> Buffer { get; set; }
			public bool Busy { get; set; }
			#endregion

			#region Public Static method (members)
			/// <summary>
			/// A null session counts as invalid, so callers can test a possibly missing session and
			/// its handle in one call.
			/// </summary>
			public static bool IsValid(Session session, int handle)
			{
				return (session != null && session.Handle == handle);
			}
			#endregion
		}
		#endregion
		#region Private constants, fields, constructors

		/// <summary>
		/// Upper bound, in milliseconds (12 seconds), for RequestSession's wait for an accept,
		/// reject or timeout event.
		/// </summary>
		private const int SESSION_REQUEST_TIMEOUT = 12000;

		/// <summary>
		/// Set only by the parameterized constructor; the parameterless one leaves this and the
		/// manager null, so transactions need the other constructor.
		/// </summary>
		private Racs4NetConnectionParameters _currentConnectionParameters;

		private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
		private Racs4NetManager _racsManager;

		/// <summary>
		/// Object number and property of the outstanding request; DataFrameReceived compares OPC
		/// answers against them to tell the reply from unsolicited notifications, and set
		/// operations store -2 in the object number.
		/// </summary>
		private int _readParamObNo;
		private string _readParamProperty;

		/// <summary>
		/// These flags are written by the manager's event handlers and polled by RequestSession,
		/// Send and Receive; each wait clears the flags it reads before it starts.
		/// </summary>
		private bool _dataReceived = false;
		private 	byte[] _lastDataReceived;
		private 	bool _sessionTimedout = false;
		private	bool _sessionReleased = false;
		private  bool _sessionRejected = false;
		private bool _sessionAccepted = false;
		private	bool _dataSendingFailed = false;

		private bool _dataSendingDone = false;
		/// <summary>
		/// -1 means no session is held; a handle comes from GetSessionHandle or SessionRequested,
		/// and rejection or release sets it back to -1. Every handler ignores events carrying any
		/// other handle.
		/// </summary>
		private int _sessionHandle;

		public ConcurrentQueue<string> queue = new ConcurrentQueue<string>();

		/// <summary>
		/// Initializes a new instance of the <see cref="RacsEpsoDeviceView"/> class.
		/// </summary>
		public RacsEpsoDeviceView()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RacsEpsoDeviceView"/> class.
		/// </summary>
		/// <param name="connectionParameters">The connection parameters.</param>
		public RacsEpsoDeviceView(Racs4NetConnectionParameters connectionParameters)
		{
			ClassCode = ObjectClassCode.Device;

			// Starting at -1 makes the first RequestSession ask the manager for a new handle.
			this._sessionHandle = -1;

			this.Position = 0;
			this.Index = 0;
			this.Objects = new List<IEpsoObjectView>();

			this._currentConnectionParameters = connectionParameters;
			// The manager is shared through the connection parameters; the nine handlers added
			// here stay attached until Dispose removes them.
			this._racsManager = this._currentConnectionParameters.Racs4NetManager;
			this._racsManager.OnDataReceived += this.DataReceived;
			this._racsManager.OnDataSendingDone += this.DataSendingDone;
			this._racsManager.OnDataSendingFailed += this.OnDataSendingFailed;
			this._racsManager.OnSessionAccepted += this.SessionAccepted;
			this._racsManager.OnSessionRejected += this.SessionRejected;
			this._racsManager.OnSessionReleased += this.SessionReleased;
			this._racsManager.OnSessionRequested += this.SessionRequested;
			this._racsManager.OnSessionTimeout += this.SessionTimeout;
			this._racsManager.OnServerOnlineFound += this.ServerOnlineFound;
		}

		#endregion

		#region Public events

		/// <summary>
		/// Raised on its own thread for each "SV" OPC notification, with the object index, property
		/// and value.
		/// </summary>
		public event ObjectPropertyChangedEvent OnObjectPropertyChanged;

		/// <summary>
		/// Raised by Update with the name of each object after it is added to Objects.
		/// </summary>
		public event ObjectDiscovered ObjectDiscovered;


		/// <summary>
		/// Relays the manager's send failure for this view's session only, with its error code.
		/// </summary>
		public event DataSendingFailedEvent DataSendingFailed;

		/// <summary>
		/// Relays the manager's send completion for this view's session only.
		/// </summary>
		public event DataSendingDoneEvent DataSendingSucceeded;

		#endregion

		#region Implementation of IEpsoDeviceView

		#region Device properties

		/// <summary>
		/// Gets the device ID.
		/// </summary>
		/// <value>
		/// The ID.
		/// </value>
		public byte Id { get; private set; }

		/// <summary>
		/// Gets the class code.
		/// </summary>
		/// <value>
		/// The class code.
		/// </value>
		public ObjectClassCode ClassCode { get; private set; }

		/// <summary>
		/// Gets the name.
		/// </summary>
		/// <value>
		/// The name.
		/// </value>
		public string Name { get; private set; }

		/// <summary>
		/// Gets the description.
		/// </summary>
		/// <value>
		/// The description.
		/// </value>
		public string Description { get; private set; }

		/// <summary>
		/// Gets the default function.
		/// </summary>
		/// <value>
		/// The default function.
		/// </value>
		public string DefaultFunction { get; private set; }

		/// <summary>
		/// Gets the type of the object.
		/// </summary>
		/// <value>
		/// The type of the object.
		/// </value>
		public string ObjectType { get; private set; }

		/// <summary>
		/// Gets the comment.
		/// </summary>
		/// <value>
		/// The comment.
		/// </value>
		public string Comment { get; private set; }

		/// <summary>
		/// Gets the stat val.
		/// </summary>
		/// <value>
		/// The stat val.
		/// </value>
		public string StatVal { get; private set; }

		/// <summary>
		/// Gets the reporting.
		/// </summary>
		/// <value>
		/// The reporting.
		/// </value>
		public string Reporting { get; private set; }

		/// <summary>
		/// Gets the position.
		/// </summary>
		/// <value>
		/// The position.
		/// </value>
		public int Position { get; private set; }

		/// <summary>
		/// Gets the index.
		/// </summary>
		/// <value>
		/// The index.
		/// </value>
		public int Index { get; private set; }

		/// <summary>
		/// Gets the firmware.
		/// </summary>
		/// <value>
		/// The firmware.
		/// </value>
		public string Firmware { get; private set; }

		/// <summary>
		/// Gets the hardware.
		/// </summary>
		/// <value>
		/// The hardware.
		/// </value>
		public string Hardware { get; private set; }

		/// <summary>
		/// Gets the number of objects.
		/// </summary>
		/// <value>
		/// The number of objects.
		/// </value>
		public int NumberOfObjects { get; private set; }

		/// <summary>
		/// Gets the baud rate.
		/// </summary>
		/// <value>
		/// The baud rate.
		/// </value>
		public string BaudRate { get; private set; }

		/// <summary>
		/// Gets the serial number.
		/// </summary>
		/// <value>
		/// The serial number.
		/// </value>
		public string SerialNumber { get; private set; }

		/// <summary>
		/// Gets the config ident code.
		/// </summary>
		/// <value>
		/// The config ident code.
		/// </value>
		public string ConfigIdentCode { get; private set; }

		/// <summary>
		/// Gets the device connection IP and port.
		/// </summary>
		/// <value>
		/// The device connection IP and port.
		/// </value>
		public string DeviceIpPort { get; private set; }

		/// <summary>
		/// Gets the container's objects.
		/// </summary>
		/// <value>
		/// The objects.
		/// </value>
		public List<IEpsoObjectView> Objects { get; private set; }

		#endregion

		#region Public methods

		/// <summary>
		/// Polls the device for any parameter changes.
		/// </summary>
		/// <returns>Response value from the device</returns>
		public byte[] AnythingChanged()
		{
			// Delegates to the overload with CRC turned off.
			return this.AnythingChanged(useCRC: false);
		}

		/// <summary>
		/// Polls the device for any parameter changes.
		/// </summary>
		/// <param name="useCRC">if set to <c>true</c> device polling frames will be sent with CRC.</param>
		/// <returns>Response value from the device</returns>
		public byte[] AnythingChanged(bool useCRC)
		{
			return new byte[0];
		}

		/// <summary>
		/// Updates this device view.
		/// </summary>

		public void Update()
		{
			// The device must be read first: the loop bound NumberOfObjects comes from its "OB"
			// answer. The list is then replaced, so objects found by an earlier Update are
			// dropped.
			this.UpdateDevice();
			this.Objects = new List<IEpsoObjectView>();

			// Six property codes are read for each object, one transaction apiece.
			string[] properties = { "NA", "DE", "DF", "OT", "CM", "SV" };
			// Object 1 is the device itself, read by UpdateDevice, so child objects start at 2.
			// For example, NumberOfObjects 5 reads objects 2 to 5, which is 4 × 6 = 24
			// transactions.
			for (int objNo = 2; objNo <= this.NumberOfObjects; objNo++)
			{
				string val_name = string.Empty;
				string val_description = string.Empty;
				string val_df = string.Empty;
				string val_ot = string.Empty;
				string val_cm = string.Empty;
				string val_rp = string.Empty;
				string val_sv = string.Empty;
				int val_position = 0;

				string response_parameter = string.Empty;

				foreach(string prop in properties)
				{ 

				// The return value is ignored: an answer whose error option is set still yields a
				// frame, so its value is used; only a missing or unparsable answer leaves the
				// frame null.
				this.EpsoReadTransaction(objNo, prop, out var frame);
				if (frame == null)
					{
						// A property with no answer keeps its empty default, and the loop moves on
						// to the next code.
						continue;
					}

				{
						response_parameter = frame.OPCParameterVal();

						switch (prop)
						{
							
							case "NA":
								val_name = response_parameter;
								if (val_name.Contains(" "))
								{
									// Text after the first space is parsed as hex into the
									// position, so "ABC 1A" gives 26; text that is not plain hex,
									// such as "X 1 2", makes TryParse store 0.
									int.TryParse(val_name.Substring(val_name.IndexOf(' ') + 1), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.NumberFormatInfo.CurrentInfo, out val_position);
								}
								break;
							case "DE":
								val_description = response_parameter;
								break;
							case "DF":
								val_df = response_parameter;
								break;
							case "SV":
								val_sv = response_parameter;
								break;
						case "OT":
								val_ot = response_parameter;
								break;
							case "CM":
								val_cm = response_parameter;
								break;
							case "RP":
								val_rp = response_parameter;
								break;
							default:
								break;
						}
					}
				}

				// The class code is derived from the object's name, and the object number becomes
				// its index.
				var newObject = new GenericObjectView(ObjectClass.Parse(val_name), objNo)
				{
					Name = val_name,
					Description = val_description,
					DefaultFunction = val_df,
					ObjectType = val_ot,
					Comment = val_cm,
					Reporting = val_rp,
					Position = val_position,
					StatVal = val_sv
				};

				this.Objects.Add(newObject);

				// The event fires after the Add, so handlers already find the new object in
				// Objects.
				if (this.ObjectDiscovered != null)
				{
					this.ObjectDiscovered(newObject.Name);
				}
			}
		}

		/// <summary>
		/// Updates the device.
		/// </summary>
		public void UpdateDevice()
		{
			string response_parameter = string.Empty;

			// All of these are read from object 1. "OB" appears twice, so the count is read twice
			// and the later answer overwrites the earlier one.
			string[] properties = { "NA", "OB", "DE", "DF", "OT", "CM", "SV", "FI", "HA", "OB", "ID", "BR", "SN", "CC", "IP" };

			foreach (string prop in properties)
			{

				this.EpsoReadTransaction(1, prop, out var frame);
				// Unlike Update, a missing answer still goes through the switch as an empty
				// string, so the matching property is cleared.
				if (frame == null)
				{
					response_parameter = string.Empty;
				}
				else
				{
					response_parameter = frame.OPCParameterVal();
				}

				try
				{
					switch (prop)
					{
						case "NA":
							Name = response_parameter;
							break;
						case "DE":
							Description = response_parameter;
							break;
						case "DF":
							DefaultFunction = response_parameter;
							break;
						case "OT":
							ObjectType = response_parameter;
							break;
						case "CM":
							Comment = response_parameter;
							break;
						case "SV":
							StatVal = response_parameter;
							break;
						case "RP":
							Reporting = response_parameter;
							break;
						case "FI":
							Firmware = response_parameter;
							break;
						case "HA":
							Hardware = response_parameter;
							break;
						case "OB":
							// The count is hex, so "1F" gives 31. An empty or non-hex answer
							// throws here, and the catch below leaves NumberOfObjects unchanged.
							NumberOfObjects = Int32.Parse(response_parameter, System.Globalization.NumberStyles.AllowHexSpecifier);
							break;
						case "BR":
							BaudRate = response_parameter;
							break;
						case "SN":
							SerialNumber = response_parameter;
							break;
						case "CC":
							ConfigIdentCode = response_parameter;
							break;
						case "IP":
							DeviceIpPort = response_parameter;
							break;
						default:
							break;
					}
				}
				catch (System.Exception ex)
				{
					// Failures are only traced, and the loop goes on with the next property.
					this._logger.Trace(ex);
				}
			}
		}
		#region Private transaction-related methods

		/// <summary>
		/// Returns false in three cases: transport failure or unparsable answer (frame left null),
		/// or an answer with its error option set (frame kept). Callers tell these apart by
		/// checking the frame for null.
		/// </summary>
		private bool EpsoReadTransaction(int objectNo, string property, out Epso3Frame frame)
		{
			frame = null;

			// Construct frame.
			byte[] frameBytes = FrameFactory.CreateReadObjectPropertyFrame(this.Id, objectNo, property);
			/*
			 *  For debugging
			 */
			this._readParamObNo = objectNo;
			// Recorded before Transaction starts, because DataFrameReceived matches the reply
			// against these fields while Transaction is still waiting.
			this._readParamProperty = property;

			if (!this.Transaction(frameBytes, out var responseBytes))
			{
				return false;
			}

			if (!Epso3Frame.TryParse(responseBytes, out frame))
			{
				return false;
			}

			return !frame.Options.Error;
		}

		/// <summary>
		/// Works like EpsoReadTransaction with a set frame. It writes the -2 marker instead of the
		/// object number and leaves the recorded property as the last read set it.
		/// </summary>
		private bool EpsoSetTransaction(int objectNo, string property, string value, out Epso3Frame frame)
		{
			frame = null;

			// Construct frame.
			byte[] frameBytes = FrameFactory.CreateSetObjectPropertyFrame(this.Id, objectNo, property, value);

			/*
			 * For debugging
			 */
			this._readParamObNo = -2;// SPECIAL MARKER FOR SET OP

			// Don't care what's the end token.
			if (!this.Transaction(frameBytes, out var responseBytes))
			{
				return false;
			}

			if (!Epso3Frame.TryParse(responseBytes, out frame))
			{
				return false;
			}

			return !frame.Options.Error;
		}

		#endregion
		/// <summary>
		/// On an error answer, value receives the frame's raw Parameter. It stays empty when no
		/// frame was parsed, and holds OPCParameterVal on success.
		/// </summary>
		public bool ReadObjectProperty(int index, string property, out string value)
		{
			value = string.Empty;

			if (!this.EpsoReadTransaction(index, property, out var frame))
			{
				if (frame != null)
					value = frame.Parameter;
				
				return false;
			}

			value = frame.OPCParameterVal();

			return true;
		}

		/// <summary>
		/// value carries the new value in and the answer's raw Parameter out, on success and on an
		/// error answer alike; it is unchanged when no frame was parsed.
		/// </summary>
		public bool SetObjectProperty(int index, string property, ref string value)
		{
			if (!this.EpsoSetTransaction(index, property, value, out var frame))
			{
				if (frame != null)
					value = frame.Parameter;

				return false;
			}

			value = frame.Parameter;

			return true;
		}

		#endregion

		#region Implementation of ICommunicationClientPart

		public ConnectionParameters ConnectionParameters
		{
			// The stored parameters are returned as their base ConnectionParameters type.
			get { return this._currentConnectionParameters; }
		}

		/// <summary>
		/// Succeeds only if a session is established and object 1's "NA" read is answered by a
		/// device with "DEV" in its parameter. Any exception is swallowed and yields false.
		/// </summary>
		public bool Connect()
		{
			bool result = false;

			try
			{
				// Initiate racs communication- if needed
				if (this.RequestSession())
				{
					if (this.EpsoReadTransaction(1, "NA", out var frame))
					{
						result = frame.Sender == SenderCode.Device && frame.Parameter.Contains("DEV");
					}
				}
			}
			catch (Exception)
			{
			}

			return result;
		}

		private bool RequestSession()
		{
			this._logger.Info($"Device: {this._currentConnectionParameters.IPAddress}. Request session. Timeout: {this._currentConnectionParameters.CommunicationTimeout}");

			// Open session
			if (this._sessionHandle == -1)
			{
				// A handle is requested only once; the same IP address and port are passed for
				// both the gateway pair and the remote pair.
				this._sessionHandle = this._racsManager.GetSessionHandle(
									IPAddress.Parse(this._currentConnectionParameters.IPAddress),
									this._currentConnectionParameters.Port,
									IPAddress.Parse(this._currentConnectionParameters.IPAddress),
									this._currentConnectionParameters.Port);
			}
			else
			{
				// A held handle whose session is in Normal state returns at once, without a new
				// request or a wait.
				if (this._racsManager.GetSessionState(this._sessionHandle) == SessionState.Normal)
				{
					this._logger.Trace($"Device: {this._currentConnectionParameters.IPAddress}. Request session: session in normal state");
					return true;
				}
			}

			// Results left over from an earlier request are cleared first, so they cannot end the
			// wait below early.
			this._sessionAccepted = false;
			this._sessionRejected = false;
			this._sessionTimedout = false;
			this._sessionReleased = false;
			Stopwatch sw = new Stopwatch();

			this._logger.Trace($"Device: {this._currentConnectionParameters.IPAddress}. Request session: RACSManager.RequestSession");
			this._racsManager.RequestSession(this._sessionHandle);
			sw.Start();
			// Polls about every millisecond until the accept, reject or timeout handler sets its
			// flag, or 12 seconds pass.
			while (!this._sessionAccepted && !this._sessionRejected && !this._sessionTimedout && sw.Elapsed.TotalMilliseconds <= SESSION_REQUEST_TIMEOUT)
			{
				Thread.Sleep(1);
			}

			if (this._sessionTimedout || this._sessionRejected || sw.Elapsed.TotalMilliseconds > SESSION_REQUEST_TIMEOUT)
			{
				this._logger.Warn($"Device: {this._currentConnectionParameters.IPAddress}. Request session. Session timeout or session rejected");
				return false;
			}
			this._logger.Trace($"Device: {this._currentConnectionParameters.IPAddress}. Request session. Get session config");

			// Read SessionConfig and set it to racsManager
			var sessionConfig = this._racsManager.GetSessionConfig(this._sessionHandle);
			// The session configuration is applied only after acceptance: sending timeout 250, and
			// the session timeout taken from the connection parameters.
			sessionConfig.SendingTimeout = 250;
			sessionConfig.SessionTimeout = this._currentConnectionParameters.CommunicationTimeout;
			this._logger.Trace($"Device: {this._currentConnectionParameters.IPAddress}. Request session. Set session config");
			this._racsManager.SetSessionConfig(this._sessionHandle, sessionConfig);
			this._logger.Info($"Device: {this._currentConnectionParameters.IPAddress}. Request session. SUCCESS");
			return true;
		}

		/// <summary>
		/// Runs session, send and receive in order. The first stage to fail logs the elapsed time
		/// and returns false with outDataBytes null.
		/// </summary>
		private bool Transaction(byte[] inDataBytes, out byte[] outDataBytes)
		{
			outDataBytes = null;
			var sw = Stopwatch.StartNew();
			this._logger.Trace("QUEST: " + DebugArray(inDataBytes));

			if (!this.RequestSession())
			{
				sw.Stop();
				this._logger.Trace($"Transation failed (session) in {sw.ElapsedMilliseconds.ToString()}ms");
				return false;
			}
			if (!this.Send(inDataBytes))
			{
				sw.Stop();
				this._logger.Trace($"Transation failed (send) in {sw.ElapsedMilliseconds.ToString()}ms");
				return false;
			}

			if (!this.Receive(out outDataBytes))
			{
				sw.Stop();
				this._logger.Trace($"Transation failed (receive) in {sw.ElapsedMilliseconds.ToString()}ms");
				return false;
			}

			sw.Stop();

			this._logger.Trace("TRANS ANSW: " + DebugArray(outDataBytes));
			this._logger.Trace($"Transation passed in {sw.ElapsedMilliseconds.ToString()}ms");
			return true;
		}

		private bool Receive(out byte[] outDataBytes)
		{
			// Ends only when DataFrameReceived accepts an answer, or when the release or timeout
			// handler sets its flag.
			while (!this._dataReceived && !this._sessionReleased && !this._sessionTimedout)
				Thread.Sleep(10);

			// Send cleared the last answer, so after a release or timeout with no accepted frame
			// this stays null and reports failure.
			if(this._lastDataReceived == null)
			{
				outDataBytes = null;
				return false;
			}

			outDataBytes = this._lastDataReceived;
			return true;
		}

		private bool Send(byte[] inDataBytes)
		{
			// Flags and the last answer are cleared before SendData and not in Receive, so a reply
			// that arrives before Receive starts is still seen.
			this._dataSendingDone = false;
			this._dataSendingFailed = false;
			this._dataReceived = false;
			this._sessionTimedout = false;
			this._lastDataReceived = null;

			this._racsManager.SendData(this._sessionHandle, inDataBytes);

			// Waits for the done or failed handler, or for a release or timeout, to set its flag;
			// the result depends only on whether sending completed.
			while (!this._dataSendingDone && !this._dataSendingFailed && !this._sessionReleased && !this._sessionTimedout)
				Thread.Sleep(1);

			if (!this._dataSendingDone)
			{
				this._logger.Trace("SEND ERROR: ");
				if (this._dataSendingFailed) this._logger.Trace("_dataSendingFailed ");
				if (this._sessionReleased) this._logger.Trace("_sessionReleased ");
				if (this._sessionTimedout) this._logger.Trace("_sessionTimedout ");
				this._logger.Trace(".");

			}
			return this._dataSendingDone;
		}

		public bool Disconnect()
		{
			// _sessionHandle is left unchanged here; it returns to -1 only when the rejected or
			// released handler runs for it.
			this._racsManager.ReleaseSession(this._sessionHandle);
			this._racsManager.RemoveSession(this._sessionHandle);
			return true;
		}

		public bool IsConnected()
		{
			// Reports only that a handle is held, not the state of the session.
			return this._sessionHandle != -1;
		}

		#endregion

		/// <summary>
		/// Printable ASCII codes 32 to 127 are appended as characters and all other bytes as
		/// decimal in angle brackets, so {0x41, 0x0D} gives "A&lt;13&gt;".
		/// </summary>
		private string DebugArray(byte[] array)
		{
			StringBuilder result = new StringBuilder();

			for (int i = 0; i < array.Length; i++)
			{
				if (array[i] >= 32 && array[i] < 128)
				{
					result.Append((char)array[i]);
				}
				else
				{
					result.Append("<" + array[i].ToString() + ">");
				}
			}

			return result.ToString();
		}
		#endregion

		#region Event handlers
		/// <summary>
		/// A buffer not starting with '&gt;' is passed on whole as one frame. Otherwise it is split
		/// into frames of '&gt;', a length byte and that many bytes: '&gt;',3,a,b,c,'&gt;',1,x
		/// yields "abc" and "x". An incomplete trailing frame is dropped.
		/// </summary>
		private void DataReceived(int handle, byte[] data)
		{
			// Select session

			if (handle != this._sessionHandle)
			{
				return;
			}

			var buffer = data;

			while (buffer.Length > 0)
			{
				if (buffer[0] != '>')
				{
					this.DataFrameReceived(handle, buffer);
					return;
				}

				if (buffer.Length < 2)
				{
					break;
				}

				var size = buffer[1];

				if (buffer.Length < 2 + size)
				{
					break;
				}

				var dataFrame = new byte[size];
				Array.Copy(buffer, 2, dataFrame, 0, size);
				this.DataFrameReceived(handle, dataFrame);

				var rest = new byte[buffer.Length - (2 + size)];
				Array.Copy(buffer, 2 + size, rest, 0, buffer.Length - (2 + size));
				buffer = rest;
			}
		}

		private void PropertyChanged(int objectIndex, string property, string value)
		{
			if (this.OnObjectPropertyChanged != null)
			{
				// Runs on the thread started by DataFrameReceived, so this 25 ms pause and the
				// subscribers do not hold up the receive path.
				Thread.Sleep(25);
				this.OnObjectPropertyChanged(objectIndex, property, value);
			}
		}

		/// <summary>
		/// Handles the event.
		/// Called when a data frame is received.
		/// </summary>
		/// <param name="handle">The session handle.</param>
		/// <param name="data">The received data frame.</param>
		private void DataFrameReceived(int handle, byte[] data)
		{
			// Decides whether a parsed frame is the answer Receive is waiting for, and forwards
			// "SV" notifications as a side effect.
			int objectIndex;
			string property;
			string value;

			// Select session
			if (handle != this._sessionHandle)
			{
				return;
			}

			this._logger.Trace("<Ans frame>: " + this.DebugArray(data) + "</Ans>");

			// Create Op frame.
			if (Epso3Frame.TryParse(data, out var frame))
			{
				// An "E42" negative acknowledgement is not taken as the answer, and the wait goes
				// on.
				if (frame.Function == FunctionCode.FNack && frame.Options.Error && frame.Parameter == "E42")
				{
					this._logger.Trace(".E42");
					return; // => wait new frame 
				}

				if (frame.Function == FunctionCode.OPC)
				{
					// OPC parameters have the form index:property:value with a hex index, so
					// "1A:SV:5" gives object 26, property "SV" and value "5".
					string[] opc = frame.Parameter.Split(new char[] { ':' });
					if (opc.Length < 2 || !int.TryParse(opc[0], System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.NumberFormatInfo.CurrentInfo, out objectIndex))
					{
						this._logger.Trace(".parse error");
						return; // => wait new frame 
					}
					property = opc[1];
					value = frame.Parameter.Replace(opc[0] + ":" + opc[1] + ":", "");

					// "SV" notifications are forwarded whether or not they answer the outstanding
					// read.
					if (property == "SV")
					{
						var thread = new Thread(() =>
						{
							this.PropertyChanged(objectIndex, property, value);
							return;
						});
						thread.Start();
					}

					// An OPC frame for any other object or property is not the answer; non-OPC
					// frames that parse skip this check and are accepted.
					if (this._readParamObNo != objectIndex || this._readParamProperty != property)
					{
						this._logger.Trace(".OPC_other_object");
						return; // => wait new frame 
					}
				}

				// The answer is stored before the flag is set, because Receive returns the stored
				// bytes as soon as it sees the flag.
				this._lastDataReceived = data;
				this._dataReceived = true;
				this._logger.Trace(".accepted");
			}
			else
			{
				this._logger.Trace(".parse error");
			}
		}

		private void DataSendingDone(int handle)
		{
			// Select session
			if (handle != this._sessionHandle)
			{
				return;
			}

			// Subscribers run before the flag is set, so Send cannot return until they finish.
			this.RaiseDataSendingSucceeded(handle);
			this._dataSendingDone = true;
			return;
		}

		private void RaiseDataSendingSucceeded(int handle)
		{
			if (this.DataSendingSucceeded != null)
				this.DataSendingSucceeded(handle);
		}

		private void OnDataSendingFailed(int handle, int errorcode)
		{
			// Select session
			if (handle != this._sessionHandle)
			{
				return;
			}

			// Subscribers run before the flag is set, so Send sees the failure only after they
			// finish.
			this.RaiseDataSendingFail(handle, errorcode);
			this._dataSendingFailed = true;
			return;
		}

		private void RaiseDataSendingFail(int handle, int errorcode)
		{
			if (this.DataSendingFailed != null)
				this.DataSendingFailed(handle, errorcode);
		}

		private void SessionAccepted(int handle)
		{
			// Select session
			if (handle != this._sessionHandle)
			{
				return;
			}

			this._sessionAccepted = true;
			return;
		}

		private void SessionRejected(int handle, int errorcode)
		{
			// Select session
			if (handle != this._sessionHandle)
			{
				return;
			}

			// The session is removed and the handle cleared, so the next RequestSession obtains a
			// new handle.
			this._racsManager.RemoveSession(handle);
			this._sessionHandle = -1;

			this._sessionRejected = true;
			return;
		}

		private void SessionReleased(int handle)
		{
			// Select session
			if (handle != this._sessionHandle)
			{
				return;
			}

			// Same cleanup as a rejection: the next RequestSession obtains a new handle.
			this._racsManager.RemoveSession(handle);
			this._sessionHandle = -1;

			this._sessionReleased = true;
			return;
		}

		private void SessionTimeout(int handle)
		{
			// Select session
			if (handle != this._sessionHandle)
			{
				return;
			}

			// Sends a one-byte zero frame through Send, which clears _sessionTimedout and blocks
			// this handler until sending is done or fails or the session is released. Only after
			// that is the timeout flag set for the waiting loops.
			var buffer = new byte[1];
			this.Send(buffer);

			this._sessionTimedout = true;

			return;
		}

		private void SessionRequested(IPAddress gateip, ushort gateport, IPAddress remoteip, ushort remoteport, string name)
		{
			// A session requested by the remote side is accepted only while no session is held,
			// and is configured as in RequestSession; otherwise it is rejected with code 0.
			if (this._sessionHandle == -1)
			{
				var handle = this._sessionHandle = this._racsManager.GetSessionHandle(gateip, gateport, remoteip, remoteport);
				this._racsManager.AcceptSession(handle);
				// Read SessionConfig and set it to racsManager
				var sessionConfig = this._racsManager.GetSessionConfig(handle);
				sessionConfig.SendingTimeout = 250;
				sessionConfig.SessionTimeout = this._currentConnectionParameters.CommunicationTimeout;
				this._racsManager.SetSessionConfig(handle, sessionConfig);
			}
			else
			{
				this._racsManager.RejectSession(gateip, gateport, remoteip, remoteport, 0);
			}
		}

		private void ServerOnlineFound(IPAddress gateip, ushort gateport, IPAddress remoteip, ushort remoteport, string name, string remoteFirmware, List<string> list)
		{
		}

		#endregion

		public void Dispose()
		{
			// Removes the nine handlers the constructor added; the session itself is left open,
			// and only Disconnect releases it.
			this._racsManager.OnDataReceived -= this.DataReceived;
			this._racsManager.OnDataSendingDone -= this.DataSendingDone;
			this._racsManager.OnDataSendingFailed -= this.OnDataSendingFailed;
			this._racsManager.OnSessionAccepted -= this.SessionAccepted;
			this._racsManager.OnSessionRejected -= this.SessionRejected;
			this._racsManager.OnSessionReleased -= this.SessionReleased;
			this._racsManager.OnSessionRequested -= this.SessionRequested;
			this._racsManager.OnSessionTimeout -= this.SessionTimeout;
			this._racsManager.OnServerOnlineFound -= this.ServerOnlineFound;
		}
	}
}
