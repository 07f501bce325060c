using System;
using System.IO;
using Valvario.Common;

namespace CyreZa.Core
{
    /// <summary>
    /// Parses Microchip viewer CAN trace CSV files with comment lines starting with "//".
    /// </summary>
    public class MicrochipCanTraceFileHandler : ICanTraceFileHandler
    {
        /// <summary>
        /// CSV delimeter character.
        /// </summary>
        private const char Delimeter = ';';

        /// <summary>
        /// Header at the top of the export file.
        /// </summary>
        private string _header = "";

        /// <summary>
        /// The start time, taken from the first CAN time input line.
        /// </summary>
        public TimeSpan StartTime { get; private set; } = TimeSpan.Zero;

        /// <summary>
        /// Creates a new MicrochipCanTraceFileHandler.
        /// </summary>
        public MicrochipCanTraceFileHandler()
        {
        }

        /// <summary>
        /// Parses a Microchip viewer CAN trace file header line (optional).
        /// </summary>
        /// <param name="line">The line.</param>
        private void ParseHeaderLine(string line)
        {
            if (!line.HasData())
            {
                return;
            }

            if (!line.StartsWith("//"))
            {
                // Plain old header, presumably.
                _header += line + Environment.NewLine;
            }
        }

        /// <summary>
        /// Parses a Microchip viewer CAN trace CAN input line.
        /// </summary>
        /// <param name="line">The line.</param>
        private ILoggedCanFrame? ParseCanFrame(string line)
        {
            // Empty fields are dropped before indexing, so a blank column between two delimiters
            // shifts every later field left by one.
            var items = line.Split(Delimeter, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Time, direction, ID and DLC are required; a line with only these four fields gives a
            // frame with no data bytes.
            if (items.Length < 4)
            {
                return null;
            }

            ILoggedCanFrame frame = new LoggedCanFrame();

            // Nothing sets this to true, so the ID and data bytes are always parsed as decimal
            // here.
            bool isHex = false;

            // Time offset (in seconds)
            string timeString = items[0];
            if (double.TryParse(timeString, out double timeDouble))
            {
                // The first parsed time becomes StartTime. A first frame at exactly 0 seconds
                // leaves it at zero, so the next frame's time is taken instead.
                if (StartTime == TimeSpan.Zero)
                {
                    StartTime = TimeSpan.FromSeconds(timeDouble);
                }

                // Timestamps stay absolute file times; the start offset goes to the log separately
                // as TimeOffset.
                frame.TimeStamp = TimeSpan.FromSeconds(timeDouble);
            }
            else
            {
                // An unparseable time rejects the whole line, which also skips stray text or
                // column-title lines.
                return null;
            }

            // Direction
            string directionString = items[1];
            // The match is case-sensitive; any other value leaves Direction at the frame's
            // default.
            if (directionString == "RX")
            {
                frame.Direction = MessageDirections.Receive;
            }
            else if (directionString == "TX")
            {
                frame.Direction = MessageDirections.Transmit;
            }

            // ID
            string idString = items[2];
            if (isHex && StringHelper.TryParseHex(idString, out uint idHex))
            {
                frame.Id = (int)idHex;
            }
            else
            {
                if (uint.TryParse(idString, out var idInt))
                {
                    // A value above int.MaxValue wraps to a negative Id in the cast.
                    frame.Id = (int)idInt;
                }
                else
                {
                    return null;
                }
            }

            // DLC
            string dlcString = items[3];
            // An unparseable DLC is ignored rather than rejecting the frame.
            if (int.TryParse(dlcString, out int dlc))
            {
                frame.DLC = dlc;
            }

            // Data
            if (items.Length > 4)
            {
                int dataStart = 4;
                int dataEnd = items.Length - 1;
                int di = 0;
                for (int i = dataStart; i <= dataEnd; i++)
                {
                    string byteString = items[i];
                    uint byteInt = 0;
                    // A byte that fails to parse leaves the slot at its default, but di still
                    // advances, so later bytes keep their column positions.
                    if ((isHex && StringHelper.TryParseHex(byteString, out byteInt)) ||
                        (!isHex && uint.TryParse(byteString, out byteInt)))
                    {
                        // Bytes beyond the frame's buffer are dropped silently; values above 255
                        // are truncated by the byte cast, for example 300 becomes 44.
                        if (di < frame.Data.Length)
                        {
                            frame.Data[di] = (byte)byteInt;
                        }
                    }

                    di++;
                }
            }

            return frame;
        }

        /// <summary>
        /// Imports a CAN trace file into a CanDataLog.
        /// </summary>
        /// <param name="filePath">The CAN trace file path.</param>
        /// <param name="progress">The progress dialog (optional).</param>
        public CanDataLog? Import(string filePath, IProgressDialog? progress = null)
        {
            // Start CanDataLog
            CanDataLog log = new CanDataLog();
            log.FilePath = filePath;

            if (progress != null)
            {
                progress.Show();
            }

            try
            {
                // Open the file containing the Microchip CAN trace data
                using (StreamReader sr = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read)))
                {
                    // Get the total length of the file
                    long fileSize = sr.BaseStream.Length;

                    // Length of the delimeter string
                    int delimLength = 2;

                    // Track the total number of characters read.
                    long charactersRead = 0;

                    // Track the number of lines read.
                    int linesRead = 0;

                    // Get the header lines, which start with '//'
                    string line = sr.ReadLine();
                    // A file with no "//" first line skips the loop, and that first line is then
                    // parsed as a frame.
                    bool isHeader = line.StartsWith("//");
                    while (isHeader)
                    {
                        charactersRead += line.Length + delimLength;

                        ParseHeaderLine(line);

                        linesRead++;
                        line = sr.ReadLine();
                        // The loop stops on the first line that does not start with "//". A null
                        // from ReadLine at end of file throws and is logged below.
                        isHeader = line.StartsWith("//");
                    }

                    // The line that ended the header loop is the first CAN message line.

                    // Read data lines and add CAN messages to the log, until the end of file
                    while (line != null)
                    {
                        // Check for cancellation
                        if (progress != null)
                        {
                            progress.CancelToken.ThrowIfCancellationRequested();
                        }

                        // Parse the CAN message line
                        var frame = ParseCanFrame(line);

                        // Add to CAN data log
                        if (frame != null)
                        {
                            log.AddFrame(frame);
                        }
                        
                        linesRead++;

                        // Update progress (%)
                        charactersRead += line.Length + delimLength;
                        // For example, 5000 characters read from a 10000-byte file gives 50.
                        double progressDouble = (charactersRead / (double)fileSize) * 100;
                        // Progress is pushed only every 100 lines to limit dialog updates; the
                        // final 100 is sent after the loop.
                        if ((linesRead % 100) == 0 && progress != null)
                        {
                            progress.UpdateProgress(progressDouble);
                        }

                        // Get next line
                        line = sr.ReadLine();
                    }

                    // Determine time offset
                    log.TimeOffset = StartTime;

                    // Finished
                    sr.Close();
                    if (progress != null)
                    {
                        progress.UpdateProgress(100);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Do nothing. User requested cancel.
                return null;
            }
            catch (Exception ex)
            {
                if (progress != null)
                {
                    // The dialog is cancelled before logging so it does not stay open after a
                    // failure.
                    progress.Cancel();
                }
                Factory.Logger.Log(ex, "Error reading CAN trace");
                return null;
            }

            return log;
        }

        /// <summary>
        /// Exports a CanDataLog to file. (Export is not supported.)
        /// </summary>
        /// <param name="log">The CanDataLog.</param>
        /// <param name="fileName">The export file name.</param>
        /// <param name="progress">The progress dialog.</param>
        public bool Export(CanDataLog log, string fileName, IProgressDialog progress)
        {
            // Always reports failure; this handler only reads.
            return false;
        }
    }
}
