/*
 * Wraps one ANT+ slave receive channel on a USB stick for the sensor described by Profile. Open
 * takes a free channel from AntUsb under a lock shared by all instances, configures it from the
 * profile, attaches the response handler, opens it, then polls Status for up to five seconds.
 * Status is driven by RefreshStatusAndID, which runs inside that handler on each response.
 * Non-event payloads go to the virtual DataAnalysis, which subclasses override to set Speed, Power
 * or Cadence, and then DeviceDataChanged is raised. Close detaches and disposes the channel, hands
 * the slot back to AntUsb and drops the device from OpenedDevices.
 */
using System;
using System.Threading;
using ANT_Managed_Library;
using System.Collections.Generic;
using log4net;

namespace SimpleANT
{
    public class AntDevice:Device
    {
        /// <summary>
        /// Used here as the number of sends when SendData retries, and by subclasses as how many
        /// unusable readings in a row are tolerated before a value is forced to zero.
        /// </summary>
        protected const int ZLIMIT = 3;

        /// <summary>
        /// Keyed by Profile.Key. An entry is added only when Open ends with Status Open, a second
        /// device with the same key replaces the first, and Close removes it.
        /// </summary>
        public static readonly Dictionary<string, AntDevice> OpenedDevices = new Dictionary<string, AntDevice>();

        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(AntDevice));

        /// <summary>
        /// Exposes the USB device that owns the current channel, typed as object; it stays null
        /// until Open has found a free channel.
        /// </summary>
        public object MyAntUsb
        {
            get { return _antDevice; }
        }

        protected ANT_Device _antDevice;

        protected int _antChannelNum;

        protected ANT_Channel _antChannel;

        private DeviceStatus _status;

        /// <summary>
        /// Static, so one Open or Close runs at a time across every device, which keeps the lookup
        /// and release of free channels in AntUsb from interleaving.
        /// </summary>
        protected static object _lockObj=new object();

        public AntProfile Profile { get; set; }

        public DeviceStatus Status
        {
            get { return _status; }
            set
            {
                // The event fires only on a real change, so repeated refreshes that report the
                // same state stay silent.
                if (_status != value)
                {
                    _status = value;
                    OnDeviceConnectChanged();
                }
            }
        }
  

        public event EventHandler DeviceConnectChanged;

        private void OnDeviceConnectChanged()
        {
            if (DeviceConnectChanged != null)
                DeviceConnectChanged(this, null);
        }

        public event EventHandler DeviceDataChanged;

        private void OnDeviceDataChanged()
        {
            if (DeviceDataChanged != null)
                DeviceDataChanged(this, null);
        }

        /// <summary>
        /// Status is refreshed before parsing so the wait loop in Open can see the channel turn
        /// Open. Responses with ID 0x40 are channel events and skip DataAnalysis. Every exception
        /// is swallowed, so a bad payload never escapes into the library's callback.
        /// </summary>
        private void ANTChannelChannelResponse(ANT_Response newResponse)
        {
            try{
                RefreshStatusAndID();

                byte[] mc = null;
                if (newResponse.responseID != (byte)ANT_ReferenceLibrary.ANTMessageID.RESPONSE_EVENT_0x40)
                {
                    mc = newResponse.getDataPayload();

                    DataAnalysis(mc);//数据解析

                    OnDeviceDataChanged();
                }
                DebugLog("ant+ 接收数据[responseID={0},messageContents={1},data={2},Slope={3},Speed={4},Power={5},Cadence={6},Heart={7}]", newResponse.responseID, BitConverter.ToString(newResponse.messageContents), mc == null ? "" : BitConverter.ToString(mc), Slope, Speed, Power, Cadence, Heart);
            }
            catch (Exception){}
        }

        /// <summary>
        /// A null channel returns without sending or logging. With retry false the data is sent
        /// once; with retry true the loop runs while i goes 0, 1, 2, so it sends ZLIMIT (3) times
        /// whatever each send returns.
        /// </summary>
        public void SendData(byte[] toSend, bool retry=false)
        {
            if (_antChannel == null)
                return;

            int i = 0;
            while (i++ < ZLIMIT)
            {
                _antChannel.sendAcknowledgedData(toSend);
                if(!retry)break;
            }

            DebugLog("ant+ 发送数据[Status={0},toSend={1},Slope={2}]", Status, BitConverter.ToString(toSend), Slope);
        }

        private void RefreshStatusAndID()
        {
            try
            {
                // Waits up to 500 ms for the status. An unassigned channel leaves both Status and
                // Profile untouched.
                ANT_ChannelStatus antStatus = _antChannel.requestStatus(500);
                if (antStatus.BasicStatus != ANT_ReferenceLibrary.BasicChannelStatusCode.UNASSIGNED_0x0)
                {
                    //获取DeviceID
                    ANT_Response res = _antChannel.getParentDevice().requestMessageAndResponse(_antChannel.getChannelNum(), (ANT_ReferenceLibrary.RequestMessageID.CHANNEL_ID_0x51), 500);
                    // Bytes 1 and 2 of the channel ID reply form the device number, low byte
                    // first: contents[1]=0x34 and contents[2]=0x12 give 0x1234. The profile is
                    // overwritten with what the channel reports, so DeviceName afterwards shows
                    // the paired sensor's number.
                    Profile.DeviceNumber = (ushort) ((res.messageContents[2] << 8) + res.messageContents[1]);
                    Profile.DeviceType = (AntDeviceType) res.messageContents[3];
                    Profile.TransmissionType = res.messageContents[4];

                    // Searching counts as Open as well as tracking, so Open's wait succeeds once
                    // the search starts, before any sensor has been found.
                    if (antStatus.BasicStatus == ANT_ReferenceLibrary.BasicChannelStatusCode.ASSIGNED_0x1)
                        Status = DeviceStatus.Close;
                    else if (antStatus.BasicStatus == ANT_ReferenceLibrary.BasicChannelStatusCode.SEARCHING_0x2)
                        Status = DeviceStatus.Open;
                    else if (antStatus.BasicStatus == ANT_ReferenceLibrary.BasicChannelStatusCode.TRACKING_0x3)
                        Status = DeviceStatus.Open;
                }
                DebugLog("ant+ 刷新状态和ID[BasicStatus={0},Status={1}]", antStatus.BasicStatus, Status);
            }
            catch (Exception ee){ErrorLog(ee, "ant+ 刷新状态和ID异常[Status={0},Profile={1}]", Status, Profile);}
        }

        public override bool Open()
        {
            // Already open returns true without touching the channel.
            if (Status == DeviceStatus.Open)
                return true;

            lock (_lockObj)
            {
                // The pair holds the USB device and a channel number on it; a null device means no
                // channel is free.
                var emptyChannel = AntUsb.GetEmptyChannel();
                _antDevice = emptyChannel.Key;
                if (_antDevice == null)
                {
                    DebugLog("ant+ 没有可供使用的通道。");
                    return false;
                }
                _antChannelNum = emptyChannel.Value;

                // Def marks a connection in progress; coming from Close, it raises
                // DeviceConnectChanged.
                Status = DeviceStatus.Def;

                bool isOk;

                try
                {
                    //分配并配置通道
                    _antChannel = _antDevice.getChannel(_antChannelNum);
                    // Unassigning first clears whatever that channel number was left configured
                    // with, before it is assigned as a slave receiver on network 0.
                    _antChannel.unassignChannel();
                    if (!_antChannel.assignChannelExt(ANT_ReferenceLibrary.ChannelType.BASE_Slave_Receive_0x00,
                        0,
                        0, 1000)) throw new Exception("Error assigning channel");
                    if (!_antChannel.setChannelTransmitPower(ANT_ReferenceLibrary.TransmitPower.RADIO_TX_POWER_0DB_0x03, 1000))
                        throw new Exception("Set Channel Tx Power operation failed.");
                    if (!_antChannel.setChannelFreq(Profile.RFChannelFrequency, 1000)) throw new Exception("Error configuring Radio Frequency");
                    if (!_antChannel.setChannelID(Profile.DeviceNumber, false, (byte) Profile.DeviceType, Profile.TransmissionType, 1000))
                        throw new Exception("Error configuring Channel ID");
                    _antChannel.setChannelSearchTimeout(0); //0，永远搜索
                    // 255 is the protocol value for a low-priority search that does not time out.
                    _antChannel.setLowPrioritySearchTimeout(255);
                    if (!_antChannel.setChannelPeriod(Profile.ChannelPeriod, 1000)) throw new Exception("Error configuring Channel Period");

                    //添加数据处理方法
                    _antChannel.channelResponse += ANTChannelChannelResponse;

                    // The response handler is attached before the channel opens, so the first
                    // responses already drive Status. Any failed configuration step throws and
                    // ends in the catch below with false.
                    if (!_antChannel.openChannel(1000)) throw new Exception("Error opening channel");


                    var t = 0;
                    // Checks every 100 ms, at most 50 times (5000 ms). The static lock is held
                    // throughout, so other devices wait to open or close.
                    while (Status != DeviceStatus.Open && t < 5 * 1000)
                    {
                        Thread.Sleep(100);
                        t += 100;
                    }

                    if (Status == DeviceStatus.Open)
                    {
                        // The channel is recorded in AntUsb only on success, so a timed-out
                        // attempt leaves the slot free.
                        AntUsb.SetChannel(_antDevice, _antChannelNum, _antChannel);
                        if (OpenedDevices.ContainsKey(Profile.Key))
                            OpenedDevices[Profile.Key] = this;
                        else
                            OpenedDevices.Add(Profile.Key, this);

                        isOk = true;
                    }
                    else
                    {
                        _antChannel.channelResponse -= ANTChannelChannelResponse;
                        _antChannel.closeChannel();
                        _antChannel.Dispose();
                        isOk = false;
                    }
                }
                catch (Exception ee)
                {
                    if (_antChannel != null) _antChannel.channelResponse -= ANTChannelChannelResponse;
                    ErrorLog(ee, "ant+ 打开通道异常[Status={0},USB={1}.CNUM={2},Profile={3}]", Status, _antDevice, _antChannelNum, Profile);
                    isOk = false;
                }

                DebugLog("ant+ 打开通道[Status={0},USB={1}.CNUM={2},Profile={3}]", Status, _antDevice, _antChannelNum, Profile);
                return isOk;
            }
        }


        public override bool Close()
        {
            // Anything other than Open, including Def, counts as already closed and returns true.
            if (Status != DeviceStatus.Open)
                return true;

            bool isOk;

            lock (_lockObj)
            {
                try
                {
                    if (_antChannel != null)
                    {
                        //去掉数据处理方法
                        _antChannel.channelResponse -= ANTChannelChannelResponse;

                        _antChannel.closeChannel();
                        _antChannel.Dispose();
                    }

                    // Passing null gives the slot back to AntUsb so a later Open can pick it up.
                    AntUsb.SetChannel(_antDevice, _antChannelNum, null);

                    if (OpenedDevices.ContainsKey(Profile.Key))
                        OpenedDevices.Remove(Profile.Key);

                    // Setting Close raises DeviceConnectChanged, since Status was Open on entry.
                    Status = DeviceStatus.Close;
                    isOk = true;
                }
                catch (Exception ee)
                {
                    ErrorLog(ee, "ant+ 关闭通道异常[Status={0},USB={1},CNUM={2},Profile={3}]", Status, _antDevice, _antChannelNum, Profile);
                    isOk = false;
                }

                DebugLog("ant+ 关闭通道2[Status={0},USB={1},CNUM={2},Profile={3}]", Status, _antDevice, _antChannelNum, Profile);
                return isOk;
            }
        }


        private void DebugLog(string msg, params object [] objs)
        {
            // Each message is prefixed with ToString, that is DeviceName, so log lines show which
            // sensor they belong to.
            log.Debug(this + "：" + string.Format(msg, objs));
        }

        private void ErrorLog(Exception ex, string msg, params object[] objs)
        {
            log.Error(this + "：" + string.Format(msg, objs), ex);
        }

        public override string DeviceName
        {
            // DeviceNumber may change after pairing, because RefreshStatusAndID copies the
            // reported ID into Profile.
            get { return Profile.DeviceName + " " + Profile.DeviceNumber; }
        }
        public override string ToString()
        {
            return DeviceName;
        }

        /// <summary>
        /// The base does nothing, so a plain AntDevice reports connection changes but no readings.
        /// </summary>
        internal virtual void DataAnalysis(byte[] mc) { }
    }
}
