/*
 * Drives the single Rtu instance through a pseudo-terminal. Bytes written to the master side with
 * libc write reach the port Rtu opens on the slave path. Each frame Rtu passes to _parsing is
 * copied into the blocking collection received, where the tests wait for it with timeouts. The
 * tests check decoding and skipping, throughput, reconnecting, silence after Close, a failing
 * Connect, and the frame-rate line written through Trace, which the Printed listener collects into
 * printed under its lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using Communication;
using Xunit;

namespace Communication.Tests
{
    /// <summary>
    /// Rtu over a pseudo-terminal whose master side these tests hold, run with stubs/libptyline.so
    /// preloaded. Rtu is one per process and its frame-rate timer belongs to the thread that first
    /// asks for it, so one thread here makes it and runs its dispatcher for every test.
    /// </summary>
    public class RtuTests
    {
        /// <summary>
        /// Static initializers run in textual order, so master is opened before OpenSlave uses it,
        /// and slavePath is set before info reads it.
        /// </summary>
        static readonly int master = posix_openpt(0x102);
        static readonly string slavePath = OpenSlave();
        static readonly SerialInfo info = new SerialInfo { PortName = slavePath };
        /// <summary>
        /// Shared by all tests, so a frame one test leaves here would be taken by the next.
        /// </summary>
        static readonly BlockingCollection<Tuple<double, byte[]>> received = new BlockingCollection<Tuple<double, byte[]>>();
        static readonly List<string> printed = new List<string>();
        static Dispatcher dispatcher;
        static Rtu rtu;

        static RtuTests()
        {
            // The thread captures only locals: a static field would wait for this constructor.
            SerialInfo line = info;
            ManualResetEventSlim made = new ManualResetEventSlim();
            Thread owner = new Thread(() =>
            {
                // Calling GetInstance first on this thread makes it the owner, and made keeps the
                // constructor waiting until the instance exists.
                Rtu.GetInstance(line);
                made.Set();
                Dispatcher.Run();
            }) { IsBackground = true };
            owner.Start();
            made.Wait();
            // Returns the instance the owner thread made, since there is one per process.
            rtu = Rtu.GetInstance(info);
            dispatcher = Dispatcher.FromThread(owner);
            // The frame is cloned so the stored copy does not change if the caller reuses its
            // array.
            rtu._parsing = (pos, frame) => received.Add(Tuple.Create(pos, (byte[])frame.Clone()));
            Trace.Listeners.Add(new Printed());
        }

        [Fact]
        public void FramesAreDecodedAndBadChunksSkipped()
        {
            Assert.True(rtu.Connect());
            try
            {
                // A stray byte follows the first frame.
                Send(0xDA, 0x00, 0x01, 0x00, 0x00, 0xEE, 0x00,
                     0x00, 0x00, 0x01, 0x00, 0x00, 0xEE,
                     0xDA, 0x00, 0x01, 0x00, 0x00, 0x00,
                     0xDA, 0xFF, 0xFE, 0xC0, 0x01, 0xEE);
                // The position is the four middle bytes as a signed big-endian integer over 65535,
                // so 00 01 00 00 gives 65536. The chunk starting 00 and the one ending 00 instead
                // of EE produce no frame.
                AssertReceived(65536 / 65535.0, 0xDA, 0x00, 0x01, 0x00, 0x00, 0xEE);
                // FF FE C0 01 read as signed is -81919, so the position is negative.
                AssertReceived(-81919 / 65535.0, 0xDA, 0xFF, 0xFE, 0xC0, 0x01, 0xEE);
            }
            finally
            {
                rtu.Close();
            }
        }

        [Fact]
        public void ABurstOfFramesIsDecodedAtOnce()
        {
            Assert.True(rtu.Connect());
            try
            {
                // A second of frames at 115200 baud, written at once.
                Stopwatch clock = Stopwatch.StartNew();
                // 1920 six-byte frames are 11520 bytes, which is 115200 baud at ten bits a byte.
                SendFramesAndReceiveThemInOrder(1920);
                Assert.True(clock.ElapsedMilliseconds < 2000);
            }
            finally
            {
                rtu.Close();
            }
        }

        [Fact]
        public void ConnectingAgainLeavesOneReaderAndOneDecoder()
        {
            Assert.True(rtu.Connect());
            Assert.True(rtu.Connect());
            try
            {
                // Ten seconds of frames: a second reader or decoder would take some out of turn.
                SendFramesAndReceiveThemInOrder(19200);
                // No frame may follow the 19200 expected ones.
                Assert.False(received.TryTake(out _, 300));
            }
            finally
            {
                rtu.Close();
            }
        }

        [Fact]
        public void NoFrameArrivesAfterClose()
        {
            Assert.True(rtu.Connect());
            rtu.Close();
            Send(0xDA, 0x00, 0x00, 0x00, 0x02, 0xEE);
            Assert.False(received.TryTake(out _, 500));

            // The pseudo-terminal keeps what was written while the port was closed, and hands it
            // on once the port is open again.
            Assert.True(rtu.Connect());
            AssertReceived(2 / 65535.0, 0xDA, 0x00, 0x00, 0x00, 0x02, 0xEE);
            rtu.Close();
        }

        [Fact]
        public void ConnectFailsOnAMissingPort()
        {
            // info is the object Rtu was made with, so the port name is changed on it and put back
            // in finally for the tests that follow.
            info.PortName = "/dev/no-such-port";
            try
            {
                Assert.False(rtu.Connect());
            }
            finally
            {
                info.PortName = slavePath;
            }
        }

        [Fact]
        public void TickPrintsTheFrameRateAndResetsIt()
        {
            Assert.True(rtu.Connect());
            try
            {
                // While the dispatcher runs this, no tick can come between the frames.
                ManualResetEventSlim sent = new ManualResetEventSlim();
                bool arrived = false;
                int before = 0;
                // Send priority runs this ahead of other queued dispatcher work, and before is
                // read only after both frames arrived. The test then expects the next two
                // frame-rate lines to be 2, for these frames, and then 0 after the reset.
                dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    rtu.frameRate = 0;
                    Send(0xDA, 0x00, 0x00, 0x00, 0x03, 0xEE, 0xDA, 0x00, 0x00, 0x00, 0x04, 0xEE);
                    arrived = received.TryTake(out _, 5000) && received.TryTake(out _, 5000);
                    lock (printed) before = printed.Count;
                    sent.Set();
                }));
                Assert.True(sent.Wait(10000) && arrived);
                lock (printed)
                {
                    // Monitor.Wait releases the lock so Printed can add lines, and the test fails
                    // if no pulse comes within five seconds.
                    while (printed.Count < before + 2)
                    {
                        Assert.True(Monitor.Wait(printed, 5000));
                    }
                    Assert.Equal("数据刷新率：2", printed[before]);
                    Assert.Equal("数据刷新率：0", printed[before + 1]);
                }
                Assert.Equal(0, rtu.frameRate);
            }
            finally
            {
                rtu.Close();
            }
        }

        static void AssertReceived(double position, params byte[] frame)
        {
            Assert.True(received.TryTake(out Tuple<double, byte[]> next, 5000));
            Assert.Equal(position, next.Item1);
            Assert.Equal(frame, next.Item2);
        }

        static void SendFramesAndReceiveThemInOrder(int count)
        {
            byte[] frames = new byte[count * 6];
            // Frame i is DA, three zero bytes, the low byte of i, then EE, so byte 4 shows the
            // order it was sent in.
            for (int i = 0; i < frames.Length; i += 6)
            {
                frames[i] = 0xDA;
                frames[i + 4] = (byte)(i / 6);
                frames[i + 5] = 0xEE;
            }
            Send(frames);
            for (int i = 0; i < count; i++)
            {
                Assert.True(received.TryTake(out Tuple<double, byte[]> next, 5000));
                Assert.Equal((byte)i, next.Item2[4]);
            }
        }

        static void Send(params byte[] bytes)
        {
            // A long write can stop short when a signal comes; the rest is written again.
            for (int sent = 0; sent < bytes.Length; )
            {
                // ref bytes[sent] passes the address of the first unsent byte, and a return of 0
                // or -1 fails the assertion below.
                int written = (int)write(master, ref bytes[sent], (IntPtr)(bytes.Length - sent));
                Assert.True(written > 0);
                sent += written;
            }
        }

        static string OpenSlave()
        {
            // The slave side can be opened only after grantpt and unlockpt succeed on the master.
            Assert.Equal(0, grantpt(master));
            Assert.Equal(0, unlockpt(master));
            // PtrToStringAnsi copies the name out of the buffer that ptsname returns.
            return Marshal.PtrToStringAnsi(ptsname(master));
        }

        class Printed : TraceListener
        {
            public override void Write(string message) { }

            public override void WriteLine(string message)
            {
                // Only frame-rate lines are kept, and PulseAll wakes the test waiting on printed.
                if (!message.StartsWith("数据刷新率"))
                {
                    return;
                }
                lock (printed)
                {
                    printed.Add(message);
                    Monitor.PulseAll(printed);
                }
            }
        }

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern IntPtr write(int fd, ref byte buffer, IntPtr count);
    }
}
