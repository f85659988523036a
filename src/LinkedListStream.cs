using System;
using System.Collections.Generic;
using System.IO;


namespace SlimDirectSoundAudio
{
    /// <summary>
    /// uses a Linked List to stream bytes async, and maintain stream functions.
    /// </summary>
    public class LinkedListStream : Stream
    {
        private readonly LinkedList<ByteArrayNode> list;
        /// <summary>
        /// Total unread bytes across all nodes. Write and Read keep it in step.
        /// </summary>
        int length = 0;

        public LinkedListStream()
        {
            this.list = new LinkedList<ByteArrayNode>();
        }

        /// <summary>
        /// Writes the given array, and copies the array in the list.
        /// </summary>
        /// <param name="bytes">bytes to write.</param>
        public void Write(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("Byte array cannot be null.");
            }
            this.Write(bytes, bytes.Length);
        }

        /// <summary>
        /// Writes the given array, and copies the array in the list.
        /// </summary>
        /// <param name="bytes">bytes to write.</param>
        /// <param name="length">length to write.</param>
        public void Write(byte[] bytes, int length)
        {
            this.Write(bytes, 0, length);
        }

        /// <summary>
        /// Writes the given array, and copies the array in the list.
        /// </summary>
        /// <param name="bytes">bytes to write.</param>
        /// <param name="offset">offset in the byte array.</param>
        /// <param name="length">length</param>
        public override void Write(byte[] bytes, int offset, int length)
        {
            this.Write(bytes, offset, length, true);
        }

        /// <summary>
        /// Writes the given array with an option specify if a copy should be made or not./
        /// </summary>
        /// <param name="bytes">bytes to read</param>
        /// <param name="offset">the offset in the byte array</param>
        /// <param name="length">the length after the offset.</param>
        /// <param name="copy">Make a copy of the array to maintain value types for the list or just reference the original.</param>
        public void Write(byte[] bytes, int offset, int length, bool copy)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("Byte array cannot be null.");
            }
            if (offset + length > bytes.Length)
            {
                throw new ArgumentOutOfRangeException("Length to write exceeds array length.");
            }
            // An empty array adds nothing. A zero length on a non-empty array still appends an
            // empty node, which Read later discards.
            if (bytes.Length == 0)
                return;
            // The copy detaches the node from the caller's array. Without it, later changes by the
            // caller appear in the unread data.
            if (copy)
            {
                byte[] copyOfVals = new byte[length];
                Array.Copy(bytes, offset, copyOfVals, 0, length);
                bytes = copyOfVals;
                offset = 0;
            }            

            this.length += length;
            ByteArrayNode node = new ByteArrayNode(bytes, offset, length);
            this.list.AddLast(node);


        }

        /// <summary>
        /// Returns true
        /// </summary>
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        /// <summary>
        /// Nothing is buffered outside the list, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        /// <summary>
        /// Clears out the bytes in the Linked List.  This is not a flush.
        /// </summary>
        public void Clear()
        {
            this.Flush();
            this.list.Clear();
            this.length = 0;
        }

        public override long Length
        {
            get { return this.length; }
        }

        public override long Position
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Copies the whole node. The caller has already removed it from the list.
        /// </summary>
        private void consumeNode(ByteArrayNode node, byte[] buffer, int offset)
        {
            Array.Copy(node.bytes, node.offset, buffer, offset, node.length);
        }

        /// <summary>
        /// The node stays at the front with its window advanced. Reading 4 of 10 bytes leaves
        /// offset +4 and length 6.
        /// </summary>
        private void splitNode(ByteArrayNode node, byte[] buffer, int offset, int count)
        {
            Array.Copy(node.bytes, node.offset, buffer, offset, count);
            node.offset += count;
            node.length -= count;
        }

        /// <summary>
        /// reads the linked list to the given buffer to up to the length of the buffer.
        /// </summary>
        /// <param name="buffer">buffer to read in.</param>
        /// <returns></returns>
        public int Read(byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("Read buffer cannot be null.");
            }
            return this.Read(buffer, buffer.Length);
        }

        /// <summary>
        /// Reads the linked list to the given buffer to the length.
        /// </summary>
        /// <param name="buffer">buffer to read into.</param>
        /// <param name="length">length to read.</param>
        /// <returns></returns>
        public int Read(byte[] buffer, int length)
        {
            return this.Read(buffer, 0, length);
        }

        /// <summary>
        /// Reads the linked list to the given buffer./
        /// </summary>
        /// <param name="buffer">The destination buffer.</param>
        /// <param name="offset">the offset to place bytes in the destination buffer.</param>
        /// <param name="count">The maximum number to copy</param>
        /// <returns>The number of bytes copied</returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("Read buffer cannot be null.");
            }
            if (offset + count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("Read length exceeds buffer size");
            }

            int start = offset;
            int end = offset + count;

            // Ends when count bytes are copied or the list empties. It returns fewer than count
            // when the queue runs dry, and 0 when it is empty.
            while (this.list.Count > 0 && start < end)
            {
                ByteArrayNode node = this.list.First.Value;
                int numberNeeded = end - start;

                if (node.length <= numberNeeded)
                {
                    this.list.RemoveFirst();
                    consumeNode(node, buffer, start);
                    start += node.length;
                }
                else
                {
                    this.splitNode(node, buffer, start, numberNeeded);
                    start += numberNeeded;
                }
            }

            int bytesCopied = start - offset;
            // Here length is the field, since this overload has no parameter of that name.
            length -= bytesCopied;
            return bytesCopied;
        }

        /// <summary>
        /// Copies the stream to the given buffer up to the length of the buffer.
        /// </summary>
        /// <param name="buffer">buffer</param>
        /// <returns></returns>
        public int Peek(byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("Peek buffer cannot be null.");
            }
            return this.Peek(buffer, buffer.Length);
        }

        public int Peek(byte[] buffer, int length)
        {
            return this.Peek(buffer, 0, length);
        }

        /// <summary>
        /// Walks the nodes like Read but leaves the list and Length unchanged.
        /// </summary>
        public int Peek(byte[] buffer, int offset, int length)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("Peek buffer cannot be null.");
            }
            if (offset + length > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("Read length exceeds buffer size");
            }

            int numCopied = 0;
            LinkedListNode<ByteArrayNode> node;
            for (node = this.list.First; node != null && numCopied < length; )
            {
                ByteArrayNode currentNode = node.Value;
                int numNeeded = length - numCopied;
                int num;
                if (currentNode.length <= numNeeded)
                {
                    num = currentNode.length;
                }
                else
                {
                    num = numNeeded;
                }

                node = node.Next;

                Array.Copy(currentNode.bytes, currentNode.offset, buffer, offset + numCopied, num);
                numCopied += num;
            }

            return numCopied;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException("Stream not seekable.");
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException("Stream not seekable.");
        }
    }

    /// <summary>
    /// bytes[offset .. offset + length) are the unread part of this chunk.
    /// </summary>
    class ByteArrayNode
    {
        public byte[] bytes;
        public int offset;
        public int length;

        public ByteArrayNode(byte[] bytes, int offset, int length)
        {
            this.offset = offset;
            this.length = length;
            this.bytes = bytes;
        }
    }
}
