/*
 * Event data pairing a file type with a message, both assigned after construction.
 */
using System;

namespace CyreZa.Core
{
    public class FileEventArgs : EventArgs
    {
        public IFileType FileType { get; set; }

        public string Message { get; set; }

        public FileEventArgs()
        {
        }

    }
}
