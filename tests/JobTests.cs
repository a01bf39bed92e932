using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Daltabex.Tests
{
    // Each job of the central, through a started Daltabex.exe, as a tablet uses it.
    // GameIDs.xml of the layout: Pong 1, Garden 2, Level1 3, Level2 4, DebugTool 5.
    public class JobTests
    {
        /// <summary>
        /// Each pair is the little-endian short 0x2694.
        /// </summary>
        static readonly byte[] FixedPins = { 0x94, 0x26, 0x94, 0x26 }; //9876 twice

        /// <summary>
        /// Bytes((byte)0xA, (short)1234) gives 0A D2 04. Bytes must be cast: an int part gives four
        /// bytes, and a part of any type not handled becomes a failed cast to string.
        /// </summary>
        static byte[] Bytes(params object[] parts)
        {
            List<byte> bytes = new List<byte>();
            foreach (object part in parts)
            {
                if (part is byte single) bytes.Add(single);
                else if (part is byte[] many) bytes.AddRange(many);
                else if (part is short number) bytes.AddRange(BitConverter.GetBytes(number));
                else if (part is int large) bytes.AddRange(BitConverter.GetBytes(large));
                else if (part is float real) bytes.AddRange(BitConverter.GetBytes(real));
                else bytes.AddRange(Encoding.ASCII.GetBytes((string)part));
            }
            return bytes.ToArray();
        }

        // The game menu (0x10 answered by 0x3): content id -> menu id.
        static Dictionary<byte, short> Menu(Central central)
        {
            // The reply is read as 0x3, then a short with the byte length of the entries, then
            // 3-byte entries each made of a short menu id and a content id byte. A length of 15
            // gives entries at 3, 6, 9, 12 and 15. A repeated content id keeps its last menu id.
            central.Send(0x10);
            byte[] menu = central.Expect(0x3);
            Dictionary<byte, short> ids = new Dictionary<byte, short>();
            for (int at = 3; at < 3 + BitConverter.ToInt16(menu, 1); at += 3)
                ids[menu[at + 2]] = BitConverter.ToInt16(menu, at);
            return ids;
        }

        [Fact]
        public void StartRunsTheOtherProgramsAndEndsThemAtExit()
        {
            using (Central central = new Central())
            {
                string[] programs = { "InteractiveSurfaceDetectionSoftware.exe", "ProjectorModule.exe", "LocalMenu" };
                // Waits until the detection software, the projector module and the local menu are
                // running, and until the projector has been switched on.
                Central.WaitFor(() => programs.All(program => central.Running(program).Count > 0), "the programs to start");
                central.ExpectLine("Projector module: PowerOn, power on, input SetInputHDMI1");
                // 0x24 starts the calibration aid. Its language line shows it connected, so exit
                // also has to end a program that is talking to the central.
                central.Send(0x24);
                central.ExpectLine("CallibrationAid.exe: language en"); //its connection is closed at exit

                central.Send(0x14);
                // 0x14 ends the central with exit code 1, and no program from the folder may
                // outlive it.
                Assert.Equal(1, central.ExitCode());
                Central.WaitFor(() => central.Running(".exe").Count == 0, "the programs to end");
            }
        }

        [Fact]
        public void MissingDetectionSoftwareEndsWithExitCodeFour()
        {
            // A missing detection executable and a missing folder must both end the central with
            // code 4.
            foreach (string missing in new[] { "DetectionSoftware/InteractiveSurfaceDetectionSoftware.exe", "DetectionSoftware" })
                using (Central central = new Central(remove: missing))
                {
                    Assert.Equal(4, central.ExitCode());
                }
        }

        [Fact]
        public void BeaconAnswersTablets()
        {
            using (Central central = new Central())
            using (UdpClient beacon = new UdpClient())
            {
                // This only makes sure the central is up, because Send waits for port 2238 to
                // accept. The beacon is then sent one 0x18 datagram on UDP 2235 and must echo it.
                // ReceiveTimeout keeps Receive from waiting forever.
                central.Send(0xC); //connects once the central listens
                beacon.Client.ReceiveTimeout = 5000;
                beacon.Send(new byte[] { 0x18 }, 1, "127.0.0.1", 2235);
                IPEndPoint from = null;
                Assert.Equal(new byte[] { 0x18 }, beacon.Receive(ref from));
            }
        }

        [Fact]
        public void PinsAreListedAddedRemovedAndSaved()
        {
            using (Central central = new Central())
            {
                // The pin list comes as 0x5, a count and two bytes per pin. 0xA with 1234 makes
                // the count 3 and saves PINs.xml, and 0x9 removes it again.
                central.Send(0x7);
                central.Expect(Bytes((byte)0x5, (byte)2, FixedPins));
                central.Send(Bytes((byte)0xA, (short)1234));
                central.Expect(Bytes((byte)0x5, (byte)3, FixedPins, (short)1234));
                Assert.Contains("1234", File.ReadAllText(Path.Combine(central.Folder, "PINs.xml")));
                central.Send(Bytes((byte)0x9, (short)1234));
                central.Expect(Bytes((byte)0x5, (byte)2, FixedPins));
            }
        }

        [Fact]
        public void FixedPinsStayAndKnownPinsAreNotAddedTwice()
        {
            using (Central central = new Central())
            {
                // Adding 1234 a second time leaves the list unchanged. So does removing the fixed
                // 9876. 0x8 leaves only the fixed pins.
                byte[] withUserPin = Bytes((byte)0x5, (byte)3, FixedPins, (short)1234);
                central.Send(Bytes((byte)0xA, (short)1234));
                central.Expect(withUserPin);
                central.Send(Bytes((byte)0xA, (short)1234));
                central.Expect(withUserPin);
                central.Send(Bytes((byte)0x9, (short)9876));
                central.Expect(withUserPin);
                central.Send(0x8);
                central.Expect(Bytes((byte)0x5, (byte)2, FixedPins));
            }
        }

        [Fact]
        public void TwoCommandsInOnePacketAreBothAnswered()
        {
            using (Central central = new Central())
            {
                // Both commands arrive in one write, and the pin list and the volume reply (0x11)
                // must both come back.
                central.Send(0x7, 0x26);
                central.Expect(Bytes((byte)0x5, (byte)2, FixedPins));
                central.Expect(0x11);

                // LingerOption(true, 0) closes each connection with a reset instead of a normal
                // close. The exit code must then still be 1.
                for (int drop = 0; drop < 5; drop++) //the reset comes before the answer is sent about every other time
                    using (TcpClient dropped = new TcpClient("127.0.0.1", 2238) { LingerState = new LingerOption(true, 0) })
                        dropped.GetStream().Write(new byte[] { 0x7 }, 0, 1);
                central.ExpectLine("A Gui lost connection.");
                central.Send(0x14);
                Assert.Equal(1, central.ExitCode()); //not 255 from a send that failed
            }
        }

        [Fact]
        public void MenuListsTheGamesAndTheirLevels()
        {
            using (Central central = new Central())
            {
                Dictionary<byte, short> menu = Menu(central);
                // There are five content ids. Games 1, 2 and 5 have ids 11000, 11100 and 11200 in
                // some order. The levels 3 and 4 sit 10000 and 9990 below their game 2, so a
                // Garden id of 11100 gives 1100 and 1110.
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, menu.Keys.OrderBy(id => id));
                Assert.Equal(new[] { 11000, 11100, 11200 }, new int[] { menu[1], menu[2], menu[5] }.OrderBy(id => id));
                Assert.Equal(new[] { menu[2] - 10000, menu[2] - 9990 }, new int[] { menu[3], menu[4] }.OrderBy(id => id));
            }
        }

        [Fact]
        public void GamesAreBootedToldTheLanguageAndStopped()
        {
            using (Central central = new Central())
            {
                // 0x11 with a menu id boots that game, which is first told en. 0x1D then sends a
                // two-letter language to it.
                central.Send(Bytes((byte)0x11, Menu(central)[1]));
                central.ExpectLine("Pong.exe: language en");
                central.Send(Bytes((byte)0x1D, "de"));
                central.ExpectLine("Pong.exe: language de");

                // 0x5 boots the debug tool, which must be told the language already chosen and
                // replace Pong.
                central.Send(0x5);
                central.ExpectLine("DebugTool.exe: language de");
                Assert.Empty(central.Running("Pong.exe"));
                central.Send(0x24);
                central.ExpectLine("CallibrationAid.exe: language de");

                // 0xB stops the running game. Afterwards a pin list request must still be
                // answered, with no complaint about the closed game connection.
                central.Send(0xB);
                Central.WaitFor(() => central.Running("CallibrationAid.exe").Count == 0, "the game to end");
                central.Send(0x7);
                central.Expect(0x5); //the closed game connection is no longer read
                lock (central.Output)
                    Assert.DoesNotContain(central.Output, line => line.Contains("Game send invallid message."));
            }
        }

        [Fact]
        public void LevelMenuIdBootsThatLevel()
        {
            using (Central central = new Central())
            {
                // 11900 leads to no game folder, so only a warning is logged. The menu id of
                // content 4 must boot Level2's own executable.
                central.Send(Bytes((byte)0x11, (short)11900)); //names no game folder
                central.ExpectLine("Warning: Invalid structure path lookup.");
                central.Send(Bytes((byte)0x11, Menu(central)[4]));
                central.ExpectLine("Games/Garden/Level2/Garden.exe: language en");
            }
        }

        [Fact]
        public void GameSettingsAreKeptAcrossRestarts()
        {
            using (Central central = new Central())
            {
                short pong = Menu(central)[1];
                // 0x21 carries a menu id and the settings text. 0x23 with the same id must return
                // 0xF and that text, also after an exit and a Start in the same folder that keeps
                // GameSettings.xml.
                central.Send(Bytes((byte)0x21, pong, "speed=3"));
                Central.WaitFor(() => File.Exists(Path.Combine(central.Folder, "GameSettings.xml")), "the settings to be saved");
                central.Send(Bytes((byte)0x23, pong));
                central.Expect(Bytes((byte)0xF, "speed=3"));

                central.Send(0x14);
                Assert.Equal(1, central.ExitCode());
                central.Start();
                central.Send(Bytes((byte)0x23, pong));
                central.Expect(Bytes((byte)0xF, "speed=3"));
            }
        }

        [Fact]
        public void DetectionCommandsReachTheDetectionSoftwareAndItsAnswersComeBack()
        {
            using (Central central = new Central())
            {
                // Eight floats, 32 bytes.
                byte[] corners = Bytes(1f, 2f, 3f, 4f, 5f, 6f, 7f, 8f);
                // Sent before the detection software connects, after which its info text must
                // appear in the output whole.
                central.Send(0x19); //before the detection software has connected
                central.ExpectLine("Detection software stand-in connected"); //the whole info text
                // 0x1A carries a short 33 and 0x19, and the reply is expected as 0xD, 33. Then 0x4
                // with the corners, 0x2 and 0x13 are each checked against their expected replies.
                central.Send(Bytes((byte)0x1A, (short)33, (byte)0x19));
                central.Expect(0xD, 33);
                central.Send(Bytes((byte)0x4, corners));
                central.Expect(0x8, 1);
                central.Send(0x2);
                central.Expect(Bytes((byte)0x2, corners));
                central.Send(0x13);
                central.Expect(0x8, 1);
            }
        }

        [Fact]
        public void SystemStatusFollowsTheDetectionSoftware()
        {
            using (Central central = new Central())
            {
                // 0xC reports the system status: 1 while the detection software is connected. It
                // must drop to 0 once the process is killed, and return to 1 after the software is
                // started again and reconnects.
                central.Send(0xC);
                central.Expect(0x6, 1);
                central.Running("InteractiveSurfaceDetectionSoftware.exe").ForEach(Central.Kill);
                central.Expect(0x6, 0);
                central.Send(0x19, 0x19); //to the lost connection
                central.Expect(0x6, 1); //started again, and connected
            }
        }

        [Fact]
        public void ProjectorIsSwitchedOnAtStartAndCommanded()
        {
            using (Central central = new Central())
            {
                central.ExpectLine("Projector module: PowerOn, power on, input SetInputHDMI1");
                // 0x17 asks for the power state, answered as 0xA and the state. 0x18 with 0 is
                // answered by 0xB, after which the state reads 0.
                central.Send(0x17);
                central.Expect(0xA, 1);
                central.Send(0x18, 0);
                central.Expect(0xB);
                central.Send(0x17);
                central.Expect(0xA, 0);
            }
        }

        [Fact]
        public void ProjectorAnswersThatAreNotDoneAreReported()
        {
            using (Central central = new Central())
            {
                // Waits for the connection so that 0xE reaches the module. The expected length
                // bytes are the ASCII lengths of the texts, 27 and 33.
                central.ExpectLine("Projector module connected to central.");
                central.Send(0xE, 1);
                central.Expect(Bytes((byte)0xB, (byte)0x7, (byte)27, "Not supported in this setup"));

                // With the module gone, SendCommand finds no connection and gives 0xFF to the
                // callback. The test expects that to come back as the error text.
                central.Running("ProjectorModule.exe").ForEach(Central.Kill);
                central.ExpectLine("Lost projector module connection");
                central.Send(0xD, 1);
                central.Expect(Bytes((byte)0xB, (byte)0x7, (byte)33, "ERROR: failed To controll beamer."));
            }
        }

        [Fact]
        public void VolumeIsSetAndGot()
        {
            using (Central central = new Central())
            {
                // 0x12 sets the volume to 42 and 0x26 asks for it, answered as 0x11 and the value.
                central.Send(0x12, 42);
                central.Send(0x26);
                central.Expect(0x11, 42);
            }
        }

        [Fact]
        public void AppVersionIsCheckedAndTheApkHandedOut()
        {
            using (Central central = new Central())
            {
                int build = int.Parse(File.ReadAllText(Path.Combine(central.Folder, "BuildVersionAPP.txt")));
                // 0x25 with the build number from BuildVersionAPP.txt is answered 0x10, 1. Any
                // other number gets 0x10, 0.
                central.Send(Bytes((byte)0x25, build));
                central.Expect(0x10, 1);
                central.Send(Bytes((byte)0x25, build + 1));
                central.Expect(0x10, 0);

                byte[] apk = File.ReadAllBytes(Path.Combine(central.Folder, "Daltabex.apk"));
                // Port 2239 sends the apk as an Int32 length followed by the file's bytes.
                using (TcpClient client = new TcpClient("127.0.0.1", 2239))
                {
                    BinaryReader reader = new BinaryReader(client.GetStream());
                    Assert.Equal(apk.Length, reader.ReadInt32());
                    Assert.Equal(apk, reader.ReadBytes(apk.Length));
                }
            }
        }

        [Fact]
        public void CouplingSendsTheMacAddresses()
        {
            using (Central central = new Central())
            {
                central.Send(0x16);
                // The expected text is 0x9, then each non-loopback interface's address as
                // PhysicalAddress.ToString gives it, each followed by '@'.
                central.Expect(Bytes((byte)0x9, string.Concat(NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(nic => nic.GetPhysicalAddress() + "@"))));
            }
        }

        [Fact]
        public void GuiTextAndUnknownCommandsAreLogged()
        {
            using (Central central = new Central())
            {
                // 0x6 text from a tablet must be logged as a warning. An unknown byte such as 0xFE
                // must be logged as an invalid message.
                central.Send(Bytes((byte)0x6, "hello from a tablet"));
                central.ExpectLine("Warning: hello from a tablet");
                central.Send(0xFE);
                central.ExpectLine("Warning: Gui send an invallid message to central.");
            }
        }

        [Fact]
        public void ShutdownForAnUpdateSwitchesTheProjectorOffFirst()
        {
            // Started with UpdateNeeded. After 0x15 the central must exit with 2 and must have
            // sent PowerOff to the module first, which is why the test waits for the module to
            // connect.
            using (Central central = new Central("UpdateNeeded"))
            {
                central.ExpectLine("Projector module connected to central.");
                central.Send(0x15);
                Assert.Equal(2, central.ExitCode());
                central.ExpectLine("Projector module: PowerOff, power off, input SetInputHDMI1");
            }
        }

        [Fact]
        public void DmxBoxIsSentThePresetAtExit()
        {
            // Listens on 8089 before the central starts, so its request at exit finds a listener.
            // The first request line must start with the preset GET. Stop in finally frees the
            // port even when an assertion fails.
            TcpListener dmx = new TcpListener(IPAddress.Loopback, 8089);
            dmx.Start();
            try
            {
                using (Central central = new Central())
                {
                    central.Send(0x14);
                    Assert.Equal(1, central.ExitCode());
                    Assert.True(dmx.Pending(), "the DMX box got no connection");
                    using (TcpClient box = dmx.AcceptTcpClient())
                        Assert.StartsWith("GET /live.htm?Oa ", new StreamReader(box.GetStream()).ReadLine());
                }
            }
            finally
            {
                dmx.Stop();
            }
        }
    }
}
