/*
 * xUnit tests that run Commands against the lab devices, reading Lab.Server and Lab.Panel, the
 * Device objects, directly to check what each command did. Tests that need files started over TFTP
 * through Lab.StartTftp and stop that server in finally, so a failed assertion does not leave it
 * running. Tests that change a device's serial number set it back to S1234 at the end.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using DorteTia;
using Xunit;

namespace Tests
{
	public class CommandsTests
	{
		/// <summary>
		/// Shared by all tests; the lock is there because progress callbacks may arrive on other
		/// threads.
		/// </summary>
		static readonly List<string> feedback_ = new List<string>();
		static readonly Commands.InvokedCall<string> Feedback = message => { lock (feedback_) feedback_.Add(message); };

		/// <summary>
		/// xUnit builds a new instance for every test, so Lab.Start runs before each one.
		/// </summary>
		public CommandsTests()
		{
			Lab.Start();
		}

		[Fact]
		public void DiscoverDevicesFindsEachDeviceOnce()
		{
			List<IPAddress> found = Commands.DiscoverDevices(Feedback);

			// Exactly two, so an address reported twice fails the test.
			Assert.Equal(2, found.Count);
			Assert.Contains(Lab.Server.Address, found);
			Assert.Contains(Lab.Panel.Address, found);
		}

		[Fact]
		public void QueryFactorySettingsReturnsTheDevicesSettings()
		{
			SortedDictionary<string, string> settings = Commands.QueryFactorySettings(Lab.Panel.Address, Feedback);

			Assert.Equal("TSNS03", settings["deviceType"]);
			Assert.Equal(Lab.Panel.Name, settings["deviceName"]);
			Assert.Equal(Lab.Panel.Serial, settings["serialNum"]);
			Assert.Equal(Lab.Panel.Mac, settings["macAddr"]);
		}

		[Fact]
		public void SetSerialNumberStoresItAndEndsFactoryTest()
		{
			// Set first, so the OFF read below shows that setting the serial turned factory test
			// off.
			Lab.Panel.FactoryTest = true;
			Assert.Null(Commands.SetSerialNumber(Lab.Panel.Address, "S9876", Feedback));

			SortedDictionary<string, string> settings = Commands.QueryFactorySettings(Lab.Panel.Address, Feedback);
			Assert.Equal("S9876", settings["serialNum"]);
			Assert.Equal("OFF", settings["factoryTest"]);
			// An empty serial makes the device refuse, and its reason comes back as the error
			// string.
			Assert.Equal("No serial number given", Commands.SetSerialNumber(Lab.Panel.Address, "", Feedback));
			Lab.Panel.Serial = "S1234";
		}

		[Fact]
		public void RestartIsCountedOrReportsItsFailure()
		{
			int before = Lab.Server.Restarts;
			Assert.Null(Commands.Restart(Lab.Server.Address, Feedback));
			// The restart is seen asynchronously, so this waits up to 5 seconds and the Equal
			// below does the checking.
			SpinWait.SpinUntil(() => Lab.Server.Restarts > before, 5000);
			Assert.Equal(before + 1, Lab.Server.Restarts);

			// Lab.Nobody is an address where no device answers.
			Assert.StartsWith("Failed to run #RESTART: ", Commands.Restart(Lab.Nobody, Feedback));
		}

		[Fact]
		public void DebugLaunchAndKillStartAndStopAProgram()
		{
			Assert.Null(Commands.DebugLaunch(Lab.Server.Address, "\\Flashdisk\\app.exe", Feedback));
			Assert.True(SpinWait.SpinUntil(() => Lab.Server.Running.Contains("\\Flashdisk\\app.exe"), 5000));
			Assert.Null(Commands.DebugKill(Lab.Server.Address, "\\Flashdisk\\app.exe", Feedback));
			Assert.True(SpinWait.SpinUntil(() => !Lab.Server.Running.Contains("\\Flashdisk\\app.exe"), 5000));
		}

		[Fact]
		public void UpdateFirmwareSendsEachFileInOrder()
		{
			// TempFile's second argument is the length in bytes; 5000 bytes takes ten DATA blocks,
			// 1024 ends with an empty third block, and the 0-byte file is a single empty block.
			FileInfo firmware = Lab.TempFile("firmware.bin", 5000), config = Lab.TempFile("config.xml", 1024);
			FileInfo skin = Lab.TempFile("skin.swf", 700), other = Lab.TempFile("extra.dat", 0);
			TFTP.Server tftp = Lab.StartTftp();
			try
			{
				Lab.Server.Received.Clear();
				// A null S-record argument skips that step.
				Assert.Null(Commands.UpdateFirmware(Lab.Server.Address, firmware, config, skin, null, new List<FileInfo> { other }, Feedback));
			}
			finally
			{
				tftp.Stop();
			}

			// The device keeps the skin as index.swf, and "firmware" is its name for an UPDATE
			// download, which arrives last.
			Assert.Equal(new[] { "index.swf", "config.xml", "extra.dat", "firmware" }, Lab.Server.Received);
			Assert.Equal(File.ReadAllBytes(skin.FullName), Lab.Server.Files["index.swf"]);
			Assert.Equal(File.ReadAllBytes(config.FullName), Lab.Server.Files["config.xml"]);
			Assert.Empty(Lab.Server.Files["extra.dat"]);
			Assert.Equal(File.ReadAllBytes(firmware.FullName), Lab.Server.Firmware);
		}

		[Fact]
		public void UpdateFirmwareSendsTheSRecordAfterTheRestartWait()
		{
			FileInfo firmware = Lab.TempFile("firmware.bin", 100), srec = Lab.TempFile("oem.srec", 2000);
			TFTP.Server tftp = Lab.StartTftp();
			try
			{
				Assert.Null(Commands.UpdateFirmware(Lab.Server.Address, firmware, null, null, srec, new List<FileInfo>(), Feedback));
			}
			finally
			{
				tftp.Stop();
			}

			Assert.Equal(File.ReadAllBytes(srec.FullName), Lab.Server.OemImage);

			// An S-record that the TFTP server can no longer open fails after the restart, and that
			// failure is returned, not resent.
			FileInfo lost = Lab.TempFile("lost.srec", 10);
			// Reading Length while the file still exists is what lets the FileInfo keep it after
			// the delete.
			Assert.Equal(10, lost.Length);
			File.Delete(lost.FullName);
			tftp = Lab.StartTftp();
			try
			{
				// Starts non-null so that a callback that never runs cannot pass as success.
				string error = "not completed";
				ManualResetEvent completed = new ManualResetEvent(false);
				Commands.UpdateFirmwareAsync(Lab.Server.Address, firmware, null, null, lost, new List<FileInfo>(), Feedback,
					result => { error = result; completed.Set(); });
				// 180 seconds leaves room for the restart wait before the S-record is sent.
				Assert.True(completed.WaitOne(180000));
				Assert.Contains("failed", error);
			}
			finally
			{
				tftp.Stop();
			}
		}

		[Fact]
		public void UpdateFirmwareStopsAtAFileTheServerCannotGive()
		{
			FileInfo firmware = Lab.TempFile("firmware.bin", 100), missing = Lab.TempFile("missing.dat", 10);
			// The length stays known to the FileInfo, but the TFTP server can no longer open the file.
			Assert.Equal(10, missing.Length);
			File.Delete(missing.FullName);
			TFTP.Server tftp = Lab.StartTftp();
			string error;
			try
			{
				Lab.Server.Received.Clear();
				error = Commands.UpdateFirmware(Lab.Server.Address, firmware, null, null, null, new List<FileInfo> { missing }, Feedback);
			}
			finally
			{
				tftp.Stop();
			}

			Assert.Contains("failed", error);
			// Nothing at all reaches the device, the firmware included, once a file cannot be
			// given.
			Assert.Empty(Lab.Server.Received);
		}

		[Fact]
		public void ResetDeviceForAServerClearsTheSerialAndRestoresTheMac()
		{
			int restarts = Lab.Server.Restarts;
			// For a server, the serial is cleared, the given MAC is set and the device is
			// restarted; the empty folder argument is not used here.
			Assert.Null(Commands.ResetDevice(Lab.Server.Address, "NS03", "00:50:c2:00:01:1e", "", Feedback));

			Assert.Equal("", Lab.Server.Serial);
			Assert.Equal("00:50:c2:00:01:1e", Lab.Server.Mac);
			Assert.True(SpinWait.SpinUntil(() => Lab.Server.Restarts == restarts + 1, 5000));
			Lab.Server.Serial = "S1234";
		}

		[Fact]
		public void ResetDeviceForATouchScreenUploadsAndLaunchesTheResetProgram()
		{
			string folder = Path.Combine(Path.GetTempPath(), "dortetia-tests", "configs");
			if (Directory.Exists(folder))
			{
				Directory.Delete(folder, true);
			}
			// Without the folder/TSNS03 reset file, the reset fails before any TFTP server is
			// started.
			Assert.StartsWith("Could not find reset firmware file: ", Commands.ResetDevice(Lab.Panel.Address, "TSNS03", "", folder, Feedback));

			Directory.CreateDirectory(Path.Combine(folder, "TSNS03"));
			File.WriteAllBytes(Path.Combine(folder, "TSNS03", Commands.RESET_TOUCHSCREEN_FILE_NAME), new byte[] { 1, 2, 3 });
			TFTP.Server tftp = Lab.StartTftp();
			try
			{
				Assert.Null(Commands.ResetDevice(Lab.Panel.Address, "TSNS03", "", folder, Feedback));
			}
			finally
			{
				tftp.Stop();
			}

			Assert.Equal(new byte[] { 1, 2, 3 }, Lab.Panel.Files["TSReset.exe"]);
			// In the stub, launching \Flashdisk\FILEROOT\TSReset.exe while TSReset.exe has been
			// received clears the serial.
			Assert.True(SpinWait.SpinUntil(() => Lab.Panel.Serial == "", 5000));
			Assert.Contains("\\Flashdisk\\FILEROOT\\TSReset.exe", Lab.Panel.Running);
			Lab.Panel.Serial = "S1234";
		}

		[Fact]
		public void SendFileAsyncReportsProgressAndCompletes()
		{
			// 1500 bytes goes as two full blocks and one block of 476 bytes.
			FileInfo file = Lab.TempFile("page.html", 1500);
			List<string> progress = new List<string>();
			string result = "not completed";
			ManualResetEvent completed = new ManualResetEvent(false);
			TFTP.Server tftp = Lab.StartTftp();
			try
			{
				Commands.SendFileAsync(Lab.Panel.Address, file, "page.html", message => { lock (progress) progress.Add(message); },
					error => { result = error; completed.Set(); });
				Assert.True(completed.WaitOne(30000));
			}
			finally
			{
				tftp.Stop();
			}

			// A null result means the send succeeded.
			Assert.Null(result);
			Assert.Contains(progress, message => message.StartsWith("page.html: "));
			Assert.Equal(File.ReadAllBytes(file.FullName), Lab.Panel.Files["page.html"]);
		}
	}
}
