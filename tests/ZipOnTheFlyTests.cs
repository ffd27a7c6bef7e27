/*
 * Tests PlComp_ZipOnTheFly end to end, and tests ChunkByChunkStream on its own. The first test
 * writes two temp files and builds a namespaced message that lists them, with one path given
 * twice. It runs Execute on a seekable body and on a forward-only one, then reads the zip back
 * with Ionic.Zip. The second test leaves one side of a ChunkByChunkStream waiting and checks that
 * it throws TimeoutException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DA.ExposeService.BizTalk.Core.Common.PlComp;
using Ionic.Zip;
using Microsoft.BizTalk.Component.Interop;
using Microsoft.BizTalk.Message.Interop;
using Tellelix.PipelineComponent.OntheFlyZip.streams;
using Xunit;

namespace Tests
{
    public class ZipOnTheFlyTests
    {
        [Fact]
        public void Execute_ZipsEachListedFileOnceWithTheMessageAsMetafile()
        {
            string strDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(strDir);
            string strSmall = Path.Combine(strDir, "small.txt");
            string strLarge = Path.Combine(strDir, "large.bin");
            // The data is random, so it cannot compress to almost nothing. The fixed seed 7 gives
            // the same bytes on every run.
            byte[] arrLarge = new byte[300 * 1024];
            new Random(7).NextBytes(arrLarge);
            File.WriteAllBytes(strLarge, arrLarge);
            File.WriteAllText(strSmall, "small file");
            // small.txt is listed twice, but the expected entry names further down hold it once.
            string strMessage = "<files xmlns=\"http://namespace.uri\"><path>" + strSmall + "</path><path>" + strLarge
                + "</path><path>" + strSmall + "</path></files>";

            byte[] arrMessage = Encoding.UTF8.GetBytes(strMessage);
            MemoryStream oGzipped = new MemoryStream();
            // leaveOpen is true, so oGzipped stays usable once the compressor is disposed and its
            // output is flushed.
            using (Stream oGzip = new System.IO.Compression.GZipStream(oGzipped, System.IO.Compression.CompressionMode.Compress, true))
            {
                oGzip.Write(arrMessage, 0, arrMessage.Length);
            }
            // The position is rewound so that the decompressing body reads the gzip data from its
            // first byte.
            oGzipped.Position = 0;

            // a seekable body, and a forward-only one
            foreach (Stream oBody in new Stream[] { new MemoryStream(arrMessage), new System.IO.Compression.GZipStream(oGzipped, System.IO.Compression.CompressionMode.Decompress) })
            {
                PipelineContext oContext = new PipelineContext();
                IBaseMessage oResult = new PlComp_ZipOnTheFly().Execute(oContext, new BaseMessage(oBody));
                MemoryStream oZip = new MemoryStream();
                oResult.BodyPart.Data.CopyTo(oZip);
                oZip.Position = 0;

                // The returned body stream is the one resource registered, which the host later
                // disposes.
                Assert.Equal(new object[] { oResult.BodyPart.Data }, oContext.ResourceTracker.Resources);
                using (ZipFile oFile = ZipFile.Read(oZip))
                {
                    // Entry order is not checked, so the names are sorted before they are
                    // compared.
                    Assert.Equal(new[] { "large.bin", "metafile.xml", "small.txt" }, oFile.EntryFileNames.OrderBy(s => s));
                    Assert.Equal(arrLarge, Extract(oFile["large.bin"]));
                    Assert.Equal("small file", Encoding.UTF8.GetString(Extract(oFile["small.txt"])));
                    // metafile.xml holds the message text unchanged.
                    Assert.Equal(strMessage, new StreamReader(new MemoryStream(Extract(oFile["metafile.xml"]))).ReadToEnd());
                }
            }
            Directory.Delete(strDir, true);
        }

        [Fact]
        public void ChunkByChunkStream_GivesUpWhenTheOtherSideDoesNotAct()
        {
            ChunkByChunkStream oWriter = new ChunkByChunkStream() { Buffer = 4 };
            oWriter.Write(new byte[4], 0, 4);
            // With Buffer = 4, the first write fills the chunk. A fifth byte has nowhere to go
            // while no reader takes the chunk, so the write times out.
            Assert.Throws<TimeoutException>(() => oWriter.Write(new byte[1], 0, 1));

            // a reader that comes before the chunk is full gives up, and leaves the chunk to be filled
            ChunkByChunkStream oReader = new ChunkByChunkStream() { Buffer = 4 };
            oReader.Write(new byte[] { 1, 2 }, 0, 2);
            // Only 2 of the 4 chunk bytes are there, so the read times out and keeps them.
            Assert.Throws<TimeoutException>(() => oReader.Read(new byte[4], 0, 4));
            oReader.Write(new byte[] { 3, 4 }, 0, 2);
            byte[] arrRead = new byte[4];
            // The second write brings the chunk to 4 bytes, so the read now returns all of them in
            // order.
            Assert.Equal(4, oReader.Read(arrRead, 0, 4));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, arrRead);
        }

        private static byte[] Extract(ZipEntry oEntry)
        {
            MemoryStream oStream = new MemoryStream();
            oEntry.Extract(oStream);
            return oStream.ToArray();
        }
    }
}
