/*
 * Merges readings from an app link, ANT devices and Bluetooth devices into one set of speed,
 * cadence, power and heart-rate values. The constructor starts the transports chosen by the mode
 * flags. Open then opens each device field that is set, subscribes to connection events and starts
 * a one-second timer. Each tick copies app values, then ANT, then Bluetooth, and later sources
 * overwrite earlier ones. It lowers speed gradually when no source reported one, then invokes the
 * data callback. Disconnect handlers zero the affected values, close and clear the device, and
 * report through the connection callback. Close stops the timer, clears both callbacks and
 * unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace SimpleANT
{
    //获取设备数据工厂
    public class DataFactory
    {
        private DeviceMode _mode;
        private Timer _timer;
        /// <summary>
        /// Speed reported by some source during the current tick. It is reset to 0 at the start of
        /// each tick, and 0 starts the slow-down.
        /// </summary>
        private double _instantSpeed;//瞬时速度

        private double _speed; //速度
        private double _cadence; //踏频
        private double _power; //功率
        private double _heart; //心率

        /// <summary>
        /// These are public fields. Open opens only the ones that are set, and the disconnect
        /// handlers set them back to null.
        /// </summary>
        public AntDevice AntRiding;//Ant骑行
        public AntDevice AntSpeed; //Ant速度
        public AntDevice AntCadence; //Ant踏频
        public AntDevice AntPower; //Ant功率
        public AntDevice AntHeart; //Ant心率

        public AppDevice AppDevice; //APP
        public BleDevice BleRiding; //骑行台
        public BleDevice BleSpeed;//蓝牙速度
        public BleDevice BleCadence;//蓝牙踏频
        public BleDevice BleHeart;//蓝牙心率

        public delegate void DataChanged(); //数据发生变更事件
        /// <summary>
        /// Besides being invoked on each tick, a non-null callback is what lets the tick restart
        /// the timer. Close clears it.
        /// </summary>
        private DataChanged _dataChanged;//数据发生改变时
        public delegate void DeviceConnectChanged(bool result, string msg); //设备连接发送变更事件
        private DeviceConnectChanged _connectChanged;//连接状态发生改变时

        public DataFactory(DeviceMode mode)
        {
            _mode = mode;

            if (_mode.HasFlag(DeviceMode.App))
            {//app连接
                AppDevice = new AppDevice();
                AppDevice.Init();
            }
            if (_mode.HasFlag(DeviceMode.Ant))
            {//ant
                AntUsb.Init();
            }
            if (_mode.HasFlag(DeviceMode.Ble))
            {//蓝牙
                BleUsb.Init();
            }
            // AutoReset keeps its default of true, so the timer repeats every second until Stop is
            // called.
            _timer = new Timer {Interval = 1000};
            _timer.Elapsed += _timer_Elapsed;
        }

        ~DataFactory()
        {
            _timer.Stop();
        }

        /// <summary>
        /// With no client, all four values are zeroed. A message is sent only if the app link
        /// itself is down, and only while a callback is registered.
        /// </summary>
        private void AppDevice_ConnectedChange(object sender, EventArgs e)
        {
            if (AppDevice != null)
            {
                if (!AppDevice.HasClient)
                {
                    Speed = 0;
                    Power = 0;
                    Cadence = 0;
                    Heart = 0;

                    if (!AppDevice.IsConnect)
                    {//app关闭了
                        if (_connectChanged != null) _connectChanged(false, "APP 连接断开了！");
                    }
                }
            }
        }

        private void AntUsb_ConnectChangedEvent(object sender, AntConnectChangedEventArgs e)
        {
            // Only disconnects are handled.
            if (e.IsConnect)
            {
                return;
            }

            // Every device on the stick that disconnected is closed and cleared, so several blocks
            // can run for one event.
            if (AntRiding != null && AntRiding.MyAntUsb == e.AntUsb)
            {
                Speed = 0;
                Power = 0;
                Cadence = 0;
                AntRiding.Close();
                AntRiding = null;
            }
            if (AntSpeed != null && AntSpeed.MyAntUsb == e.AntUsb)
            {
                Speed = 0;
                AntSpeed.Close();
                AntSpeed = null;
            }
            if (AntCadence != null && AntCadence.MyAntUsb == e.AntUsb)
            {
                Cadence = 0;
                AntCadence.Close();
                AntCadence = null;
            }
            if (AntPower != null && AntPower.MyAntUsb == e.AntUsb)
            {
                Speed = 0;
                Power = 0;
                AntPower.Close();
                AntPower = null;
            }
            if (AntHeart != null && AntHeart.MyAntUsb == e.AntUsb)
            {
                Heart = 0;
                AntHeart.Close();
                AntHeart = null;
            }
            // The message is sent only when the ANT USB link as a whole is down.
            if (!AntUsb.IsConnect)
            {//ant USB关闭了
                if (_connectChanged != null) _connectChanged(false, "ANT USB断开了！");
            }
        }

        private void BleUsb_ConnectChangedEvent(object sender, EventArgs e)
        {
            // The event arguments are not checked, so any Bluetooth USB connection change closes
            // and clears every Bluetooth device.
            if (BleRiding != null)
            {
                Speed = 0;
                Power = 0;
                BleRiding.Close();
                BleRiding = null;
            }
            if (BleSpeed != null)
            {
                Speed = 0;
                BleSpeed.Close();
                BleSpeed = null;
            }
            if (BleCadence != null)
            {
                Cadence = 0;
                BleCadence.Close();
                BleCadence = null;
            }
            if (BleHeart != null)
            {
                Heart = 0;
                BleHeart.Close();
                BleHeart = null;
            }
            if (!BleUsb.IsConnect)
            {//蓝牙 USB关闭了
                if (_connectChanged != null) _connectChanged(false, "蓝牙 USB断开了！");
            }
        }

        /// <summary>
        /// 速度，单位：KM/H
        /// </summary>
        public double Speed
        {
            get { return _speed; }
            set
            {
                // Values outside 0..100 are ignored and the previous speed is kept, for example
                // 120.
                if (value >= 0 && value <= 100)
                {
                    _speed = value;
                }
            }
        }

        /// <summary>
        /// 踏频
        /// </summary>
        public double Cadence
        {
            get { return _cadence; }
            set { _cadence = value; }
        }

        /// <summary>
        /// 功率
        /// </summary>
        public double Power
        {
            get { return _power; }
            set
            {
                // Values outside 0..1000 are ignored and the previous power is kept.
                if (value >= 0 && value <= 1000)
                {
                    _power = value;
                }
            }
        }

        public double Heart
        {
            get { return _heart; }
            set { _heart = value; }
        }

        /// <summary>
        /// 坡度
        /// </summary>
        public double Slope
        {
            // A fraction such as 0.05 for 5%. It is pushed to the app and the trainers on every
            // tick.
            get;
            set;
        }

        /// <summary>
        /// 存在已打开的设备
        /// </summary>
        /// <returns></returns>
        public bool IsConnected()
        {
            // Only sources that can give speed count: for the app, the device types its client
            // reported. Cadence or heart-rate devices alone return false.
            if (_mode.HasFlag(DeviceMode.App))
            {
                if (AppDevice != null && AppDevice.HasClient)
                {
                    if (AppDevice.Devices.Contains((int)DeviceType.ANTS) || AppDevice.Devices.Contains((int)DeviceType.ANTSC) ||
                        AppDevice.Devices.Contains((int)DeviceType.MTTS) ||
                        AppDevice.Devices.Contains((int)DeviceType.QXT3) || AppDevice.Devices.Contains((int)DeviceType.QXT5) || AppDevice.Devices.Contains((int)DeviceType.QXT7))
                    {
                        return true;
                    }
                }
            }
            if (_mode.HasFlag(DeviceMode.Ant))
            {
                // ANT devices count as soon as they are assigned, without checking their
                // connection.
                if (AntRiding != null || AntPower != null || AntSpeed != null)
                {//骑行台 或功率 或速度
                    return true;
                }
            }
            if (_mode.HasFlag(DeviceMode.Ble))
            {
                // Bluetooth devices must also report IsConnect.
                if ((BleRiding != null && BleRiding.IsConnect) || (BleSpeed != null && BleSpeed.IsConnect))
                {//蓝牙骑行台或速度有一个存在即可
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 打开
        /// </summary>
        /// <param name="dataChanged">数据更新事件</param>
        /// <param name="connectChanged">设备连接状态改变</param>
        /// <returns></returns>
        public bool Open(DataChanged dataChanged, DeviceConnectChanged connectChanged)
        {
            // The callbacks are stored first, because opening a device can raise connection events
            // right away.
            _dataChanged = dataChanged;
            _connectChanged = connectChanged;
            if (_mode.HasFlag(DeviceMode.App))
            {
                if (AppDevice != null)
                    AppDevice.ConnectedChange += AppDevice_ConnectedChange;
            }
            if (_mode.HasFlag(DeviceMode.Ant))
            {
                AntUsb.ConnectChangedEvent += AntUsb_ConnectChangedEvent;

                // The results of the device Open calls are ignored, and a device that failed stays
                // assigned. This method always returns true.
                if (AntRiding != null)
                {//有骑行台，打开骑行台
                    AntRiding.Open();
                    AntRiding.DeviceConnectChanged += AntDevice_ConnectChanged;
                }
                if (AntSpeed != null)
                {//有速度传感器，打开速度传感器
                    AntSpeed.Open();
                    AntSpeed.DeviceConnectChanged += AntDevice_ConnectChanged;
                }
                if (AntCadence != null)
                {//有踏频传感器，打开踏频传感器
                    AntCadence.Open();
                    AntCadence.DeviceConnectChanged += AntDevice_ConnectChanged;
                }
                if (AntPower != null)
                {//有功率传感器，打开功率传感器
                    AntPower.Open();
                    AntPower.DeviceConnectChanged += AntDevice_ConnectChanged;
                }
                if (AntHeart != null)
                {//有心率传感器，打开心率传感器
                    AntHeart.Open();
                    AntHeart.DeviceConnectChanged += AntDevice_ConnectChanged;
                }
            }

            if (_mode.HasFlag(DeviceMode.Ble))
            {//蓝牙
                BleUsb.ConnectChangedEvent += BleUsb_ConnectChangedEvent;
                if (BleRiding != null)
                {//蓝牙骑行台
                    BleRiding.Open();
                    BleRiding.DeviceConnectChanged += BleDevice_DeviceConnectChanged;
                }
                if (BleSpeed != null)
                {//蓝牙速度传感器
                    BleSpeed.Open();
                    BleSpeed.DeviceConnectChanged += BleDevice_DeviceConnectChanged;
                }
                if (BleCadence != null)
                {//蓝牙踏频传感器
                    BleCadence.Open();
                    BleCadence.DeviceConnectChanged += BleDevice_DeviceConnectChanged;
                }
                if (BleHeart != null)
                {//蓝牙心率传感器
                    BleHeart.Open();
                    BleHeart.DeviceConnectChanged += BleDevice_DeviceConnectChanged;
                }
            }

            // The first tick comes one interval after this call.
            _timer.Start();
            return true;
        }

        /// <summary>
        /// 蓝牙设备断开时，关闭并通知
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void BleDevice_DeviceConnectChanged(object sender, EventArgs e)
        {
            var ble = sender as BleDevice;
            if (ble != null)
            {
                if (!ble.IsConnect)
                {//设备关闭了
                    // Without a callback, which is the case after Close, a disconnect is ignored
                    // and the device stays assigned.
                    if (_connectChanged != null)
                    {
                        ble.Close();
                        if (ble == BleRiding)
                        {
                            Speed = 0;
                            Power = 0;
                            BleRiding = null;
                        }
                        else if (ble == BleSpeed)
                        {
                            Speed = 0;
                            BleSpeed = null;
                        }
                        else if (ble == BleCadence)
                        {
                            Cadence = 0;
                            BleCadence = null;
                        }
                        else if (ble == BleHeart)
                        {
                            Heart = 0;
                            BleHeart = null;
                        }
                        // The message uses the device's ToString text.
                        _connectChanged(false, sender + " 设备已断开，正在尝试重连...");
                    }
                }
            }

        }

        /// <summary>
        /// Ant设备连接状态发生变更
        /// </summary>
        /// <param name="sender"></param>
        void AntDevice_ConnectChanged(object sender, EventArgs e)
        {
            var ant = sender as AntDevice;
            if (ant != null)
            {
                // Only a change to Close is handled. Other status changes are ignored.
                if (ant.Status == DeviceStatus.Close)
                {//设备关闭了
                    if (_connectChanged != null)
                    {
                        ant.Close();
                        if (ant == AntRiding)
                        {
                            Speed = 0;
                            Power = 0;
                            AntRiding = null;
                        }
                        else if (ant == AntSpeed)
                        {
                            Speed = 0;
                            AntSpeed = null;
                        }
                        else if (ant == AntCadence)
                        {
                            Cadence = 0;
                            AntCadence = null;
                        }
                        else if (ant == AntPower)
                        {
                            Speed = 0;
                            Power = 0;
                            AntPower = null;
                        }
                        else if (ant == AntHeart)
                        {
                            Heart = 0;
                            AntHeart = null;
                        }
                        _connectChanged(false, sender + " 设备已断开！");
                    }
                }
            }
        }

        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Resetting here means that only a source heard this tick can hold speed up.
            _instantSpeed = 0;
            if (_mode.HasFlag(DeviceMode.App))
            {
                if (AppDevice != null)
                {
                    _instantSpeed = AppDevice.Speed;
                    // Cadence and Heart accept any value. Power and speed still go through the
                    // range checks.
                    Cadence = AppDevice.Cadence;
                    Power = AppDevice.Power;
                    Heart = AppDevice.Heart;
                    AppDevice.Slope = Slope;
                }
            }

            if (_mode.HasFlag(DeviceMode.Ant))
            {
                SetAntValue();
            }

            if (_mode.HasFlag(DeviceMode.Ble))
            {
                SetBleValue();
            }

            // Example: Speed 5 with no source gives 3, then 1, then 0 over three ticks.
            if (_instantSpeed == 0)
            {//惯性降低
                var s = Speed - 2;
                if (s < 0)
                {
                    s = 0;
                }
                Speed = s;
            }
            else
            {
                Speed = _instantSpeed;
            }

            if (_dataChanged != null) _dataChanged();

            // With AutoReset true the timer already repeats, so this Start has no extra effect
            // while the timer is running.
            if (_dataChanged != null) _timer.Start();//Close清空了回调，不再重启
        }

        /// <summary>
        /// 设置蓝牙的各种数据
        /// </summary>
        private void SetBleValue()
        {
            // The trainer's speed replaces the speed sensor's. This is the reverse of the ANT
            // order, where the speed sensor wins.
            if (BleHeart != null)
            {//有心率终端
                Heart = BleHeart.Heart;
            }
            if (BleCadence != null)
            {//有踏频
                Cadence = BleCadence.Cadence;
            }
            if (BleSpeed != null)
            {//有速度传感器
                _instantSpeed = BleSpeed.Speed;
            }
            if (BleRiding != null)
            {//有骑行台
                // Slope is set first so the trainer's resistance, and the power read from it just
                // below, match this tick's slope.
                BleRiding.Slope = Slope;
                _instantSpeed = BleRiding.Speed;
                Power = BleRiding.Power;
            }
        }

        /// <summary>
        /// 设置Ant的各种数据
        /// </summary>
        private void SetAntValue()
        {
            if (AntHeart != null)
            {//有心率终端
                Heart = AntHeart.Heart;
            }
            // Negative cadence readings are skipped and the previous cadence is kept.
            if (AntCadence != null && AntCadence.Cadence > -1)
            {//有踏频
                Cadence = AntCadence.Cadence;
            }
            if (AntPower != null)
            {//有功率终端
                Power = AntPower.Power;
                // A speed sensor, set next, replaces the power meter's speed.
                _instantSpeed = AntPower.Speed;
            }
            if (AntSpeed != null)
            {//有速度传感器
                _instantSpeed = AntSpeed.Speed;
            }
            if (AntRiding != null)
            {//有骑行台，设置坡度，读取功率和速度（有速度传感器时用传感器的速度）
                AntRiding.Slope = Slope;
                if (AntSpeed == null) _instantSpeed = AntRiding.Speed;
                // The trainer's power replaces the power meter's when both are present.
                Power = AntRiding.Power;
            }
        }

        /// <summary>
        /// 关闭读取
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            // Stopping the timer and clearing the callbacks first means a tick already running
            // does not restart the timer, and the disconnect handlers stop acting. Devices are
            // neither closed nor cleared here.
            _timer.Stop();
            _dataChanged = null;
            _connectChanged = null;
            if (_mode.HasFlag(DeviceMode.App))
            {
                if (AppDevice != null)
                    AppDevice.ConnectedChange -= AppDevice_ConnectedChange;
            }
            if (_mode.HasFlag(DeviceMode.Ant))
            {
                AntUsb.ConnectChangedEvent -= AntUsb_ConnectChangedEvent;
                if (AntRiding != null) AntRiding.DeviceConnectChanged -= AntDevice_ConnectChanged;
                if (AntSpeed != null) AntSpeed.DeviceConnectChanged -= AntDevice_ConnectChanged;
                if (AntCadence != null) AntCadence.DeviceConnectChanged -= AntDevice_ConnectChanged;
                if (AntPower != null) AntPower.DeviceConnectChanged -= AntDevice_ConnectChanged;
                if (AntHeart != null) AntHeart.DeviceConnectChanged -= AntDevice_ConnectChanged;
            }
            if (_mode.HasFlag(DeviceMode.Ble))
            {
                BleUsb.ConnectChangedEvent -= BleUsb_ConnectChangedEvent;
                if (BleRiding != null) BleRiding.DeviceConnectChanged -= BleDevice_DeviceConnectChanged;
                if (BleSpeed != null) BleSpeed.DeviceConnectChanged -= BleDevice_DeviceConnectChanged;
                if (BleCadence != null) BleCadence.DeviceConnectChanged -= BleDevice_DeviceConnectChanged;
                if (BleHeart != null) BleHeart.DeviceConnectChanged -= BleDevice_DeviceConnectChanged;
            }
            return true;
        }

        /// <summary>
        /// 存在骑行台
        /// </summary>
        /// <returns></returns>
        public bool HasRiding()
        {
            // Trainer types can come from the app client's list as well as from the local devices.
            var devices = GetDevices();
            if (devices.Contains((int)DeviceType.QXT3) || devices.Contains((int)DeviceType.QXT5) || devices.Contains((int)DeviceType.QXT7))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 获取所有设备
        /// </summary>
        /// <returns></returns>
        public List<Device> GetAllDevices()
        {
            // The app link is not a Device and is never included. Order is ANT first, then
            // Bluetooth.
            var list = new List<Device>();
            if (_mode.HasFlag(DeviceMode.Ant))
            {
                if (AntRiding != null)
                {
                    list.Add(AntRiding);
                }
                if (AntSpeed != null)
                {
                    list.Add(AntSpeed);
                }
                if (AntCadence != null)
                {
                    list.Add(AntCadence);
                }
                if (AntPower != null)
                {
                    list.Add(AntPower);
                }
                if (AntHeart != null)
                {
                    list.Add(AntHeart);
                }
            }
            if (_mode.HasFlag(DeviceMode.Ble))
            {
                if (BleSpeed != null)
                {
                    list.Add(BleSpeed);
                }
                if (BleCadence != null)
                {
                    list.Add(BleCadence);
                }
                if (BleRiding != null)
                {
                    list.Add(BleRiding);
                }
                if (BleHeart != null)
                {
                    list.Add(BleHeart);
                }
            }

            return list;
        }

        /// <summary>
        /// 获取所有设备类型
        /// </summary>
        /// <returns></returns>
        public List<int> GetDevices()
        {
            // The app's types are copied as given, duplicates included. Local device types are
            // added only if not already listed.
            var list = new List<int>();
            if (_mode.HasFlag(DeviceMode.App))
            {
                if (AppDevice != null && AppDevice.Devices != null)
                {
                    foreach (var i in AppDevice.Devices)
                    {
                        list.Add(i);
                    }
                }
            }
            var devices = GetAllDevices();
            foreach (var d in devices)
            {
                var type = (int)d.DeviceType;
                if (!list.Contains(type))
                {
                    list.Add(type);
                }
            }
            return list;
        }
    }
}
