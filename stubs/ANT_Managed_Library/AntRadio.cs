// Stand-in for the world around the ANT USB stick: sticks plugged into USB and ANT+ sensors in
// range that broadcast data pages and receive acknowledged data. Only examples and tests call it.
using System.Collections.Generic;
using System.Linq;

namespace ANT_Managed_Library
{
    public class AntStick
    {
        internal static readonly List<AntStick> Plugged = new List<AntStick>();

        public readonly int Channels;
        internal ANT_Device Opened;
        internal bool IsPlugged = true;

        private AntStick(int channels)
        {
            Channels = channels;
        }

        public static AntStick Plug(int channels = 8)
        {
            var stick = new AntStick(channels);
            lock (Plugged) Plugged.Add(stick);
            return stick;
        }

        // the library opened on this stick reports a lost connection
        public void Unplug()
        {
            ANT_Device opened;
            lock (Plugged)
            {
                Plugged.Remove(this);
                IsPlugged = false;
                opened = Opened;
            }
            if (opened != null) opened.Lost();
        }

        internal static ANT_Device[] OpenedDevices()
        {
            lock (Plugged) return Plugged.Where(s => s.Opened != null).Select(s => s.Opened).ToArray();
        }
    }

    public class AntSensor
    {
        public readonly ushort DeviceNumber;
        public readonly byte DeviceType;
        public readonly byte TransmissionType;
        // acknowledged data that channels sent to this sensor
        public readonly List<byte[]> Received = new List<byte[]>();

        public AntSensor(ushort deviceNumber, byte deviceType, byte transmissionType = 1)
        {
            DeviceNumber = deviceNumber;
            DeviceType = deviceType;
            TransmissionType = transmissionType;
        }

        // one 8-byte page heard by every open channel of every opened stick
        public void Broadcast(byte[] page)
        {
            foreach (var device in AntStick.OpenedDevices())
                foreach (var channel in device.Channels) channel.Hear(this, page);
        }

        internal void Receive(byte[] data)
        {
            lock (Received) Received.Add((byte[])data.Clone());
        }
    }
}
