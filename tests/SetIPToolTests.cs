using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SetIPTool;
using Xunit;

namespace Tests
{
	/// <summary>
	/// SetIPTool's jobs under Xvfb in the lab, against the device stand-ins: a server NS03 at
	/// 192.168.50.2 and its panel TSNS03 at 192.168.50.3 with the same serial number.
	/// </summary>
	public class SetIPToolTests
	{
		const string CONFIG = "config_current.xml";

		public SetIPToolTests()
		{
			Lab.Start();
			Lab.Server.Serial = Lab.Panel.Serial = "S1234";
			Lab.Server.Files.Remove(CONFIG);
			Lab.Panel.Files.Remove(CONFIG);
			// A device without a config gets the last config that the program wrote, if any.
			File.Delete(Path.Combine(Path.GetTempPath(), CONFIG));
		}

		static void TypeInto(TextBox box, string keys)
		{
			foreach (char key in keys)
			{
				box.SelectionStart = box.Text.Length;
				box.SelectedText = key.ToString();
			}
		}

		static void ServeConfig(DeviceStandIn.Device device, string network)
		{
			device.Files[CONFIG] = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?>\r\n<ns_config>\r\n<system projectName=\"Lab\">\r\n<device>\r\n  <network driver=\"DM9CE1\"" + network + " />\r\n</device>\r\n</system>\r\n</ns_config>");
		}

		[Fact]
		public void StartConnectsAtOnceThenCancelAboutAndExit()
		{
			WaitHandle program = Ui.Run(() => typeof(Form1).Assembly.EntryPoint.Invoke(null, null));

			Form1 form = Ui.OpenForm<Form1>();
			DiscoverProgress dialog = Ui.OpenForm<DiscoverProgress>();
			ListBox servers = Ui.Control<ListBox>(dialog, "serverList_");
			Ui.WaitFor(() => Ui.On(dialog, () => servers.Items.Count) > 0 ? servers : null);
			Ui.On(dialog, () => Ui.Control<Button>(dialog, "cancelButton_").PerformClick());
			Ui.WaitFor(() => Ui.Status(form) == "Server: None" ? form : null);
			Assert.False(Ui.On(form, () => Ui.Control<Button>(form, "UpdateSettings").Enabled));
			Assert.False(Ui.On(form, () => Ui.MenuItem(form, "fileToolStripMenuItem", "disconnectToolStripMenuItem").Enabled));

			ManualResetEvent aboutClosed = new ManualResetEvent(false);
			Ui.Post(form, () => { Ui.MenuItem(form, "helpToolStripMenuItem", "aboutToolStripMenuItem").PerformClick(); aboutClosed.Set(); });
			About about = Ui.OpenForm<About>();
			Assert.Contains("SetIPTool", Ui.On(about, () => Ui.Control<Label>(about, "productLabel_").Text));
			Ui.On(about, () => Ui.Control<Button>(about, "okButton_").PerformClick());
			Assert.True(aboutClosed.WaitOne(10000));

			Ui.Post(form, () => Ui.MenuItem(form, "fileToolStripMenuItem", "exitToolStripMenuItem").PerformClick());
			Assert.True(program.WaitOne(10000));
		}

		[Fact]
		public void ConnectFillsTheFieldsFromTheServersConfig()
		{
			ServeConfig(Lab.Server, " DHCP_EN=\"0\" staticIP_EN=\"1\" IP=\"192.168.70.20\" IPMask=\"255.255.255.0\" gatewayIP=\"192.168.70.1\" DNS=\"192.168.70.2\"");
			ServeConfig(Lab.Panel, " DHCP_EN=\"0\" staticIP_EN=\"1\" IP=\"192.168.70.21\" IPMask=\"255.255.255.0\" gatewayIP=\"192.168.70.1\" DNS=\"192.168.70.2\"");
			Form1 form = Ui.Start(() => new Form1(), true);
			try
			{
				Ui.ChooseServer(form);

				Assert.Equal("Server: " + Lab.Server.Name + " (" + Lab.Server.Address + ")", Ui.Status(form));
				Assert.True(Ui.On(form, () => Ui.Control<RadioButton>(form, "StaticAddress").Checked));
				Assert.Equal("192.168.70.20", Ui.Address(form, "IPAddr"));
				Assert.Equal("192.168.70.21", Ui.Address(form, "PanelIPAddr"));
				Assert.Equal("255.255.255.0", Ui.Address(form, "NetMask"));
				Assert.Equal("192.168.70.1", Ui.Address(form, "Gateway"));
				Assert.Equal("192.168.70.2", Ui.Address(form, "DNS"));
				Assert.True(Ui.On(form, () => Ui.Control<TextBox>(form, "PanelIPAddr1").Enabled));

				// Without a matching panel, the panel's field stays disabled.
				Lab.Panel.Serial = "S0000";
				Ui.Post(form, () => Ui.MenuItem(form, "fileToolStripMenuItem", "connectToolStripMenuItem").PerformClick());
				Ui.ChooseServer(form);
				Assert.False(Ui.On(form, () => Ui.Control<TextBox>(form, "PanelIPAddr1").Enabled));
			}
			finally
			{
				Ui.Stop(form);
			}
		}

		[Fact]
		public void DisconnectClearsAndDisablesEveryField()
		{
			Form1 form = Ui.Start(() => new Form1(), true);
			try
			{
				Ui.ChooseServer(form);
				Assert.Equal("10.15.1.100", Ui.Address(form, "IPAddr"));

				Ui.On(form, () => Ui.MenuItem(form, "fileToolStripMenuItem", "disconnectToolStripMenuItem").PerformClick());

				Assert.Equal("Server: None", Ui.Status(form));
				Assert.All(Ui.On(form, () => form.Controls.OfType<TextBox>().ToArray()), box =>
				{
					Assert.Equal("", Ui.On(form, () => box.Text));
					Assert.False(Ui.On(form, () => box.Enabled));
				});
				Assert.False(Ui.On(form, () => Ui.Control<RadioButton>(form, "StaticAddress").Enabled));
				Assert.False(Ui.On(form, () => Ui.Control<Button>(form, "UpdateSettings").Enabled));
			}
			finally
			{
				Ui.Stop(form);
			}
		}

		[Fact]
		public void DynamicOrStaticAndTypingInTheAddressFields()
		{
			Form1 form = Ui.Start(() => new Form1(), true);
			try
			{
				Ui.ChooseServer(form);
				TextBox first = Ui.Control<TextBox>(form, "IPAddr1"), second = Ui.Control<TextBox>(form, "IPAddr2");

				Ui.On(form, () => Ui.Control<RadioButton>(form, "DHCPAddress").Checked = true);
				Assert.Equal("...", Ui.Address(form, "IPAddr"));
				Assert.False(Ui.On(form, () => first.Enabled));
				Assert.True(Ui.On(form, () => Ui.Control<Button>(form, "UpdateSettings").Enabled));

				Ui.On(form, () => Ui.Control<RadioButton>(form, "StaticAddress").Checked = true);
				Assert.Equal("10.15.1.100", Ui.Address(form, "IPAddr"));
				Assert.True(Ui.On(form, () => first.Enabled));

				Ui.On(form, () => { form.Activate(); first.Focus(); first.Text = ""; TypeInto(first, "1x9"); });
				Assert.Equal("19", Ui.On(form, () => first.Text));
				Ui.On(form, () => TypeInto(first, "2"));
				Assert.True(Ui.On(form, () => second.Focused));
				Ui.On(form, () => { second.Text = ""; TypeInto(second, "16."); });
				Assert.Equal("16", Ui.On(form, () => second.Text));
				Assert.True(Ui.On(form, () => Ui.Control<TextBox>(form, "IPAddr3").Focused));
			}
			finally
			{
				Ui.Stop(form);
			}
		}

		[Fact]
		public void UpdateChecksThenSendsBothConfigsAndTheNewValuesShowOnReconnect()
		{
			Form1 form = Ui.Start(() => new Form1(), true);
			try
			{
				Ui.ChooseServer(form);
				int panelRestarts = Lab.Panel.Restarts;
				Ui.SetAddress(form, "NetMask", "255.255.0.255");
				Ui.Post(form, () => Ui.Control<Button>(form, "UpdateSettings").PerformClick());
				Assert.Equal("Invalid Netmask", Ui.CloseMessageBox());
				Assert.False(Lab.Server.Files.ContainsKey(CONFIG));

				Ui.SetAddress(form, "IPAddr", "192.168.60.10");
				Ui.SetAddress(form, "PanelIPAddr", "192.168.60.11");
				Ui.SetAddress(form, "NetMask", "255.255.255.0");
				Ui.SetAddress(form, "Gateway", "192.168.60.1");
				Ui.SetAddress(form, "DNS", "192.168.60.2");
				Ui.Post(form, () => Ui.Control<Button>(form, "UpdateSettings").PerformClick());
				UpdateProgress progress = Ui.OpenForm<UpdateProgress>();
				Button close = Ui.Control<Button>(progress, "closeButton_");
				Ui.WaitFor(() => Ui.On(progress, () => close.Enabled) ? close : null, 60000);

				string[] steps = Ui.On(progress, () => Ui.Control<ListBox>(progress, "messageList_").Items.Cast<string>().ToArray());
				Assert.Contains("PASS: Configuration downloaded to server successfully.", steps);
				Assert.Contains("Successfully updated server settings via Sophia", steps);
				Assert.Contains("PASS: Configuration downloaded to front panel successfully.", steps);
				// The TFTP server reports a transfer on its own thread, after the device has its last block.
				Ui.WaitFor(() => Ui.On(progress, () => Ui.Control<ListBox>(progress, "messageList_").Items.Cast<string>().FirstOrDefault(step => step.StartsWith("TFTP: sent "))), 5000);
				Assert.Contains("IP=\"192.168.60.10\" IPMask=\"255.255.255.0\" gatewayIP=\"192.168.60.1\" DNS=\"192.168.60.2\"", Encoding.UTF8.GetString(Lab.Server.Files[CONFIG]));
				Assert.Contains("IP=\"192.168.60.11\"", Encoding.UTF8.GetString(Lab.Panel.Files[CONFIG]));
				Assert.Equal(new[] { "192.168.60.10", "255.255.255.0", "192.168.60.1", "192.168.60.2" }, Lab.Server.StaticSettings);
				Assert.False(Lab.Server.Dhcp);
				Assert.True(SpinWait.SpinUntil(() => Lab.Panel.Restarts == panelRestarts + 1, 5000));

				Ui.Post(progress, () => close.PerformClick());
				Assert.Equal("Disconnected from device", Ui.CloseMessageBox());
				Assert.Equal("Server: None", Ui.Status(form));

				Ui.Post(form, () => Ui.MenuItem(form, "fileToolStripMenuItem", "connectToolStripMenuItem").PerformClick());
				Ui.ChooseServer(form);
				Assert.Equal("192.168.60.10", Ui.Address(form, "IPAddr"));
				Assert.Equal("192.168.60.11", Ui.Address(form, "PanelIPAddr"));
				Assert.Equal("192.168.60.1", Ui.Address(form, "Gateway"));
			}
			finally
			{
				Ui.Stop(form);
			}
		}
	}
}
