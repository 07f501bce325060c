/*
 * Opens a firmware image, either extracted from a zip archive with a key or read straight from
 * disk, and hands it out one byte at a time through a BinaryReader. The constructor does not
 * throw: it reports success in Ok and the exception text in ErrorMessage, so callers must check Ok
 * before calling NextByte. NextByte counts every call in BytesDone and pads with 0xFF once the
 * file length is reached. The flags, sequence counters and Crc32 are plain state that the
 * uploading code sets and reads, and nothing here changes them.
 */
using System;
using System.IO;
using System.Text;

namespace CyreZa.Core
{
    public class FirmwareUploader
    {
        public Stream FileStream { get; private set; }
        public BinaryReader Reader { get; private set; }
        public bool UploadInProgress { get; set; }
        public bool UnlockInProgress { get; set; }
        public bool Unlocked { get; set; }
        public bool ErasedSize { get; set; }
        public long FileBytes { get; private set; }
        public long BytesDone { get; private set; }
        public uint SeqPos { get; set; }
        public uint SeqPosRx { get; set; }
        public bool RunRequested { get; set; }
        public bool Running { get; set; }
        public uint Crc32 { get; set; }
        public bool Ok { get; private set; }
        public string ErrorMessage { get; private set; }

        public FirmwareUploader(string filePath, string fileKey = null)
        {
            // A null path returns at once with Ok false and ErrorMessage left null rather than
            // empty.
            if (filePath == null) { this.Ok = false; return; }

            try
            {
                if (fileKey != null)
                {
                    this.FileStream = FileHandler.ExtractStreamFromZip(filePath, fileKey);
                }
                else
                {
                    this.FileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                }
                if (this.FileStream == null) { throw new NullReferenceException("Firmware file stream is null"); }

                this.Reader = new BinaryReader(this.FileStream, Encoding.UTF8, false);
                this.Ok = true;
                this.FileBytes = this.FileStream?.Length ?? 0;
                this.ErrorMessage = "";
            }
            catch (Exception ex)
            {
                this.Ok = false;
                this.ErrorMessage = ex.Message;
            }
        }
        /// <summary>
        /// Releases the reader and the stream when the object is collected.
        /// </summary>
        ~FirmwareUploader()
        {
            Reader?.Close();
            FileStream?.Close();
            FileStream?.Dispose();
            FileStream = null;
            Reader?.Dispose();
            Reader = null;
        }
        public byte NextByte()
        {
            // Past the end no read is attempted: with FileBytes 3, the fourth call returns 0xFF
            // and BytesDone becomes 4, so BytesDone can run beyond FileBytes.
            if (this.BytesDone >= this.FileBytes)
            {
                this.BytesDone++;
                return 0xFF;
            }

            byte b1 = Reader?.ReadByte() ?? 0xFF;
            this.BytesDone++;
            return b1;
        }
    }
}
