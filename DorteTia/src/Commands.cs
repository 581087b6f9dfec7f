/*
 * Sends commands to devices on the network and collects their replies. UDP discovery sends a
 * request to a broadcast address and to a multicast group, then records each distinct address that
 * answers. Every other operation opens its own TCP connection to FIRMWARE_PORT, optionally binds
 * it to an address from ExtraIPv4Address, sends NUL-terminated ASCII commands, and parses replies
 * with ParseReport into key/value maps. Each blocking method has an Async wrapper that runs it on
 * a delegate's BeginInvoke and routes progress strings and the final result through InvokeHandler,
 * which marshals onto a Control's thread when needed. Firmware updates chain several TFTP_GET
 * requests on one connection, then may reconnect after the device restarts to send an srec file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DorteTia
{
	public class Commands
	{
		/// <summary>
		/// Callback type used for two things: progress strings passed as feedback, and the final
		/// result passed to the completion callback.
		/// </summary>
		public delegate void InvokedCall<T>(T param);
		/// <summary>
		/// Signature of AsyncStaticMethodInvoke. Each Async wrapper starts it with BeginInvoke and
		/// passes the same delegate instance as async state, so InvokeOnAsyncComplete can call
		/// EndInvoke on it.
		/// </summary>
		delegate object MethodInvoke(MethodInfo mi, object[] args);

		/// <summary>
		/// Port used for every TCP command connection, and the port discovery requests are sent to;
		/// discovery replies are received on DISCOVERY_PORT instead.
		/// </summary>
		private const int FIRMWARE_PORT = 15000;
		private const int DISCOVERY_PORT = 8000; // same for ALL

		private const int MAX_DISCOVERY_RESPONSE_SIZE = 1024;
		private const int MAX_QUERY_SETTINGS_RESPONSE_SIZE = 1024;
		private const int MAX_CLEAR_MACSERIAL_RESPONSE_SIZE = 1024;
		private const int MAX_SET_SERIAL_RESPONSE_SIZE = 1024;
		private const int MAX_SET_MAC_ADDRESS_RESPONSE_SIZE = 1024;
		private const string TFTP_FIRMWARE_CMD = "#TFTP_GET {0},{{{{{1}}}}},{2},UPDATE" +"\0";
		private const string TFTP_FILE_CMD = "#TFTP_GET {0},{{{{{1}}}}},{2},,{{{{{3}}}}}"+"\0";
		private const string TFTP_SREC_CMD = "#TFTP_GET {0},{{{{{1}}}}},{2},UPDATE_OEM" +"\0";
		private const string TFTP_SKIN_CMD = "#TFTP_GET {0},{{{{{1}}}}},{2},,{{{{index.swf}}}}"+"\0";
		private const int MAX_TFTP_GET_RESPONSE_SIZE = 1024;
		private const string DEBUG_LAUNCH_CMD = "#DEBUG LAUNCH {0}" +"\0";
		private const string DEBUG_KILL_CMD = "#DEBUG KILL {0}" +"\0";

		/// <summary>
		/// 30000 ms gives the 30-second countdown in DiscoverDevices. Divided by 3, it gives the
		/// 10000 ms between discovery resends. ResetDorteTiaDevice also uses it as its 30-second
		/// post-restart wait.
		/// </summary>
		private const int DISCOVERY_RECEIVE_TIMEOUT_MS = 30000;
			// Total time to wait for discovery responses.
		private const int DISCOVERY_RECEIVE_TIMEOUT_DIVISOR = 3;
			// The socket receive timeout will be 1/n of the total discovery
			// timeout.  The socket receive will time out if no responses have
			// been seen for the timeout period.  This indicates that
			// discovery is complete, and we will send out another discovery
			// request.
		private const int FIRMWARE_UPGRADE_RECEIVE_TIMEOUT_MS = 15000;
		/// <summary>
		/// Receive timeout for SendCommand and for discovery right after a send. It is also the
		/// pause before each execute call in ExecuteAfterRestart.
		/// </summary>
		private const int DORTETIA_MESSAGE_RESPONSE_TIMEOUT_MS = 10000;
		
		/// <summary>
		/// Report attribute names read by ParseReport callers. A code value of "0" is the only
		/// value treated as success.
		/// </summary>
		private const string COMMAND_RESULT_KEY = "factoryTestCode";
		private const string COMMAND_RESULT_MESSAGE_KEY = "factoryTestReason";
		private const string TFTP_GET_RESULT_KEY = "TFTPResult";
		private const string TFTP_GET_RESULT_MESSAGE_KEY = "TFTPInfo";

		/// <summary>
		/// ResetDevice only tests whether a type string starts with TOUCH_SCREEN_PREFIX. Any other
		/// type, including the NS ones, takes the non-touchscreen reset path.
		/// </summary>
		public const string NS03_SERVER_TYPE_STRING = "NS03";
		public const string NS03_TOUCHSCREEN_TYPE_STRING = "TSNS03";
		public const string NSHDX_SERVER_TYPE_STRING = "NSHDX";
		public const string NSHDX_TOUCHSCREEN_TYPE_STRING = "TSNSHDX";
		
		public const string NS_SERVER_PREFIX = "NS";
		public const string TOUCH_SCREEN_PREFIX = "TSNS";
		
		public const string RESET_TOUCHSCREEN_FILE_NAME = "TSReset.exe";
		public const string RESET_FIRMWARE_FILE_NAME = "clean.hex";
		
		public const string UNINITIALISED_DEVICE_IP_ADDRESS = "10.15.0.1";

		/// <summary>
		/// Each discovery request goes to both this limited broadcast address and the
		/// DISCOVERY_ADDR multicast group. The listening socket also joins that group.
		/// </summary>
		static readonly byte[] FIRMWARE_BROADCAST_ADDR = { 255, 255, 255, 255 };
		static readonly byte[] DISCOVERY_ADDR = { 239, 255, 16, 90 };
		
		/// <summary>
		/// Each command ends with a NUL byte. SET_SERIAL_STRING and SET_MAC_ADDRESS_STRING have
		/// none because a value is appended after them and the NUL is written once the value is in
		/// place.
		/// </summary>
		static readonly byte[] DISCOVERY_STRING = Encoding.ASCII.GetBytes("#@ALL:AFRIEND#SOLICIT 239.255.16.90,8000,ALL" +'\0');
		static readonly byte[] QUERY_SETTINGS_STRING = Encoding.ASCII.GetBytes("#QUERY FACTORY_SETTINGS" + '\0');
		static readonly byte[] CLEAR_MACSERIAL_STRING = Encoding.ASCII.GetBytes("#DEBUG CLEARMACSERIAL"+'\0');
		static readonly byte[] SET_SERIAL_STRING = Encoding.ASCII.GetBytes("#SET SERIAL_NUM ");
		static readonly byte[] RESTART_STRING = Encoding.ASCII.GetBytes("#RESTART"+'\0');
		static readonly byte[] SET_FACTORY_TEST_OFF_STRING = Encoding.ASCII.GetBytes("#SET FACTORY_TEST OFF"+'\0');
		static readonly byte[] SET_MAC_ADDRESS_STRING = Encoding.ASCII.GetBytes("#SET MAC_ADDR ");
		static readonly byte[] HEARTBEAT_STRING = Encoding.ASCII.GetBytes("#HeartBeat" + '\0');
		static readonly byte[] ERASE_CONFIG_FILE_STRING = Encoding.ASCII.GetBytes("#REMOVE config_current.xml"  + '\0');
		static readonly byte[] RUN_TOUCHSCREEN_RESET_STRING = Encoding.ASCII.GetBytes("#DEBUG LAUNCH \\Flashdisk\\FILEROOT\\TSReset.exe" + '\0');
		
		/// <summary>
		/// Win32 call that returns 0 on failure. GetShortName relies on that zero to fall back to
		/// the long path.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern uint GetShortPathName(string lpszLongPath,
		    [Out] StringBuilder lpszShortPath, uint cchBuffer);
		
		/// <summary>
		/// Lookups by method name, used by the Async wrappers. GetMethod(string) finds only public
		/// methods. If a name stops matching, the field is null, the Invoke in
		/// AsyncStaticMethodInvoke throws, and the completion callback receives null.
		/// </summary>
		static private MethodInfo discoverDevicesMI = typeof(Commands).GetMethod("DiscoverDevices");
		static private MethodInfo queryFactorySettingsMI = typeof(Commands).GetMethod("QueryFactorySettings");
		static private MethodInfo setSerialNumberMI = typeof(Commands).GetMethod("SetSerialNumber");
		static private MethodInfo restartMI = typeof(Commands).GetMethod("Restart");
		static private MethodInfo debugLaunchMI = typeof(Commands).GetMethod("DebugLaunch");
		static private MethodInfo debugKillMI = typeof(Commands).GetMethod("DebugKill");
		static private MethodInfo updateFirmwareMI = typeof(Commands).GetMethod("UpdateFirmware");
		static private MethodInfo resetDeviceMI = typeof(Commands).GetMethod("ResetDevice");
		static private MethodInfo sendFileMI = typeof(Commands).GetMethod("SendFile");

		/// <summary>
		/// One step that ExecuteAfterRestart runs on a freshly connected socket. It returns null on
		/// success or an error string; an error containing "busy" makes ExecuteAfterRestart run the
		/// step again.
		/// </summary>
		private delegate string SendNetStreamCommandsDelegate(Socket s, ExtraIPv4Address extraAddr, InvokedCall<string> feedback, Object context);

		/// <summary>
		/// Runs the static method on a pool thread through BeginInvoke. Any exception is printed to
		/// the console and turned into a null result, so EndInvoke never throws for failures inside
		/// the command. Reflection wraps exceptions from the callee, so the printed message is the
		/// wrapper's message.
		/// </summary>
		private static object AsyncStaticMethodInvoke(MethodInfo mi, object[] args)
		{
			object returnValue;
			
			try
			{
				returnValue = mi.Invoke(null, args);
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				returnValue = null;
			}
			
			return returnValue;
		}

		/// <summary>
		/// Wraps a caller's callback so it can be invoked from a worker or timer thread without the
		/// caller handling thread affinity.
		/// </summary>
		private class InvokeHandler<T>
		{
			private InvokedCall<T> call;
			
			internal InvokeHandler(InvokedCall<T> call)
			{
				this.call = call;
			}
			
			/// <summary>
			/// When the callback's target is a Control that needs a thread switch, Control.Invoke
			/// runs it synchronously on that control's thread. Static callbacks have a null Target
			/// and are called directly. A null callback is ignored, and exceptions from the
			/// callback are swallowed so they cannot abort the command running on the worker.
			/// </summary>
			internal void Call(T arg)
			{
				try
				{
					if (call != null)
					{
						Control control = call.Target as Control;
						if (control != null && control.InvokeRequired) control.Invoke(call, new object[] {arg});
						else call.Invoke(arg);
					}
				}
				catch (Exception)
				{
				}
			}
			
			/// <summary>
			/// AsyncState must be the MethodInvoke that started the call. Its EndInvoke result is
			/// cast to T. A null result passes through for reference types, while a result of
			/// another type throws InvalidCastException, which is printed, and the completion
			/// callback is then never called.
			/// </summary>
			internal void InvokeOnAsyncComplete(IAsyncResult ar)
			{
				try
				{
					MethodInvoke invoke = (MethodInvoke)ar.AsyncState;
					T ret = (T)invoke.EndInvoke(ar);
					Call(ret);
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
				}
			}
		}

		/// <summary>
		/// The feedback delegate handed to DiscoverDevices is wrapped, because the countdown timer
		/// calls it from a timer thread.
		/// </summary>
		public static void DiscoverDevicesAsync(InvokedCall<string> feedback, InvokedCall<List<IPAddress>> completed)
		{
			MethodInvoke invoker = new MethodInvoke(Commands.AsyncStaticMethodInvoke);
			InvokeHandler<string> invokerFeedback = new InvokeHandler<string>(feedback);
			InvokeHandler<List<IPAddress>> invokerCompleted = new InvokeHandler<List<IPAddress>>(completed);

			invoker.BeginInvoke(discoverDevicesMI, new object[] { new InvokedCall<string>(invokerFeedback.Call) },
			    new AsyncCallback(invokerCompleted.InvokeOnAsyncComplete), invoker);
		}

		/// <summary>
		/// State shared between the discovery thread, which writes discovered_, and the timer
		/// thread, which reads discovered_ and counts countdown_ down once per tick.
		/// </summary>
		private class CountdownTimerCallbackData
		{
			public InvokedCall<string> feedback_;
			public int countdown_;
			public int discovered_;
			
			public CountdownTimerCallbackData(InvokedCall<string> feedback, int countdown)
			{
				feedback_ = feedback;
				countdown_ = countdown;
				discovered_ = 0;
			}
		}
		
		/// <summary>
		/// Returns after about 30 seconds, with the distinct source addresses of every non-empty
		/// datagram received on DISCOVERY_PORT. It resends the discovery request every 10 seconds.
		/// While it runs, the timer reports the count and the seconds left each second, from 30
		/// down to 0.
		/// </summary>
		public static List<IPAddress> DiscoverDevices(InvokedCall<string> feedback)
		{
			int timeoutSecs = DISCOVERY_RECEIVE_TIMEOUT_MS / 1000;
			CountdownTimerCallbackData countdownData = new CountdownTimerCallbackData(feedback, timeoutSecs);
			// The deadline is fixed before the socket setup and the 3-second sleep, so both count
			// toward the 30 seconds.
			DateTime timeout = DateTime.Now.AddSeconds(timeoutSecs);
			System.Threading.Timer timer = new System.Threading.Timer(CountdownTimerCallback, countdownData, 0, 1000);
			List<IPAddress> discovered = null;
			Socket listenSocket = null;
			
			try
			{
				IPEndPoint listenEndpoint = new IPEndPoint(IPAddress.Any, DISCOVERY_PORT);
				MulticastOption discoveryGroup = new MulticastOption(new IPAddress(DISCOVERY_ADDR));
				IPEndPoint broadcastEndpoint = new IPEndPoint(new IPAddress(FIRMWARE_BROADCAST_ADDR), FIRMWARE_PORT);
				IPEndPoint multicastEndpoint = new IPEndPoint(new IPAddress(DISCOVERY_ADDR), FIRMWARE_PORT);
				byte[] receiveBuffer = new byte[MAX_DISCOVERY_RESPONSE_SIZE];
				EndPoint receiveEndpoint = new IPEndPoint(IPAddress.Any, 0);
				// Starting at "now" makes remaining non-positive on the first pass, so the first
				// request is sent immediately.
				DateTime discoverySend = DateTime.Now;
				discovered = new List<IPAddress>();
				
				listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				// Broadcast must be enabled before SendTo can reach 255.255.255.255. ReuseAddress
				// is set before Bind so the port can be shared with another socket already bound
				// to it.
				listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
				listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				listenSocket.Bind(listenEndpoint);
				listenSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, discoveryGroup);
				
				// On windows, changing the adapter state will make existing multicast
				// memberships not work.  Delaying allows time for networks to stabilise.
				Thread.Sleep(3000);
				
				while (true)
				{
					// Milliseconds until the next resend is due. For example, with a send at t=0
					// and the next due at t=10000, a pass at t=4000 gets remaining=6000, so the
					// receive waits at most 6 s. A value of 0 or less takes the resend branch.
					int remaining = (int)discoverySend.Subtract(DateTime.Now).TotalMilliseconds;
					int bytesReceived;
					
					// The deadline is checked only here, so the last receive can run for up to its
					// timeout beyond the 30 seconds.
					if (DateTime.Now.CompareTo(timeout) >= 0)
					{
						break;
					}
					
					if (remaining > 0)
					{
						listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, remaining);
					}
					else
					{
						// Schedules the next resend 10000 ms ahead (30000/3). The receive timeout
						// is set to the full 10000 ms to match that gap.
						discoverySend = DateTime.Now.AddMilliseconds(DISCOVERY_RECEIVE_TIMEOUT_MS/DISCOVERY_RECEIVE_TIMEOUT_DIVISOR);
						listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, DORTETIA_MESSAGE_RESPONSE_TIMEOUT_MS);
						
						listenSocket.SendTo(DISCOVERY_STRING, broadcastEndpoint);
						listenSocket.SendTo(DISCOVERY_STRING, multicastEndpoint);
					}
					
					try
					{
						bytesReceived = listenSocket.ReceiveFrom(receiveBuffer, ref receiveEndpoint);
					}
					catch(SocketException socketEx)
					{
						// A timeout counts as an empty receive, so the loop goes back to the
						// deadline check and possible resend. Any other socket error leaves the
						// method, and finally still releases the socket and timer.
						if(socketEx.SocketErrorCode == SocketError.TimedOut)
						{
							bytesReceived = 0;
						}
						else
						{
							throw socketEx;
						}
					}

					// Datagram content is not inspected. Any non-empty datagram adds its sender
					// once, and the count is published for the timer's next message.
					if(bytesReceived > 0)
					{
						IPAddress receivedFrom = ((IPEndPoint)receiveEndpoint).Address;
						
						if (!discovered.Contains(receivedFrom))
						{
							discovered.Add(receivedFrom);
							countdownData.discovered_ = discovered.Count;
						}
					}
				}
			}
			finally
			{
				// Shutdown on a UDP socket can throw; that is ignored so Close and the timer
				// disposal still run.
				if (listenSocket != null)
				{
					try { listenSocket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
					listenSocket.Close();
				}
				timer.Dispose();
			}
			
			return discovered;
		}
    
		/// <summary>
		/// Runs once a second on a timer thread. Because the first tick fires immediately, the
		/// messages go from "waiting... 30" to "waiting... 0", 31 in all, then stop.
		/// </summary>
		private static void CountdownTimerCallback(Object state)
		{
			CountdownTimerCallbackData countdownData = (CountdownTimerCallbackData)state;
			
			if (countdownData.countdown_ >= 0)
			{
				countdownData.feedback_("Discovered device count: " + countdownData.discovered_
				                         + ", waiting... " + countdownData.countdown_);
				--countdownData.countdown_;
			}
		}
    
		public static void QueryFactorySettingsAsync(IPAddress addr, InvokedCall<string> feedback, InvokedCall<SortedDictionary<string, string>> completed)
		{
			MethodInvoke invoker = new MethodInvoke(Commands.AsyncStaticMethodInvoke);
			InvokeHandler<string> invokerFeedback = new InvokeHandler<string>(feedback);
			InvokeHandler<SortedDictionary<string, string>> invokerCompleted = new InvokeHandler<SortedDictionary<string, string>>(completed);

			invoker.BeginInvoke(queryFactorySettingsMI, new object[] { addr, new InvokedCall<string>(invokerFeedback.Call) },
			    new AsyncCallback(invokerCompleted.InvokeOnAsyncComplete), invoker);
		}

		
		/// <summary>
		/// On any failure, SendCommand returns an empty dictionary, so an empty result means either
		/// an error (already reported through feedback) or a reply with no parsable report.
		/// </summary>
		public static SortedDictionary<string, string> QueryFactorySettings(IPAddress addr, InvokedCall<string> feedback)
		{
			return SendCommand(addr, QUERY_SETTINGS_STRING, feedback, true) as SortedDictionary<string, string>;		
		}
		
		public static void SetSerialNumberAsync(IPAddress addr, string serialNumber, InvokedCall<string> feedback, InvokedCall<string> completed)
		{
			MethodInvoke invoker = new MethodInvoke(Commands.AsyncStaticMethodInvoke);
			InvokeHandler<string> invokerFeedback = new InvokeHandler<string>(feedback);
			InvokeHandler<string> invokerCompleted = new InvokeHandler<string>(completed);

			invoker.BeginInvoke(setSerialNumberMI, new object[] { addr, serialNumber, new InvokedCall<string>(invokerFeedback.Call) },
			    new AsyncCallback(invokerCompleted.InvokeOnAsyncComplete), invoker);
		}

		
		/// <summary>
		/// Returns null on success, otherwise an error message. No receive timeout is set here, so
		/// each Receive waits until the device replies or closes. With the 16-byte prefix and the
		/// 1024-byte buffer, up to 1007 characters fit with the NUL. A longer or null serial number
		/// throws and ends up as the generic failure message.
		/// </summary>
		public static string SetSerialNumber(IPAddress addr, string serialNumber, InvokedCall<string> feedback)
		{
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			ExtraIPv4Address extraAddr = ExtraIPv4Address.AddCompatibleIPAddressIfRequired(addr);
			string error;
			
			try
			{
				byte[] buffer = new byte[MAX_SET_SERIAL_RESPONSE_SIZE];
				
				// Copy in the serial number command
				int lenToSend = SET_SERIAL_STRING.Length;
				Array.Copy(SET_SERIAL_STRING, buffer, lenToSend);

				// Then append the serial number
				lenToSend += Encoding.ASCII.GetBytes(serialNumber, 0, serialNumber.Length, buffer, lenToSend);
				
				// Then add the trailing zero
				buffer[lenToSend++] = 0;
				
				s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
				if (extraAddr != null)
				{
					// Binding before Connect forces the connection out through the extra local
					// address instead of the one the system would pick.
					s.Bind(new IPEndPoint(extraAddr, 0));
				}
				s.Connect(addr, FIRMWARE_PORT);
				s.Send(buffer, lenToSend, SocketFlags.None);
				int received = s.Receive(buffer);
				
				SortedDictionary<string, string> report = ParseReport(buffer, 0, received);
				
				// Success is factoryTestCode equal to "0". The factory-test-off command is then
				// sent, and its reply is read but not examined, so the result stays null whatever
				// that reply says.
				if(report.ContainsKey(COMMAND_RESULT_KEY) &&
				   report[COMMAND_RESULT_KEY].Equals("0"))
				{
					// If the serial number was set ok, turn factory test mode off.
					error = null;
					s.Send(SET_FACTORY_TEST_OFF_STRING, SET_FACTORY_TEST_OFF_STRING.Length, SocketFlags.None);
					s.Receive(buffer);
				}
				else if(report.ContainsKey(COMMAND_RESULT_MESSAGE_KEY))
				{
					error = report[COMMAND_RESULT_MESSAGE_KEY];
				}
				else
				{
					error = "Failed to set serial number.";
					feedback("Failed to set serial number.");
				}
			}
			catch (Exception e)
			{
				feedback(e.Message);
				error = "Failed to set serial number.";
			}
			finally
			{
				if (s != null)
				{
					try { s.Shutdown(SocketShutdown.Both); } catch (Exception) { }
					s.Close();
				}
				if (extraAddr != null)
				{
					extraAddr.Close();
				}
			}
			
			return error;
		}

		public static void RestartAsync(IPAddress addr, InvokedCall<string> feedback, InvokedCall<string> completed)
		{
			MethodInvoke invoker = new MethodInvoke(Commands.AsyncStaticMethodInvoke);
			InvokeHandler<string> invokerFeedback = new InvokeHandler<string>(feedback);
			InvokeHandler<string> invokerCompleted = new InvokeHandler<string>(completed);

			invoker.BeginInvoke(restartMI, new object[] { addr, new InvokedCall<string>(invokerFeedback.Call) },
			    new AsyncCallback(invokerCompleted.InvokeOnAsyncComplete), invoker);
		}
		
		/// <summary>
		/// Nothing is read back. The result is null once the bytes are sent, or "Failed to run
		/// #RESTART: " plus the exception message.
		/// </summary>
		public static string Restart(IPAddress addr, InvokedCall<string> feedback)
		{
			return SendCommand(addr, RESTART_STRING, feedback, false) as string;
		}
		
		public static void DebugLaunchAsync(IPAddress addr, string command, InvokedCall<string> feedback, InvokedCall<string> completed)
		{
			MethodInvoke invoker = new MethodInvoke(Commands.AsyncStaticMethodInvoke);
			InvokeHandler<string> invokerFeedback = new InvokeHandler<string>(feedback);
			InvokeHandler<string> invokerCompleted = new InvokeHandler<string>(completed);

			invoker.BeginInvoke(debugLaunchMI, new object[] { addr, command, new InvokedCall<string>(invokerFeedback.Call) },
			    new AsyncCallback(invokerCompleted.InvokeOnAsyncComplete), invoker);
		}

		/// <summary>
		/// The command text is inserted verbatim, so "app.exe" becomes "#DEBUG LAUNCH app.exe" plus
		/// a NUL.
		/// </summary>
		public static string DebugLaunch(IPAddress addr, string command, InvokedCall<string> feedback)
		{
			return SendCommand(addr, String.Format(DEBUG_LAUNCH_CMD, command), feedback, false) as string;
		}
		
		public static void DebugKillAsync(IPAddress addr, string command, InvokedCall<string> feedback, InvokedCall<string> completed)
		{
			MethodInvoke invoker = new MethodInvoke(Commands.AsyncStaticMethodInvoke);
			InvokeHandler<string> invokerFeedback = new InvokeHandler<string>(feedback);
			InvokeHandler<string> invokerCompleted = new InvokeHandler<string>(completed);

			invoker.BeginInvoke(debugKillMI, new object[] { addr, command, new InvokedCall<string>(invokerFeedback.Call) },
			    new AsyncCallback(invokerCompleted.InvokeOnAsyncComplete), invoker);
		}
		
		public static string DebugKill(IPAddress addr, string command, InvokedCall<string> feedback)
		{
			return SendCommand(addr, String.Format(DEBUG_KILL_CMD, command), feedback, false) as string;
		}

		public static void UpdateFirmwareAsync(IPAddress addr, FileInfo firmwareFile, FileInfo configFile, FileInfo skinFile,
		                                       FileInfo srecFile, List<FileInfo>otherFiles, InvokedCall<string> feedback, InvokedCall<string> completed)
		{
			MethodInvoke invoker = new MethodInvoke(Commands.AsyncStaticMethodInvoke);
			InvokeHandler<string> invokerFeedback = new InvokeHandler<string>(feedback);
			InvokeHandler<string> invokerCompleted = new InvokeHandler<string>(completed);

			invoker.BeginInvoke(updateFirmwareMI, new object[] { addr, firmwareFile, configFile, skinFile, srecFile, otherFiles, new InvokedCall<string>(invokerFeedback.Call) },
			    new AsyncCallback(invokerCompleted.InvokeOnAsyncComplete), invoker);
		}

		/// <summary>
		/// Sends the skin, then the config, then each other file, then the firmware, all on one
		/// connection. Each request waits for its result, and the first error skips the rest. A
		/// null firmwareFile or otherFiles throws once reached, and the exception message becomes
		/// the result. The srec file is only sent after this socket is closed, through a reconnect.
		/// </summary>
		public static string UpdateFirmware(IPAddress addr, FileInfo firmwareFile, FileInfo configFile, FileInfo skinFile,
		                                    FileInfo srecFile, List<FileInfo> otherFiles, InvokedCall<string> feedback)
		{
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			ExtraIPv4Address extraAddr = ExtraIPv4Address.AddCompatibleIPAddressIfRequired(addr);
			byte[] buffer = new byte[MAX_TFTP_GET_RESPONSE_SIZE];
			int commandLen;
			string err = null;
			string strCmd;
			string localIP = "";
			
			try
			{
				s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
				s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, FIRMWARE_UPGRADE_RECEIVE_TIMEOUT_MS);
				if (extraAddr != null)
				{
					s.Bind(new IPEndPoint(extraAddr, 0));
				}
				s.Connect(addr, FIRMWARE_PORT);
				// The local address chosen for this connection goes first in every TFTP_GET
				// command, next to the file's short path and length.
				localIP = ((IPEndPoint)s.LocalEndPoint).Address.ToString();
				if (skinFile != null)
				{
					// The skin always gets the fixed device-side name index.swf, while config and
					// other files keep their own file names.
					strCmd = String.Format(TFTP_SKIN_CMD, localIP, GetShortName(skinFile.FullName), skinFile.Length);
					commandLen = Encoding.ASCII.GetBytes(strCmd, 0, strCmd.Length, buffer, 0);
					s.Send(buffer, commandLen, SocketFlags.None);
					err = ReceiveTFTPResult(s, skinFile.Name, feedback);
				}

				if (err == null && configFile != null)
				{
					strCmd = String.Format(TFTP_FILE_CMD, localIP, GetShortName(configFile.FullName), configFile.Length, configFile.Name);
					commandLen = Encoding.ASCII.GetBytes(strCmd, 0, strCmd.Length, buffer, 0);
					s.Send(buffer, commandLen, SocketFlags.None);
					err = ReceiveTFTPResult(s, configFile.Name, feedback);
				}
			
				if (err == null)
				{
					// Stops at the first file whose transfer reports an error. Later files and the
					// firmware are then skipped.
					foreach(FileInfo f in otherFiles)
					{
						strCmd = String.Format(TFTP_FILE_CMD, localIP, GetShortName(f.FullName), f.Length, f.Name);
						commandLen = Encoding.ASCII.GetBytes(strCmd, 0, strCmd.Length, buffer, 0);
						s.Send(buffer, commandLen, SocketFlags.None);
						err = ReceiveTFTPResult(s, f.Name, feedback);
						if (err != null)
						{
							break;
						}
					}
				}
				
				if (err == null)
				{
					strCmd = String.Format(TFTP_FIRMWARE_CMD, localIP, GetShortName(firmwareFile.FullName), firmwareFile.Length);
					commandLen = Encoding.ASCII.GetBytes(strCmd, 0, strCmd.Length, buffer, 0);
					s.Send(buffer, commandLen, SocketFlags.None);
					err = ReceiveTFTPResult(s, firmwareFile.Name, feedback);
				}
			}
			catch (Exception e)
			{
				feedback(e.Message);
				err = e.Message;
			}
			finally
			{
				// Closed before the srec step because that step waits for a restart and uses a new
				// connection.
				if (s != null)
				{
						try { s.Shutdown(SocketShutdown.Both); } catch (Exception) { }
						s.Close();
						s = null;
				}
				if (extraAddr != null)
				{
					extraAddr.Close();
				}
			}

			// The srec step runs only when every earlier transfer succeeded, and it starts with a
			// two-minute wait.
			if (err == null && srecFile != null)
			{
				err = ExecuteAfterRestart(addr, feedback, new SendNetStreamCommandsDelegate(SendSRecAfterRestart), srecFile);
			}

			// A final empty feedback string is sent whether or not an error occurred.
			feedback("");
			return err;
		}

		/// <summary>
		/// Runs inside ExecuteAfterRestart, which may call it again after a "busy" reply. When the
		/// socket was bound to extraAddr, that address's string form is used as the local IP;
		/// otherwise the connection's local endpoint is used.
		/// </summary>
		private static string SendSRecAfterRestart(Socket s, ExtraIPv4Address extraAddr, InvokedCall<string> feedback, object context)
		{
			byte[] buffer = new byte[MAX_TFTP_GET_RESPONSE_SIZE];
			FileInfo srecFile = (FileInfo)context;
			string localIP;
			
			if (extraAddr == null)
			{
				localIP = ((IPEndPoint)s.LocalEndPoint).Address.ToString();
			}
			else
			{
				localIP = extraAddr.ToString();
			}
			
			string strCmd = String.Format(TFTP_SREC_CMD, localIP, GetShortName(srecFile.FullName), srecFile.Length);
			int commandLen = Encoding.ASCII.GetBytes(strCmd, 0, strCmd.Length, buffer, 0);
			s.Send(buffer, commandLen, SocketFlags.None);
			return ReceiveTFTPResult(s, srecFile.Name, feedback);
		}


		public static void ResetDeviceAsync(IPAddress addr, string type, string macAddress, string configFolder,
											InvokedCall<string> feedback, InvokedCall<string> completed)
		{
			MethodInvoke invoker = new MethodInvoke(Commands.AsyncStaticMethodInvoke);
			InvokeHandler<string> invokerFeedback = new InvokeHandler<string>(feedback);
			InvokeHandler<string> invokerCompleted = new InvokeHandler<string>(completed);

			invoker.BeginInvoke(resetDeviceMI, new object[] { addr, type, macAddress,configFolder,
								new InvokedCall<string>(invokerFeedback.Call) },
			    new AsyncCallback(invokerCompleted.InvokeOnAsyncComplete), invoker);
		}

		/// <summary>
		/// Types starting with "TSNS" take the touchscreen path; every other type takes the
		/// serial/MAC path. A null type throws here, and the Async wrapper then delivers null.
		/// </summary>
		public static string ResetDevice(IPAddress addr, string type, string macAddress, string configFolder, InvokedCall<string> feedback)
		{
			string error;

			if(type.StartsWith(TOUCH_SCREEN_PREFIX))
			{
				error = ResetTouchScreen(addr, type, configFolder, feedback);
			}
			else
			{
				error = ResetDorteTiaDevice(addr, type, macAddress, configFolder, feedback);
			}
			
			return error;
		}

		/// <summary>
		/// Looks for configFolder\type\TSReset.exe; for example, "C:\cfg" and "TSNS03" give
		/// "C:\cfg\TSNS03\TSReset.exe". If the file is missing, it fails without connecting.
		/// Otherwise it transfers the file, then sends the launch command only when the transfer
		/// succeeded.
		/// </summary>
		private static string ResetTouchScreen(IPAddress addr, string type, string configFolder, InvokedCall<string> feedback)
		{
			string fileName = Path.Combine(Path.Combine(configFolder,type),RESET_TOUCHSCREEN_FILE_NAME);
			FileInfo f = new FileInfo(fileName);
			string err;
			
			if(!f.Exists)
			{
				err = "Could not find reset firmware file: " + fileName;
				feedback(err);
			}
			else
			{
				Socket s = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
				ExtraIPv4Address extraAddr = ExtraIPv4Address.AddCompatibleIPAddressIfRequired(addr);
				byte[] buffer = new byte[MAX_TFTP_GET_RESPONSE_SIZE];
				int commandLen;
				string strCmd;
				string localIP = "";
				
				try
				{
					s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
					s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, FIRMWARE_UPGRADE_RECEIVE_TIMEOUT_MS);
					if (extraAddr != null)
					{
					   s.Bind(new IPEndPoint(extraAddr, 0));
					}
					s.Connect(addr, FIRMWARE_PORT);
					localIP = ((IPEndPoint)s.LocalEndPoint).Address.ToString();

					//copy file to device
					strCmd = String.Format(TFTP_FILE_CMD, localIP, GetShortName(f.FullName), f.Length, f.Name);
					commandLen = Encoding.ASCII.GetBytes(strCmd, 0, strCmd.Length, buffer, 0);
					s.Send(buffer, commandLen, SocketFlags.None);
					
					err = ReceiveTFTPResult(s, f.Name, feedback);

					//invoke reset
					if(err == null)
					{
						feedback("Resetting serial number.");
						// No reply is read after the launch command; the socket is shut down right
						// after it is sent.
						s.Send(RUN_TOUCHSCREEN_RESET_STRING);
					}  
				}
				catch (Exception e)
				{
					feedback(e.Message);
					err = e.Message;
				}
				finally
				{
					if (s != null)
					{
							try { s.Shutdown(SocketShutdown.Both); } catch (Exception) { }
							s.Close();
							s = null;
					}
					if (extraAddr != null)
					{
						extraAddr.Close();
					}
				}
			}

			feedback("");
			return err;
		}

		/// <summary>
		/// Clears the MAC and serial, then rewrites the MAC, then sends restart and waits 30
		/// seconds. The rewrite, restart and wait happen only when the clear reply had
		/// factoryTestCode "0". If the clear fails, the device's reason or a generic message is
		/// returned at once.
		/// </summary>
		private static string ResetDorteTiaDevice(IPAddress addr, string type, string macAddress, string configFolder, InvokedCall<string> feedback)
		{
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			ExtraIPv4Address extraAddr = ExtraIPv4Address.AddCompatibleIPAddressIfRequired(addr);
			string error;
			
			try
			{
				byte[] buffer = new byte[MAX_SET_SERIAL_RESPONSE_SIZE];
				
				s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
				if (extraAddr != null)
				{
					s.Bind(new IPEndPoint(extraAddr, 0));
				}
				s.Connect(addr, FIRMWARE_PORT);
				// Send(byte[]) sends the whole array, including the trailing NUL.
				s.Send(CLEAR_MACSERIAL_STRING);
				
				Int32 received = s.Receive(buffer);
				SortedDictionary<string, string> report = ParseReport(buffer, 0, received);
				
				if (report.ContainsKey(COMMAND_RESULT_KEY) && report[COMMAND_RESULT_KEY].Equals("0"))
				{
					// Successfully removed the serial number.  Now set the mac address.
					int lenToSend = SET_MAC_ADDRESS_STRING.Length;
					
					// Colons are removed, so "00:11:22:33:44:55" is sent as "001122334455". A null
					// macAddress throws here, after the serial has already been cleared, and the
					// result is the generic failure message.
					macAddress = macAddress.Replace(":","");
					
					// Copy in the mac address command
					Array.Copy(SET_MAC_ADDRESS_STRING, buffer, lenToSend);

					// Then append the mac address
					lenToSend += Encoding.ASCII.GetBytes(macAddress, 0, macAddress.Length, buffer, lenToSend);
				
					// Then add the trailing zero
					buffer[lenToSend++] = 0;

					s.Send(buffer, lenToSend, SocketFlags.None);
				
					received = s.Receive(buffer);
					report = ParseReport(buffer, 0, received);
					if (report.ContainsKey(COMMAND_RESULT_KEY) && report[COMMAND_RESULT_KEY].Equals("0"))
					{
						error = null;
					}
					else if (report.ContainsKey(COMMAND_RESULT_MESSAGE_KEY))
					{
						error = report[COMMAND_RESULT_MESSAGE_KEY];
					}
					else
					{
						error = "Failed to restore MAC address after resetting serial number.";
						feedback(error);
					}
					
					// Restart is sent even when the MAC rewrite failed, so that error is returned
					// only after the 30-second wait.
					s.Send(RESTART_STRING);
					feedback("Waiting 30 seconds for device to restart...");
					// Reuses the discovery total as the wait, which matches the "30 seconds"
					// message only while that constant stays 30000.
					Thread.Sleep(DISCOVERY_RECEIVE_TIMEOUT_MS);
				}
				else if(report.ContainsKey(COMMAND_RESULT_MESSAGE_KEY))
				{
					error = report[COMMAND_RESULT_MESSAGE_KEY];
				}
				else
				{
					error = "Failed to reset serial number.";
					feedback(error);
				}
			}
			catch (Exception e)
			{
				feedback(e.Message);
				error = "Failed to reset serial number.";
			}
			finally
			{
				if (s != null)
				{
					try { s.Shutdown(SocketShutdown.Both); } catch (Exception) { }
					s.Close();
				}
				if (extraAddr != null)
				{
					extraAddr.Close();
				}
			}
			
			return error;
		}

		public static void SendFileAsync(IPAddress addr, FileInfo file, string targetName, InvokedCall<string> feedback, InvokedCall<string> completed)
		{
			MethodInvoke invoker = new MethodInvoke(Commands.AsyncStaticMethodInvoke);
			InvokeHandler<string> invokerFeedback = new InvokeHandler<string>(feedback);
			InvokeHandler<string> invokerCompleted = new InvokeHandler<string>(completed);

			invoker.BeginInvoke(sendFileMI, new object[] { addr, file, targetName,
													new InvokedCall<string>(invokerFeedback.Call) },
				new AsyncCallback(invokerCompleted.InvokeOnAsyncComplete), invoker);
		}

		/// <summary>
		/// Sends one file under the name targetName on the device. This is the same single
		/// request-and-wait step UpdateFirmware uses for each of its files.
		/// </summary>
		public static string SendFile(IPAddress addr, FileInfo file, string targetName, InvokedCall<string> feedback)
		{
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			ExtraIPv4Address extraAddr = ExtraIPv4Address.AddCompatibleIPAddressIfRequired(addr);
			byte[] buffer = new byte[MAX_TFTP_GET_RESPONSE_SIZE];
			int commandLen;
			string err;
			string strCmd;
			string localIP = "";

			try
			{
				s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
				s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, FIRMWARE_UPGRADE_RECEIVE_TIMEOUT_MS);
				if (extraAddr != null)
				{
					s.Bind(new IPEndPoint(extraAddr, 0));
				}
				s.Connect(addr, FIRMWARE_PORT);
				localIP = ((IPEndPoint)s.LocalEndPoint).Address.ToString();

				strCmd = String.Format(TFTP_FILE_CMD, localIP, GetShortName(file.FullName), file.Length, targetName);
				commandLen = Encoding.ASCII.GetBytes(strCmd, 0, strCmd.Length, buffer, 0);
				s.Send(buffer, commandLen, SocketFlags.None);
				
				err = ReceiveTFTPResult(s, targetName, feedback);
			}
			catch (Exception e)
			{
				feedback(e.Message);
				err = e.Message;
			}
			finally
			{
				if (s != null)
				{
					try { s.Shutdown(SocketShutdown.Both); } catch (Exception) { }
					s.Close();
					s = null;

				}
				if (extraAddr != null)
				{
					extraAddr.Close();
				}
			}
			
			feedback("");
			return err;
		}

		/// <summary>
		/// Characters outside ASCII become '?' when encoded.
		/// </summary>
		private static object SendCommand( IPAddress addr, string cmd, InvokedCall<string> feedback, bool expectingResponse )
		{
			return SendCommand(addr, Encoding.ASCII.GetBytes(cmd), feedback, expectingResponse);
		}

		/// <summary>
		/// The type of the result depends on expectingResponse. With true, it is a
		/// SortedDictionary, empty on failure. With false, it is null on success or an error
		/// string. Callers cast with "as", so QueryFactorySettings must pass true and the others
		/// false.
		/// </summary>
		private static object SendCommand( IPAddress addr, byte[] cmd, InvokedCall<string> feedback, bool expectingResponse )
		{
			object ret;
			ExtraIPv4Address extraAddr = ExtraIPv4Address.AddCompatibleIPAddressIfRequired(addr);
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			
			try
			{
				byte[] buffer = new byte[MAX_SET_SERIAL_RESPONSE_SIZE];
				
				s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
				s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, DORTETIA_MESSAGE_RESPONSE_TIMEOUT_MS);
				if (extraAddr != null)
				{
					s.Bind(new IPEndPoint(extraAddr, 0));
				}
				s.Connect(addr, FIRMWARE_PORT);
				s.Send(cmd);
				if (!expectingResponse)
				{
					ret = null;
				}
				else
				{
					int received = s.Receive(buffer);
					ret = ParseReport(buffer, 0, received);
				}
			}
			catch (Exception e)
			{
				feedback(e.Message);
				// The command is decoded back and its trailing NULs trimmed for the message, for
				// example "Failed to run #RESTART: " followed by the socket error text.
				ret = (expectingResponse) ? (object)new SortedDictionary<string, string>() : ("Failed to run " + Encoding.ASCII.GetString(cmd).TrimEnd('\0') + ": " + e.Message);
			}
			finally
			{
				if (extraAddr != null)
				{
					extraAddr.Close();
				}
				try
				{
					s.Shutdown(SocketShutdown.Both);
				}
				catch (Exception)
				{
				}
				s.Close();
			}
			
			return ret;
		}

		/// <summary>
		/// Receives until a report signals success or failure, or the peer closes. On a receive
		/// timeout, it sends a heartbeat and keeps waiting, so there is no overall time limit while
		/// the connection stays up. One receive can hold several NUL-separated reports, which are
		/// checked in order.
		/// </summary>
		private static string ReceiveTFTPResult(Socket s, string fileName, InvokedCall<string> feedback)
		{
			byte[] buffer = new byte[MAX_TFTP_GET_RESPONSE_SIZE];
			Int32 received, i;
			string err = null;
			bool finished = false;

			while (!finished)
			{
				try
				{
					received = s.Receive(buffer);
				}
				catch(SocketException socketEx)
				{
					if(socketEx.SocketErrorCode == SocketError.TimedOut)
					{
						s.Send(HEARTBEAT_STRING);
						s.Blocking=true;
						continue;
					}
					else
					{
						throw socketEx;
					}
				}

				// Zero bytes means the device closed the connection; this ends the wait with an
				// error for whichever file was being sent.
				if (received == 0)
				{
					err = "Failed to update firmware (remote connection closed)";
					break;
				}
			
				// Leaves i at the first NUL, or at received if the chunk has none.
				for (i = 0; i < received; ++i)
				{
					if (buffer[i] == '\0')
					{
						break;
					}
				}
				
				int offset, len;
				offset = 0;
				// Each pass parses bytes offset to i-1 as one report. For example, "ab\0cd\0" with
				// received=6 parses "ab", then "cd", then stops at offset 6. A chunk with no NUL
				// is parsed whole in one pass.
				while (offset < received && !finished)
				{
					len = i - offset;
					SortedDictionary<string, string> report = ParseReport(buffer, offset, len);
					// Each TFTPInfo message is forwarded as "name: message". The text is matched
					// case-sensitively for "failed", "busy" or "Cannot", and the message itself
					// becomes the error.
					if (report.ContainsKey(TFTP_GET_RESULT_MESSAGE_KEY))
					{
						feedback(fileName + ": " + report[TFTP_GET_RESULT_MESSAGE_KEY]);
						if (report[TFTP_GET_RESULT_MESSAGE_KEY].Contains("failed"))
						{
							err = report[TFTP_GET_RESULT_MESSAGE_KEY];
							finished = true;
						}
						else if (report[TFTP_GET_RESULT_MESSAGE_KEY].Contains("busy"))
						{
							err = report[TFTP_GET_RESULT_MESSAGE_KEY];
							finished = true;
						}
						else if (report[TFTP_GET_RESULT_MESSAGE_KEY].Contains("Cannot"))
						{
							err = report[TFTP_GET_RESULT_MESSAGE_KEY];
							finished = true;
						}
					}
					
					// Success requires TFTPResult "0" with no failure text in the same report. Any
					// other TFTPResult value keeps the loop waiting for later reports.
					if(!finished && report.ContainsKey(TFTP_GET_RESULT_KEY) && report[TFTP_GET_RESULT_KEY].Equals("0"))
					{
						err = null;
						finished = true;
					}
					
					offset = i + 1;
					i++;
					for (; !finished && i < received; i++)
					{
						if (buffer[i] == '\0')
						{
							break;
						}
					}
				}
			}
			
			return err;
		}
		
		/// <summary>
		/// Reads name="value" pairs after the marker and trims spaces from each name. For example,
		/// marker + ' TFTPResult="0" TFTPInfo="done"' gives TFTPResult "0" and TFTPInfo "done". The
		/// marker's own type attribute is skipped. A repeated name keeps its last value, and a
		/// value without a closing quote ends the parse. Text without the marker gives an empty
		/// dictionary.
		/// </summary>
		private static SortedDictionary<string, string> ParseReport(byte[] buffer, int offset, int len)
		{
			SortedDictionary<string, string> report = new SortedDictionary<string, string>();
			string str = Encoding.ASCII.GetString(buffer, offset, len);
			int pos = str.IndexOf("{{<report type=\"state\"");
			int pos2 = 0;
			
			if (pos > 0)
			{
				pos += "{{<report type=\"state\"".Length;
				pos2 = str.IndexOf("=", pos);
			}
			
			while (pos2 > 0)
			{
				string property = str.Substring(pos, (pos2 - pos)).Trim();
				pos2 = str.IndexOf("\"", pos2);
				if (pos2 > 0)
				{
					pos2++;
					pos = str.IndexOf("\"", pos2);
					if (pos <= 0)
					{
						pos2 = 0;
					}
					else
					{
						report[property] = str.Substring(pos2, (pos - pos2));
						pos++;
						pos2 = str.IndexOf("=", pos);
					}
				}
			}
			
			return report;
		}

		/// <summary>
		/// Waits two minutes and then reconnects until the device accepts the connection. Refused,
		/// reset and interrupted connections are retried with no limit. Timeouts count toward a
		/// limit of 10 only while the socket is being set up and connected. A "busy" reply is
		/// resent every 10 seconds, and any other result is returned.
		/// </summary>
		private static string ExecuteAfterRestart(IPAddress addr, InvokedCall<string> feedback, SendNetStreamCommandsDelegate execute, Object context)
		{
			ExtraIPv4Address extraAddr = ExtraIPv4Address.AddCompatibleIPAddressIfRequired(addr);
			Socket s = null;
			string err = null;
			int errCount = 0;
			
			// The fixed wait before the first connection attempt is 120000 ms.
			feedback("Waiting 2 minutes for device to restart...");
			Thread.Sleep(120000); //30 seconds is not long enough!!!
			
			while (true)
			{
				// Tells ExecuteAfterRestart's handler whether a timeout happened while binding or
				// connecting or during the command exchange. Only timeouts while binding or
				// connecting are limited.
				bool connecting = false;
				try
				{
					s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					
					s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
					s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, FIRMWARE_UPGRADE_RECEIVE_TIMEOUT_MS);
					s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, FIRMWARE_UPGRADE_RECEIVE_TIMEOUT_MS);
					
					connecting = true;
					
					if (extraAddr != null)
					{
						s.Bind(new IPEndPoint(extraAddr, 0));
					}
					s.Connect(addr, FIRMWARE_PORT);
					
					connecting = false;
					
					// Waits 10 s before every execute call, including the first, so after a "busy"
					// reply the step is resent on the same connection every 10 s.
					do
					{
						Thread.Sleep(DORTETIA_MESSAGE_RESPONSE_TIMEOUT_MS);

						err = execute(s, extraAddr, feedback, context);
					} while (err != null && err.Contains("busy"));
					
					// Once the command ran, its result is final: a failure other than "busy" is
					// returned, not resent.
					break;
				}
				catch(SocketException socketEx)
				{
					// errCount is never reset, so the 10-timeout limit spans the whole call. The
					// short-circuit means it only increments for connect-phase timeouts. Refused
					// or reset connections loop back at once, with no pause before the next
					// attempt.
					if (socketEx.SocketErrorCode == SocketError.Interrupted ||
					    socketEx.SocketErrorCode == SocketError.ConnectionReset ||
					    socketEx.SocketErrorCode == SocketError.ConnectionRefused ||
					    (socketEx.SocketErrorCode == SocketError.TimedOut &&
					     (!connecting || ++errCount <= 10)))
					{
						feedback("Still waiting for device to restart (" + socketEx.SocketErrorCode + ")");
					}
					else
					{
						feedback(socketEx.Message);
						err = socketEx.Message;
						break;
					}
				}
				catch (Exception e)
				{
					feedback(e.Message);
					err = e.Message;
					break;
				}
				finally
				{
					// Each attempt creates its own socket, which is closed here both on retry and
					// on the final break.
					if (s != null)
					{
						try { s.Shutdown(SocketShutdown.Both); } catch (Exception) { }
						s.Close();
					}
				}
			}
			
			// The extra address is released only once, after all attempts, because every reconnect
			// binds to it again.
			if (extraAddr != null)
			{
				extraAddr.Close();
			}
			return err;
		}

		/// <summary>
		/// Only the directory part is shortened, with the file name kept as is; for example,
		/// "C:\Program Files\fw\a.bin" can become a path like "C:\PROGRA~1\fw\a.bin". When the API
		/// returns 0, the long name is used unchanged.
		/// </summary>
		private static string GetShortName(string longName)
		{
			const int MAXPATH = 256;
			StringBuilder shortPath = new StringBuilder(MAXPATH);
			string path;
			
			if (GetShortPathName(Path.GetDirectoryName(longName), shortPath, MAXPATH) == 0)
			{
				path = longName;
			}
			else
			{
				path = Path.Combine(shortPath.ToString(), Path.GetFileName(longName));
			}
			
			return path;
		}
	}
}
