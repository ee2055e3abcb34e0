/*
 * Appends values in call order to a caller-supplied buffer, advancing one shared position, with
 * multi-byte integers written big-endian.
 */
using System.Buffers.Binary;

namespace Ixdalin.Omneo.Helpers
{
    /// <summary>
    /// Writes values one after the other into a buffer from its start, numbers in network
    /// (big-endian) order.
    /// </summary>
    internal sealed class NetworkBinaryWriter
    {
        private readonly byte[] buffer;
        /// <summary>
        /// Index of the next byte to write; starts at 0 and only grows.
        /// </summary>
        private int position;

        public NetworkBinaryWriter(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public void Write(byte value)
        {
            buffer[position++] = value;
        }

        public void Write(ushort value)
        {
            BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(position), value);
            // Advances only after the write, so too little room throws and leaves position
            // unchanged.
            position += 2;
        }

        public void Write(uint value)
        {
            BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(position), value);
            position += 4;
        }

        public void Write(byte[] data, int offset, int count)
        {
            Array.Copy(data, offset, buffer, position, count);
            // E.g. count 3 at position 5 fills indexes 5 to 7, leaving position 8.
            position += count;
        }
    }
}
