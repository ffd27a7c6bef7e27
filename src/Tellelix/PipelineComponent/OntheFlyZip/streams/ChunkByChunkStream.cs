/*
 * Hands a single in-memory buffer back and forth between one writer and one reader. The writer
 * appends until the length reaches Buffer, then rewinds and passes control to the reader. The
 * reader drains it, and once everything is read the stream is cleared and handed back. Both sides
 * poll the shared _bIsWriting flag every 50 ms and throw TimeoutException if the other side does
 * not hand over in time. Callers cannot seek; base.Seek is used only internally to rewind.
 */
using System;
using System.IO;
using System.Threading;

namespace Tellelix.PipelineComponent.OntheFlyZip.streams
{
    public class ChunkByChunkStream : MemoryStream, IDisposable
    {
        /// <summary>
        /// Is used to detect if the write process is active.
        /// Read process should then wait.
        /// </summary>
        private bool _bIsWriting = true;

        /// <summary>
        /// The size of a zip-chunk
        /// </summary>
        private long _lBuffer = 1024 * 32;

        /// <summary>
        /// The timeout in ms for the read (for consumer) part
        /// </summary>
        private int _intReadTimeout = 1000;

        /// <summary>
        /// The timeout in ms for the write (zip) part
        /// </summary>
        private int _intWriteTimeout = 1000;

        public long Buffer
        {
            get
            {
                return _lBuffer;
            }
            set
            {
                _lBuffer = value;
            }
        }

        public bool BufferExceeded
        {
            get
            {
                // A single Write can overshoot the limit: a 40 KB write into an empty 32 KB buffer
                // leaves the reader a 40 KB chunk.
                return this.Length >= this.Buffer;
            }
        }

        public bool IsWriting
        {
            get
            {
                return _bIsWriting;
            }
        }

        public bool IsReadComplete
        {
            get
            {
                // This is also true for an empty, freshly cleared stream.
                return this.Length == this.Position;
            }
        }

        public void StopWriting(bool bPositionToBegin)
        {
            // Rewinding makes the reader start at the first byte of the chunk just written.
            if (bPositionToBegin)
                base.Seek(0, SeekOrigin.Begin);
            _bIsWriting = false;
        }

        public void ContinueWriting(bool bResetStreamFirst)
        {
            // Truncating to zero drops the chunk already read, and MemoryStream moves Position
            // back to 0 with it.
            if (bResetStreamFirst)
                this.SetLength(0);
            _bIsWriting = true;
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("Stream is not seekable");
        }

        public override int ReadTimeout
        {
            get
            {
                // The timeout scales with the chunk size, so 1000 ms per 1000 bytes gives 32768 ms
                // for the default 32 KB and 102400 ms for 100 KB, capped at Int32.MaxValue.
                return (_intReadTimeout * Buffer / 1000) > Int32.MaxValue ? Int32.MaxValue : Convert.ToInt32(_intReadTimeout * Buffer / 1000);
            }
            set
            {
                _intReadTimeout = value;
            }
        }

        public override int WriteTimeout
        {
            get
            {
                return (_intWriteTimeout * Buffer / 1000) > Int32.MaxValue ? Int32.MaxValue : Convert.ToInt32(_intWriteTimeout * Buffer / 1000);
            }
            set
            {
                _intWriteTimeout = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Once the current chunk is fully read, the buffer is emptied and returned to the
            // writer before waiting for the next chunk.
            if (!IsWriting && IsReadComplete)
                ContinueWriting(bResetStreamFirst: true);

            // The reader waits for the writer, so its wait is bounded by WriteTimeout.
            DateTime oEnd = DateTime.Now.AddMilliseconds(this.WriteTimeout);
            while (IsWriting)
            {
                if (oEnd < DateTime.Now)
                    throw new TimeoutException("Zip did not write next zip-chunk in time.");
                Thread.Sleep(50);
            }
            return base.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The writer waits for the reader to drain the chunk, so its wait is bounded by
            // ReadTimeout.
            DateTime oEnd = DateTime.Now.AddMilliseconds(this.ReadTimeout);
            while (!_bIsWriting)
            {
                if (oEnd < DateTime.Now)
                    throw new TimeoutException("Consumer did not read buffered zip-chunk in time.");
                Thread.Sleep(50);
            }

            base.Write(buffer, offset, count);

            // Reaching the limit rewinds the buffer and blocks further writes until the reader has
            // emptied it.
            if (BufferExceeded)
                StopWriting(bPositionToBegin: true);
        }

        void IDisposable.Dispose()
        {
            this.Close();
        }
    }
}
