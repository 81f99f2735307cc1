using System.Diagnostics;

namespace Communication
{

    /// <summary>
    /// Fixed-capacity byte FIFO. Writes that do not fit are dropped whole, and reads larger than
    /// the stored count return -1 without copying, so a partial write or read never happens.
    /// </summary>
    public class RingBuffer
    {
        /// <summary>
        /// 缓存buffer
        /// </summary>
        private byte[] dataBuf;
        /// <summary>
        /// 写位置
        /// </summary>
        private int wptr;
        /// <summary>
        /// 读位置
        /// </summary>
        private int rptr;

        /// <summary>
        /// 一个缓冲区的容量有多大
        /// 对象创建后不会改变
        /// </summary>
        private int capacity;

        /// <summary>
        /// 可用数据大小
        /// 当前有多少个数据
        /// write为增
        /// read为减
        /// </summary>
        private int available;

        /// <summary>
        /// The size is also the capacity. Neither buffer nor capacity changes after construction,
        /// and a size of zero makes every nonzero write overflow.
        /// </summary>
        public RingBuffer(int _size)
        {
            wptr = 0;
            rptr = 0;
            capacity = _size;
            dataBuf = new byte[_size];
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="_data"></param>
        public void WriteBuffer(byte[] _data, int _offset, int _len)
        {
            // Free space is derived from the count, not from the pointers, because wptr equal to
            // rptr means either empty or full. For example, capacity 8 with available 5 leaves 3
            // free bytes.
            int reserveLen = capacity - available;      //缓冲区剩余大小

            //如果拷贝后长度超出最大长度，则不执行写入操作
            //只有在剩余长度大于等于需要写入的长度时才执行
            if (reserveLen >= _len)
            {
                //计算当前写位置到缓冲区结束还有多少字节
                //如果小于写入大小，说明刚好将要超出
                if (wptr + _len > capacity)
                {
                    //计算需要返回过后再写的长度
                    int returnLen = wptr + _len - capacity;
                    //计算首尾两端需要拷贝的长度
                    int endLen = _len - returnLen;
                    //拷贝尾端数据
                    System.Array.Copy(_data, _offset, dataBuf, wptr, endLen);
                    //写指针归零，重新写之前，数据偏移加上已经拷贝的长度
                    wptr = 0;
                    // The second copy continues from where the first stopped in the source. For
                    // example, capacity 8, wptr 6 and _len 5 copy 2 bytes to the tail and 3 bytes
                    // to the head, leaving wptr at 3.
                    _offset += endLen;
                    //拷贝之后返回的数据
                    System.Array.Copy(_data, _offset, dataBuf, wptr, returnLen);
                    //更新写指针
                    wptr += returnLen;
                }
                //写入数据量未超过缓冲区余量
                else
                {
                    System.Array.Copy(_data, _offset, dataBuf, wptr, _len);
                    wptr += _len;
                }
                // Count is raised only after both copies succeed, so a reader checking
                // GetDataCount never sees bytes that are not yet stored. It is raised atomically,
                // because the reading thread lowers it at the same time.
                System.Threading.Interlocked.Add(ref available, _len);
            }
            else
            {
                // The data is discarded here and the caller is not told, since the method returns
                // nothing.
                Debug.Print("写入溢出");
            }
        }
        /// <summary>
        /// 写入单个字节
        /// </summary>
        /// <param name="_Byte"></param>
        public void WriteByte(byte _Byte)
        {
            byte[] tbyte = new byte[1] { _Byte };
            WriteBuffer(tbyte, 0, 1);
        }

        /// <summary>
        /// 读取缓冲区数据
        /// </summary>
        /// <param name="_data"></param>
        /// <returns></returns>
        public int ReadBuffer(byte[] _data, int _offset, int _len)
        {
            // -1 means nothing was read. On success the requested length is returned unchanged.
            int rlen = -1;
            if (_len > available)
            {
                Debug.Print("读取溢出");
            }
            else
            {
                // Wrap mirrors the write path. For example, capacity 8, rptr 7 and _len 3 read 1
                // byte from the end and 2 from the start, leaving rptr at 2.
                if (rptr + _len > capacity)
                {
                    //计算需要返回过后再读的长度
                    int returnLen = rptr + _len - capacity;
                    //计算首尾两端需要拷贝的长度
                    int endLen = _len - returnLen;
                    //拷贝尾端数据
                    System.Array.Copy(dataBuf, rptr, _data, _offset, endLen);

                    //读指针归零，重新读之前，数据偏移加上已经拷贝的长度
                    _offset += endLen;
                    //读指针返回
                    rptr = 0;
                    //拷贝之后返回的数据
                    System.Array.Copy(dataBuf, rptr, _data, _offset, returnLen);

                    //更新读指针
                    rptr += returnLen;
                }
                //读取数据未跨越缓冲区末尾
                else
                {
                    System.Array.Copy(dataBuf, rptr, _data, _offset, _len);
                    rptr += _len;
                }

                System.Threading.Interlocked.Add(ref available, -_len);
                rlen = _len;
            }

            return rlen;
        }
        /// <summary>
        /// 清空缓冲区
        /// </summary>
        public void Clear()
        {
            this.rptr = 0;
            this.wptr = 0;
            this.available = 0;
            // Zeroing the bytes is not needed for correctness, because resetting the count already
            // makes the old data unreachable.
            System.Array.Clear(this.dataBuf, 0, this.capacity);
        }
        /// <summary>
        /// 目前存储中的数据量
        /// </summary>
        /// <returns></returns>
        public int GetDataCount() { return available; }

        /// <summary>
        /// 缓冲区剩余缓冲量
        /// </summary>
        /// <returns></returns>
        public int GetReserveCount() { return capacity - available; }

        public void RingInfo()
        {
            string str = string.Format("数据缓冲区容量{0}，已存数据{1}，Wptr={2},Rptr={3}",
                capacity,
                 available,
                 wptr,
                 rptr);
            Debug.Print(str);
        }
    }
}
