using System;
using System.IO.Ports;
using System.Threading;
using System.Windows.Threading;

namespace Communication
{
    public class SerialInfo
    {
        /// <summary>
        /// 串口名
        /// </summary>
        public string PortName { get; set; } = "COM1";
        /// <summary>
        /// 波特率
        /// </summary>
        public int Bauds { get; set; } = 115200;
        /// <summary>
        /// 数据位
        /// </summary>
        public int DataBit { get; set; } = 8;
        /// <summary>
        /// 停止位
        /// </summary>
        public StopBits StopBits { get; set; } = StopBits.One;
        /// <summary>
        /// 检验位
        /// </summary>
        public Parity Parity { get; set; } = Parity.None;
    }


    public class Rtu
    {
        private byte[] _frameRecvBuffer = new byte[1024];

        private SerialPort _serialPort;
        private SerialInfo _serialInfo;

        /// <summary>
        /// One instance per process. Later GetInstance calls ignore their info argument.
        /// </summary>
        private static Rtu _instance;
        public Action<double, byte[]> _parsing;
     

        /// <summary>
        /// 512 KiB of slack between the reader and the decoder threads. The two threads share this
        /// instance without a lock; it changes its count atomically.
        /// </summary>
        private RingBuffer _rB = new RingBuffer(512 * 1024);
        private Thread revThread;
        private Thread parseThread;

        private DispatcherTimer Timer;
        public int frameRate = 0;

        private Rtu(SerialInfo _info)
        {
            _serialPort = new SerialPort();
            _serialInfo = _info;

            Timer = new DispatcherTimer();
            // One-second tick, so frameRate printed here is frames per second.
            Timer.Interval = new TimeSpan(0, 0, 1);
            Timer.Tick += Timer_Tick;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            System.Diagnostics.Debug.Print("数据刷新率：{0}", frameRate);
            // Reset runs on the dispatcher thread while the parse thread increments, so counts
            // near the boundary may be lost.
            frameRate = 0;
        }

        public static Rtu GetInstance(SerialInfo info)
        {
            if(_instance == null)
            {
                _instance = new Rtu(info );
            }
            return _instance;
        }
        /// <summary>
        /// 建立连接
        /// </summary>
        public bool Connect()
        {
            bool reVal = true;
            try
            {
                if (_serialPort.IsOpen)
                {
                    Close();
                }

                _serialPort.PortName = _serialInfo.PortName;
                _serialPort.BaudRate = _serialInfo.Bauds;
                _serialPort.DataBits = _serialInfo.DataBit;
                _serialPort.StopBits = _serialInfo.StopBits;
                _serialPort.Parity = _serialInfo.Parity;

                // Threads are recreated on each Connect. Earlier threads were stopped by Close above.
                revThread = new Thread(Readdata);

                parseThread = new Thread(ParseFrames);
                _serialPort.Open();

                revThread.IsBackground = true;
                revThread.Start();

                parseThread.IsBackground = true;
                parseThread.Start();

                // The DispatcherTimer runs only if Connect is called from a thread with a running
                // dispatcher.
                Timer.Start();


            }
            catch (Exception)
            {
                reVal = false;
            }
            return reVal;

        }


        private void Readdata()
        {
            int len = 0;
            while (true)
            {
                // BytesToRead converted to bool is true for any nonzero count.
                if (_serialPort.IsOpen && Convert.ToBoolean(_serialPort.BytesToRead))
                {
                    len = _serialPort.BytesToRead;
                    if (len >= 0)
                    {
                        byte[] _buf = new byte[len];
                        try
                        {
                            len = _serialPort.Read(_buf, 0, len);
                            _rB.WriteBuffer(_buf, 0, len);

                        }
                        catch (TimeoutException)
                        {
                        }
                    }
                }

                // Short sleep so the loop polls rather than spins.
                Thread.Sleep(3);
            }

        }

        private void ParseFrames()
        {
            byte[] tempdata=new byte[6];
            // Bytes already in tempdata, kept from a six-byte window that failed the check
            int kept = 0;
            while (true)
            {
                // Every whole frame that is stored is decoded before the sleep. A window that fails
                // the header and tail check moves on by one byte, so after a lost or extra byte
                // the next frame is found again.
                while (_rB.GetDataCount() >= 6 - kept)
                {
                    _rB.ReadBuffer(tempdata, kept, 6 - kept);
                    kept = 0;

                    if (tempdata[0] == 0xDA && tempdata[5] == 0xEE)
                    {
                        byte[] _posBuf = new byte[4];
                        _posBuf[0] = tempdata[4];
                        _posBuf[1] = tempdata[3];
                        _posBuf[2] = tempdata[2];
                        _posBuf[3] = tempdata[1];
                        // Bytes 1 to 4 are big-endian and are reversed for little-endian
                        // BitConverter. Division by 65535.0 scales the value, so a raw 65535 gives
                        // 1.0.
                        double temppos = BitConverter.ToInt32(_posBuf, 0) / 65535.0;
                        // tempdata is reused for the next frame, so callbacks must copy it if they
                        // keep it.
                        _parsing?.Invoke(temppos, tempdata);
                        frameRate++;

                    }
                    else
                    {
                        Array.Copy(tempdata, 1, tempdata, 0, 5);
                        kept = 5;
                    }
                }
                Thread.Sleep(3);

            }
        }


        public void Close()
        {
            if (_serialPort.IsOpen)
            {
                // The reader is stopped before the port closes under it.
                revThread.Abort();
                revThread.Join();
                _serialPort.Close();
                parseThread.Abort();
                Timer.Stop();

            }
        }
    }
}
