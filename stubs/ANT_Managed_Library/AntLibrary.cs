// Stand-in for the ANT USB stick's managed library (ANT_Managed_Library): the sticks found on USB,
// their channels (set-up, open/close, status, channel ID, acknowledged data, responses) and the
// reference enums, as SimpleANT's AntDevice and AntUsb call them. The radio around the stick
// (sticks plugged in, sensors in range) is simulated in AntRadio.cs.
using System;
using System.Collections.Generic;

namespace ANT_Managed_Library
{
    public class ANT_ReferenceLibrary
    {
        public enum ANTMessageID : byte { RESPONSE_EVENT_0x40 = 0x40, BROADCAST_DATA_0x4E = 0x4E }
        public enum RequestMessageID : byte { CHANNEL_ID_0x51 = 0x51 }
        public enum BasicChannelStatusCode : byte { UNASSIGNED_0x0 = 0, ASSIGNED_0x1 = 1, SEARCHING_0x2 = 2, TRACKING_0x3 = 3 }
        public enum ChannelType : byte { BASE_Slave_Receive_0x00 = 0 }
        public enum TransmitPower : byte { RADIO_TX_POWER_0DB_0x03 = 3 }
    }

    public class ANT_Exception : Exception
    {
        public ANT_Exception(string message) : base(message) { }
    }

    public struct ANT_ChannelStatus
    {
        public ANT_ReferenceLibrary.BasicChannelStatusCode BasicStatus;
    }

    public class ANT_DeviceCapabilities
    {
        public byte maxANTChannels;
    }

    public class ANT_Response
    {
        public byte responseID;
        public byte[] messageContents; // channel number first

        public ANT_Response(byte responseID, byte[] messageContents)
        {
            this.responseID = responseID;
            this.messageContents = messageContents;
        }

        // the 8 data bytes after the channel number
        public byte[] getDataPayload()
        {
            var payload = new byte[8];
            Array.Copy(messageContents, 1, payload, 0, 8);
            return payload;
        }
    }

    public static class ANT_Common
    {
        public static uint getNumDetectedUSBDevices()
        {
            lock (AntStick.Plugged) return (uint)AntStick.Plugged.Count;
        }
    }

    public class ANT_Device : IDisposable
    {
        public enum serialErrorCode { DeviceConnectionLost }
        public delegate void dSerialErrorHandler(ANT_Device sender, serialErrorCode error, bool isCritical);
        public event dSerialErrorHandler serialError;

        internal readonly AntStick Stick;
        internal readonly ANT_Channel[] Channels;

        // opens the USBDeviceNum-th detected stick; throws when there is none or it is open already
        public ANT_Device(byte USBDeviceNum, uint baudRate)
        {
            lock (AntStick.Plugged)
            {
                if (USBDeviceNum >= AntStick.Plugged.Count) throw new ANT_Exception("No ANT device " + USBDeviceNum);
                Stick = AntStick.Plugged[USBDeviceNum];
                if (Stick.Opened != null) throw new ANT_Exception("ANT device " + USBDeviceNum + " is in use");
                Stick.Opened = this;
            }
            Channels = new ANT_Channel[Stick.Channels];
            for (int i = 0; i < Channels.Length; i++) Channels[i] = new ANT_Channel(this, (byte)i);
        }

        internal bool IsPlugged { get { return Stick.IsPlugged && Stick.Opened == this; } }

        public ANT_DeviceCapabilities getDeviceCapabilities()
        {
            return new ANT_DeviceCapabilities { maxANTChannels = (byte)Channels.Length };
        }

        public ANT_Channel getChannel(int num)
        {
            return Channels[num];
        }

        /// <summary>
        /// This stub returns at once and ignores responseWaitTime. The ANT managed library sends
        /// the request to the stick and waits up to that time for the reply.
        /// </summary>
        public ANT_Response requestMessageAndResponse(byte channelNum, ANT_ReferenceLibrary.RequestMessageID messageID, uint responseWaitTime)
        {
            if (!IsPlugged) throw new ANT_Exception("Timed out waiting for the response");
            return new ANT_Response((byte)messageID, Channels[channelNum].ChannelId());
        }

        internal void Lost()
        {
            var e = serialError;
            if (e != null) e(this, serialErrorCode.DeviceConnectionLost, true);
        }

        public void Dispose()
        {
            lock (AntStick.Plugged) if (Stick.Opened == this) Stick.Opened = null;
        }
    }

    public class ANT_Channel : IDisposable
    {
        public delegate void dChannelResponseHandler(ANT_Response response);
        public event dChannelResponseHandler channelResponse;

        private readonly ANT_Device _device;
        private readonly byte _num;
        private ANT_ReferenceLibrary.BasicChannelStatusCode _status;
        private ushort _deviceNumber;
        private byte _deviceType, _transmissionType;
        private AntSensor _tracked;

        internal ANT_Channel(ANT_Device device, byte num)
        {
            _device = device;
            _num = num;
        }

        public ANT_Device getParentDevice() { return _device; }

        public byte getChannelNum() { return _num; }

        // set-up is accepted only on an assigned, closed channel of a plugged stick
        private bool Configurable
        {
            get { return _device.IsPlugged && _status == ANT_ReferenceLibrary.BasicChannelStatusCode.ASSIGNED_0x1; }
        }

        public bool unassignChannel(uint responseWaitTime = 0)
        {
            _status = ANT_ReferenceLibrary.BasicChannelStatusCode.UNASSIGNED_0x0;
            _tracked = null;
            return _device.IsPlugged;
        }

        public bool assignChannelExt(ANT_ReferenceLibrary.ChannelType channelType, byte networkNumber, byte extendedAssignment, uint responseWaitTime)
        {
            if (!_device.IsPlugged || _status != ANT_ReferenceLibrary.BasicChannelStatusCode.UNASSIGNED_0x0) return false;
            _status = ANT_ReferenceLibrary.BasicChannelStatusCode.ASSIGNED_0x1;
            return true;
        }

        public bool setChannelTransmitPower(ANT_ReferenceLibrary.TransmitPower power, uint responseWaitTime) { return Configurable; }

        /// <summary>
        /// The frequency is ignored here, and only the channel state decides the result. The ANT
        /// managed library sends the frequency to the stick and reports whether the stick accepted
        /// it.
        /// </summary>
        public bool setChannelFreq(byte frequency, uint responseWaitTime) { return Configurable; }

        public bool setChannelSearchTimeout(byte timeout) { return Configurable; }

        public bool setLowPrioritySearchTimeout(byte timeout) { return Configurable; }

        /// <summary>
        /// The period is ignored here, so it does not change how often a channel hears its sensor.
        /// The ANT managed library sends the period to the stick.
        /// </summary>
        public bool setChannelPeriod(ushort period, uint responseWaitTime) { return Configurable; }

        // 0 in any field is a wildcard
        public bool setChannelID(ushort deviceNumber, bool pairingEnabled, byte deviceTypeID, byte transmissionTypeID, uint responseWaitTime)
        {
            if (!Configurable) return false;
            _deviceNumber = deviceNumber;
            _deviceType = deviceTypeID;
            _transmissionType = transmissionTypeID;
            return true;
        }

        // starts searching and answers the open with a response event
        public bool openChannel(uint responseWaitTime)
        {
            if (!Configurable) return false;
            _status = ANT_ReferenceLibrary.BasicChannelStatusCode.SEARCHING_0x2;
            Raise(new ANT_Response((byte)ANT_ReferenceLibrary.ANTMessageID.RESPONSE_EVENT_0x40, new byte[] { _num, 0x4B, 0 }));
            return true;
        }

        /// <summary>
        /// This stub changes the state quietly and raises no channelResponse. With the ANT managed
        /// library, the stick answers a close with a channel-closed event.
        /// </summary>
        public void closeChannel()
        {
            if (_status > ANT_ReferenceLibrary.BasicChannelStatusCode.ASSIGNED_0x1) _status = ANT_ReferenceLibrary.BasicChannelStatusCode.ASSIGNED_0x1;
            _tracked = null;
        }

        public ANT_ChannelStatus requestStatus(uint responseWaitTime)
        {
            if (!_device.IsPlugged) throw new ANT_Exception("Timed out waiting for the status");
            return new ANT_ChannelStatus { BasicStatus = _status };
        }

        // kept by the tracked sensor; lost when nothing is tracked
        public void sendAcknowledgedData(byte[] data)
        {
            var sensor = _tracked;
            if (sensor != null && _device.IsPlugged) sensor.Receive(data);
        }

        public void Dispose()
        {
            unassignChannel();
            channelResponse = null;
        }

        // the tracked sensor's ID, or the configured one while searching
        internal byte[] ChannelId()
        {
            var s = _tracked;
            var number = s == null ? _deviceNumber : s.DeviceNumber;
            return new byte[] { _num, (byte)number, (byte)(number >> 8), s == null ? _deviceType : s.DeviceType, s == null ? _transmissionType : s.TransmissionType };
        }

        // an open channel tracks the first matching sensor it hears, then only that one
        internal void Hear(AntSensor sensor, byte[] page)
        {
            if (_status < ANT_ReferenceLibrary.BasicChannelStatusCode.SEARCHING_0x2 || (_tracked != null && _tracked != sensor)) return;
            if ((_deviceNumber != 0 && _deviceNumber != sensor.DeviceNumber) || (_deviceType != 0 && _deviceType != sensor.DeviceType)
                || (_transmissionType != 0 && _transmissionType != sensor.TransmissionType)) return;
            _tracked = sensor;
            _status = ANT_ReferenceLibrary.BasicChannelStatusCode.TRACKING_0x3;
            var contents = new byte[9];
            contents[0] = _num;
            Array.Copy(page, 0, contents, 1, 8);
            Raise(new ANT_Response((byte)ANT_ReferenceLibrary.ANTMessageID.BROADCAST_DATA_0x4E, contents));
        }

        private void Raise(ANT_Response response)
        {
            var e = channelResponse;
            if (e != null) e(response);
        }
    }
}
