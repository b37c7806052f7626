/*
 * Base class for blood pressure meter connections: subclasses supply the transport (connect,
 * disconnect, send, receive, clear buffer), and this class adds shared behaviour on top. A
 * background listener thread calls ConnectMeter every 3 seconds until it succeeds, hands the
 * connection to a callback and then disconnects. Command helpers send fixed 7-byte frames,
 * optionally append a checksum byte, retry on failure after clearing the IO buffer, and accept a
 * reply only if it echoes the command code and carries the 0xA5 marker. HID helpers match the
 * system's HID devices against known vendor/product ID pairs that have 64-byte input reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using TeldaLor.PcLink.Exceptions;
using TeldaLor.PcLink.Meter;
using TeldaLor.PcLink.Meter.Record;
using TeldaLor.PcLink.Utils;

namespace TeldaLor.PcLink.Connection {
    /// <summary>定義Meter Connection共用的Interface</summary>
    public abstract class AbstractConnection {
        /// <summary>
        /// Used only at debug level, to record exceptions that the listener and the alive checks
        /// swallow.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(AbstractConnection));

        /// <summary>
        /// Each VID below pairs with the PID on the next line. HIDDeviceConnectWay and HidDevice
        /// compare device IDs against these pairs.
        /// </summary>
        private ushort SonixVID = 0x0C45;
        private ushort SonixPID = 0x7D13;

        private ushort SiliconLabVID = 0X10C4;
        private ushort SiliconLabPID = 0XEA80;

        private ushort STVID = 0x255A;
        private ushort STPID = 0x4FFF;

        /// <summary>
        /// This pair is only checked in HidDevice, where it is listed without the 64-byte report
        /// check. HIDDeviceConnectWay never returns a connect way for it.
        /// </summary>
        private ushort STStringVID = 0x2047;
        private ushort STStringPID = 0x086D;
        /// <summary>
        /// One entry per matched HID device, returned through the HidDeviceList out parameter.
        /// </summary>
        public struct DeviceInfo
        {
            public string DeviceName;
            public string DevicePath;
            public ushort MeterVID;
            public ushort MeterPID;
        }

        /// <summary>
        /// Tells which known ID pair was accepted; NoDefine when none was.
        /// </summary>
        public enum HIDConnectWay { STHID, SiliconLabHID, SonixHID, NoDefine };

        /// <summary>
        /// The listener thread and its stop flag are shared between caller threads and the
        /// listener. The flag is set by StartListenMeter, by StopListenMeter, or by the listener
        /// itself after a successful connect.
        /// </summary>
        private Thread meterListener;
        private bool isStopMeterListener = false;

        /// <summary>連線到此Meter Connection定義的電子血壓計</summary>
        /// <returns>連線是否成功</returns>
        public abstract bool ConnectMeter();
        /// <summary>關閉已連線到的電子血壓計</summary>
        public abstract void DisconnectMeter();
        /// <summary>關閉已連線到的bluetooth device</summary>
        public abstract void DisconnectBluetooth();
        /// <summary>傳送Raw Data</summary>
        /// <param name="txCmd">要傳送的data</param>
        public abstract void Send(byte[] txCmd);
        /// <summary>傳送Raw Data</summary>
        /// <param name="txCmd">要傳送的data</param>
        public abstract void Send(string txCmd);
        /// <summary>接收Raw Data</summary>
        /// <param name="rxCmdLength">要接收的data長度</param>
        public abstract byte[] Receive(int rxCmdLength);
        /// <summary>接收Raw Data</summary>
        public abstract string Receive();
        /// <summary>接收Raw Data</summary>
        /// <param name="rxCmdLength">要接收的data長度</param>
        /// <param name="rxTimeoutInMS">等待response的timeout時間</param>
        public abstract byte[] Receive(int rxCmdLength, int rxTimeoutInMS);
        /// <summary>清除Buffer</summary>
        protected abstract void ClearIOBuffer();

        /// <summary>
        /// This class stores this delay and the command delay below but none of its methods read
        /// them.
        /// </summary>
        private int txOneByteDelayInMs = 10;

        /// <value>每次傳送每個byte時的間隔</value>
        public int TxOneByteDelayInMs {
            get { return this.txOneByteDelayInMs; }
            set { this.txOneByteDelayInMs = value; }
        }

        private int rxOneByteDelayInMs = 1;

        /// <value>每次接收data時，快取data的delay時間</value>
        public int RxOneByteDelayInMs {
            get { return this.rxOneByteDelayInMs; }
            set { this.rxOneByteDelayInMs = value; }
        }


        private int txCommandDelayInMs = 100;

        /// <value>傳送每個command時的間隔; 此用來等待meter處理接收的data</value>
        public int TxCommandDelayInMs {
            get { return this.txCommandDelayInMs; }
            set { this.txCommandDelayInMs = value; }
        }


        /// <summary>
        /// Virtual, so a subclass can change how the timeout is stored or applied; the default is
        /// 2000 ms.
        /// </summary>
        private int rxTimeoutInMS = 2000;

        /// <value>等待response的timeout時間</value>
        public virtual int RxTimeoutInMs {
            get { return this.rxTimeoutInMS; }  
            set { this.rxTimeoutInMS = value; }
        }

        /// <summary>
        /// Retry count used by the two-argument SendAndReceive overload; the alive checks take
        /// their own count as a parameter.
        /// </summary>
        private int retryTimes = 3;

        /// <value>要求當傳送 / 接收data失敗時，再嘗試執行多少次</value>
        public int RetryTimes {
            get { return this.retryTimes; }
            set { this.retryTimes = value; }
        }

        /// <summary>開啟監聽meter的thread</summary>
        /// <param name="meterIsConnectedCallback">當此thread偵測到meter時，會通知此callback,並要求關閉此thread</param>
        public void StartListenMeter(MeterIsConnectedCallback meterIsConnectedCallback) {
            // Raising the flag first makes any running listener leave its loop, then this polls
            // every 50 ms until it ends. Because the listener sleeps 3 s between attempts, this
            // can block for about that long. Calling it from the listener thread, for example
            // inside the callback, would wait on its own thread forever.
            lock (this) {
                this.isStopMeterListener = true;
                while (this.meterListener != null && this.meterListener.IsAlive) {
                    Thread.Sleep(50);
                }

                // Must be cleared before the new thread starts, or the new listener would see the
                // old stop request and exit at once.
                this.isStopMeterListener = false;
                this.meterListener = new Thread(ListenerTask);
                // As a background thread, it does not keep the process alive on shutdown.
                this.meterListener.IsBackground = true;
                // The callback is passed as the thread start object and cast back in ListenerTask.
                this.meterListener.Start(meterIsConnectedCallback);
            }
        }

        /// <summary>監聽meter的thread</summary>
        /// <param name="obj">MeterIsConnectedCallback</param>
        private void ListenerTask(object obj) {
            log.Debug("start meterListener thread");

            MeterIsConnectedCallback meterIsConnectedCallback = (MeterIsConnectedCallback)obj;

            // Each pass checks the stop flag, tries ConnectMeter, and checks the flag again, so a
            // stop is honoured either before or after a connect attempt. In both cases the meter
            // is disconnected before the thread ends.
            while (isStopMeterListener == false) {

                if (isStopMeterListener == true) {
                    try {
                        DisconnectMeter();
                    } catch (Exception ex) {
                        log.Debug(ex.Message);
                    }
                    break;
                }

                try {
                    // On success the flag is set before the callback runs. After the callback
                    // returns, the check below disconnects the meter, so the callback must finish
                    // its work with the connection before returning. If ConnectMeter or the
                    // callback throws, the exception is only logged.
                    if (ConnectMeter()) {
                        this.isStopMeterListener = true;
                        meterIsConnectedCallback(this);
                    }
                } catch (Exception ex) {
                    log.Debug(ex.Message);
                }

                if (isStopMeterListener == true) {
                    try {
                        DisconnectMeter();
                    } catch (Exception ex) {
                        log.Debug(ex.Message);
                    }
                    break;
                }

                // A stop request made during this sleep is only seen when the next pass begins.
                Thread.Sleep(3000);
            }
            log.Debug("stop meterListener thread");
        }

        /// <summary>root connection關閉監聽meter的thread</summary>
        public void StopListenMeter() {
            // Same wait as in StartListenMeter, and the same rule applies: do not call this from
            // the callback or the listener thread.
            lock (this) {
                this.isStopMeterListener = true;
                while (this.meterListener != null && this.meterListener.IsAlive) {
                    Thread.Sleep(50);
                }
            }
        }



        /// <summary>送0x22 command偵測血壓計是否連線成功</summary>
        /// <param name="retryTimes">連線成功後，會先送0x22 command確認meter是否已抓到我們的$PcLinkCmd, 最多retry幾次</param>
        protected bool IsMeterAliveNoChecksum(int retryTimes) {
            // The 7-byte frame is sent as is, with no checksum appended, and the reply is expected
            // to be 7 bytes. Any exception after the retries are used up turns into false.
            try {
                this.SendAndReceiveNoChecksum(new byte[] { 0x51, 0x22, 0x00, 0x00, 0x00, 0x00, 0xA3 }, 7, retryTimes);
                return true;
            } catch (Exception ex) {
                log.Debug(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends the 0x24 command with the default retry count and decodes the 8-byte reply. Any
        /// failure, including a bad index into the reply, returns null.
        /// </summary>
        public MeterInfo GetMeterInfo() {
            MeterInfo retMeterInfo = null;
            
            try {
                // send sync command
                byte[] response = this.SendAndReceive(new byte[] { 0x51, 0x24, 0x00, 0x00, 0x00, 0x00, 0xA3 }, 8);

                // Byte 3 is written before byte 2. For example, response[2]=0x05 and
                // response[3]=0x01 give "0105".
                string version = string.Format("{0:X2}",response[3]) + string.Format("{0:X2}", response[2]);
                // The type letter is 64 plus byte 4, so 1 gives 'A' and 2 gives 'B'.
                string type = string.Concat((char)(64 + response[4]));//5byte
                int resolution= response[5];//6byte
                retMeterInfo = new MeterInfo(version,type,resolution);

                return retMeterInfo;
            } catch (Exception) {
                return null;
            }            
        }
        
        /// <summary>送0x22 command偵測血壓計是否連線成功</summary>
        /// <param name="retryTimes">偵測不過後，會把目前血壓計回傳的錯誤資訊丟掉並再重傳一次command, 最多retry幾次</param>
        protected bool IsMeterAlive(int retryTimes) {
            // The checksum path appends one byte to the 7-byte frame, so the reply is expected to
            // be 8 bytes.
            try {
                this.SendAndReceive(new byte[] { 0x51, 0x22, 0x00, 0x00, 0x00, 0x00, 0xA3 }, 8, retryTimes);
                return true;
            } catch (Exception ex) {
                log.Debug(ex.Message);
                return false;
            }
        }

        /// <summary>送0x24 command偵測血壓計是否連線成功</summary>
        /// <param name="retryTimes">偵測不過後，會把目前血壓計回傳的錯誤資訊丟掉並再重傳一次command, 最多retry幾次</param>
        protected bool IsMeterAlive0x24(int retryTimes) {
            try {
                this.SendAndReceive(new byte[] { 0x51, 0x24, 0x00, 0x00, 0x00, 0x00, 0xA3 }, 8, retryTimes);
                return true;
            } catch (Exception ex) {
                log.Debug(ex.Message);
                return false;
            }
        }
        /// <summary>傳送data, 並等待response</summary>
        /// <param name="rxCmdLength">要求收到幾個bytes才會結束等待response</param>
        /// <param name="retryTimes">當傳送command失敗後，要prepare資料，再嘗試傳送幾次</param>
        /// <returns>接受到meter的data</returns>
        public virtual byte[] SendAndReceive(byte[] txCmdWithoutLastByteCheckSum, int rxCmdLength, int retryTimes) {
            // The checksum byte is appended once, before the loop, so every attempt resends the
            // same frame. An attempt fails if the checksum check fails, if byte 1 does not echo
            // the command code, or if the byte before the last is not 0xA5 (the last byte is the
            // reply's checksum). A failed attempt clears the IO buffer so leftover bytes cannot
            // shift the next reply. The last exception is rethrown once all attempts fail.
            Exception rethrowException = null;
            byte[] txCmd = MeterCmdUtil.AppendOneByteCheckSumToCmd(txCmdWithoutLastByteCheckSum);
            
            // With retryTimes of zero or less the loop never runs, and throwing the null
            // rethrowException raises a NullReferenceException.
            for (int i = 0; i < retryTimes; i++) {
                try {
                    Send(txCmd);
                    if ( txCmd != null )
                        Console.WriteLine(DateTime.Now.ToString("hh:mm:ss.FFF") + " TX:" + BitConverter.ToString(txCmd));
                    byte[] rxCmd = Receive(rxCmdLength);
                    if ( rxCmd != null )
                        Console.WriteLine(DateTime.Now.ToString("hh:mm:ss.FFF") + " RX:" + BitConverter.ToString(rxCmd));

                    if (MeterCmdUtil.IsDoLastByteCheckSumSuccess(rxCmd) == false) {
                        throw new CheckSumException();
                    }

                    // Example of an 8-byte reply that passes: 51-22-xx-xx-xx-xx-A5-cs. Byte 1
                    // matches the 0x22 that was sent, and A5 sits just before the checksum byte.
                    if (rxCmd != null && ((rxCmd[1] != txCmd[1]) || (rxCmd[rxCmd.Length - 2] != 0xA5))) {
                        // meter忙線中
                        throw new MeterCommandException();
                    }

                    return rxCmd;
                } catch (Exception ex) {
                    ClearIOBuffer();
                    rethrowException = ex;
                }
            }

            throw rethrowException;
        }

        /// <summary>
        /// Same retry and buffer-clearing rules as SendAndReceive, but the frame is sent unchanged
        /// and 0xA5 must be the very last byte. A null reply fails on indexing, and that failure is
        /// retried like any other.
        /// </summary>
        public byte[] SendAndReceiveNoChecksum(byte[] txCmd, int rxCmdLength, int retryTimes) {
            Exception rethrowException = null;
            
            for (int i = 0; i < retryTimes; i++) {
                try {
                    Send(txCmd);
                    byte[] rxCmd = Receive(rxCmdLength);
                    
                    if ((rxCmd[1] != txCmd[1]) || (rxCmd[rxCmd.Length - 1] != 0xA5)) {
                        // meter忙線中
                        throw new MeterCommandException();
                    }

                    return rxCmd;
                } catch (Exception ex) {
                    ClearIOBuffer();
                    rethrowException = ex;
                }
            }

            throw rethrowException;
        }

        /// <summary>傳送data, 並等待response, 使用預設的retry times</summary>
        /// <param name="rxCmdLength">要求收到幾個bytes才會結束等待response</param>
        /// <returns>接受到meter的data</returns>
        public byte[] SendAndReceive(byte[] txCmdWithoutLastByteCheckSum, int rxCmdLength) {
            // Takes the current RetryTimes value, 3 unless it has been changed.
            return SendAndReceive(txCmdWithoutLastByteCheckSum, rxCmdLength, this.retryTimes);
        }

        /// <summary>
        /// One send and one receive, with no retry, checksum or reply validation.
        /// </summary>
        public string SendAndReceive(string txCmd) {
            this.Send(txCmd);
            return this.Receive();
        }
        
        /// <summary>列出HID device所支援的連線方式</summary>
        /// <param name="meterVID">用來接收vendor id</param>
        /// <param name="meterPID">用來接收product id</param>
        /// <returns>HID device所支援的連線方式，X-wing device為STHID; 晶宏device為SiliconLabHID</returns>
        public HIDConnectWay HIDDeviceConnectWay(out ushort meterVID, out ushort meterPID) {
            // The device list is filled but discarded; only the connect way and the IDs reach the
            // caller.
            List<DeviceInfo> HidDeviceList;
            return HIDDeviceConnectWay(out HidDeviceList,out meterVID, out meterPID);
        }

        /// <summary>列出HID device所支援的連線方式</summary>
        /// <param name="meterVID">用來接收vendor id</param>
        /// <param name="meterPID">用來接收product id</param>
        /// <param name="HidDeviceList">用來接收系統內所有的hid deivce</param>
        /// <returns>HID device所支援的連線方式，X-wing device為STHID; 晶宏device為SiliconLabHID</returns>
        public HIDConnectWay HIDDeviceConnectWay(out List<DeviceInfo> HidDeviceList,out ushort meterVID, out ushort meterPID) {
            // Devices are tested in the order GetDeviceList returns them. For each device, Sonix
            // is checked first, then SiliconLab, then ST. The loop index is also the index that
            // TargetDevice opens for the report-length check.
            HidDeviceMgr hidDeviceMgr = new HidDeviceMgr();
            HidDeviceInfo[] infos = hidDeviceMgr.GetDeviceList();
            // Starts as NoDefine. Each device matching no known pair sets NoDefine, and a match only
            // counts if its input report is 64 bytes. The first accepted match wins, and the out
            // IDs stay 0 if none is accepted.
            HIDConnectWay connectWay = HIDConnectWay.NoDefine;
            int index = 0;
            meterVID = 0;
            meterPID = 0;

            // The list is built apart from the loop below and uses its own rules, so it can
            // contain devices the loop does not accept.
            HidDeviceList = HidDevice(infos, hidDeviceMgr);
            for (int i = 0; i < infos.Length; i++) {
                if (infos[i].ProductID == SonixPID && infos[i].VendorID == SonixVID) {
                    index = i;
                    if (HIDReportLengthCheck(hidDeviceMgr, index)) {
                        connectWay = HIDConnectWay.SonixHID;
                        meterPID = SonixPID;
                        meterVID = SonixVID;
                        break;
                    }
                }
                else if (infos[i].ProductID == SiliconLabPID && infos[i].VendorID == SiliconLabVID) {
                    index = i;
                    if (HIDReportLengthCheck(hidDeviceMgr, index)) {
                        connectWay = HIDConnectWay.SiliconLabHID;
                        meterPID = SiliconLabPID;
                        meterVID = SiliconLabVID;
                        break;
                    }
                }
                else if (infos[i].ProductID == STPID && infos[i].VendorID == STVID) {
                    index = i;
                    if (HIDReportLengthCheck(hidDeviceMgr, index)) {
                        connectWay = HIDConnectWay.STHID;
                        meterPID = STPID;
                        meterVID = STVID;
                        break;
                    }
                }
                else connectWay = HIDConnectWay.NoDefine;
            }

            return connectWay;
        }

        /// <summary>
        /// Opens the device at this position in the manager's list. Only an input report length of
        /// exactly 64 passes.
        /// </summary>
        private bool HIDReportLengthCheck(HidDeviceMgr mgr, int index) {
            HidDevice device = mgr.TargetDevice(index);

            if (device.InputReportLength == 64)
                return true;
            else
                return false;
        }

        private List<DeviceInfo> HidDevice(HidDeviceInfo[] infos,HidDeviceMgr mgr)
        {
            List<DeviceInfo> listInfo = new List<DeviceInfo>();
            int index = 0;
            foreach (HidDeviceInfo info in infos) {
                // Because && binds tighter than ||, the three main pairs need the 64-byte check,
                // while the STString pair is listed without it. The length check runs for every
                // device because it is evaluated first.
                if (HIDReportLengthCheck(mgr, index) && (info.ProductID == SonixPID && info.VendorID == SonixVID ||
                    info.ProductID == SiliconLabPID && info.VendorID == SiliconLabVID ||
                    info.ProductID == STPID && info.VendorID == STVID) ||
                    (info.ProductID == STStringPID && info.VendorID == STStringVID))
                {
                    DeviceInfo tempInfo = new DeviceInfo()
                    {
                        DeviceName = info.DeviceName,
                        DevicePath = info.DevicePath,
                        MeterPID = info.ProductID,
                        MeterVID = info.VendorID
                    };
                    listInfo.Add(tempInfo);
                }
                // Advanced for every device, so index always matches the device's position in
                // infos, which TargetDevice relies on.
                index += 1;
            }
            return listInfo;
        }
  
    }
}
