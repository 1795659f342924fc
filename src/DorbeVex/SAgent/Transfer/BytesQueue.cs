/*
 * Holds bytes in first-in, first-out order in one growable array. Enqueue appends at the
 * used-length mark and grows the array when the free tail is too small. Peek, PeekAll and Dequeue
 * copy bytes from the array's start, and Dequeue also moves the unread bytes into a new, shorter
 * array, so index zero is always the oldest byte.
 */
namespace DorbeVex.SAgent.Transfer
{
    using System;

    public class BytesQueue
    {
        /// <summary>
        /// Both the initial array size and the step by which Enqueue grows the array; it does not
        /// cap how much the queue holds.
        /// </summary>
        private readonly int capacity;
        /// <summary>
        /// Count of valid bytes from index zero; the array past this point is free space.
        /// </summary>
        private int bytesInQueue;
        private byte[] data;

        public BytesQueue(int capacity = 0x100000)
        {
            if (capacity <= 0)
            {
                throw new ArgumentException(ResourceStringDecoder.ResolveString(-1705412009));
            }
            this.capacity = capacity;
            this.data = new byte[this.capacity];
        }

        private byte[] ReadFromHead(int count, bool isRemove)
        {
            byte[] head = new byte[count];
            Buffer.BlockCopy(this.data, 0, head, 0, count);
            if (isRemove)
            {
                // The new array is shorter by count, so the free tail keeps its size: an array of
                // 16 holding 10 bytes, after removing 4, becomes an array of 12 holding 6.
                byte[] remaining = new byte[this.data.Length - count];
                Buffer.BlockCopy(this.data, count, remaining, 0, remaining.Length);
                this.data = remaining;
                this.bytesInQueue -= count;
            }
            return head;
        }

        public void Enqueue(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(ResourceStringDecoder.ResolveString(-1705412087));
            }
            this.Enqueue(bytes, 0, bytes.Length);
        }

        public void Enqueue(byte[] bytes, int offset, int count)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(ResourceStringDecoder.ResolveString(-1705412087));
            }
            int freeSpace = this.data.Length - this.bytesInQueue;
            if (freeSpace < count)
            {
                int oldLength = this.data.Length;
                // Growing by capacity is enough when count fits in it, because free space plus
                // capacity is then at least count; a larger count grows by capacity plus count.
                byte[] buffer = new byte[oldLength + ((count > this.capacity) ? (this.capacity + count) : this.capacity)];
                Buffer.BlockCopy(this.data, 0, buffer, 0, oldLength);
                this.data = buffer;
            }
            Buffer.BlockCopy(bytes, offset, this.data, this.bytesInQueue, count);
            this.bytesInQueue += count;
        }

        public byte[] PeekAll()
        {
            if (this.Length == 0)
            {
                return new byte[0];
            }
            return this.ReadFromHead(this.Length, false);
        }

        public byte[] Peek(int count)
        {
            // PacketsCount is zero when fewer than count bytes are queued, so a short queue
            // returns null instead of a partial read; a count of zero or less throws there.
            if (this.PacketsCount(count) == 0)
            {
                return null;
            }
            return this.ReadFromHead(count, false);
        }

        public byte[] Dequeue(int count)
        {
            if (this.PacketsCount(count) == 0)
            {
                return null;
            }
            return this.ReadFromHead(count, true);
        }

        public int PacketsCount(int packetSize)
        {
            if (packetSize <= 0)
            {
                throw new ArgumentException(ResourceStringDecoder.ResolveString(-1705412059));
            }
            // Integer division counts only whole packets: 10 queued bytes with a size of 4 give 2.
            return (this.bytesInQueue / packetSize);
        }

        public int Capacity =>
            this.capacity;

        public int Length =>
            this.bytesInQueue;
    }
}
