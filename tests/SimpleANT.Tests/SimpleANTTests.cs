/*
 * Tests the SimpleANT sensor classes, the AppDevice TCP bridge and DataFactory against simulated
 * hardware: an AntStick with a chosen channel count and a UsbBleAdapter holding named Peripheral
 * objects. AntSensor and Peripheral objects push raw pages or notifications into the opened
 * devices. Each test opens its device, asserting that Open succeeds, then feeds byte frames and
 * checks the derived speed, cadence, power or heart rate and the commands written back. The tests
 * share static USB state and the static AppDevice.Port, so the assembly attribute turns off
 * parallel runs. The constructor plugs the hardware and initialises AntUsb and BleUsb before every
 * test, and Dispose unplugs both afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ANT_Managed_Library;
using BleAdapter;
using SimpleANT;
using SimpleANT.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleANT.Tests
{
    // Each test gets a fresh ANT stick and BLE adapter (the statics of AntUsb/BleUsb follow them) and unplugs them.
    public class SimpleANTTests : IDisposable
    {
        /// <summary>
        /// Plugged in the constructor before AntUsb.Init, so the ANT layer works on this stick's
        /// channels.
        /// </summary>
        readonly AntStick _stick;
        /// <summary>
        /// Plugged by the field initialiser, which runs before the constructor body, so the adapter
        /// already exists when BleUsb.Init is called.
        /// </summary>
        readonly UsbBleAdapter _adapter = UsbBleAdapter.Plug();

        /// <summary>
        /// xUnit calls this parameterless constructor; eight channels let one test open several ANT
        /// devices at once.
        /// </summary>
        public SimpleANTTests() : this(8) { }

        /// <summary>
        /// The stick is plugged before both Init calls; AntUsb_HandsOutFreeChannelsAndTakesThemBack
        /// repeats the same plug-then-Init order with a one-channel stick.
        /// </summary>
        SimpleANTTests(int channels)
        {
            _stick = AntStick.Plug(channels);
            AntUsb.Init();
            BleUsb.Init();
        }

        /// <summary>
        /// Runs after every test, so the next test's constructor plugs new hardware instead of
        /// reusing this test's stick and adapter.
        /// </summary>
        public void Dispose()
        {
            _stick.Unplug();
            _adapter.Unplug();
        }

        /// <summary>
        /// Builds an 8-byte speed or cadence page: byte 0 is the page, bytes 1 to 3 are 0xFF, bytes
        /// 4 and 5 are the event time and bytes 6 and 7 the revolution count, both little-endian.
        /// For example, Rev(1024, 12) gives {0, 0xFF, 0xFF, 0xFF, 0x00, 0x04, 0x0C, 0x00}. The byte
        /// casts keep only the low 16 bits of each value.
        /// </summary>
        static byte[] Rev(int time, int count, byte page = 0)
        {
            return new byte[] { page, 0xFF, 0xFF, 0xFF, (byte)time, (byte)(time >> 8), (byte)count, (byte)(count >> 8) };
        }

        /// <summary>
        /// Asserts that the device opened on the plugged stick, then returns a sensor with device
        /// number 4660 and the given type that broadcasts pages to it.
        /// </summary>
        static AntSensor OpenAnt(AntDevice device, AntDeviceType type)
        {
            Assert.True(device.Open());
            return new AntSensor(4660, (byte)type);
        }

        /// <summary>
        /// The peripheral is added to the adapter before Open, and the device's Name matches it; p
        /// is handed back so the test can send notifications.
        /// </summary>
        static T OpenBle<T>(UsbBleAdapter adapter, string name, out Peripheral p) where T : BleDevice, new()
        {
            p = new Peripheral(name);
            adapter.Add(p);
            var device = new T { Name = name };
            Assert.True(device.Open());
            return device;
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick a free loopback port; the listener is stopped again
        /// so AppDevice can bind that port.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void AntSpeed_KmhFromRevolutions_StalledPagesFallToZeroAfterLimit()
        {
            var speed = new AntSpeed();
            var sensor = OpenAnt(speed, AntDeviceType.Speed);
            sensor.Broadcast(Rev(0, 10));
            Assert.Equal(0, speed.Speed); // first page after Open only seeds
            sensor.Broadcast(Rev(1024, 12)); // 2 × 2 m in 1 s
            // The revolution count goes up by 2 over 1024 ticks, which is 1 s; at 2 m per
            // revolution that is 4 m/s, and 4 × 3.6 = 14.4 km/h.
            Assert.Equal(14.4, speed.Speed, 6);
            Assert.Equal(4660, speed.Profile.DeviceNumber); // learnt from the channel ID
            // An unchanged page counts as a miss: these four repeats keep 14.4, and the fifth
            // repeat below drops the speed to 0.
            for (int i = 0; i < 4; i++) sensor.Broadcast(Rev(1024, 12));
            Assert.Equal(14.4, speed.Speed, 6);
            sensor.Broadcast(Rev(1024, 12));
            Assert.Equal(0, speed.Speed);
            sensor.Broadcast(Rev(2048, 20, 1)); // pages 1..5 carry no speed
            Assert.Equal(0, speed.Speed);
            Assert.True(speed.Close());
        }

        [Fact]
        public void AntCadenceAndSAC_RpmAndKmh()
        {
            var cadence = new AntCadence();
            var sac = new AntSAC();
            var cs = OpenAnt(cadence, AntDeviceType.Cadence);
            var ss = OpenAnt(sac, AntDeviceType.SAC);
            cs.Broadcast(Rev(0, 0));
            cs.Broadcast(Rev(512, 1)); // 1 rev in 0.5 s
            // 512 ticks is 0.5 s, so 1 revolution gives 2 rev/s, and 2 × 60 = 120 rpm.
            Assert.Equal(120, cadence.Cadence, 6);
            ss.Broadcast(new byte[8]);
            // Layout used here: bytes 0 and 1 hold the crank time (0x0400 = 1024), bytes 2 and 3
            // the crank count 3, bytes 4 and 5 the wheel time (0x0800 = 2048) and bytes 6 and 7
            // the wheel count 4. That gives 3 rev/s × 60 = 180 rpm, and 2 rev/s × 2 m × 3.6 = 14.4
            // km/h.
            ss.Broadcast(new byte[] { 0, 4, 3, 0, 0, 8, 4, 0 }); // crank 3 revs/1 s, wheel 4 revs/2 s
            Assert.Equal(180, sac.Cadence, 6);
            Assert.Equal(14.4, sac.Speed, 6);
        }

        [Fact]
        public void AntUsb_HandsOutFreeChannelsAndTakesThemBack()
        {
            // Replaces the eight-channel stick with a one-channel stick and initialises AntUsb
            // again, so channels are handed out from the new stick. Dispose still calls Unplug on
            // _stick.
            _stick.Unplug();
            var stick = AntStick.Plug(1);
            AntUsb.Init();
            try
            {
                var a = new AntSpeed();
                var b = new AntCadence();
                Assert.True(a.Open());
                Assert.False(b.Open()); // no free channel
                Assert.True(a.Close());
                // Closing a gives its only channel back, so b can now take it.
                Assert.True(b.Open());
                Assert.Equal(DeviceStatus.Open, b.Status);
            }
            finally
            {
                stick.Unplug();
            }
            // Once the stick in use is unplugged, AntUsb no longer reports a connection.
            Assert.False(AntUsb.IsConnect);
        }

        [Fact]
        public void AntPower_Page0x10_AveragePowerCadenceAndSpeed()
        {
            var power = new AntPower();
            var sensor = OpenAnt(power, AntDeviceType.Power);
            // Page 0x10 as used here: byte 1 is the event count, byte 3 the cadence (0xFF means
            // none) and bytes 4 and 5 the accumulated power. The first page only sets the base, so
            // power stays 0 while cadence reads 80.
            sensor.Broadcast(new byte[] { 0x10, 1, 0xFF, 80, 0xE8, 0x03, 0, 0 }); // acc 1000
            Assert.Equal(0, power.Power);
            Assert.Equal(80, power.Cadence);
            sensor.Broadcast(new byte[] { 0x10, 3, 0xFF, 0xFF, 0xDC, 0x05, 0, 0 }); // acc 1500 over 2 events, no cadence
            // (1500 − 1000) / (3 − 1) = 250 W; the 0xFF cadence byte leaves the earlier 80 in
            // place.
            Assert.Equal(250, power.Power);
            Assert.Equal(80, power.Cadence);
            Assert.Equal(35, power.Speed);
            sensor.Broadcast(new byte[] { 0x11, 9, 0, 0, 0, 0, 0, 0 }); // other pages ignored
            Assert.Equal(250, power.Power);
        }

        [Fact]
        public void AntRiding_Page0x19_AndSlopeSendsGradeCommand()
        {
            var riding = new AntRiding();
            var sensor = OpenAnt(riding, AntDeviceType.Riding);
            // Page 0x19 as used here: byte 1 is the event count, byte 2 the cadence and bytes 3
            // and 4 the accumulated power, 0x03E8 = 1000 here and 0x0578 = 1400 in the next page.
            sensor.Broadcast(new byte[] { 0x19, 10, 85, 0xE8, 0x03, 0, 0, 0 });
            sensor.Broadcast(new byte[] { 0x19, 12, 0xFF, 0x78, 0x05, 0, 0, 0 }); // 1000 -> 1400 over 2 events
            // (1400 − 1000) / (12 − 10) = 200 W; the 0xFF cadence byte of the second page keeps
            // 85.
            Assert.Equal(200, riding.Power);
            Assert.Equal(85, riding.Cadence);
            Assert.Equal(Global.GetSpeedByPower(200, 0), riding.Speed);
            riding.Slope = 0.05; // (0.05 × 0.3 × 100 + 200) / 0.01 = 20150 = 0x4EB6
            // Single() checks that setting Slope sent exactly one command: page 0x33 with the
            // grade 20150 little-endian in bytes 5 and 6 and 0xFF in the other bytes.
            Assert.Equal(new byte[] { 0x33, 0xFF, 0xFF, 0xFF, 0xFF, 0xB6, 0x4E, 0xFF }, sensor.Received.Single());
            for (int i = 0; i < 4; i++) sensor.Broadcast(new byte[] { 0x19, 12, 0xFF, 0x78, 0x05, 0, 0, 0 });
            Assert.Equal(200, riding.Power); // four misses keep it
            sensor.Broadcast(new byte[] { 0x19, 12, 0xFF, 0x78, 0x05, 0, 0, 0 });
            Assert.Equal(0, riding.Power);
            riding.Slope = -10; // (-10 × 0.3 × 100 + 200) / 0.01 = -10000: held at 0
            Assert.Equal(new byte[] { 0x33, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0xFF }, sensor.Received.Last());
        }

        [Fact]
        public void BleSpeedCadenceHeart_FromNotifications()
        {
            Peripheral ps, pc, ph;
            var speed = OpenBle<BleSpeed>(_adapter, "speed", out ps);
            var cadence = OpenBle<BleCadence>(_adapter, "cadence", out pc);
            var heart = OpenBle<BleHeart>(_adapter, "heart", out ph);
            // Each notification reaches the device opened under the same peripheral name; byte 1
            // of the heart frame is read directly as 120 bpm.
            ps.Notify(new byte[] { 0x01, 0xF4 });
            pc.Notify(new byte[] { 0, 60 });
            ph.Notify(new byte[] { 0, 120 });
            Assert.Equal(10.33, speed.Speed, 6);
            Assert.Equal(9.96, cadence.Cadence, 6);
            Assert.Equal(120, heart.Heart);
            for (int i = 0; i < 3; i++) ps.Notify(new byte[] { 0x01, 0xF4 });
            Assert.Equal(10.33, speed.Speed, 6);
            ps.Notify(new byte[] { 0x01, 0xF4 }); // the same reading more than 3 times is a stall
            Assert.Equal(0, speed.Speed);
            ps.Notify(new byte[] { 0x01, 0xF4 }); // still the same reading: it stays a stall
            Assert.Equal(0, speed.Speed);
            pc.Notify(new byte[] { 0, 8 }); // 8 or below counts as 0
            Assert.Equal(0, cadence.Cadence);
            for (int i = 0; i < 6; i++) pc.Notify(new byte[] { 0, 60 }); // stalled from the 5th on
            Assert.Equal(0, cadence.Cadence);
            // After Close, notifications from this peripheral no longer change the device.
            speed.Close();
            ps.Notify(new byte[] { 0x02, 0x00 }); // closed: not routed
            Assert.Equal(0, speed.Speed);
        }

        [Fact]
        public void BleRidingX7_DeviceCodeParameterCodePollsResistanceSpeedPower()
        {
            // The simulated trainer reports 20 km/h and answers the device-code request with these
            // four bytes.
            var trainer = new XTrainer("X7-1", new byte[] { 0x12, 0x34, 0x56, 0x78 }) { Speed = 20 };
            _adapter.Add(trainer.Peripheral);
            var riding = new BleRiding { Name = "X7-1" };
            Assert.True(riding.Open()); // waits 5 s, then asks for the device code
            Assert.Equal(DeviceType.QXT7, riding.DeviceType);
            // The first write is the device-code request: 0x05 0xF1, eight zero bytes and 0x31.
            Assert.Equal(new byte[] { 0x05, 0xF1, 0, 0, 0, 0, 0, 0, 0, 0, 0x31 }, trainer.Peripheral.Written[0]);
            // The speed comes from the trainer's polled replies, so the test waits for it with
            // Program.Wait.
            Assert.True(Program.Wait(() => riding.Speed > 0));
            Assert.Equal(20, riding.Speed, 2);
            // After the device code is known, the parameter code the trainer receives must be
            // exactly these bytes.
            Assert.Equal(new byte[] { 0x0C, 0xE1, 0x29, 0xE6 }, trainer.ParamCode);
            riding.Slope = 0.03; // 2 × 20 + 14 + 10 × 3 = 84
            Assert.Equal(120, riding.Power); // (0.07 × 84 - 0.65) × 20 + 0.04 × 400
            // Waits for one more poll so the resistance worked out from the new slope has reached
            // the trainer.
            var polls = trainer.Polls;
            Assert.True(Program.Wait(() => trainer.Polls > polls));
            Assert.Equal(84, trainer.Resistance);
            riding.Close();
        }

        [Fact]
        public void BleRidingT7_PowerAndSpeedFromChecksummedNotifications()
        {
            Peripheral p;
            // With the name "T7-1", the device is detected as QXT7 as soon as it opens.
            var riding = OpenBle<BleRiding>(_adapter, "T7-1", out p);
            Assert.Equal(DeviceType.QXT7, riding.DeviceType);
            riding.Slope = 0.05;
            // Builds a 10-byte notification: page 0x19, the event count, cadence 80 and the
            // accumulated power little-endian in bytes 3 and 4. Bytes 8 and 9 hold a 16-bit
            // little-endian checksum, the sum of the first 8 bytes plus extra; any extra other
            // than 0 makes the checksum wrong.
            var frame = new Func<byte, int, int, byte[]>((evt, acc, extra) =>
            {
                var f = new byte[] { 0x19, evt, 80, (byte)acc, (byte)(acc >> 8), 0, 0, 0, 0, 0 };
                var sum = f.Take(8).Sum(b => b) + extra;
                f[8] = (byte)sum;
                f[9] = (byte)(sum >> 8);
                return f;
            });
            p.Notify(frame(1, 100, 0));
            p.Notify(frame(3, 600, 0));
            // (600 − 100) / (3 − 1) = 250 W; the speed is worked out from that power and the
            // current 5% slope.
            Assert.Equal(250, riding.Power);
            Assert.Equal(Global.GetSpeedByPower(250, 0.05), riding.Speed);
            p.Notify(frame(5, 2000, 1)); // bad checksum: dropped
            Assert.Equal(250, riding.Power);
            Assert.True(Program.Wait(() => p.Written.Count > 0)); // the poll sends the grade
            // The poll sends the same 5% grade command as the ANT trainer, 20150 = 0x4EB6.
            Assert.Equal(new byte[] { 0x33, 0xFF, 0xFF, 0xFF, 0xFF, 0xB6, 0x4E, 0xFF }, p.Written[0]);
            riding.Close();
            // A second Close must not throw, and the later Open starts the polling again.
            riding.Close();
            var sent = p.Written.Count;
            Assert.True(riding.Open()); // reopened, it polls again
            riding.Slope = -10; // held at 0, as for the ANT trainer
            Assert.True(Program.Wait(() => p.Written.Count > sent));
            Assert.Equal(new byte[] { 0x33, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0xFF }, p.Written.Last());
            riding.Close();
        }

        [Fact]
        public void AppDevice_ClientReportsGetsSlopeAndItsDisconnectZeroes()
        {
            // AppDevice.Port is static, so each test sets a free port before the device starts
            // listening.
            AppDevice.Port = FreePort();
            var app = new AppDevice();
            var changes = 0;
            app.ConnectedChange += (s, e) => changes++;
            // After Init, IsConnect is already true even though no client has connected yet.
            app.Init();
            Assert.True(app.IsConnect);
            using (var client = new TcpClient("127.0.0.1", AppDevice.Port))
            {
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                var reader = new StreamReader(client.GetStream());
                // A line that is not JSON goes first; the valid line after it must still update
                // the values, so the bad line has to be skipped.
                writer.WriteLine("not json");
                // Program.AppLine takes speed, cadence, power and heart rate in that order, as the
                // asserts on Speed 20.5, Cadence 80 and Heart 120 show.
                writer.WriteLine(Program.AppLine(new double[] { 20.5, 80, 150, 120 }));
                Assert.True(Program.Wait(() => app.Heart == 120));
                Assert.True(app.HasClient);
                Assert.Equal(new[] { 21, 22 }, app.Devices);
                Assert.Equal(20.5, app.Speed);
                writer.WriteLine("{\"Power\":160}"); // missing fields keep their values
                Assert.True(Program.Wait(() => app.Power == 160));
                Assert.Equal(80, app.Cadence);
                app.Slope = 0.03;
                // Setting Slope writes one JSON line back to the connected client.
                Assert.Equal("{\"Slope\":0.03}", reader.ReadLine());
            }
            // Disposing the client ends the connection: all four readings go back to 0, Devices is
            // empty, and the ConnectedChange handler has run twice.
            Assert.True(Program.Wait(() => !app.HasClient));
            Assert.Equal(new double[] { 0, 0, 0, 0 }, new[] { app.Speed, app.Cadence, app.Power, app.Heart });
            Assert.Empty(app.Devices);
            Assert.Equal(2, changes);
        }

        [Fact]
        public void DataFactory_MergesAppAntBle_ClosesBleDeviceThatDisconnects_UnhooksOnClose()
        {
            AppDevice.Port = FreePort();
            var factory = new DataFactory(DeviceMode.Ble); // Ble = App | Ant
            // The App client connects and sends its reading before Open is called.
            var client = new TcpClient("127.0.0.1", AppDevice.Port);
            new StreamWriter(client.GetStream()) { AutoFlush = true }.WriteLine(Program.AppLine(new double[] { 10, 60, 150, 90 }));
            var heart = new Peripheral("heart");
            _adapter.Add(heart);
            factory.AntSpeed = new AntSpeed();
            factory.BleHeart = new BleHeart { Name = "heart" };
            var ticks = 0;
            var messages = new List<string>();
            // Open takes a callback that runs on every tick and a message callback that gets a
            // success flag and a text.
            factory.Open(() => ticks++, (ok, msg) => { lock (messages) messages.Add(msg); });
            Assert.True(factory.BleHeart.IsConnect);
            // This sensor uses device number 7, not the 4660 used elsewhere, and its pages still
            // reach the factory's AntSpeed.
            var sensor = new AntSensor(7, (byte)AntDeviceType.Speed);
            sensor.Broadcast(Rev(0, 0));
            sensor.Broadcast(Rev(1024, 2));
            heart.Notify(new byte[] { 0, 120 });
            Assert.True(Program.Wait(() => factory.AppDevice.Heart == 90));
            var t = ticks;
            Assert.True(Program.Wait(() => ticks > t + 1));
            Assert.Equal(14.4, factory.Speed, 6); // ANT after App
            Assert.Equal(120, factory.Heart); // BLE after App
            Assert.Equal(60, factory.Cadence);
            Assert.Equal(150, factory.Power);
            Assert.True(factory.IsConnected());
            Assert.False(factory.HasRiding());
            Assert.Equal(new[] { 21, 22, 11, 0 }, factory.GetDevices()); // the heart sensor's type is DEF
            Assert.Equal(new Device[] { factory.AntSpeed, factory.BleHeart }, factory.GetAllDevices());

            // When the peripheral powers off, the factory closes its BleHeart, sets the field to
            // null, resets heart rate to 0 and sends exactly one message.
            heart.PowerOff();
            Assert.Null(factory.BleHeart);
            Assert.Equal(0, factory.Heart);
            lock (messages) Assert.Equal("heart 设备已断开，正在尝试重连...", messages.Single());

            // After Close, no tick arrives during the 1.3 s sleep, so the factory's tick callback
            // is no longer called.
            factory.Close();
            t = ticks;
            System.Threading.Thread.Sleep(1300);
            Assert.Equal(t, ticks);
            client.Close();
        }

        [Fact]
        public void DataFactory_AntUsbGoes_ClosesAndZeroesItsDevices()
        {
            var factory = new DataFactory(DeviceMode.Ant);
            factory.AntSpeed = new AntSpeed();
            var ticks = 0;
            var messages = new List<string>();
            factory.Open(() => ticks++, (ok, msg) => { lock (messages) messages.Add(msg); });
            var sensor = new AntSensor(7, (byte)AntDeviceType.Speed);
            sensor.Broadcast(Rev(0, 0));
            sensor.Broadcast(Rev(1024, 2));
            Assert.True(Program.Wait(() => factory.Speed > 0));
            // Unplugging the stick makes the factory drop AntSpeed and report that it is not
            // connected.
            _stick.Unplug();
            Assert.Null(factory.AntSpeed);
            Assert.False(factory.IsConnected());
            var t = ticks;
            Assert.True(Program.Wait(() => ticks > t + 1));
            Assert.Equal(0, factory.Speed); // no source left: stays 0
            factory.Close();
            lock (messages) Assert.Contains("ANT USB断开了！", messages);
        }

        [Fact]
        public void DataFactory_AntTrainerAlone_GivesSpeedAndPower()
        {
            var factory = new DataFactory(DeviceMode.Ant);
            factory.AntRiding = new AntRiding();
            factory.Open(null, null);
            var sensor = new AntSensor(7, (byte)AntDeviceType.Riding);
            sensor.Broadcast(new byte[] { 0x19, 10, 85, 0xE8, 0x03, 0, 0, 0 });
            // (0x0578 − 0x03E8) / (12 − 10) = 400 / 2 = 200 W; with no other source, the factory's
            // speed comes from that power at slope 0.
            sensor.Broadcast(new byte[] { 0x19, 12, 85, 0x78, 0x05, 0, 0, 0 }); // 200 W
            Assert.True(Program.Wait(() => factory.Speed > 0));
            Assert.Equal(200, factory.Power);
            Assert.Equal(Global.GetSpeedByPower(200, 0), factory.Speed);
            factory.Close();
        }

        [Fact]
        public void DataFactory_DropsOutOfRangeValues_CoastsWithoutFreshSpeed()
        {
            AppDevice.Port = FreePort();
            var factory = new DataFactory(DeviceMode.App);
            var speeds = new List<double>();
            var powers = new List<double>();
            factory.Open(() => { lock (speeds) { speeds.Add(factory.Speed); powers.Add(factory.Power); } }, null);
            using (var client = new TcpClient("127.0.0.1", AppDevice.Port))
            {
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                // after(n) waits until n more ticks have been recorded after the call.
                Func<int, bool> after = n => { var c = speeds.Count; return Program.Wait(() => speeds.Count >= c + n); };
                writer.WriteLine(Program.AppLine(new double[] { 7, 60, 200, 90 }));
                Assert.True(Program.Wait(() => factory.Speed == 7 && factory.Power == 200));
                // The factory's AppDevice shows 150 km/h, but the factory keeps its earlier 7 km/h
                // and 200 W.
                writer.WriteLine(Program.AppLine(new double[] { 150, 60, 2000, 90 }));
                Assert.True(Program.Wait(() => factory.AppDevice.Speed == 150) && after(1));
                Assert.Equal(7, factory.Speed); // 150 km/h and 2000 W are dropped
                Assert.Equal(200, factory.Power);
                writer.WriteLine(Program.AppLine(new double[] { 0, 60, 200, 90 }));
                // When App speed falls to 0, the factory speed does not drop at once: the two
                // ticks after the last 7 record 5 and then 3.
                Assert.True(Program.Wait(() => factory.AppDevice.Speed == 0) && after(2));
            }
            factory.Close();
            lock (speeds)
            {
                var i = speeds.LastIndexOf(7);
                Assert.Equal(new double[] { 5, 3 }, speeds.Skip(i + 1).Take(2));
            }
        }

        [Fact]
        public void Global_GetSpeedByPower_And_ClearAllEvents()
        {
            // Whole km/h at a given power and slope: 175 W gives 30 and 176 W gives 31 on the
            // flat, a slope of 2 gives 22 at 175 W, and 100000 W gives 0.
            Assert.Equal(0, Global.GetSpeedByPower(0, 0));
            Assert.Equal(30, Global.GetSpeedByPower(175, 0));
            Assert.Equal(31, Global.GetSpeedByPower(176, 0));
            Assert.Equal(22, Global.GetSpeedByPower(175, 2)); // uphill
            Assert.Equal(0, Global.GetSpeedByPower(100000, 0)); // more than 99 km/h needs

            var device = new AntSpeed();
            var calls = 0;
            device.DeviceConnectChanged += (s, e) => calls++;
            // An unknown event name leaves the handler attached, so the Status change below still
            // calls it.
            Global.ClearAllEvents(device, "NoSuchEvent");
            device.Status = DeviceStatus.Open;
            Assert.Equal(1, calls);
            // Naming the real event removes its handlers, so the next Status change does not call
            // the handler; a null target must not throw either.
            Global.ClearAllEvents(device, "DeviceConnectChanged");
            device.Status = DeviceStatus.Close;
            Assert.Equal(1, calls);
            Global.ClearAllEvents(null, "DeviceConnectChanged");
        }
    }
}
