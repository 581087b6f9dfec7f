/*
 * Edits the network addressing of a server, and of a matching front panel when one is found, by
 * rewriting each device's XML configuration and sending it back. Connect runs discovery, and
 * GetConfigFile downloads each config over HTTP, falling back to the last copy in the temp folder
 * and then to a built-in default. It turns the network element into a String.Format template whose
 * numbered markers replace the parsed address parts, and InitialiseFields copies those parts into
 * the text boxes' Tag values. Update validates the entries, then UpdateConfig fills the template
 * from the Tags, writes it to the temp folder and sends it while a TFTP server is running.
 * SendFileComplete applies the server's settings over the Sophia TCP port and only then starts the
 * panel update, so the server always goes first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DorteTia;
using TFTP;

namespace SetIPTool
{
	public class Form1 : System.Windows.Forms.Form
	{
		private const string TARGET_CONFIG_FILE_NAME = "config_current.xml";
		private const string CONFIG_URL_FORMAT_STRING = "http://{0}/" + TARGET_CONFIG_FILE_NAME;
		private const string DEFAULT_CONFIG_FILE_CONTENTS =
			"<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\r\n" +
			"<ns_config timeStamp=\"1201195230191\">\r\n" +
			"<system projectName=\"New Project\" systemName=\"A/V Distribution\" " +
			"defaultIPPort=\"7000\" " +
			"adminIPAddr=\"0.0.0.0\" " +
			"adminSubnetMask=\"255.255.255.0\" " +
			"adminIPPort=\"5000\" " +
			"systemMulticastAddr=\"239.255.16.90\" " +
			"systemMulticastPort=\"5001\" " +
			"autoDiscoveryPort=\"8000\" " +
			"commandServerPort=\"15000\" " +
			"autoIPRange=\"192.168.123.150:192.168.123.199\" " +
			"debugMulticastPort=\"9000\" " +
			"debugMulticastAddr=\"239.255.16.21\" " +
			"streamMulticastAddrPool=\"239.255.17.1:239.255.48.255\" " +
			"streamMulticastPortPool=\"5002:15000\">\r\n" +
			"<device deviceType=\"TouchLinX\">\r\n" +
			"  <network driver=\"DM9CE1\" DHCP_EN=\"0\" staticIP_EN=\"1\" IP=\"10.15.1.100\" IPMask=\"255.0.0.0\" gatewayIP=\"0.0.0.0\" DNS=\"0.0.0.0\" />\r\n" +
			"<serviceList>\r\n" +
			"<service serviceName=\"default\" serviceNumber=\"1\" serviceType=\"root\" enabled=\"1\">\r\n" +
			"<rooms>\r\n" +
			"  <room roomName=\"default\" />\r\n" +
			"  </rooms>\r\n" +
			"<groups>\r\n" +
			"  <group groupName=\"ALL\" />\r\n" +
			"  </groups>\r\n" +
			"  <presets />\r\n" +
			"  <subscribers />\r\n" +
			"  </service>\r\n" +
			"<service serviceName=\"Room 1 TL UI\" serviceNumber=\"2\" serviceType=\"ui/flash\" enabled=\"1\">\r\n" +
			"  <output bkltLevel=\"100\" bkltTimeout=\"300\" sounds=\"100\" btnLedInact=\"high\" btnLed=\"high\" msgLed=\"1\" />\r\n" +
			"<rooms>\r\n" +
			"  <room roomName=\"Room 1\" />\r\n" +
			"  </rooms>\r\n" +
			"<groups>\r\n" +
			"  <group groupName=\"ALL\" />\r\n" +
			"  </groups>\r\n" +
			"  <presets />\r\n" +
			"  <subscribers />\r\n" +
			"<softbuttons>\r\n" +
			"  <button id=\"audio\" custom=\"false\" label=\"\" macro=\"\" />\r\n" +
			"  <button id=\"mute\" custom=\"false\" label=\"\" macro=\"\" />\r\n" +
			"  <button id=\"up\" custom=\"false\" label=\"\" macro=\"\" />\r\n" +
			"  <button id=\"down\" custom=\"false\" label=\"\" macro=\"\" />\r\n" +
			"  </softbuttons>\r\n" +
			"  </service>\r\n" +
			"<service serviceName=\"Room 1 Intercom TL\" serviceNumber=\"6\" serviceType=\"intercom\" enabled=\"0\">\r\n" +
			"<audio sourceType=\"ICNETWORK\">\r\n" +
			"  <intercom monMicGain=\"0\" icMinVol=\"30\" icMicGain=\"0\" icDefaultVol=\"45\" />\r\n" +
			"  </audio>\r\n" +
			"  <session audMonIndicator=\"0\" currentTimeOut=\"5\" defaultMic=\"0\" defaultSessionAudience=\"NS_IC_ALL\" extPTT=\"0\" handsFree=\"0\" micEnable=\"1\" rxEnable=\"1\" timeOut=\"20\" trEnable=\"1\" defaultEntryAudience=\"NS_IC_ALL\" />\r\n" +
			"  <privacy entryEnable=\"1\" defaultDND=\"0\" defaultPrivacy=\"0\" monitorEnable=\"0\" />\r\n" +
			"<rooms>\r\n" +
			"  <room roomName=\"Room 1\" />\r\n" +
			"  </rooms>\r\n" +
			"<groups>\r\n" +
			"  <group groupName=\"ALL\" />\r\n" +
			"  <group groupName=\"NS_IC_ALL\" />\r\n" +
			"  </groups>\r\n" +
			"  <presets />\r\n" +
			"  <subscribers />\r\n" +
			"  </service>\r\n" +
			"<service serviceNumber=\"5\" serviceName=\"default\" serviceType=\"ui/keypad\" enabled=\"1\">\r\n" +
			"  <model type=\"KL100\" />\r\n" +
			"  <output bkltLevel=\"100\" inactLevel=\"100\" bkltTimeout=\"300\" btnLed=\"on\" carrierFreq=\"0\" />\r\n" +
			"<buttons>\r\n" +
			"<button id=\"1\" name=\"Source 1\" type=\"radio\" group=\"sources\">\r\n" +
			"<actions>\r\n" +
			"  <action event=\"press\" target=\"undefined\" command=\"#SRC_SEL\" params=\"none\" ledState=\"1\" />\r\n" +
			"  </actions>\r\n" +
			"  </button>\r\n" +
			"<button id=\"2\" name=\"Source 2\" type=\"radio\" group=\"sources\">\r\n" +
			"<actions>\r\n" +
			"  <action event=\"press\" target=\"undefined\" command=\"#SRC_SEL\" params=\"none\" ledState=\"1\" />\r\n" +
			"  </actions>\r\n" +
			"  </button>\r\n" +
			"<button id=\"3\" name=\"Source 3\" type=\"radio\" group=\"sources\">\r\n" +
			"<actions>\r\n" +
			"  <action event=\"press\" target=\"undefined\" command=\"#SRC_SEL\" params=\"none\" ledState=\"1\" />\r\n" +
			"  </actions>\r\n" +
			"  </button>\r\n" +
			"<button id=\"4\" name=\"Source 4\" type=\"radio\" group=\"sources\">\r\n" +
			"<actions>\r\n" +
			"  <action event=\"press\" target=\"undefined\" command=\"#SRC_SEL\" params=\"none\" ledState=\"1\" />\r\n" +
			"  </actions>\r\n" +
			"  </button>\r\n" +
			"  </buttons>\r\n" +
			"<irCodes>\r\n" +
			"  <action event=\"0082007D\" target=\"thisplayer\" command=\"#USER 1\" />\r\n" +
			"  <action event=\"0082007E\" target=\"thisplayer\" command=\"#USER 2\" />\r\n" +
			"  <action event=\"0082007F\" target=\"thisplayer\" command=\"#USER 3\" />\r\n" +
			"  <action event=\"00820080\" target=\"thisplayer\" command=\"#USER 4\" />\r\n" +
			"  <action event=\"00820081\" target=\"thisplayer\" command=\"#USER 5\" />\r\n" +
			"  <action event=\"00820082\" target=\"thisplayer\" command=\"#USER 6\" />\r\n" +
			"  <action event=\"00820083\" target=\"thisplayer\" command=\"#USER 7\" />\r\n" +
			"  <action event=\"00820084\" target=\"thisplayer\" command=\"#USER 8\" />\r\n" +
			"  <action event=\"00820085\" target=\"thisplayer\" command=\"#USER 9\" />\r\n" +
			"  <action event=\"00820086\" target=\"thisplayer\" command=\"#USER 10\" />\r\n" +
			"  <action event=\"00820087\" target=\"thisplayer\" command=\"#USER 11\" />\r\n" +
			"  <action event=\"00820088\" target=\"thisplayer\" command=\"#USER 12\" />\r\n" +
			"  <action event=\"00820089\" target=\"thisplayer\" command=\"#USER 13\" />\r\n" +
			"  <action event=\"0082008A\" target=\"thisplayer\" command=\"#USER 14\" />\r\n" +
			"  <action event=\"0082008B\" target=\"thisplayer\" command=\"#USER 15\" />\r\n" +
			"  <action event=\"0082008C\" target=\"thisplayer\" command=\"#USER 16\" />\r\n" +
			"  <action event=\"0082008D\" target=\"thisplayer\" command=\"#USER 17\" />\r\n" +
			"  <action event=\"0082008E\" target=\"thisplayer\" command=\"#USER 18\" />\r\n" +
			"  <action event=\"0082008F\" target=\"thisplayer\" command=\"#USER 19\" />\r\n" +
			"  <action event=\"00820090\" target=\"thisplayer\" command=\"#USER 20\" />\r\n" +
			"  <action event=\"00820091\" target=\"thisplayer\" command=\"#SRC_SEL 1\" />\r\n" +
			"  <action event=\"00820092\" target=\"thisplayer\" command=\"#SRC_SEL 2\" />\r\n" +
			"  <action event=\"00820093\" target=\"thisplayer\" command=\"#SRC_SEL 3\" />\r\n" +
			"  <action event=\"00820094\" target=\"thisplayer\" command=\"#SRC_SEL 4\" />\r\n" +
			"  <action event=\"00820095\" target=\"thisplayer\" command=\"#SRC_SEL 5\" />\r\n" +
			"  <action event=\"00820096\" target=\"thisplayer\" command=\"#SRC_SEL 6\" />\r\n" +
			"  <action event=\"00820097\" target=\"thisplayer\" command=\"#SRC_SEL 7\" />\r\n" +
			"  <action event=\"00820098\" target=\"thisplayer\" command=\"#SRC_SEL 8\" />\r\n" +
			"  </irCodes>\r\n" +
			"<rooms>\r\n" +
			"  <room roomName=\"Room 1\" />\r\n" +
			"  </rooms>\r\n" +
			"<groups>\r\n" +
			"  <group groupName=\"ALL\" />\r\n" +
			"  </groups>\r\n" +
			"  <presets />\r\n" +
			"  <subscribers />\r\n" +
			"  </service>\r\n" +
			"  </serviceList>\r\n" +
			"  <OEM />\r\n" +
			"  </device>\r\n" +
			"  </system>\r\n" +
			"</ns_config>";
		/// <summary>
		/// Inserted into the system element when the config lacks the signature on the next line;
		/// only the signature's leading text is checked, so a config with any existing debug port
		/// value is left as it is.
		/// </summary>
		private const string DEBUG_ADDRESS_DATA = " debugMulticastPort=\"9000\" debugMulticastAddr=\"239.255.16.21\"";
		private const string DEBUG_ADDRESS_DATA_SIGNATURE = " debugMulticastPort=\"";
		/// <summary>
		/// Marks where an address attribute stood while ReplaceAddress removes duplicates; it is
		/// swapped for the numbered markers before String.Format ever sees the template.
		/// </summary>
		private const string REPLACEMENT_PLACEHOLDER = "{[REPLACEMENT_PLACEHOLDER]}";
		private const string SERVER_DOWNLOAD_PASS_MESSAGE = "PASS: Configuration downloaded to server successfully.";
		private const string SERVER_DOWNLOAD_FAIL_MESSAGE = "FAIL: Failed to download configuration to server.";
		private const string PANEL_DOWNLOAD_PASS_MESSAGE = "PASS: Configuration downloaded to front panel successfully.";
		private const string PANEL_DOWNLOAD_FAIL_MESSAGE = "FAIL: Failed to download configuration to front panel.";

		/// <summary>
		/// Requests end with CRLF, but UpdateSophiaConfig strips CR and LF from every reply before
		/// matching, so the ACK prefixes carry no line ending. The {0} in the DHCP and static forms
		/// is the adapter id taken from the GetRows record.
		/// </summary>
		private const string SOPHIA_GET_ADAPTERS = "[GetNetworkActiveAdapters 1 0]\r\n";
		private const string SOPHIA_ACK_GET_ADAPTERS_PREFIX = "[ACK GetNetworkActiveAdapters 1 \"";
		private const string SOPHIA_GET_ROWS = "[GetRows 1 1 1]\r\n";
		private const string SOPHIA_ACK_GET_ROWS = "[ACK GetRows 1 \"1\"]";
		private const string SOPHIA_ADAPTER_RECORD_PREFIX = "[Record 1 1 \"";
		private const string SOPHIA_SET_DHCP = "[ChangeNetworkDhcp {0} 1]\r\n";
		private const string SOPHIA_ACK_SET_DHCP_PREFIX = "[ACK ChangeNetworkDhcp {0} \"";
		private const string SOPHIA_SET_STATIC = "[ChangeNetworkStatic {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\" 1]\r\n";
		private const string SOPHIA_ACK_SET_STATIC_PREFIX = "[ACK ChangeNetworkStatic {0} \"";
		private const string SOPHIA_ERROR_RESPONSE_PREFIX = "[ERR ";
		/// <summary>
		/// Size of each Sophia receive, and also the chunk size GetConfigFile uses when reading the
		/// HTTP body and the temp file.
		/// </summary>
		private const int SOPHIA_MAX_RESPONSE_SIZE = 1024;
		private const ushort SOPHIA_PORT = 2921;
		private const int SOPHIA_RECEIVE_TIMEOUT = 2000;	// milliseconds
		
		private delegate void MessageDelegate(String message);
		/// <summary>
		/// One dialog spans both the server and the panel download; SendFileComplete nulls it only
		/// when the whole sequence ends.
		/// </summary>
		private UpdateProgress progressDialog_;
		private IPAddress currentServer_;
		private string currentServerName_;
		/// <summary>
		/// Both config arrays hold 19 strings: [0] the template, [1]-[4] IP parts, [5]-[8] mask,
		/// [9]-[12] gateway, [13]-[16] DNS, [17] the static flag and [18] the DHCP flag.
		/// </summary>
		private string[] serverConfig_;
		private IPAddress currentPanel_;
		private string[] panelConfig_;
		/// <summary>
		/// Created for each server update and stopped by SendFileComplete when the sequence ends,
		/// or by UpdateConfig on an exception; while it exists, its file requests go to
		/// TFTPFileOpenHandler.
		/// </summary>
		private TFTP.Server server_;
		/// <summary>
		/// Tells SendFileComplete whether the transfer that just finished was the server's (true)
		/// or the panel's (false).
		/// </summary>
		private bool downloadingServerConfig_;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem connectToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem disconnectToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.StatusStrip statusStrip1;
		private System.Windows.Forms.ToolStripStatusLabel statusBar;
		private System.Windows.Forms.Label PanelAddrLabel;
		private System.Windows.Forms.TextBox PanelIPAddr4;
		private System.Windows.Forms.Label Dot15;
		private System.Windows.Forms.TextBox PanelIPAddr3;
		private System.Windows.Forms.Label Dot14;
		private System.Windows.Forms.TextBox PanelIPAddr2;
		private System.Windows.Forms.Label Dot13;
		private System.Windows.Forms.TextBox PanelIPAddr1;
		private System.Windows.Forms.Label DNSServerLabel;
		private System.Windows.Forms.TextBox DNS4;
		private System.Windows.Forms.Label Dot12;
		private System.Windows.Forms.TextBox DNS3;
		private System.Windows.Forms.Label Dot11;
		private System.Windows.Forms.TextBox DNS2;
		private System.Windows.Forms.Label Dot10;
		private System.Windows.Forms.TextBox DNS1;
		private System.Windows.Forms.Label GatewayLabel;
		private System.Windows.Forms.TextBox Gateway4;
		private System.Windows.Forms.Label Dot9;
		private System.Windows.Forms.TextBox Gateway3;
		private System.Windows.Forms.Label Dot8;
		private System.Windows.Forms.TextBox Gateway2;
		private System.Windows.Forms.Label Dot7;
		private System.Windows.Forms.TextBox Gateway1;
		private System.Windows.Forms.Label NetMaskLabel;
		private System.Windows.Forms.TextBox NetMask4;
		private System.Windows.Forms.Label Dot6;
		private System.Windows.Forms.TextBox NetMask3;
		private System.Windows.Forms.Label Dot5;
		private System.Windows.Forms.TextBox NetMask2;
		private System.Windows.Forms.Label Dot4;
		private System.Windows.Forms.TextBox NetMask1;
		private System.Windows.Forms.Label ServerAddrLabel;
		private System.Windows.Forms.Button UpdateSettings;
		private System.Windows.Forms.TextBox IPAddr4;
		private System.Windows.Forms.Label Dot3;
		private System.Windows.Forms.TextBox IPAddr3;
		private System.Windows.Forms.Label Dot2;
		private System.Windows.Forms.TextBox IPAddr2;
		private System.Windows.Forms.Label Dot1;
		private System.Windows.Forms.TextBox IPAddr1;
		private System.Windows.Forms.RadioButton DHCPAddress;
		private System.Windows.Forms.RadioButton StaticAddress;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Disables the form while discovery runs. A cancelled dialog leaves the previous server,
		/// panel and configs in place, and InitialiseFields and EnableUI(true) then restore the
		/// fields for whichever state is current.
		/// </summary>
		private void Connect()
		{
			try
			{
				EnableUI(false);
				DiscoverProgress disc = new DiscoverProgress();
				if (disc.ShowDialog() == DialogResult.OK)
				{
					currentServer_ = disc.chosenServerAddr_;
					currentServerName_ = disc.chosenServerName_;
					currentPanel_ = disc.matchingPanelAddr_;
					// The panel config is fetched only when discovery found a matching panel.
					// Otherwise it is null, and the panel fields and checks are skipped.
					serverConfig_ = GetConfigFile(currentServer_);
					panelConfig_ = null;
					if (currentPanel_ != null)
					{
						panelConfig_ = GetConfigFile(currentPanel_);
					}
				}
				InitialiseFields();
				EnableUI(true);
			}
			catch (Exception ex)
			{
				ErrorMessageBox(ex.Message + "\n" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Returns the 19-entry array described at serverConfig_, or null if the step before the
		/// array is allocated throws; InitialiseFields treats null as all empty. Address parts that
		/// the config lacks become "0".
		/// </summary>
		private string[] GetConfigFile(System.Net.IPAddress addr)
		{
			string[] result = null;
			try
			{
				// Whatever this returns is closed in the finally block once the HTTP attempt ends,
				// whether or not it succeeded.
				ExtraIPv4Address extra = ExtraIPv4Address.AddCompatibleIPAddressIfRequired(addr);
				result = new string[19];
				for (int i = 0; i < 19; i++)
				{
					result[i] = "";
				}
				try
				{
					// Reads the whole HTTP body as UTF-8 in chunks of up to 1024 characters,
					// appending each to result[0]; a Read that returns 0 marks the end.
					string configUrlString = String.Format(CONFIG_URL_FORMAT_STRING, addr.ToString());
					System.Net.WebRequest request = System.Net.WebRequest.Create(configUrlString);
					System.Net.WebResponse response = request.GetResponse();
					Stream responseStream = response.GetResponseStream();
					Encoding enc = System.Text.Encoding.GetEncoding("utf-8");
					StreamReader responseReader = new StreamReader(responseStream, enc);
					char[] buffer = new char[SOPHIA_MAX_RESPONSE_SIZE];
					int bufferFilledByteCount = responseReader.Read(buffer, 0, buffer.Length);
					while (bufferFilledByteCount > 0)
					{
						result[0] += new string(buffer, 0, bufferFilledByteCount);
						bufferFilledByteCount = responseReader.Read(buffer, 0, buffer.Length);
					}
					responseReader.Close();
					response.Close();
				}
				catch (System.Net.WebException wex)
				{
					String wexMessage = wex.Message;
					// Only an HTTP status reply carries a response; timeouts and refused
					// connections leave it null, and then the error box is always shown.
					System.Net.HttpWebResponse httpResponse = (System.Net.HttpWebResponse)wex.Response;
					if (httpResponse != null)
					{
						wexMessage = httpResponse.StatusDescription;
						httpResponse.Close();
					}
					// If the device does not have a config file, it will return 204 or 404
					if (httpResponse == null ||
						(httpResponse.StatusCode != System.Net.HttpStatusCode.NoContent &&
						 httpResponse.StatusCode != System.Net.HttpStatusCode.NotFound))
					{
						ErrorMessageBox(wexMessage + "\n" + wex.StackTrace);
					}
					// Attempt to obtain the last downloaded configuration file
					try
					{
						// The fallback reads the config file from the temp folder by its target
						// name, where UpdateConfig last wrote it.
						FileStream file = File.OpenRead(Path.Combine(Path.GetTempPath(), TARGET_CONFIG_FILE_NAME));
						// result[0] is cleared first so that part of an HTTP body read before the
						// failure is not kept in front of the file's contents.
						byte[] buffer = new byte[SOPHIA_MAX_RESPONSE_SIZE];
						result[0] = "";
						while (file.CanRead)
						{
							int bytesRead = file.Read(buffer, 0, buffer.Length);
							if (bytesRead == 0)
							{	// End of stream
								break;
							}
							result[0] += Encoding.UTF8.GetString(buffer, 0, bytesRead);
						}
						file.Close();
					}
					catch (Exception)
					{
						// So, we do not have a usable configuration file
						result[0] = DEFAULT_CONFIG_FILE_CONTENTS;
					}
				}
				finally
				{
					if (extra != null)
					{
						extra.Close();
					}
				}

				// We now have a config file of some sort in result[0]
				// Now we are going to extract its contents
				if (result[0].Length > 0)
				{
					// Greedy .* makes this split at the last <network in the text: group 1 ends
					// with "<network", group 2 runs from there to the first '>' (the element's
					// attributes), and group 3 is the rest. Only group 2 is rewritten; with no
					// network element, result[0] stays the raw text and every address slot stays
					// empty.
					Regex regex = new Regex("^(.*<network)([^>]*>)(.*)$", RegexOptions.Singleline);
					Match match = regex.Match(result[0]);
					if (match.Success)
					{
						string start = match.Groups[1].ToString();
						string network = match.Groups[2].ToString();
						string end = match.Groups[3].ToString();
						
						// Ensure that there is an unchangable debug address in the config file
						if (!start.Contains(DEBUG_ADDRESS_DATA_SIGNATURE))
						{
							regex = new Regex("^(.*<system[^>]*)(>.*)$", RegexOptions.Singleline);
							match = regex.Match(start);
							if (match.Success)
							{
								start = match.Groups[1].ToString() + DEBUG_ADDRESS_DATA + match.Groups[2].ToString();
							}
						}

						// Each call moves one dotted address into four array slots and leaves
						// markers {n}..{n+3} in its place; the base indexes 0, 4, 8 and 12 line up
						// with the argument order of UpdateConfig's String.Format call.
						network = ReplaceAddress(network, result, "IP", 0);
						network = ReplaceAddress(network, result, "IPMask", 4);
						network = ReplaceAddress(network, result, "gatewayIP", 8);
						network = ReplaceAddress(network, result, "DNS", 12);
						// staticIP_EN becomes marker {16}. Only a value of exactly "1" counts as
						// static, and any other value, or a missing attribute, gives "0". A
						// missing attribute is added right after "<network", so the template
						// always carries the marker.
						regex = new Regex(" staticIP_EN=\"([^\"]*)\"", RegexOptions.Singleline);
						match = regex.Match(network);
						if (match.Success)
						{
							if (match.Groups[1].ToString().Equals("1"))
							{
								result[17] = "1";
							}
							else
							{
								result[17] = "0";
							}
							network = regex.Replace(network, " staticIP_EN=\"{16}\"");
						}
						else
						{
							result[17] = "0";
							network = " staticIP_EN=\"{16}\"" + network;
						}
						// When DHCP_EN exists, result[18] is set to the inverse of the static flag
						// rather than to its own value, and the attribute becomes marker {17};
						// when it is missing, the slot is "0" and the marker is added.
						regex = new Regex(" DHCP_EN=\"[^\"]*\"", RegexOptions.Singleline);
						match = regex.Match(network);
						if (match.Success)
						{
							if (result[17].Equals("0"))
							{
								result[18] = "1";
							}
							else
							{
								result[18] = "0";
							}
							network = regex.Replace(network, " DHCP_EN=\"{17}\"");
						}
						else
						{
							result[18] = "0";
							network = " DHCP_EN=\"{17}\"" + network;
						}
						// The rebuilt text is the template that UpdateConfig fills through
						// String.Format.
						result[0] = start + network + end;
					}
				}
			}
			catch (Exception ex)
			{
				// Any other failure is shown, and the array is returned as built so far, with the
				// slots that parsing had already filled.
				ErrorMessageBox(ex.Message + "\n" + ex.StackTrace);
			}
			return result;
		}

		private static string ReplaceAddress(string network, string[] configFileContents, string addressType, int baseIndex)
		{
			Regex regex = new Regex(" " + addressType + "=\"([0-9]*)\\.([0-9]*)\\.([0-9]*)\\.([0-9]*)\"", RegexOptions.Singleline);
			Match match = regex.Match(network);
			string replacement = " " + addressType + "=\"{" + baseIndex + "}.{" + (baseIndex + 1) + "}.{" + (baseIndex + 2) + "}.{" + (baseIndex + 3) + "}\"";
			bool replaced = false;
			if (match.Success)
			{
				for (int i = 1; i < 5; i++)
				{
					configFileContents[i + baseIndex] = match.Groups[i].ToString();
				}
				// Only the first well-formed occurrence is parsed and marked; any further copies
				// are handled by the next pattern.
				network = regex.Replace(network, REPLACEMENT_PLACEHOLDER, 1);
				replaced = true;
			}
			else
			{
				for (int i = baseIndex + 1; i < baseIndex + 5; i++)
				{
					configFileContents[i] = "0";
				}
			}
			regex = new Regex(" " + addressType + "=\"[^\"]*\"", RegexOptions.Singleline);
			match = regex.Match(network);
			if (match.Success)
			{	// Replace any remaining strange addresses
				// Any other copies of the attribute, such as a malformed value, are reduced to one
				// marker, unless the well-formed one already holds it, and the rest are deleted, so
				// the attribute appears exactly once.
				network = regex.Replace(network, replaced ? "" : REPLACEMENT_PLACEHOLDER, 1);
				network = regex.Replace(network, "");
				replaced = true;
			}

			// When the attribute was missing entirely, the markers go in front and so land right
			// after "<network", for example ' DNS="{12}.{13}.{14}.{15}" driver=...'.
			if (replaced)
			{
				network = network.Replace(REPLACEMENT_PLACEHOLDER, replacement);
			}
			else
			{
				network = replacement + network;
			}
			return network;
		}

		private void ErrorMessageBox(string text)
		{
			System.Windows.Forms.MessageBox.Show(text, "Unexpected error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			this.Refresh();
		}

		/// <summary>
		/// Discovery starts as soon as the form loads, so the window opens either with a server
		/// chosen or with every control disabled.
		/// </summary>
		private void Form1_Load(object sender, System.EventArgs e)
		{
			Connect();
		}

		/// <summary>
		/// In DHCP mode nothing is validated and the update starts at once. In static mode the
		/// checks run in order, each only if all before it passed, so the first failure decides the
		/// message shown. Addresses come from the Tags, and an unparsable one becomes 0.
		/// </summary>
		private void UpdateSettings_Click(object sender, System.EventArgs e)
		{
			bool settingsValid = true;
			if (!DHCPAddress.Checked)
			{
				uint ipAddr = UIntAddressFromAddressParts((string)IPAddr1.Tag, (string)IPAddr2.Tag, (string)IPAddr3.Tag, (string)IPAddr4.Tag);
				uint panelIPAddr = UIntAddressFromAddressParts((string)PanelIPAddr1.Tag, (string)PanelIPAddr2.Tag, (string)PanelIPAddr3.Tag, (string)PanelIPAddr4.Tag);
				uint netMask = UIntAddressFromAddressParts((string)NetMask1.Tag, (string)NetMask2.Tag, (string)NetMask3.Tag, (string)NetMask4.Tag);
				uint gateway = UIntAddressFromAddressParts((string)Gateway1.Tag, (string)Gateway2.Tag, (string)Gateway3.Tag, (string)Gateway4.Tag);
				uint dnsServer = UIntAddressFromAddressParts((string)DNS1.Tag, (string)DNS2.Tag, (string)DNS3.Tag, (string)DNS4.Tag);
				string messageTitle = null;
				string messageBody = null;
				
				uint reservedBits;
				if ((ipAddr & 0xff000000) == 0x0a000000)
				{
					reservedBits = 24;
				}
				else
				{
					reservedBits = 16;
				}

				// Check that the net mask only masks the last few bits
				uint bitPos = 0;
				bool maskSequenceDone = false;
				uint mask = netMask;
				while (bitPos < 32 && settingsValid)
				{
					if ((mask & 1) == 1)
					{
						if (!maskSequenceDone)
						{
							if (bitPos < 4 || bitPos > reservedBits)
							{
								settingsValid = false;
							}
							else
							{
								maskSequenceDone = true;
							}
						}
					}
					else
					{
						if (maskSequenceDone)
						{
							settingsValid = false;
						}
					}
					bitPos++;
					mask = mask >> 1;
				}
				// An all-zero mask has no set bit, and is invalid too.
				settingsValid = settingsValid && maskSequenceDone;
				if (!settingsValid)
				{
					messageTitle = "Invalid Netmask";
					if (reservedBits == 16)
					{
						messageBody = "The netmask must be in the range 255.255.0.0 through 255.255.255.240\nand all set bits in the mask must be contiguous.";
					}
					else
					{
						messageBody = "The netmask must be in the range 255.0.0.0 through 255.255.255.240\nand all set bits in the mask must be contiguous.";
					}
				}
				
				if (settingsValid)
				{
					settingsValid = AddressIsPrivate(ipAddr);
					if (!settingsValid)
					{
						messageTitle = "Non-Private Address";
						messageBody = "The server address must be in one of the private address ranges:\n10.0.0.1 through 10.255.255.254\n169.254.0.1 through 169.254.255.254\n172.16.0.1 through 172.31.255.254 or\n192.168.0.1 through 192.168.255.254.";
					}
				}

				// Test for address duplication, which visually could cause failure due to picking up reply from the wrong device
				if (settingsValid)
				{
					settingsValid = (ipAddr != gateway) && (ipAddr != dnsServer);
					if (!settingsValid)
					{
						messageTitle = "Invalid Server Address";
						messageBody = "The server address must differ from the gateway and DNS addresses.";
					}
				}

				if (settingsValid)
				{
					settingsValid = (ipAddr != (ipAddr | ~netMask)) && (ipAddr != (ipAddr & netMask));
					if (!settingsValid)
					{
						messageTitle = "Invalid Server Address";
						messageBody = "The server address cannot be the subnet prefix\nor the broadcast address for the subnet.";
					}
				}

				// A gateway of 0, which includes one whose parts cannot be parsed, means none and
				// skips these checks; otherwise it must be private, a host address, and share the
				// server's prefix.
				if (settingsValid && gateway != 0)
				{
					settingsValid = AddressIsPrivate(gateway);
					if (!settingsValid)
					{
						messageTitle = "Non-Private Address";
						messageBody = "The gateway address must be in one of the private address ranges:\n10.0.0.1 through 10.255.255.254\n169.254.0.1 through 169.254.255.254\n172.16.0.1 through 172.31.255.254 or\n192.168.0.1 through 192.168.255.254.";
					}
					else
					{
						settingsValid = gateway != (gateway | ~netMask) && gateway != (gateway & netMask);
						if (!settingsValid)
						{
							messageTitle = "Invalid Gateway Address";
							messageBody = "The gateway address cannot be the subnet prefix\nor the broadcast address for the subnet.";
						}
					}
					if (settingsValid)
					{
						settingsValid = (ipAddr & netMask) == (gateway & netMask);
						if (!settingsValid)
						{
							messageTitle = "Invalid Server Address";
							messageBody = "The server address must be on the same subnet as the gateway address.";
						}
					}
				}

				// Without a gateway, the DNS server must share the server's subnet. The second
				// test rejects a prefix or broadcast address only when the DNS server is on that
				// same subnet; one on another subnet passes as it is.
				if (settingsValid && dnsServer != 0)
				{
					settingsValid = gateway != 0 || (ipAddr & netMask) == (dnsServer & netMask);
					if (!settingsValid)
					{
						messageTitle = "Inaccessible DNS Server Address";
						messageBody = "The DNS server address is not on the same subnet as the server\nand no gateway is configured, so it will be inaccessible.";
					}
					else
					{
						settingsValid = dnsServer != (dnsServer | ~netMask) && dnsServer != (dnsServer & netMask) || (ipAddr & netMask) != (dnsServer & netMask);
						if (!settingsValid)
						{
							messageTitle = "Invalid DNS Server Address";
							messageBody = "The DNS server address cannot be the subnet prefix\nor the broadcast address for the subnet.";
						}
					}
				}

				// Panel checks run only when discovery found a panel: its address must be private,
				// differ from the server, gateway and DNS addresses, be a host address, and sit on
				// the server's subnet.
				if (settingsValid && currentPanel_ != null)
				{
					settingsValid = AddressIsPrivate(panelIPAddr);
					if (!settingsValid)
					{
						messageTitle = "Non-Private Address";
						messageBody = "The panel address must be in one of the private address ranges:\n10.0.0.1 through 10.255.255.254\n169.254.0.1 through 169.254.255.254\n172.16.0.1 through 172.31.255.254 or\n192.168.0.1 through 192.168.255.254.";
					}
					if (settingsValid)
					{
						settingsValid = (panelIPAddr != ipAddr) && (panelIPAddr != gateway) && (panelIPAddr != dnsServer);
						if (!settingsValid)
						{
							messageTitle = "Invalid Panel Address";
							messageBody = "The panel address must differ from the server, gateway and DNS addresses.";
						}
					}
					if (settingsValid)
					{
						settingsValid = panelIPAddr != (panelIPAddr | ~netMask) && panelIPAddr != (panelIPAddr & netMask);
						if (!settingsValid)
						{
							messageTitle = "Invalid Panel Address";
							messageBody = "The panel address cannot be the subnet prefix\nor the broadcast address for the subnet.";
						}
					}
					if (settingsValid)
					{
						settingsValid = (ipAddr & netMask) == (panelIPAddr & netMask);
						if (!settingsValid)
						{
							messageTitle = "Invalid Panel Address";
							messageBody = "The panel address must be on the same subnet as the server address.";
						}
					}
				}

				if (!settingsValid)
				{
					MessageBox.Show(messageBody, messageTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}

			// Only the server update starts here; SendFileComplete starts the panel's after the
			// server's has succeeded.
			if (settingsValid)
			{
				UpdateConfig(currentServer_, true);
			}
		}

		private void connectToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			Connect();
		}

		/// <summary>
		/// Clearing currentServer_ makes EnableUI turn every control off, and InitialiseFields,
		/// given null configs, empties all Tags and shows "Server: None". ProgressDialogFormClosed
		/// also calls this with null arguments.
		/// </summary>
		private void disconnectToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				currentServer_ = null;
				currentServerName_ = null;
				serverConfig_ = null;
				currentPanel_ = null;
				panelConfig_  = null;
				InitialiseFields();
				EnableUI(false);
				this.Refresh();
			}
			catch (Exception ex)
			{
				ErrorMessageBox(ex.Message + "\n" + ex.StackTrace);
			}
		}

		private void exitToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void aboutToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			(new About()).ShowDialog();
		}

		/// <summary>
		/// Builds one device's config from its template and the current Tags. The device's own four
		/// address parts fill {0}-{3}, while mask, gateway, DNS and both mode flags are shared, so
		/// the panel receives the server's mask, gateway and DNS. The file goes to SendFileAsync,
		/// with SendFileProgress and SendFileComplete as its callbacks.
		/// </summary>
		private void UpdateConfig(IPAddress addr, bool isServer)
		{
			try
			{
				string[] addrParts = new string[4];
				string configFileTemplate;
				if (isServer)
				{
					addrParts[0] = (string)IPAddr1.Tag;
					addrParts[1] = (string)IPAddr2.Tag;
					addrParts[2] = (string)IPAddr3.Tag;
					addrParts[3] = (string)IPAddr4.Tag;
					configFileTemplate = serverConfig_[0];
				}
				else
				{
					addrParts[0] = (string)PanelIPAddr1.Tag;
					addrParts[1] = (string)PanelIPAddr2.Tag;
					addrParts[2] = (string)PanelIPAddr3.Tag;
					addrParts[3] = (string)PanelIPAddr4.Tag;
					configFileTemplate = panelConfig_[0];
				}
				string configFileContents = String.Format(configFileTemplate,
					addrParts[0],
					addrParts[1],
					addrParts[2],
					addrParts[3],
					NetMask1.Tag,
					NetMask2.Tag,
					NetMask3.Tag,
					NetMask4.Tag,
					Gateway1.Tag,
					Gateway2.Tag,
					Gateway3.Tag,
					Gateway4.Tag,
					DNS1.Tag,
					DNS2.Tag,
					DNS3.Tag,
					DNS4.Tag,
					StaticAddress.Checked ? "1" : "0",
					DHCPAddress.Checked ? "1" : "0");
				// Server and panel configs share this one path, so each write replaces the
				// previous file, and GetConfigFile's fallback later reads whichever device was
				// written last.
				string target = Path.Combine(Path.GetTempPath(), TARGET_CONFIG_FILE_NAME);
				StreamWriter file = new StreamWriter(target, false);
				file.Write(configFileContents);
				file.Close();
				FileInfo info = new FileInfo(target);
				info.Attributes |= FileAttributes.Temporary;
				// Set before the transfer starts so that SendFileComplete can tell which device
				// finished.
				downloadingServerConfig_ = isServer;
				// Only the server branch creates the progress dialog and the TFTP server; the
				// panel update runs inside the sequence the server update began and reuses both.
				if (isServer)
				{
					progressDialog_ = new UpdateProgress();
					EnableUI(false);
					server_ = new TFTP.Server();
					server_.GetFileHandler = new TFTP.Server.GetFileDelegate(TFTPFileOpenHandler);
					server_.MessageHandler = new TFTP.Server.MessageDelegate(TFTPMessage);
					server_.Start();
					progressDialog_.Show();
					SendFileProgress("Updating server configuration");
				}
				else
				{
					SendFileProgress("Updating front panel configuration");
				}
				DorteTia.Commands.SendFileAsync(addr, info, TARGET_CONFIG_FILE_NAME, 
					new DorteTia.Commands.InvokedCall<string>(SendFileProgress), new DorteTia.Commands.InvokedCall<string>(SendFileComplete));
			}
			catch (Exception ex)
			{
				ErrorMessageBox(ex.Message + "\n" + ex.StackTrace);
				// An exception here stops any TFTP server just created, so none is left running
				// without a transfer.
				if (server_ != null)
				{
					server_.Stop();
					server_ = null;
				}
			}
		}

		/// <summary>
		/// Runs a short request-reply exchange over TCP port 2921. It reads and discards the first
		/// message the device sends, asks for the active adapter count, fetches the first adapter
		/// row for its id, then sends the DHCP or static change for that id. Each Receive waits at
		/// most 2 seconds. Returns null on success, or the error text, which is also posted to the
		/// progress dialog.
		/// </summary>
		private string UpdateSophiaConfig(IPAddress addr, bool useDHCP, string ipAddr, string netMask, string gateway, string dnsServer)
		{
			ExtraIPv4Address extra = ExtraIPv4Address.AddCompatibleIPAddressIfRequired(addr);
			System.Net.Sockets.Socket sophia = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			string errorMessage = null;
			SendFileProgress("Updating server settings via Sophia");
			try
			{
				byte[] receiveBuffer = new byte[SOPHIA_MAX_RESPONSE_SIZE];
				// Linger on with a zero timeout makes Close drop the connection at once instead of
				// waiting for unsent data.
				LingerOption lingerOptions = new LingerOption(true, 0);
				sophia.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);
				sophia.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, SOPHIA_RECEIVE_TIMEOUT);
				sophia.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOptions);
				sophia.Connect(addr, SOPHIA_PORT);
				sophia.Receive(receiveBuffer);
				byte[] sendData = Encoding.ASCII.GetBytes(SOPHIA_GET_ADAPTERS);
				sophia.Send(sendData);
				int chars = sophia.Receive(receiveBuffer);
				string response = Encoding.ASCII.GetString(receiveBuffer, 0, chars).Replace("\r", "").Replace("\n", "");
				int ifCount = 0;
				string deviceId = null;
				if (response.StartsWith(SOPHIA_ACK_GET_ADAPTERS_PREFIX))
				{
					// The count is the text between the prefix and the next quote, so [ACK
					// GetNetworkActiveAdapters 1 "2"] gives 2; a count of 0, or one that does not
					// parse, ends the exchange with deviceId null.
					response = response.Substring(SOPHIA_ACK_GET_ADAPTERS_PREFIX.Length, response.IndexOf('\"', SOPHIA_ACK_GET_ADAPTERS_PREFIX.Length) - SOPHIA_ACK_GET_ADAPTERS_PREFIX.Length);
					if (Int32.TryParse(response, out ifCount) && ifCount > 0)
					{
						sendData = Encoding.ASCII.GetBytes(SOPHIA_GET_ROWS);
						sophia.Send(sendData);
						chars = sophia.Receive(receiveBuffer);
						response = Encoding.ASCII.GetString(receiveBuffer, 0, chars).Replace("\r", "").Replace("\n", "");
						if (response.StartsWith(SOPHIA_ACK_GET_ROWS))
						{
							int recordPos = response.IndexOf(SOPHIA_ADAPTER_RECORD_PREFIX);
							if (recordPos < 0)
							{	// The server appears to be sending two responses per request
								// We need to wait to see the data we are actually waiting for
								chars = sophia.Receive(receiveBuffer);
								response = Encoding.ASCII.GetString(receiveBuffer, 0, chars).Replace("\r", "").Replace("\n", "");
								recordPos = response.IndexOf(SOPHIA_ADAPTER_RECORD_PREFIX);
							}
							if (recordPos >= 0)
							{
								// The adapter id is the text after [Record 1 1 " up to the next
								// quote; it goes into the change command and into the ACK prefix
								// expected for it.
								deviceId = response.Substring(recordPos + SOPHIA_ADAPTER_RECORD_PREFIX.Length);
								deviceId = deviceId.Substring(0, deviceId.IndexOf('\"'));
							}
						}
					}
				}
				// When any earlier step did not match, the error text carries the last reply
				// received.
				if (deviceId == null)
				{
					errorMessage = "Problem updating server settings via Sophia: " + response;
				}
				else
				{
					string decoratedSendData;
					if (useDHCP)
					{
						// The ACK holds a quoted status right after the prefix, and '0' as its
						// first character means success; anything else is reported with the quoted
						// text. A SocketException while waiting, such as the 2-second timeout, is
						// swallowed and leaves errorMessage null, so the change counts as
						// successful.
						decoratedSendData = String.Format(SOPHIA_SET_DHCP, deviceId);
						sendData = Encoding.ASCII.GetBytes(decoratedSendData);
						sophia.Send(sendData);
						try
						{
							chars = sophia.Receive(receiveBuffer);
							response = Encoding.ASCII.GetString(receiveBuffer, 0, chars).Replace("\r", "").Replace("\n", "");
							decoratedSendData = String.Format(SOPHIA_ACK_SET_DHCP_PREFIX, deviceId);
							if (response.StartsWith(decoratedSendData))
							{
								if (response[decoratedSendData.Length] != '0')
								{
									errorMessage = "Failed to switch server to DHCP via Sophia, error: " + response.Substring(decoratedSendData.Length, response.IndexOf('\"', decoratedSendData.Length) - decoratedSendData.Length);
								}
							}
							else
							{
								errorMessage = "Failed to switch server to DHCP via Sophia: " + response;
							}
						}
						catch (System.Net.Sockets.SocketException)
						{
						}
					}
					else
					{
						decoratedSendData = String.Format(SOPHIA_SET_STATIC, deviceId, ipAddr, netMask, gateway, dnsServer);
						sendData = Encoding.ASCII.GetBytes(decoratedSendData);
						sophia.Send(sendData);
						try
						{
							chars = sophia.Receive(receiveBuffer);
							response = Encoding.ASCII.GetString(receiveBuffer, 0, chars).Replace("\r", "").Replace("\n", "");
							decoratedSendData = String.Format(SOPHIA_ACK_SET_STATIC_PREFIX, deviceId);
							if (response.StartsWith(decoratedSendData))
							{
								if (response[decoratedSendData.Length] != '0')
								{
									errorMessage = "Failed to switch server to static address via Sophia, error: " + response.Substring(decoratedSendData.Length, response.IndexOf('\"', decoratedSendData.Length) - decoratedSendData.Length);
								}
							}
							else
							{
								errorMessage = "Failed to switch server to static address via Sophia: " + response;
							}
						}
						catch (System.Net.Sockets.SocketException)
						{
						}
					}
				}
			}
			catch (Exception ex)
			{
				errorMessage = "Problem while contacting the server: " + ex.Message + "\n" + ex.StackTrace;
			}
			finally
			{
				if (sophia != null)
				{
					try
					{
						sophia.Shutdown(SocketShutdown.Both);
					}
					catch (Exception)
					{
							// We'll get some errors from time to time because the sender is not ready to shut down
					}
					sophia.Close();
				}
				if (extra != null)
				{
					extra.Close();
				}
			}
			if (errorMessage == null)
			{
				SendFileProgress("Successfully updated server settings via Sophia");
			}
			else
			{
				SendFileProgress(errorMessage);
			}
			return errorMessage;
		}

		/// <summary>
		/// Opens the file a TFTP request names, in octet mode only, and only when the name resolves
		/// inside the temp folder; anything else gets null. The trailing separator makes the prefix
		/// test exact: with base C:\Temp\, ..\x resolves to C:\x and ..\TempOther\x to
		/// C:\TempOther\x, and both fail, while config_current.xml opens.
		/// </summary>
		Stream TFTPFileOpenHandler(string filename, string mode)
		{
			if (mode == "octet")
			{
				string baseFolder = Path.GetFullPath(Path.GetTempPath());
				if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					baseFolder += Path.DirectorySeparatorChar;
				}
				string fullPath = Path.GetFullPath(Path.Combine(baseFolder, filename));
				if (!fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
				{
					return null;
				}
				return File.OpenRead(fullPath);
			}
			return null;
		}

		/// <summary>
		/// Called by the TFTP server; when the call arrives off the form's thread, Invoke runs
		/// SendFileProgress on that thread. Any failure, such as a form that is already closed, is
		/// ignored.
		/// </summary>
		private void TFTPMessage(string message)
		{
			try
			{
				MessageDelegate displayMessage = new MessageDelegate(SendFileProgress);
				if (this.InvokeRequired)
				{
					this.Invoke( displayMessage, new object[] {message} );
				}
				else
				{
					displayMessage(message);
				}
			}
			catch (Exception)
			{
			}
		}
		
		/// <summary>
		/// All progress reports come through here; with no dialog open, the message is dropped and
		/// only the form is repainted.
		/// </summary>
		private void SendFileProgress(string message)
		{
			try
			{
				if (progressDialog_ != null)
				{
					progressDialog_.AddMessage(message);
				}
				this.Refresh();
			}
			catch (Exception ex)
			{
				ErrorMessageBox(ex.Message + "\n" + ex.StackTrace);
			}
		}

		/// <summary>
		/// A null result means the file transfer succeeded. After the server's file, the Sophia
		/// settings change runs next, and its result replaces the transfer's, so a Sophia failure
		/// is reported as a failed server download.
		/// </summary>
		private void SendFileComplete(string result)
		{
			try
			{
				if (result == null && downloadingServerConfig_)
				{	// It is successful, but we need to do things with Sophia...
					string ipAddr = IPAddr1.Tag + "." + IPAddr2.Tag + "." + IPAddr3.Tag + "." + IPAddr4.Tag;
					string netMask = NetMask1.Tag + "." + NetMask2.Tag + "." + NetMask3.Tag + "." + NetMask4.Tag;
					string gateway = Gateway1.Tag + "." + Gateway2.Tag + "." + Gateway3.Tag + "." + Gateway4.Tag;
					string dnsServer = DNS1.Tag + "." + DNS2.Tag + "." + DNS3.Tag + "." + DNS4.Tag;
					result = UpdateSophiaConfig(currentServer_, DHCPAddress.Checked, ipAddr, netMask, gateway, dnsServer);
				}
				bool progressComplete;
				if (result == null)
				{
					if (downloadingServerConfig_)
					{
						SendFileProgress(SERVER_DOWNLOAD_PASS_MESSAGE);
					}
					else
					{
						SendFileProgress(PANEL_DOWNLOAD_PASS_MESSAGE);
					}
					SendFileProgress("Now requesting the device to reboot. This may take a few minutes.  If the device does not reboot in the next five minutes, please manually switch it off and on to ensure that the configuration updates are taken into use.");
					SendFileProgress("");
					if (!downloadingServerConfig_)
					{
						DorteTia.Commands.Restart(currentPanel_, 
							new DorteTia.Commands.InvokedCall<string>(SendFileProgress));
					}
					// True when the sequence is over: server done with no panel (true ^ false), or
					// panel done (false ^ true). Server done with a panel found gives false, which
					// starts the panel update and keeps the dialog and the TFTP server open for
					// it.
					progressComplete = downloadingServerConfig_ ^ (currentPanel_ != null);
					if (progressComplete)
					{
						// After a successful run, closing the dialog disconnects, since the device
						// may now answer at another address.
						progressDialog_.FormClosed += new FormClosedEventHandler(ProgressDialogFormClosed);
					}
					else
					{
						UpdateConfig(currentPanel_, false);
					}
				}
				else
				{
					if (downloadingServerConfig_)
					{
						SendFileProgress(SERVER_DOWNLOAD_FAIL_MESSAGE);
					}
					else
					{
						SendFileProgress(PANEL_DOWNLOAD_FAIL_MESSAGE);
					}
					// On failure the form is re-enabled and the sequence ends, so after a failed
					// server step the panel is never attempted.
					EnableUI(true);
					progressComplete = true;
				}
				if (progressComplete)
				{
					// Ends the sequence: the dialog is marked complete and dropped, and any TFTP
					// server is stopped.
					progressDialog_.Completed();
					progressDialog_ = null;
					if (server_ != null)
					{
						server_.Stop();
						server_ = null;
					}
				}
			}
			catch (Exception ex)
			{
				ErrorMessageBox(ex.Message + "\n" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Reuses the Disconnect handler to clear all device state before telling the user to
		/// reconnect.
		/// </summary>
		private void ProgressDialogFormClosed(object sender, FormClosedEventArgs e)
		{
			disconnectToolStripMenuItem_Click(null, null);
			MessageBox.Show("The device address may have changed. Please reconnect if you want\nto make further modifications to the configuration for this device.", 
				            "Disconnected from device", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		/// <summary>
		/// Each radio handler sets the other button to the opposite state; WinForms raises
		/// CheckedChanged only when the value actually changes, so the pair settles after one
		/// bounce. The boxes are then blanked or restored, and which controls are enabled is worked
		/// out again.
		/// </summary>
		private void DHCPAddress_CheckedChanged(object sender, System.EventArgs e)
		{
			try
			{
				StaticAddress.Checked = !DHCPAddress.Checked;
				HideOrShowAddresses();
				EnableUI(true);
			}
			catch (Exception ex)
			{
				ErrorMessageBox(ex.Message + "\n" + ex.StackTrace);
			}
		}

		private void StaticAddress_CheckedChanged(object sender, System.EventArgs e)
		{
			try
			{
				DHCPAddress.Checked = !StaticAddress.Checked;
				HideOrShowAddresses();
				EnableUI(true);
			}
			catch (Exception ex)
			{
				ErrorMessageBox(ex.Message + "\n" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Blanking clears only Text: IPAddr_TextChanged stores a Tag only for non-empty text, so
		/// the last values survive in the Tags and return when static mode is chosen again. In DHCP
		/// mode those Tags are still what UpdateConfig writes into the template.
		/// </summary>
		private void HideOrShowAddresses()
		{
			if (DHCPAddress.Checked)
			{
				IPAddr1.Text = "";
				IPAddr2.Text = "";
				IPAddr3.Text = "";
				IPAddr4.Text = "";
				PanelIPAddr1.Text = "";
				PanelIPAddr2.Text = "";
				PanelIPAddr3.Text = "";
				PanelIPAddr4.Text = "";
				NetMask1.Text = "";
				NetMask2.Text = "";
				NetMask3.Text = "";
				NetMask4.Text = "";
				Gateway1.Text = "";
				Gateway2.Text = "";
				Gateway3.Text = "";
				Gateway4.Text = "";
				DNS1.Text = "";
				DNS2.Text = "";
				DNS3.Text = "";
				DNS4.Text = "";
			}
			else
			{
				IPAddr1.Text = (string)IPAddr1.Tag;
				IPAddr2.Text = (string)IPAddr2.Tag;
				IPAddr3.Text = (string)IPAddr3.Tag;
				IPAddr4.Text = (string)IPAddr4.Tag;
				PanelIPAddr1.Text = (string)PanelIPAddr1.Tag;
				PanelIPAddr2.Text = (string)PanelIPAddr2.Tag;
				PanelIPAddr3.Text = (string)PanelIPAddr3.Tag;
				PanelIPAddr4.Text = (string)PanelIPAddr4.Tag;
				NetMask1.Text = (string)NetMask1.Tag;
				NetMask2.Text = (string)NetMask2.Tag;
				NetMask3.Text = (string)NetMask3.Tag;
				NetMask4.Text = (string)NetMask4.Tag;
				Gateway1.Text = (string)Gateway1.Tag;
				Gateway2.Text = (string)Gateway2.Tag;
				Gateway3.Text = (string)Gateway3.Tag;
				Gateway4.Text = (string)Gateway4.Tag;
				DNS1.Text = (string)DNS1.Tag;
				DNS2.Text = (string)DNS2.Tag;
				DNS3.Text = (string)DNS3.Tag;
				DNS4.Text = (string)DNS4.Tag;
			}
			this.Refresh();
		}

		/// <summary>
		/// The enable argument can only narrow: with no server, everything is off whatever is
		/// passed. Address boxes also need static mode, and panel boxes also need a panel. Update
		/// needs DHCP mode or every relevant box filled, with panel boxes counting only when a
		/// panel config was read.
		/// </summary>
		private void EnableUI(bool enable)
		{	// If we don't have a server, turn off all the controls
			enable = enable && currentServer_ != null;
			
			DHCPAddress.Enabled = enable;
			StaticAddress.Enabled = enable;

			ServerAddrLabel.Enabled = enable;
			IPAddr1.Enabled = enable && this.StaticAddress.Checked;
			Dot1.Enabled = enable && this.StaticAddress.Checked;
			IPAddr2.Enabled = enable && this.StaticAddress.Checked;
			Dot2.Enabled = enable && this.StaticAddress.Checked;
			IPAddr3.Enabled = enable && this.StaticAddress.Checked;
			Dot3.Enabled = enable && this.StaticAddress.Checked;
			IPAddr4.Enabled = enable && this.StaticAddress.Checked;

			// But if we don't have a panel, turn off the panel address controls
			bool panelEnable = enable && currentPanel_ != null;
			PanelAddrLabel.Enabled = panelEnable;
			PanelIPAddr1.Enabled = panelEnable && this.StaticAddress.Checked;
			Dot13.Enabled = panelEnable && this.StaticAddress.Checked;
			PanelIPAddr2.Enabled = panelEnable && this.StaticAddress.Checked;
			Dot14.Enabled = panelEnable && this.StaticAddress.Checked;
			PanelIPAddr3.Enabled = panelEnable && this.StaticAddress.Checked;
			Dot15.Enabled = panelEnable && this.StaticAddress.Checked;
			PanelIPAddr4.Enabled = panelEnable && this.StaticAddress.Checked;

			NetMaskLabel.Enabled = enable;
			NetMask1.Enabled = enable && this.StaticAddress.Checked;
			Dot4.Enabled = enable && this.StaticAddress.Checked;
			NetMask2.Enabled = enable && this.StaticAddress.Checked;
			Dot5.Enabled = enable && this.StaticAddress.Checked;
			NetMask3.Enabled = enable && this.StaticAddress.Checked;
			Dot6.Enabled = enable && this.StaticAddress.Checked;
			NetMask4.Enabled = enable && this.StaticAddress.Checked;

			GatewayLabel.Enabled = enable;
			Gateway1.Enabled = enable && this.StaticAddress.Checked;
			Dot7.Enabled = enable && this.StaticAddress.Checked;
			Gateway2.Enabled = enable && this.StaticAddress.Checked;
			Dot8.Enabled = enable && this.StaticAddress.Checked;
			Gateway3.Enabled = enable && this.StaticAddress.Checked;
			Dot9.Enabled = enable && this.StaticAddress.Checked;
			Gateway4.Enabled = enable && this.StaticAddress.Checked;

			DNSServerLabel.Enabled = enable;
			DNS1.Enabled = enable && this.StaticAddress.Checked;
			Dot10.Enabled = enable && this.StaticAddress.Checked;
			DNS2.Enabled = enable && this.StaticAddress.Checked;
			Dot11.Enabled = enable && this.StaticAddress.Checked;
			DNS3.Enabled = enable && this.StaticAddress.Checked;
			Dot12.Enabled = enable && this.StaticAddress.Checked;
			DNS4.Enabled = enable && this.StaticAddress.Checked;

			UpdateSettings.Enabled = enable && (
				DHCPAddress.Checked ||
				(IPAddr1.Text.Length > 0 &&
				 IPAddr2.Text.Length > 0 &&
				 IPAddr3.Text.Length > 0 &&
				 IPAddr4.Text.Length > 0 &&
				 NetMask1.Text.Length > 0 &&
				 NetMask2.Text.Length > 0 &&
				 NetMask3.Text.Length > 0 &&
				 NetMask4.Text.Length > 0 &&
				 Gateway1.Text.Length > 0 &&
				 Gateway2.Text.Length > 0 &&
				 Gateway3.Text.Length > 0 &&
				 Gateway4.Text.Length > 0 &&
				 DNS1.Text.Length > 0 &&
				 DNS2.Text.Length > 0 &&
				 DNS3.Text.Length > 0 &&
				 DNS4.Text.Length > 0 &&
				 (panelConfig_ == null ||
				  (PanelIPAddr1.Text.Length > 0 &&
				   PanelIPAddr2.Text.Length > 0 &&
				   PanelIPAddr3.Text.Length > 0 &&
				   PanelIPAddr4.Text.Length > 0))));

			// Disconnect follows the connection alone, so it stays available while the rest of the
			// form is disabled during an update.
			disconnectToolStripMenuItem.Enabled = currentServer_ != null;
		}

		/// <summary>
		/// Copies the parsed address parts into the Tags and selects the mode; a missing config
		/// counts as 19 empty strings, which empties every Tag and selects DHCP. Changing the
		/// selection fires the radio handlers, which also refresh the boxes, and
		/// HideOrShowAddresses runs once more in any case.
		/// </summary>
		private void InitialiseFields()
		{
			string[] serverFile = this.serverConfig_;
			string[] panelFile  = this.panelConfig_;
			if (serverFile == null)
			{
				serverFile = new String[19];
				for (int i = 0; i < 19; i++)
				{
					serverFile[i] = "";
				}
			}
			if (panelFile == null)
			{
				panelFile = new String[19];
				for (int i = 0; i < 19; i++)
				{
					panelFile[i] = "";
				}
			}
			IPAddr1.Tag = serverFile[1];
			IPAddr2.Tag = serverFile[2];
			IPAddr3.Tag = serverFile[3];
			IPAddr4.Tag = serverFile[4];
			NetMask1.Tag = serverFile[5];
			NetMask2.Tag = serverFile[6];
			NetMask3.Tag = serverFile[7];
			NetMask4.Tag = serverFile[8];
			Gateway1.Tag = serverFile[9];
			Gateway2.Tag = serverFile[10];
			Gateway3.Tag = serverFile[11];
			Gateway4.Tag = serverFile[12];
			DNS1.Tag = serverFile[13];
			DNS2.Tag = serverFile[14];
			DNS3.Tag = serverFile[15];
			DNS4.Tag = serverFile[16];
			PanelIPAddr1.Tag = panelFile[1];
			PanelIPAddr2.Tag = panelFile[2];
			PanelIPAddr3.Tag = panelFile[3];
			PanelIPAddr4.Tag = panelFile[4];

			if (serverFile[17].Equals("1"))
			{
				StaticAddress.Checked = true;
			}
			else
			{
				DHCPAddress.Checked = true;
			}

			// currentServer_ is read only when a server name is set; Connect assigns both together
			// and Disconnect clears both together.
			statusBar.Text = currentServerName_ == null ? "Server: None" : "Server: " + currentServerName_ + " (" + currentServer_.ToString() + ")";

			HideOrShowAddresses();
		}

		/// <summary>
		/// Keeps each box to a number from 0 to 255 by deleting characters at the cursor rather
		/// than rejecting the edit, stores the cleaned text as the Tag, and moves focus after three
		/// digits or a typed dot. Typing 9 after 25 gives 259 with the cursor at 3; ReduceText
		/// removes the character before it, leaving 25 with the cursor at 2.
		/// </summary>
		private void IPAddr_TextChanged(object sender, System.EventArgs e)
		{
			try
			{
				TextBox textBox = (TextBox)sender;
				// Only allow integer text content...
				string text = textBox.Text;
				int pos = textBox.SelectionStart;
				int len = textBox.SelectionLength;
				uint newValue = 0;
				Regex notDigitRegex = new Regex("[^0-9]");
				// A dot ending text longer than one character, like "12.", asks to advance, and
				// the loop below removes the dot itself; a lone "." is just removed.
				bool dotPressed = text.Length > 1 && text[text.Length - 1] == '.';
				while (notDigitRegex.IsMatch(text))
				{
					text = ReduceText(text, ref pos, ref len);
				}
				// TryParse fails on empty text, which ends the loop, and removing characters one
				// at a time always reaches 255 or less: 300 with the cursor at the end becomes 30.
				while (UInt32.TryParse(text, out newValue) && newValue > 255)
				{
					text = ReduceText(text, ref pos, ref len);
				}
				textBox.Text = text;
				if (text.Length > 0)
				{
					textBox.Tag = text;
				}
				textBox.SelectionLength = 0;
				textBox.SelectionStart = pos;
				textBox.SelectionLength = len;
				// Update is enabled here purely from whether the boxes are filled, with panel
				// boxes required only when a panel config exists.
				UpdateSettings.Enabled = (
					(IPAddr1.Text.Length > 0 &&
					 IPAddr2.Text.Length > 0 &&
					 IPAddr3.Text.Length > 0 &&
					 IPAddr4.Text.Length > 0 &&
					 NetMask1.Text.Length > 0 &&
					 NetMask2.Text.Length > 0 &&
					 NetMask3.Text.Length > 0 &&
					 NetMask4.Text.Length > 0 &&
					 Gateway1.Text.Length > 0 &&
					 Gateway2.Text.Length > 0 &&
					 Gateway3.Text.Length > 0 &&
					 Gateway4.Text.Length > 0 &&
					 DNS1.Text.Length > 0 &&
					 DNS2.Text.Length > 0 &&
					 DNS3.Text.Length > 0 &&
					 DNS4.Text.Length > 0 &&
					 (panelConfig_ == null ||
					  (PanelIPAddr1.Text.Length > 0 &&
					   PanelIPAddr2.Text.Length > 0 &&
					   PanelIPAddr3.Text.Length > 0 &&
					   PanelIPAddr4.Text.Length > 0))));
				// GetNextControl follows tab order, and the designer numbers the four parts of
				// each address one after another, so focus moves from part to part; the Focused
				// check stops text set on an unfocused box from moving focus.
				if (text.Length == 3 || dotPressed)
				{
					if (textBox.Focused)
					{
						textBox.Parent.GetNextControl(textBox, true).Focus();
					}
				}
			}
			catch (Exception ex)
			{
				ErrorMessageBox(ex.Message + "\n" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Removes one step of text around the cursor: the selection if there is one, else the
		/// character before the cursor, else the first character. Callers pass only non-empty text.
		/// pos and len are updated for restoring the cursor, so "1a2" with the cursor at 2 loses
		/// the 'a' and the cursor moves to 1.
		/// </summary>
		private static string ReduceText(string text, ref int pos, ref int len)
		{
			if (len > 0)
			{
				text = text.Substring(0, pos) + text.Substring(pos + len);
				len = 0;
			}
			else
			{
				if (pos > 0)
				{
					text = text.Substring(0, pos - 1) + text.Substring(pos);
					pos = pos - 1;
				}
				else
				{
					text = text.Substring(1);
				}
			}
			return text;
		}

		private static UInt32 UIntAddressFromAddressParts(string addr1, string addr2, string addr3, string addr4)
		{
			try
			{
				return (UInt32.Parse(addr1) & 0xffU) << 24 |
					(UInt32.Parse(addr2) & 0xffU) << 16 |
					(UInt32.Parse(addr3) & 0xffU) << 8 |
					UInt32.Parse(addr4) & 0xffU;
			}
			catch (Exception)
			{	/* We'll get here if any of the arguments cannot be parsed, return a definite failure address */
				return 0;
			}
		}

		private static bool AddressIsPrivate(UInt32 addr)
		{
			return (addr > 0x0a000000 && addr < 0x0affffff) ||
				   (addr > 0xa9fe0000 && addr < 0xa9feffff) ||
				   (addr > 0xac100000 && addr < 0xac1fffff) ||
				   (addr > 0xc0a80000 && addr < 0xc0a8ffff);
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.menuStrip1 = new System.Windows.Forms.MenuStrip();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.connectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.disconnectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.statusBar = new System.Windows.Forms.ToolStripStatusLabel();
			this.PanelAddrLabel = new System.Windows.Forms.Label();
			this.PanelIPAddr4 = new System.Windows.Forms.TextBox();
			this.Dot15 = new System.Windows.Forms.Label();
			this.PanelIPAddr3 = new System.Windows.Forms.TextBox();
			this.Dot14 = new System.Windows.Forms.Label();
			this.PanelIPAddr2 = new System.Windows.Forms.TextBox();
			this.Dot13 = new System.Windows.Forms.Label();
			this.PanelIPAddr1 = new System.Windows.Forms.TextBox();
			this.DNSServerLabel = new System.Windows.Forms.Label();
			this.DNS4 = new System.Windows.Forms.TextBox();
			this.Dot12 = new System.Windows.Forms.Label();
			this.DNS3 = new System.Windows.Forms.TextBox();
			this.Dot11 = new System.Windows.Forms.Label();
			this.DNS2 = new System.Windows.Forms.TextBox();
			this.Dot10 = new System.Windows.Forms.Label();
			this.DNS1 = new System.Windows.Forms.TextBox();
			this.GatewayLabel = new System.Windows.Forms.Label();
			this.Gateway4 = new System.Windows.Forms.TextBox();
			this.Dot9 = new System.Windows.Forms.Label();
			this.Gateway3 = new System.Windows.Forms.TextBox();
			this.Dot8 = new System.Windows.Forms.Label();
			this.Gateway2 = new System.Windows.Forms.TextBox();
			this.Dot7 = new System.Windows.Forms.Label();
			this.Gateway1 = new System.Windows.Forms.TextBox();
			this.NetMaskLabel = new System.Windows.Forms.Label();
			this.NetMask4 = new System.Windows.Forms.TextBox();
			this.Dot6 = new System.Windows.Forms.Label();
			this.NetMask3 = new System.Windows.Forms.TextBox();
			this.Dot5 = new System.Windows.Forms.Label();
			this.NetMask2 = new System.Windows.Forms.TextBox();
			this.Dot4 = new System.Windows.Forms.Label();
			this.NetMask1 = new System.Windows.Forms.TextBox();
			this.ServerAddrLabel = new System.Windows.Forms.Label();
			this.UpdateSettings = new System.Windows.Forms.Button();
			this.IPAddr4 = new System.Windows.Forms.TextBox();
			this.Dot3 = new System.Windows.Forms.Label();
			this.IPAddr3 = new System.Windows.Forms.TextBox();
			this.Dot2 = new System.Windows.Forms.Label();
			this.IPAddr2 = new System.Windows.Forms.TextBox();
			this.Dot1 = new System.Windows.Forms.Label();
			this.IPAddr1 = new System.Windows.Forms.TextBox();
			this.DHCPAddress = new System.Windows.Forms.RadioButton();
			this.StaticAddress = new System.Windows.Forms.RadioButton();
			this.label8 = new System.Windows.Forms.Label();
			this.menuStrip1.SuspendLayout();
			this.statusStrip1.SuspendLayout();
			this.SuspendLayout();
			//
			// menuStrip1
			//
			this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.helpToolStripMenuItem});
			this.menuStrip1.Location = new System.Drawing.Point(0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Size = new System.Drawing.Size(420, 24);
			this.menuStrip1.TabIndex = 24;
			this.menuStrip1.Text = "menuStrip1";
			//
			// fileToolStripMenuItem
			//
			this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.connectToolStripMenuItem,
            this.disconnectToolStripMenuItem,
            this.toolStripSeparator1,
            this.exitToolStripMenuItem});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			this.fileToolStripMenuItem.Size = new System.Drawing.Size(35, 20);
			this.fileToolStripMenuItem.Text = "File";
			//
			// connectToolStripMenuItem
			//
			this.connectToolStripMenuItem.Name = "connectToolStripMenuItem";
			this.connectToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
			this.connectToolStripMenuItem.Text = "Connect...";
			this.connectToolStripMenuItem.Click += new System.EventHandler(this.connectToolStripMenuItem_Click);
			//
			// disconnectToolStripMenuItem
			//
			this.disconnectToolStripMenuItem.Name = "disconnectToolStripMenuItem";
			this.disconnectToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
			this.disconnectToolStripMenuItem.Text = "Disconnect";
			this.disconnectToolStripMenuItem.Click += new System.EventHandler(this.disconnectToolStripMenuItem_Click);
			//
			// toolStripSeparator1
			//
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(134, 6);
			//
			// exitToolStripMenuItem
			//
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			this.exitToolStripMenuItem.Size = new System.Drawing.Size(137, 22);
			this.exitToolStripMenuItem.Text = "Exit";
			this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			//
			// helpToolStripMenuItem
			//
			this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStripMenuItem});
			this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
			this.helpToolStripMenuItem.Size = new System.Drawing.Size(40, 20);
			this.helpToolStripMenuItem.Text = "Help";
			//
			// aboutToolStripMenuItem
			//
			this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
			this.aboutToolStripMenuItem.Size = new System.Drawing.Size(126, 22);
			this.aboutToolStripMenuItem.Text = "About...";
			this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
			//
			// statusStrip1
			//
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusBar});
			this.statusStrip1.Location = new System.Drawing.Point(0, 396);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size(420, 22);
			this.statusStrip1.SizingGrip = false;
			this.statusStrip1.TabIndex = 36;
			this.statusStrip1.Text = "statusStrip1";
			//
			// statusBar
			//
			this.statusBar.Name = "statusBar";
			this.statusBar.Size = new System.Drawing.Size(95, 17);
			this.statusBar.Text = "Server: NS03011E";
			//
			// PanelAddrLabel
			//
			this.PanelAddrLabel.AutoSize = true;
			this.PanelAddrLabel.Location = new System.Drawing.Point(30, 181);
			this.PanelAddrLabel.Name = "PanelAddrLabel";
			this.PanelAddrLabel.Size = new System.Drawing.Size(113, 13);
			this.PanelAddrLabel.TabIndex = 79;
			this.PanelAddrLabel.Text = "Front panel IP address";
			//
			// PanelIPAddr4
			//
			this.PanelIPAddr4.Location = new System.Drawing.Point(154, 198);
			this.PanelIPAddr4.MaxLength = 3;
			this.PanelIPAddr4.Name = "PanelIPAddr4";
			this.PanelIPAddr4.Size = new System.Drawing.Size(27, 20);
			this.PanelIPAddr4.TabIndex = 10;
			this.PanelIPAddr4.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// Dot15
			//
			this.Dot15.AutoSize = true;
			this.Dot15.Location = new System.Drawing.Point(143, 201);
			this.Dot15.Name = "Dot15";
			this.Dot15.Size = new System.Drawing.Size(10, 13);
			this.Dot15.TabIndex = 77;
			this.Dot15.Text = ".";
			//
			// PanelIPAddr3
			//
			this.PanelIPAddr3.Location = new System.Drawing.Point(115, 198);
			this.PanelIPAddr3.MaxLength = 3;
			this.PanelIPAddr3.Name = "PanelIPAddr3";
			this.PanelIPAddr3.Size = new System.Drawing.Size(27, 20);
			this.PanelIPAddr3.TabIndex = 9;
			this.PanelIPAddr3.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// Dot14
			//
			this.Dot14.AutoSize = true;
			this.Dot14.Location = new System.Drawing.Point(104, 201);
			this.Dot14.Name = "Dot14";
			this.Dot14.Size = new System.Drawing.Size(10, 13);
			this.Dot14.TabIndex = 78;
			this.Dot14.Text = ".";
			//
			// PanelIPAddr2
			//
			this.PanelIPAddr2.Location = new System.Drawing.Point(76, 198);
			this.PanelIPAddr2.MaxLength = 3;
			this.PanelIPAddr2.Name = "PanelIPAddr2";
			this.PanelIPAddr2.Size = new System.Drawing.Size(27, 20);
			this.PanelIPAddr2.TabIndex = 8;
			this.PanelIPAddr2.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// Dot13
			//
			this.Dot13.AutoSize = true;
			this.Dot13.Location = new System.Drawing.Point(65, 201);
			this.Dot13.Name = "Dot13";
			this.Dot13.Size = new System.Drawing.Size(10, 13);
			this.Dot13.TabIndex = 80;
			this.Dot13.Text = ".";
			//
			// PanelIPAddr1
			//
			this.PanelIPAddr1.Location = new System.Drawing.Point(37, 198);
			this.PanelIPAddr1.MaxLength = 3;
			this.PanelIPAddr1.Name = "PanelIPAddr1";
			this.PanelIPAddr1.Size = new System.Drawing.Size(27, 20);
			this.PanelIPAddr1.TabIndex = 7;
			this.PanelIPAddr1.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// DNSServerLabel
			//
			this.DNSServerLabel.AutoSize = true;
			this.DNSServerLabel.Location = new System.Drawing.Point(30, 334);
			this.DNSServerLabel.Name = "DNSServerLabel";
			this.DNSServerLabel.Size = new System.Drawing.Size(62, 13);
			this.DNSServerLabel.TabIndex = 50;
			this.DNSServerLabel.Text = "DNS server";
			//
			// DNS4
			//
			this.DNS4.Location = new System.Drawing.Point(154, 351);
			this.DNS4.MaxLength = 3;
			this.DNS4.Name = "DNS4";
			this.DNS4.Size = new System.Drawing.Size(27, 20);
			this.DNS4.TabIndex = 22;
			this.DNS4.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// Dot12
			//
			this.Dot12.AutoSize = true;
			this.Dot12.Location = new System.Drawing.Point(143, 354);
			this.Dot12.Name = "Dot12";
			this.Dot12.Size = new System.Drawing.Size(10, 13);
			this.Dot12.TabIndex = 45;
			this.Dot12.Text = ".";
			//
			// DNS3
			//
			this.DNS3.Location = new System.Drawing.Point(115, 351);
			this.DNS3.MaxLength = 3;
			this.DNS3.Name = "DNS3";
			this.DNS3.Size = new System.Drawing.Size(27, 20);
			this.DNS3.TabIndex = 21;
			this.DNS3.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// Dot11
			//
			this.Dot11.AutoSize = true;
			this.Dot11.Location = new System.Drawing.Point(104, 354);
			this.Dot11.Name = "Dot11";
			this.Dot11.Size = new System.Drawing.Size(10, 13);
			this.Dot11.TabIndex = 43;
			this.Dot11.Text = ".";
			//
			// DNS2
			//
			this.DNS2.Location = new System.Drawing.Point(76, 351);
			this.DNS2.MaxLength = 3;
			this.DNS2.Name = "DNS2";
			this.DNS2.Size = new System.Drawing.Size(27, 20);
			this.DNS2.TabIndex = 20;
			this.DNS2.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// Dot10
			//
			this.Dot10.AutoSize = true;
			this.Dot10.Location = new System.Drawing.Point(65, 354);
			this.Dot10.Name = "Dot10";
			this.Dot10.Size = new System.Drawing.Size(10, 13);
			this.Dot10.TabIndex = 49;
			this.Dot10.Text = ".";
			//
			// DNS1
			//
			this.DNS1.Location = new System.Drawing.Point(37, 351);
			this.DNS1.MaxLength = 3;
			this.DNS1.Name = "DNS1";
			this.DNS1.Size = new System.Drawing.Size(27, 20);
			this.DNS1.TabIndex = 19;
			this.DNS1.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// GatewayLabel
			//
			this.GatewayLabel.AutoSize = true;
			this.GatewayLabel.Location = new System.Drawing.Point(30, 283);
			this.GatewayLabel.Name = "GatewayLabel";
			this.GatewayLabel.Size = new System.Drawing.Size(49, 13);
			this.GatewayLabel.TabIndex = 47;
			this.GatewayLabel.Text = "Gateway";
			//
			// Gateway4
			//
			this.Gateway4.Location = new System.Drawing.Point(154, 300);
			this.Gateway4.MaxLength = 3;
			this.Gateway4.Name = "Gateway4";
			this.Gateway4.Size = new System.Drawing.Size(27, 20);
			this.Gateway4.TabIndex = 18;
			this.Gateway4.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// Dot9
			//
			this.Dot9.AutoSize = true;
			this.Dot9.Location = new System.Drawing.Point(143, 303);
			this.Dot9.Name = "Dot9";
			this.Dot9.Size = new System.Drawing.Size(10, 13);
			this.Dot9.TabIndex = 48;
			this.Dot9.Text = ".";
			//
			// Gateway3
			//
			this.Gateway3.Location = new System.Drawing.Point(115, 300);
			this.Gateway3.MaxLength = 3;
			this.Gateway3.Name = "Gateway3";
			this.Gateway3.Size = new System.Drawing.Size(27, 20);
			this.Gateway3.TabIndex = 17;
			this.Gateway3.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// Dot8
			//
			this.Dot8.AutoSize = true;
			this.Dot8.Location = new System.Drawing.Point(104, 303);
			this.Dot8.Name = "Dot8";
			this.Dot8.Size = new System.Drawing.Size(10, 13);
			this.Dot8.TabIndex = 56;
			this.Dot8.Text = ".";
			//
			// Gateway2
			//
			this.Gateway2.Location = new System.Drawing.Point(76, 300);
			this.Gateway2.MaxLength = 3;
			this.Gateway2.Name = "Gateway2";
			this.Gateway2.Size = new System.Drawing.Size(27, 20);
			this.Gateway2.TabIndex = 16;
			this.Gateway2.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// Dot7
			//
			this.Dot7.AutoSize = true;
			this.Dot7.Location = new System.Drawing.Point(65, 303);
			this.Dot7.Name = "Dot7";
			this.Dot7.Size = new System.Drawing.Size(10, 13);
			this.Dot7.TabIndex = 54;
			this.Dot7.Text = ".";
			//
			// Gateway1
			//
			this.Gateway1.Location = new System.Drawing.Point(37, 300);
			this.Gateway1.MaxLength = 3;
			this.Gateway1.Name = "Gateway1";
			this.Gateway1.Size = new System.Drawing.Size(27, 20);
			this.Gateway1.TabIndex = 15;
			this.Gateway1.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// NetMaskLabel
			//
			this.NetMaskLabel.AutoSize = true;
			this.NetMaskLabel.Location = new System.Drawing.Point(30, 232);
			this.NetMaskLabel.Name = "NetMaskLabel";
			this.NetMaskLabel.Size = new System.Drawing.Size(52, 13);
			this.NetMaskLabel.TabIndex = 52;
			this.NetMaskLabel.Text = "Net mask";
			//
			// NetMask4
			//
			this.NetMask4.Location = new System.Drawing.Point(154, 249);
			this.NetMask4.MaxLength = 3;
			this.NetMask4.Name = "NetMask4";
			this.NetMask4.Size = new System.Drawing.Size(27, 20);
			this.NetMask4.TabIndex = 14;
			this.NetMask4.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// Dot6
			//
			this.Dot6.AutoSize = true;
			this.Dot6.Location = new System.Drawing.Point(143, 252);
			this.Dot6.Name = "Dot6";
			this.Dot6.Size = new System.Drawing.Size(10, 13);
			this.Dot6.TabIndex = 53;
			this.Dot6.Text = ".";
			//
			// NetMask3
			//
			this.NetMask3.Location = new System.Drawing.Point(115, 249);
			this.NetMask3.MaxLength = 3;
			this.NetMask3.Name = "NetMask3";
			this.NetMask3.Size = new System.Drawing.Size(27, 20);
			this.NetMask3.TabIndex = 13;
			this.NetMask3.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// Dot5
			//
			this.Dot5.AutoSize = true;
			this.Dot5.Location = new System.Drawing.Point(104, 252);
			this.Dot5.Name = "Dot5";
			this.Dot5.Size = new System.Drawing.Size(10, 13);
			this.Dot5.TabIndex = 44;
			this.Dot5.Text = ".";
			//
			// NetMask2
			//
			this.NetMask2.Location = new System.Drawing.Point(76, 249);
			this.NetMask2.MaxLength = 3;
			this.NetMask2.Name = "NetMask2";
			this.NetMask2.Size = new System.Drawing.Size(27, 20);
			this.NetMask2.TabIndex = 12;
			this.NetMask2.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// Dot4
			//
			this.Dot4.AutoSize = true;
			this.Dot4.Location = new System.Drawing.Point(65, 252);
			this.Dot4.Name = "Dot4";
			this.Dot4.Size = new System.Drawing.Size(10, 13);
			this.Dot4.TabIndex = 46;
			this.Dot4.Text = ".";
			//
			// NetMask1
			//
			this.NetMask1.Location = new System.Drawing.Point(37, 249);
			this.NetMask1.MaxLength = 3;
			this.NetMask1.Name = "NetMask1";
			this.NetMask1.Size = new System.Drawing.Size(27, 20);
			this.NetMask1.TabIndex = 11;
			this.NetMask1.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// ServerAddrLabel
			//
			this.ServerAddrLabel.AutoSize = true;
			this.ServerAddrLabel.Location = new System.Drawing.Point(30, 130);
			this.ServerAddrLabel.Name = "ServerAddrLabel";
			this.ServerAddrLabel.Size = new System.Drawing.Size(91, 13);
			this.ServerAddrLabel.TabIndex = 42;
			this.ServerAddrLabel.Text = "Server IP address";
			//
			// UpdateSettings
			//
			this.UpdateSettings.Location = new System.Drawing.Point(276, 349);
			this.UpdateSettings.Name = "UpdateSettings";
			this.UpdateSettings.Size = new System.Drawing.Size(103, 23);
			this.UpdateSettings.TabIndex = 23;
			this.UpdateSettings.Text = "Update";
			this.UpdateSettings.UseVisualStyleBackColor = true;
			this.UpdateSettings.Click += new System.EventHandler(this.UpdateSettings_Click);
			//
			// IPAddr4
			//
			this.IPAddr4.Location = new System.Drawing.Point(154, 147);
			this.IPAddr4.MaxLength = 3;
			this.IPAddr4.Name = "IPAddr4";
			this.IPAddr4.Size = new System.Drawing.Size(27, 20);
			this.IPAddr4.TabIndex = 6;
			this.IPAddr4.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// Dot3
			//
			this.Dot3.AutoSize = true;
			this.Dot3.Location = new System.Drawing.Point(143, 150);
			this.Dot3.Name = "Dot3";
			this.Dot3.Size = new System.Drawing.Size(10, 13);
			this.Dot3.TabIndex = 55;
			this.Dot3.Text = ".";
			//
			// IPAddr3
			//
			this.IPAddr3.Location = new System.Drawing.Point(115, 147);
			this.IPAddr3.MaxLength = 3;
			this.IPAddr3.Name = "IPAddr3";
			this.IPAddr3.Size = new System.Drawing.Size(27, 20);
			this.IPAddr3.TabIndex = 5;
			this.IPAddr3.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// Dot2
			//
			this.Dot2.AutoSize = true;
			this.Dot2.Location = new System.Drawing.Point(104, 150);
			this.Dot2.Name = "Dot2";
			this.Dot2.Size = new System.Drawing.Size(10, 13);
			this.Dot2.TabIndex = 57;
			this.Dot2.Text = ".";
			//
			// IPAddr2
			//
			this.IPAddr2.Location = new System.Drawing.Point(76, 147);
			this.IPAddr2.MaxLength = 3;
			this.IPAddr2.Name = "IPAddr2";
			this.IPAddr2.Size = new System.Drawing.Size(27, 20);
			this.IPAddr2.TabIndex = 4;
			this.IPAddr2.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// Dot1
			//
			this.Dot1.AutoSize = true;
			this.Dot1.Location = new System.Drawing.Point(65, 150);
			this.Dot1.Name = "Dot1";
			this.Dot1.Size = new System.Drawing.Size(10, 13);
			this.Dot1.TabIndex = 51;
			this.Dot1.Text = ".";
			//
			// IPAddr1
			//
			this.IPAddr1.Location = new System.Drawing.Point(37, 147);
			this.IPAddr1.MaxLength = 3;
			this.IPAddr1.Name = "IPAddr1";
			this.IPAddr1.Size = new System.Drawing.Size(27, 20);
			this.IPAddr1.TabIndex = 3;
			this.IPAddr1.TextChanged += new System.EventHandler(this.IPAddr_TextChanged);
			//
			// DHCPAddress
			//
			this.DHCPAddress.AutoSize = true;
			this.DHCPAddress.Location = new System.Drawing.Point(13, 79);
			this.DHCPAddress.Name = "DHCPAddress";
			this.DHCPAddress.Size = new System.Drawing.Size(168, 17);
			this.DHCPAddress.TabIndex = 1;
			this.DHCPAddress.TabStop = true;
			this.DHCPAddress.Text = "Dynamic address (use DHCP):";
			this.DHCPAddress.UseVisualStyleBackColor = true;
			this.DHCPAddress.CheckedChanged += new System.EventHandler(this.DHCPAddress_CheckedChanged);
			//
			// StaticAddress
			//
			this.StaticAddress.AutoSize = true;
			this.StaticAddress.Location = new System.Drawing.Point(13, 102);
			this.StaticAddress.Name = "StaticAddress";
			this.StaticAddress.Size = new System.Drawing.Size(95, 17);
			this.StaticAddress.TabIndex = 2;
			this.StaticAddress.TabStop = true;
			this.StaticAddress.Text = "Static address:";
			this.StaticAddress.UseVisualStyleBackColor = true;
			this.StaticAddress.CheckedChanged += new System.EventHandler(this.StaticAddress_CheckedChanged);
			//
			// label8
			//
			this.label8.Location = new System.Drawing.Point(13, 31);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(366, 45);
			this.label8.TabIndex = 85;
			this.label8.Text = "Choose the type of network addressing for your server.  The current settings are" +
				" shown below.   Press Update to change the settings.";
			//
			// Form1
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(420, 418);
			this.Controls.Add(this.label8);
			this.Controls.Add(this.PanelAddrLabel);
			this.Controls.Add(this.PanelIPAddr4);
			this.Controls.Add(this.Dot15);
			this.Controls.Add(this.PanelIPAddr3);
			this.Controls.Add(this.Dot14);
			this.Controls.Add(this.PanelIPAddr2);
			this.Controls.Add(this.Dot13);
			this.Controls.Add(this.PanelIPAddr1);
			this.Controls.Add(this.DNSServerLabel);
			this.Controls.Add(this.DNS4);
			this.Controls.Add(this.Dot12);
			this.Controls.Add(this.DNS3);
			this.Controls.Add(this.Dot11);
			this.Controls.Add(this.DNS2);
			this.Controls.Add(this.Dot10);
			this.Controls.Add(this.DNS1);
			this.Controls.Add(this.GatewayLabel);
			this.Controls.Add(this.Gateway4);
			this.Controls.Add(this.Dot9);
			this.Controls.Add(this.Gateway3);
			this.Controls.Add(this.Dot8);
			this.Controls.Add(this.Gateway2);
			this.Controls.Add(this.Dot7);
			this.Controls.Add(this.Gateway1);
			this.Controls.Add(this.NetMaskLabel);
			this.Controls.Add(this.NetMask4);
			this.Controls.Add(this.Dot6);
			this.Controls.Add(this.NetMask3);
			this.Controls.Add(this.Dot5);
			this.Controls.Add(this.NetMask2);
			this.Controls.Add(this.Dot4);
			this.Controls.Add(this.NetMask1);
			this.Controls.Add(this.ServerAddrLabel);
			this.Controls.Add(this.UpdateSettings);
			this.Controls.Add(this.IPAddr4);
			this.Controls.Add(this.Dot3);
			this.Controls.Add(this.IPAddr3);
			this.Controls.Add(this.Dot2);
			this.Controls.Add(this.IPAddr2);
			this.Controls.Add(this.Dot1);
			this.Controls.Add(this.IPAddr1);
			this.Controls.Add(this.DHCPAddress);
			this.Controls.Add(this.StaticAddress);
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.menuStrip1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.menuStrip1;
			this.MaximizeBox = false;
			this.Name = "Form1";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Text = "Dallenor Server IP Address Settings";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
