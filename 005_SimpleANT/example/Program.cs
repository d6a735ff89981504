/*
 * Reads a job name and its steps from the command line, takes out the known name=value options,
 * and runs one job against simulated hardware. ANT devices read a SimSensor through a plugged
 * AntStick, and BLE devices read one through a plugged UsbBleAdapter. AppDevice hears a TCP client
 * on the loopback, and DataFactory combines all of these. Each step feeds one value set into the
 * simulation, lets the device side catch up, and prints what the device reports. Too few
 * arguments, an unknown job, and format, index or argument errors print the usage and return 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using ANT_Managed_Library;
using BleAdapter;

namespace SimpleANT.Example
{
    /// <summary>
    /// Runs one job of SimpleANT on simulated sensors fed from the command line, one value (or
    /// colon-joined set) a second, and prints what the devices or DataFactory compute.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed for fewer than two arguments, an unknown job or a caught parse error.
        /// </summary>
        const string Usage = @"usage: SimpleANT.Example JOB VALUES... [slope=S] [port=N] [code=HEX8] [mode=App|Ant|Ble]
  antspeed KMH...             antcadence RPM...          antsac KMH:RPM...
  antpower W:RPM...           anttrainer W:RPM...        (slope goes to the device)
  blespeed KMH...             blecadence RPM...          bleheart BPM...
  bletrainer NAME VALUE...    NAME X3.../X7...: VALUE is km/h (5 s to open); T3.../T7...: VALUE is W
  app SPEED:CADENCE:POWER:HEART...   a TCP client on 127.0.0.1:port reports to AppDevice
  factory KIND=V,V... [seconds=N]  KIND: antspeed antcadence antpower anttrainer blespeed blecadence
                              bleheart bletrainer(T7) app(SPEED:CADENCE:POWER:HEART); then the
                              ANT stick and BLE adapter are unplugged and the app leaves
  global W [SLOPE]            Global.GetSpeedByPower and ClearAllEvents";

        /// <summary>
        /// Filled by Main; a later argument with the same name overwrites an earlier one.
        /// </summary>
        static readonly Dictionary<string, string> Options = new Dictionary<string, string>();

        /// <summary>
        /// Returns def when the option is absent; a value that isn't a number throws
        /// FormatException, which Main reports with the usage.
        /// </summary>
        static double Option(string name, double def)
        {
            string v;
            return Options.TryGetValue(name, out v) ? double.Parse(v, CultureInfo.InvariantCulture) : def;
        }

        /// <summary>
        /// One step's value set: '200:90' gives {200, 90}.
        /// </summary>
        static double[] Values(string s)
        {
            return s.Split(':').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// One decimal, invariant culture: 7 gives "7.0".
        /// </summary>
        static string F(double v)
        {
            return v.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // what the phone app sends: its devices and values
        public static string AppLine(double[] v)
        {
            // Doubled braces are literal braces in string.Format: {30, 80, 150, 120} gives
            // {"Devices":[21,22],"Speed":30,"Cadence":80,"Power":150,"Heart":120}. Fewer than four
            // values throws IndexOutOfRangeException.
            return string.Format(CultureInfo.InvariantCulture, "{{\"Devices\":[21,22],\"Speed\":{0},\"Cadence\":{1},\"Power\":{2},\"Heart\":{3}}}", v[0], v[1], v[2], v[3]);
        }

        /// <summary>
        /// Polls every 20 ms until done holds or ms have passed, then checks once more, so a
        /// condition met on the last tick still returns true; the callers here use it only as a
        /// bounded pause.
        /// </summary>
        public static bool Wait(Func<bool> done, int ms = 3000)
        {
            for (var t = 0; !done() && t < ms; t += 20) Thread.Sleep(20);
            return done();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine(Usage);
                return 1;
            }
            var rest = new List<string>();
            // args[0] is the job. Another argument is an option only when its text before the
            // first '=' is a known option name, so factory items such as 'antspeed=30,40' stay in
            // rest.
            foreach (var a in args.Skip(1))
            {
                var i = a.IndexOf('=');
                if (i > 0 && new[] { "slope", "port", "code", "mode", "seconds" }.Contains(a.Substring(0, i)))
                    Options[a.Substring(0, i)] = a.Substring(i + 1);
                else rest.Add(a);
            }
            try
            {
                switch (args[0])
                {
                    case "antspeed": case "antcadence": case "antsac": case "antpower": case "anttrainer":
                        RunAnt(args[0], rest); break;
                    case "blespeed": case "blecadence": case "bleheart":
                        RunBle(args[0], rest); break;
                    case "bletrainer":
                        // The first non-option argument is the trainer name, the rest are steps;
                        // with none, rest[0] throws ArgumentOutOfRangeException, which Main
                        // catches as an ArgumentException.
                        RunBleTrainer(rest[0], rest.Skip(1).ToList()); break;
                    case "app":
                        RunApp(rest); break;
                    case "factory":
                        RunFactory(rest); break;
                    case "global":
                        RunGlobal(rest); break;
                    default:
                        Console.WriteLine(Usage);
                        return 1;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                // Other exceptions, such as a refused TCP connection, are not caught here and end
                // the program.
                Console.WriteLine(ex.Message + "\n" + Usage);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Any kind not matched, anttrainer included, gets an AntRiding.
        /// </summary>
        public static AntDevice NewAntDevice(string kind)
        {
            switch (kind)
            {
                case "antspeed": return new AntSpeed();
                case "antcadence": return new AntCadence();
                case "antsac": return new AntSAC();
                case "antpower": return new AntPower();
                default: return new AntRiding();
            }
        }

        static void RunAnt(string kind, List<string> steps)
        {
            // The stick is plugged before AntUsb.Init, so the IsConnect printed next reflects it.
            var stick = AntStick.Plug();
            AntUsb.Init();
            Console.WriteLine("ANT USB connected: " + AntUsb.IsConnect);
            var device = NewAntDevice(kind);
            var sensor = new SimSensor(kind);
            Console.WriteLine("open " + device.GetType().Name + ": " + device.Open() + " (" + device.Status + ")");
            foreach (var step in steps)
            {
                // One value set goes to the simulated sensor; the device values printed next are
                // read right after, with no wait.
                sensor.Step(Values(step));
                // Set on each step only when the option is given; otherwise the device keeps its
                // own slope.
                if (Options.ContainsKey("slope")) device.Slope = Option("slope", 0);
                Console.Write("{0,-12} -> {1}: speed {2} km/h, cadence {3} rpm, power {4} W", step, device.DeviceName, F(device.Speed), F(device.Cadence), F(device.Power));
                // Read under a lock on the list itself; the last entry is the latest message the
                // simulated device received.
                lock (sensor.Ant.Received)
                    if (sensor.Ant.Received.Count > 0) Console.Write(", trainer got " + BitConverter.ToString(sensor.Ant.Received.Last()));
                Console.WriteLine();
            }
            Console.WriteLine("close: " + device.Close() + " (" + device.Status + ")");
            stick.Unplug();
        }

        static BleDevice NewBleDevice(string kind)
        {
            // Anything other than the three named kinds becomes a BleRiding.
            return kind == "blespeed" ? new BleSpeed() : kind == "blecadence" ? (BleDevice)new BleCadence() : kind == "bleheart" ? new BleHeart() : new BleRiding();
        }

        static void RunBle(string kind, List<string> steps)
        {
            // The sensor's peripheral is on the adapter before BleUsb.Init and Open, and the
            // device takes the sensor's name.
            var adapter = UsbBleAdapter.Plug();
            var sensor = new SimSensor(kind);
            adapter.Add(sensor.Ble);
            BleUsb.Init();
            var device = NewBleDevice(kind);
            device.Name = sensor.Ble.Name;
            Console.WriteLine("BLE USB connected: " + BleUsb.IsConnect + ", open " + device.Name + ": " + device.Open());
            foreach (var step in steps)
            {
                sensor.Step(Values(step));
                Console.WriteLine("{0,-8} -> speed {1} km/h, cadence {2} rpm, heart {3} bpm", step, F(device.Speed), F(device.Cadence), F(device.Heart));
            }
            device.Close();
            adapter.Unplug();
        }

        static void RunBleTrainer(string name, List<string> steps)
        {
            var adapter = UsbBleAdapter.Plug();
            var slope = Option("slope", 0);
            BleUsb.Init();
            var device = new BleRiding { Name = name };
            // A name starting with T gets a SimSensor fed watts; any other name gets an XTrainer
            // fed km/h and a 4-byte code.
            if (name.StartsWith("T"))
            {
                var sensor = new SimSensor("bletrainer", name);
                adapter.Add(sensor.Ble);
                Console.WriteLine("open " + name + ": " + device.Open() + ", type " + device.DeviceType);
                device.Slope = slope;
                foreach (var step in steps)
                {
                    sensor.Step(Values(step));
                    Console.WriteLine("{0,-6} W -> power {1} W, speed {2} km/h", step, F(device.Power), F(device.Speed));
                }
                // Waits up to 1.5 s for the slope command written to the sensor, then shows the
                // last one.
                Wait(() => sensor.Ble.Written.Count > 0, 1500);
                lock (sensor.Ble.Written)
                    if (sensor.Ble.Written.Count > 0) Console.WriteLine("slope command sent: " + BitConverter.ToString(sensor.Ble.Written.Last()));
            }
            else
            {
                Options.TryGetValue("code", out var hex);
                hex = hex ?? "12345678";
                // Each pair of hex digits becomes one byte, 'A0' giving 160; with fewer than eight
                // digits Substring throws ArgumentOutOfRangeException, which Main catches.
                var trainer = new XTrainer(name, Enumerable.Range(0, 4).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray());
                adapter.Add(trainer.Peripheral);
                Console.WriteLine("opening " + name + " (the trainer code waits 5 s first)...");
                var ok = device.Open();
                Console.WriteLine("open: " + ok + ", type " + device.DeviceType + ", device code " + BitConverter.ToString(trainer.DeviceCode) + ", parameter code " + BitConverter.ToString(device.GetCode(trainer.DeviceCode)));
                if (!ok) return;
                foreach (var step in steps)
                {
                    // Only the first value of a step is used, as the trainer's speed; the slope is
                    // set again on each step.
                    trainer.Speed = Values(step)[0];
                    device.Slope = slope;
                    // Waits up to 2.5 s for one more poll of the trainer, so the printed values
                    // come from a poll after the new speed.
                    var polls = trainer.Polls;
                    Wait(() => trainer.Polls > polls, 2500);
                    // ParamCode is null until polled and then prints as an empty string.
                    Console.WriteLine("{0,-6} km/h -> speed {1} km/h, resistance {2}, power {3} W, code polled {4}", step, F(device.Speed), trainer.Resistance, F(device.Power), BitConverter.ToString(trainer.ParamCode ?? new byte[0]));
                }
            }
            device.Close();
            adapter.Unplug();
        }

        static void RunApp(List<string> steps)
        {
            // The port option replaces the static port before the device is made; Option's double
            // is truncated to int.
            AppDevice.Port = (int)Option("port", AppDevice.Port);
            var app = new AppDevice();
            app.ConnectedChange += (s, e) => Console.WriteLine("ConnectedChange: HasClient " + app.HasClient);
            app.Init();
            Console.WriteLine("AppDevice listening on " + AppDevice.Host + ":" + AppDevice.Port + ": " + app.IsConnect);
            if (!app.IsConnect) return;
            using (var client = new TcpClient(AppDevice.Host, AppDevice.Port))
            {
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                var reader = new StreamReader(client.GetStream());
                // The first line is sent only once the device has seen the client, or after 3 s.
                Wait(() => app.HasClient);
                foreach (var step in steps)
                {
                    var v = Values(step);
                    var line = AppLine(v);
                    writer.WriteLine(line);
                    // Waits until the device shows the new heart and speed before setting the
                    // slope; the ReadLine below blocks until the device sends a line back.
                    Wait(() => app.Heart == v[3] && app.Speed == v[0]);
                    app.Slope = Option("slope", 0);
                    Console.WriteLine("client sent " + line);
                    Console.WriteLine("  AppDevice: devices [" + string.Join(",", app.Devices) + "], speed " + F(app.Speed) + ", cadence " + F(app.Cadence) + ", power " + F(app.Power) + ", heart " + F(app.Heart) + "; client got " + reader.ReadLine());
                }
            }
            // The using block has closed the client; once the device has noticed, the printout
            // shows its values with no client.
            Wait(() => !app.HasClient);
            Console.WriteLine("client left: speed " + F(app.Speed) + ", cadence " + F(app.Cadence) + ", power " + F(app.Power) + ", heart " + F(app.Heart) + ", devices [" + string.Join(",", app.Devices) + "]");
        }

        static void RunFactory(List<string> items)
        {
            // mode defaults to Ble; Enum.Parse is case-sensitive and throws ArgumentException for
            // an unknown name, which Main reports.
            var mode = (DeviceMode)Enum.Parse(typeof(DeviceMode), Options.ContainsKey("mode") ? Options["mode"] : "Ble");
            AppDevice.Port = (int)Option("port", AppDevice.Port);
            var stick = AntStick.Plug();
            var adapter = UsbBleAdapter.Plug();
            var factory = new DataFactory(mode) { Slope = Option("slope", 0) };
            // Each feed pairs an action with one value set per second: a sensor's Step, or a line
            // written to the app client.
            var feeds = new List<KeyValuePair<Action<double[]>, double[][]>>();
            var sensors = new List<SimSensor>();
            TcpClient client = null;
            foreach (var item in items)
            {
                // An item without '=' makes IndexOf return -1, and Substring(0, -1) throws
                // ArgumentOutOfRangeException, which Main catches.
                var kind = item.Substring(0, item.IndexOf('='));
                if (!new[] { "antspeed", "antcadence", "antpower", "anttrainer", "blespeed", "blecadence", "bleheart", "bletrainer", "app" }.Contains(kind))
                    throw new ArgumentException("unknown factory item: " + kind);
                // 'antpower=200:90,250:95' gives two value sets, {200, 90} and {250, 95}, one for
                // each second.
                var values = item.Substring(kind.Length + 1).Split(',').Select(Values).ToArray();
                if (kind == "app")
                {
                    // The app client connects to AppDevice's host and port as soon as its item is
                    // read, before the factory opens.
                    client = new TcpClient(AppDevice.Host, AppDevice.Port);
                    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                    feeds.Add(new KeyValuePair<Action<double[]>, double[][]>(v => writer.WriteLine(AppLine(v)), values));
                    continue;
                }
                // A bletrainer item is named with a leading T, like the power trainers of the
                // bletrainer job.
                var sensor = new SimSensor(kind, kind == "bletrainer" ? "T7-sim" : null);
                sensors.Add(sensor);
                feeds.Add(new KeyValuePair<Action<double[]>, double[][]>(sensor.Step, values));
                // A sensor with a BLE peripheral goes on the adapter with a BLE device of the same
                // name; otherwise it is an ANT sensor and gets an ANT device.
                if (sensor.Ble != null)
                {
                    adapter.Add(sensor.Ble);
                    var device = NewBleDevice(kind);
                    device.Name = sensor.Ble.Name;
                    // The last else here is bletrainer, set as BleRiding; likewise anttrainer
                    // below becomes AntRiding.
                    if (kind == "blespeed") factory.BleSpeed = device;
                    else if (kind == "blecadence") factory.BleCadence = device;
                    else if (kind == "bleheart") factory.BleHeart = device;
                    else factory.BleRiding = device;
                }
                else
                {
                    var device = NewAntDevice(kind);
                    if (kind == "antspeed") factory.AntSpeed = device;
                    else if (kind == "antcadence") factory.AntCadence = device;
                    else if (kind == "antpower") factory.AntPower = device;
                    else factory.AntRiding = device;
                }
            }
            // With an app item, waits up to 3 s for the factory's AppDevice to see the client
            // before opening.
            if (client != null) Wait(() => factory.AppDevice.HasClient);
            var ticks = 0;
            // The first callback runs on each tick, counting ticks and printing the combined
            // values; the second reports connection changes.
            factory.Open(() =>
            {
                ticks++;
                Console.WriteLine("tick {0}: speed {1} km/h, cadence {2} rpm, power {3} W, heart {4} bpm; connected {5}, riding {6}, devices [{7}]",
                    ticks, F(factory.Speed), F(factory.Cadence), F(factory.Power), F(factory.Heart), factory.IsConnected(), factory.HasRiding(), string.Join(",", factory.GetDevices()));
            }, (ok, msg) => Console.WriteLine("connect changed: " + ok + " " + msg));
            Console.WriteLine("opened: " + string.Join(", ", factory.GetAllDevices().Select(d => d.DeviceName)));
            // By default the run lasts one second more than the longest feed, or 3 s with no
            // feeds: feeds of 3 and 5 sets run 6 seconds.
            var seconds = (int)Option("seconds", feeds.Count == 0 ? 3 : feeds.Max(f => f.Value.Length) + 1);
            for (int s = 0; s < seconds; s++)
            {
                // A feed that has run out repeats its last set: with 2 sets, second 2 onward sends
                // the second set again.
                foreach (var f in feeds) f.Key(f.Value[Math.Min(s, f.Value.Length - 1)]);
                var t = ticks;
                // Each second waits for the next tick, up to 1.5 s, rather than sleeping a fixed
                // time.
                Wait(() => ticks > t, 1500);
            }
            foreach (var sensor in sensors.Where(x => x.Ant != null))
                lock (sensor.Ant.Received)
                    if (sensor.Ant.Received.Count > 0) Console.WriteLine(sensor.Kind + " got " + BitConverter.ToString(sensor.Ant.Received.Last()));
            Console.WriteLine("unplugging the ANT stick and the BLE adapter, the app client leaves");
            stick.Unplug();
            adapter.Unplug();
            if (client != null) client.Close();
            // Two more ticks after the unplug show how the factory reports the devices that are
            // gone.
            for (int s = 0; s < 2; s++)
            {
                var t = ticks;
                Wait(() => ticks > t, 1500);
            }
            // Ticks counted in the 1.2 s after Close are printed; 0 means no tick ran after it.
            factory.Close();
            var closed = ticks;
            Thread.Sleep(1200);
            Console.WriteLine("closed: ticks after Close " + (ticks - closed));
        }

        static void RunGlobal(List<string> args)
        {
            // args[0] is watts and args[1] an optional slope, both parsed in the invariant
            // culture.
            var power = double.Parse(args[0], CultureInfo.InvariantCulture);
            var slope = args.Count > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 0;
            Console.WriteLine("GetSpeedByPower({0} W, slope {1}%) = {2} km/h", power, slope, Global.GetSpeedByPower(power, slope));
            var device = new AntSpeed();
            var calls = 0;
            device.DeviceConnectChanged += (s, e) => calls++;
            // Status is set once before ClearAllEvents and once after, so the two counts show
            // whether the handler still ran.
            device.Status = DeviceStatus.Open;
            var before = calls;
            Global.ClearAllEvents(device, "DeviceConnectChanged");
            device.Status = DeviceStatus.Close;
            Console.WriteLine("DeviceConnectChanged handler ran " + before + " time(s) before ClearAllEvents, " + (calls - before) + " after");
        }
    }
}
