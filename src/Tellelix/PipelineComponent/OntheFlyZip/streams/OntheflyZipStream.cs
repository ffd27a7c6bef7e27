/*
 * Prepares a DotNetZip archive from the listed files plus one entry holding the metafile text, but
 * saving is put off until the first Read. That Read starts ZipFile.Save asynchronously through a
 * delegate, writing into a ChunkByChunkStream with 100 KB chunks, and every Read then pulls from
 * that chunk stream. The SaveProgress handler records the latest event type. On completion it
 * passes the last partial chunk to the reader, and Read returns 0 once that chunk is drained.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Tellelix.PipelineComponent.OntheFlyZip.streams
{
    public class OntheflyZipStream : MemoryStream, IDisposable 
    {
        public delegate void ZipFileSaveDelegate(Stream oStream);

        private ZipFileSaveDelegate _oDelegateZipFileSave;
        private ChunkByChunkStream _oChunkByChunkStream;
        private ZipProgressEventType? _oSaveStatus = null;

        public OntheflyZipStream(Stream oMetafileStream, string strStreamsFilename, List<string> lstFiles)
        {            
            ZipFile oZipFile = new ZipFile();
            // The empty directory path places the files at the root of the archive.
            oZipFile.AddFiles(lstFiles, "");

            // The metafile is read into a string here, and disposing the reader closes the stream
            // passed in.
            using (System.IO.StreamReader oReader = new System.IO.StreamReader(oMetafileStream))
            {
                oZipFile.AddEntry(strStreamsFilename, oReader.ReadToEnd(), Encoding.UTF8);
            }

            oZipFile.SaveProgress += new EventHandler<SaveProgressEventArgs>(OnSaveEvent);

            this._oDelegateZipFileSave = oZipFile.Save;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {                        
            // A null status means no save progress event has arrived yet; in that case a chunk
            // stream is created and the save is started.
            if (!_oSaveStatus.HasValue)
            {
                this._oChunkByChunkStream = new ChunkByChunkStream() { Buffer = 1024 * 100 };
                this._oDelegateZipFileSave.BeginInvoke(this._oChunkByChunkStream, null, null);
            }

            if (_oSaveStatus == ZipProgressEventType.Saving_Completed && _oChunkByChunkStream.IsReadComplete)
                return 0;

            return this._oChunkByChunkStream.Read(buffer, offset, count);
        }

        private void OnSaveEvent(object sender, SaveProgressEventArgs e)
        {
            _oSaveStatus = e.EventType;
            // A completed save with writing still active means the last chunk is below the buffer
            // size, so it is rewound and released to the reader.
            if (_oSaveStatus == ZipProgressEventType.Saving_Completed && _oChunkByChunkStream.IsWriting)
            {
                _oChunkByChunkStream.StopWriting(bPositionToBegin: true);
            }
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

        /// <summary>
        /// Only the chunk stream is disposed here.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (this._oChunkByChunkStream != null)
                this._oChunkByChunkStream.Dispose();
        }
    }
}
