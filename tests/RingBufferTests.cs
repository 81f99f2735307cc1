/*
 * Exercises RingBuffer, a fixed-capacity byte queue. Data comes back in write order even when it
 * wraps past the end. A write that does not fit, or a read longer than the stored count, is
 * refused whole. Clear restores the full reserve, and one writer thread and one reader thread can
 * share the buffer.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Communication;
using Xunit;

namespace Communication.Tests
{
    public class RingBufferTests
    {
        [Fact]
        public void BytesReadBackInOrderAcrossTheEnd()
        {
            RingBuffer buffer = new RingBuffer(8);
            byte[] read = new byte[8];
            buffer.WriteBuffer(new byte[] { 0, 1, 2, 3, 4, 5 }, 0, 6);
            Assert.Equal(6, buffer.ReadBuffer(read, 0, 6));

            // Six bytes have already passed through the eight-byte buffer, so these four bytes
            // from index 1, plus the 14 after them, go past its end: count 5, reserve 8 - 5 = 3.
            buffer.WriteBuffer(new byte[] { 9, 10, 11, 12, 13, 9 }, 1, 4);
            buffer.WriteByte(14);
            Assert.Equal(5, buffer.GetDataCount());
            Assert.Equal(3, buffer.GetReserveCount());
            Assert.Equal(5, buffer.ReadBuffer(read, 1, 5));
            Assert.Equal(new byte[] { 10, 11, 12, 13, 14 }, read.Skip(1).Take(5));
            Assert.Equal(0, buffer.GetDataCount());
        }

        [Fact]
        public void WriteThatDoesNotFitAndReadBeyondTheCountChangeNothing()
        {
            RingBuffer buffer = new RingBuffer(4);
            buffer.WriteBuffer(new byte[] { 1, 2, 3 }, 0, 3);
            // Only one byte is free, so the two-byte write is dropped entirely rather than partly
            // stored, and the count stays 3.
            buffer.WriteBuffer(new byte[] { 4, 5 }, 0, 2);
            Assert.Equal(3, buffer.GetDataCount());
            Assert.Equal(1, buffer.GetReserveCount());

            byte[] read = { 7, 7, 7, 7 };
            // Asking for 4 bytes with 3 stored returns -1 and leaves the destination untouched.
            Assert.Equal(-1, buffer.ReadBuffer(read, 0, 4));
            Assert.Equal(new byte[] { 7, 7, 7, 7 }, read);
            Assert.Equal(3, buffer.ReadBuffer(read, 0, 3));
            Assert.Equal(new byte[] { 1, 2, 3, 7 }, read);
        }

        [Fact]
        public void ClearEmptiesIt()
        {
            RingBuffer buffer = new RingBuffer(4);
            buffer.WriteBuffer(new byte[] { 1, 2, 3 }, 0, 3);
            buffer.Clear();
            Assert.Equal(0, buffer.GetDataCount());
            Assert.Equal(4, buffer.GetReserveCount());
            Assert.Equal(-1, buffer.ReadBuffer(new byte[1], 0, 1));
        }

        [Fact]
        public void AWriterThreadAndAReaderThreadPassEveryByteInOrder()
        {
            // As in Rtu: one thread only writes, the other only reads, while the count changes.
            RingBuffer buffer = new RingBuffer(16);
            Stopwatch clock = Stopwatch.StartNew();
            Thread writer = new Thread(() =>
            {
                for (int i = 0; i < 1000000 && clock.ElapsedMilliseconds < 20000; )
                {
                    if (buffer.GetReserveCount() > 0)
                    {
                        buffer.WriteByte((byte)i++);
                    }
                }
            }) { IsBackground = true };
            writer.Start();
            byte[] read = new byte[1];
            for (int i = 0; i < 1000000; i++)
            {
                // Each side spins on the other's count, and the 20-second clock turns a stall into
                // a failed assertion instead of a hang.
                while (buffer.GetDataCount() == 0)
                {
                    Assert.True(clock.ElapsedMilliseconds < 20000);
                }
                buffer.ReadBuffer(read, 0, 1);
                // (byte)i wraps every 256, so this checks order modulo 256 across the million
                // bytes.
                Assert.Equal((byte)i, read[0]);
            }
            writer.Join();
        }
    }
}
