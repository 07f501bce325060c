using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Valvario.Common;

namespace CyreZa.Core
{
    /// <summary>
    /// Parses Peak CAN trace CSV files with header lines starting with ";$FILEVERSION", etc.
    /// </summary>
    public class PeakCanTraceFileHandler : ICanTraceFileHandler
    {
        /// <summary>
        /// Character starting a header line.
        /// </summary>
        private const char HeaderChar = ';';

        /// <summary>
        /// Character indicating a file property line.
        /// </summary>
        private const char PropertyChar = '$';

        /// <summary>
        /// File version property.
        /// </summary>
        private const string PropertyFileVersion = "FILEVERSION";

        /// <summary>
        /// Session start time property.
        /// </summary>
        private const string PropertyStartTime = "STARTTIME";

        /// <summary>
        /// Data column order property.
        /// </summary>
        private const string PropertyColumns = "COLUMNS";

        /// <summary>
        /// Different column keys.
        /// </summary>
        private enum PeakColumnTypes
        {
            /// <summary>
            /// Unknown keeps a position in the column list so that later columns keep their correct
            /// indexes.
            /// </summary>
            Unknown,
            MessageNumber,
            TimeOffset,
            Type,
            /// <summary>
            /// The ID column is always parsed as hex.
            /// </summary>
            IdHex,
            Direction,
            DLC,
            Data
        }

        /// <summary>
        /// The file version.
        /// </summary>
        public string FileVersion { get; private set; }

        /// <summary>
        /// The trace session start time offset using system time (the ';$STARTTIME').
        /// </summary>
        public TimeSpan StartTime { get; private set; }

        /// <summary>
        /// The order of the columns in a data line.
        /// </summary>
        private List<PeakColumnTypes> _columns;

        /// <summary>
        /// Map of possible columns, which are not statically configured.
        /// </summary>
        private readonly Dictionary<string, PeakColumnTypes> PeakColumns = new Dictionary<string, PeakColumnTypes>();

        /// <summary>
        /// Creates a new PeakCanTraceFileHandler.
        /// </summary>
        public PeakCanTraceFileHandler()
        {
            // The defaults apply whenever the file has no ";$COLUMNS" line.
            _columns = new List<PeakColumnTypes>();
            InitPeakColumns();
            AddDefaultColumns();
        }

        /// <summary>
        /// Initializes the dictionsary of possible Peak CAN trace columns.
        /// </summary>
        private void InitPeakColumns()
        {
            PeakColumns.Add("N", PeakColumnTypes.MessageNumber);
            PeakColumns.Add("O", PeakColumnTypes.TimeOffset);
            PeakColumns.Add("T", PeakColumnTypes.Type);
            PeakColumns.Add("I", PeakColumnTypes.IdHex);
            // Keys are case-sensitive: "d" is direction and "D" is data, and the same goes for
            // "l".
            PeakColumns.Add("d", PeakColumnTypes.Direction);
            PeakColumns.Add("l", PeakColumnTypes.DLC);
            PeakColumns.Add("D", PeakColumnTypes.Data);
        }

        /// <summary>
        /// Adds the default Peak CAN column order.
        /// </summary>
        private void AddDefaultColumns()
        {
            // Clearing first makes the default order replace any existing columns.
            _columns.Clear();
            _columns.Add(PeakColumnTypes.MessageNumber);
            _columns.Add(PeakColumnTypes.TimeOffset);
            _columns.Add(PeakColumnTypes.Direction);
            _columns.Add(PeakColumnTypes.IdHex);
            _columns.Add(PeakColumnTypes.DLC);
            _columns.Add(PeakColumnTypes.Data);
        }

        /// <summary>
        /// Parses a Peak CAN trace file comment line (with property(ies)).
        /// </summary>
        /// <param name="line">The line.</param>
        private void ParseHeaderLine(string line)
        {
            if (!line.HasData())
            {
                return;
            }

            if (line.StartsWith($"{HeaderChar}{PropertyChar}"))
            {
                // File properties start with ";$"
                var property = line.Substring(2);
                if (property.StartsWith(PropertyFileVersion))
                {
                    // ;$FILEVERSION=1.1
                    FileVersion = property.Substring(PropertyFileVersion.Length + 1);
                    return;
                }
                else if (property.StartsWith(PropertyStartTime))
                {
                    // ;$STARTTIME=46052.3356315394
                    if (double.TryParse(property.Substring(PropertyStartTime.Length + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var startTimeDouble))
                    {
                        // The value is a day count with the time of day as the fraction.
                        StartTime = TimeSpan.FromDays(startTimeDouble);
                        return;
                    }
                }
                else if (property.StartsWith(PropertyColumns))
                {
                    // ;$COLUMNS=N,O,B,I,d,l,D
                    var order = property.Substring(PropertyColumns.Length + 1);
                    // An empty list keeps the current column order instead of clearing it.
                    var columns = order.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (columns.Length > 0)
                    {
                        _columns.Clear();
                        for (int i = 0; i < columns.Length; i++)
                        {
                            if (PeakColumns.TryGetValue(columns[i], out PeakColumnTypes columnType))
                            {
                                _columns.Add(columnType);
                            }
                            else
                            {
                                // Keys that are not mapped, such as "B" in the example above,
                                // become Unknown so the later columns stay aligned.
                                _columns.Add(PeakColumnTypes.Unknown);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses a Peak CAN trace file CAN frame line.
        /// </summary>
        /// <param name="line">The line.</param>
        private ILoggedCanFrame? ParseCanFrame(string line)
        {
            // Columns are found by splitting on spaces with empty entries removed, so runs of
            // spaces that align the columns count as one separator.
            var items = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A line with fewer fields than the declared columns, not counting an empty data
            // column, is skipped; this also rejects blank lines.
            if (items.Length == 0 || items.Length < _columns.Count - (_columns.Contains(PeakColumnTypes.Data) ? 1 : 0))
            {
                return null;
            }

            ILoggedCanFrame frame = new LoggedCanFrame();

            int i;
            string s;

            // Index of the column containing the message number
            i = _columns.IndexOf(PeakColumnTypes.MessageNumber);
            if (i >= 0 && i < items.Length)
            {
                // Special characters are removed before parsing, since the number field may carry
                // extra punctuation next to the digits.
                s = items[i].RemoveSpecialCharacters();
                if (int.TryParse(s, out var messageNumber))
                {
                    frame.MessageNumber = messageNumber;
                }
            }

            // Index of the column containing the time offset
            i = _columns.IndexOf(PeakColumnTypes.TimeOffset);
            if (i >= 0 && i < items.Length)
            {
                s = items[i]; // ms floating point
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double timeDouble))
                {
                    // The time offset is in milliseconds.
                    frame.TimeStamp = TimeSpan.FromMilliseconds(timeDouble);
                }
            }

            // Index of the column containing the type
            i = _columns.IndexOf(PeakColumnTypes.Type);
            if (i >= 0 && i < items.Length)
            {
                s = items[i];
                // Type currently ignored.
            }

            // Index of the column containing the ID (in hex!)
            i = _columns.IndexOf(PeakColumnTypes.IdHex);
            if (i >= 0 && i < items.Length)
            {
                s = items[i];
                if (StringHelper.TryParseHex(s, out uint idHex))
                {
                    // A value above int.MaxValue wraps to a negative Id in the cast.
                    frame.Id = (int)idHex;
                }
            }

            // Index of the column containing the direction (Rx, Tx)
            i = _columns.IndexOf(PeakColumnTypes.Direction);
            if (i >= 0 && i < items.Length)
            {
                s = items[i];
                // The match is case-sensitive; any other value leaves the frame's default
                // direction.
                if (s == "Rx")
                {
                    frame.Direction = MessageDirections.Receive;
                }
                else if (s == "Tx")
                {
                    frame.Direction = MessageDirections.Transmit;
                }
            }

            // Index of the column containing the DLC
            i = _columns.IndexOf(PeakColumnTypes.DLC);
            if (i >= 0 && i < items.Length)
            {
                s = items[i];
                // An unparseable DLC leaves the frame's default rather than rejecting the line.
                if (int.TryParse(s, out int dlc))
                {
                    frame.DLC = dlc;
                }
            }

            // Assume the remaining columns are the data
            i = _columns.IndexOf(PeakColumnTypes.Data);
            // The data field is taken as the last column; every field from it to the end of the
            // line is read as data bytes.
            if (i >= 0 && i < items.Length)
            {
                int dataStart = i;
                int dataEnd = items.Length - 1;
                int di = 0;
                for (int di2 = dataStart; di2 <= dataEnd; di2++)
                {
                    s = items[di2];
                    // Unlike the Microchip reader, a byte that fails to parse does not advance di,
                    // so the bytes after it shift down a slot.
                    if (StringHelper.TryParseHex(s, out uint dataByte))
                    {
                        // Bytes beyond the buffer are dropped, and values above 0xFF are truncated
                        // by the byte cast.
                        if (di < frame.Data.Length)
                        {
                            frame.Data[di] = (byte)dataByte;
                        }

                        di++;
                    }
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
                // Open the file containing the Peak CAN trace data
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

                    // Get the header lines, which start with ';'
                    string line = "";
                    line = sr.ReadLine();
                    // HasData stops the loop on a null or blank line, so a blank line ends the
                    // header even if more ";" lines follow.
                    while (line.HasData() && line.StartsWith(HeaderChar)) 
                    { 
                        charactersRead += line.Length + delimLength;
                        
                        ParseHeaderLine(line);

                        linesRead++;
                        line = sr.ReadLine();
                    }

                    // Line is still first unread line, already assigned

                    // Determine time offset
                    log.TimeOffset = StartTime;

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
                        double progressDouble = (charactersRead / (double)fileSize) * 100;
                        // Progress is pushed only every 100 lines; the final 100 is sent after the
                        // loop.
                        if ((linesRead % 100) == 0 && progress != null)
                        {
                            progress.UpdateProgress(progressDouble);
                        }

                        // Get next line
                        line = sr.ReadLine();
                    }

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

                Factory.Logger.Log(ex, "Error reading CSV file");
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
