/*
 * Reads a space-separated CAN trace text file into a CanDataLog. Import skips leading lines that
 * start with # or ;, then treats the next line as the header. ParseHeaderLine and
 * MatchAndAddColumn map each header word to a column kind and store it in _columns. Every later
 * line is split the same way, and ParseCanFrame uses each kind's position in _columns to pick the
 * field it reads. The first parsed frame's timestamp becomes the log's TimeOffset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Valvario.Common;

namespace CyreZa.Core.Components.Files
{
    /// <summary>
    /// Handler for generic CAN trace files
    /// </summary>
    public class GenericCanTraceFileHandler : ICanTraceFileHandler
    {
        /// <summary>
        /// These are the kinds a header word can map to. Unknown marks a word that matched nothing,
        /// but it still keeps its slot in the column list.
        /// </summary>
        private enum CanColumnTypes
        {
            Unknown = 0,
            MessageNumber = 1,
            TimeStamp = 2,
            Type = 3,
            IdHex = 4,
            Direction = 5,
            DLC = 6,
            Data = 7,
            Comment = 8,

        }
        /// <summary>
        /// Detected columns in header order, one entry per kind (Unknown may repeat); a kind's list
        /// index is the field index it reads from in each data line.
        /// </summary>
        private List<CanColumnTypes> _columns;

        /// <summary>
        /// Constructor
        /// </summary>
        public GenericCanTraceFileHandler()
        {
            _columns = new List<CanColumnTypes>();
        }

        /// <summary>
        /// Match partial string to column.
        /// </summary>
        /// <param name="columnHeader"></param>
        private void MatchAndAddColumn(string columnHeader)
        {
            var type = CanColumnTypes.Unknown;

            // Checks run in this order and the first match wins. A word containing both "Type" and
            // "Id" becomes Type, because Type is tested before Id.
            if (columnHeader.CaseInsensitiveContains("Time"))
            {
                type = CanColumnTypes.TimeStamp;
            }
            else if (columnHeader.CaseInsensitiveContains("Message") || columnHeader.CaseInsensitiveContains("Number"))
            {
                type = CanColumnTypes.MessageNumber;
            }
            else if (columnHeader.CaseInsensitiveContains("Type"))
            {
                type = CanColumnTypes.Type;
            }
            else if (columnHeader.CaseInsensitiveContains("Id"))
            {
                type = CanColumnTypes.IdHex;
            }
            else if (columnHeader.CaseInsensitiveContains("Direction"))
            {
                type = CanColumnTypes.Direction;
            }
            else if (columnHeader.CaseInsensitiveContains("DLC"))
            {
                type = CanColumnTypes.DLC;
            }
            else if (columnHeader.CaseInsensitiveContains("Data"))
            {
                type = CanColumnTypes.Data;
            }
            else if (columnHeader.CaseInsensitiveContains("Comment"))
            {
                type = CanColumnTypes.Comment;
            }
            else
            {
                type = CanColumnTypes.Unknown;
            }

            // A repeated kind is dropped, so a two-word name such as "Message Number" stays one
            // column. Every unmatched word keeps its place, so later indices stay in step.
            if (type == CanColumnTypes.Unknown || !_columns.Contains(type))
            {
                _columns.Add(type);
            }
        }

        /// <summary>
        /// Parse header line from CSV file
        /// </summary>
        /// <param name="line"></param>
        private void ParseHeaderLine(string line)
        {
            // When HasData is false no columns are added, so Import logs the column error and
            // returns null.
            if (!line.HasData())
            {
                return;
            }

            // Split on spaces with empty entries removed, so runs of spaces count as one
            // separator. A header written "Message Number" gives two words, which collapse into
            // one MessageNumber column.
            var headerFields = line.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            foreach(var field in headerFields)
            {
                MatchAndAddColumn(field);
            }
        }

        /// <summary>
        /// Parse a CAN frame from a line of data
        /// </summary>
        /// <param name="line"></param>
        /// <returns>Will be null if not data line or not enough columns defined</returns>
        private ILoggedCanFrame ParseCanFrame(string line)
        {
            var dataFields = line.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // A line with fewer fields than header columns is treated as not data and yields null.
            // For example, with 8 columns, a 5-field comment or blank line is skipped.
            if (dataFields.Length < _columns.Count)
            {
                return null;
            }

            var newFrame = new LoggedCanFrame();

            // IndexOf returns the first position of the kind, or -1 when the header lacked it. In
            // that case the frame's field keeps its default.
            var index = _columns.IndexOf(CanColumnTypes.MessageNumber);
            if (index >= 0 && index < dataFields.Length)
            {
                var dataToParse = dataFields[index].RemoveSpecialCharacters();
                if (int.TryParse(dataToParse, out var msgNumber))
                {
                    newFrame.MessageNumber = msgNumber;
                }
            }

            index = _columns.IndexOf(CanColumnTypes.TimeStamp);
            if (index >= 0 && index < dataFields.Length)
            {
                var dataToParse = dataFields[index];
                // Parsed as seconds using the current culture, since no format provider is given.
                // For example, "1.25" becomes a TimeSpan of 1.25 s where the culture uses a dot as
                // decimal separator.
                if (Double.TryParse(dataToParse, out var secondsTotal))
                {
                    newFrame.TimeStamp = TimeSpan.FromSeconds(secondsTotal);
                }
            }

            index = _columns.IndexOf(CanColumnTypes.Type);
            if (index >= 0 && index < dataFields.Length)
            {
                var dataToParse = dataFields[index];
            }

            index = _columns.IndexOf(CanColumnTypes.IdHex);
            if (index >= 0 && index < dataFields.Length)
            {
                var dataToParse = dataFields[index];
                // A field that fails TryParseHex leaves Id unset. A parsed value is cast to int.
                if (dataToParse.TryParseHex(out var id))
                {
                    newFrame.Id = (int)id;
                }
            }

            index = _columns.IndexOf(CanColumnTypes.Direction);
            if (index >= 0 && index < dataFields.Length)
            {
                var dataToParse = dataFields[index];
                // Only the exact, case-sensitive text "Rx" or "Tx" is recognised. Anything else
                // leaves Direction at its default.
                if (dataToParse == "Rx")
                {
                    newFrame.Direction = MessageDirections.Receive;
                }
                else if (dataToParse == "Tx")
                {
                    newFrame.Direction = MessageDirections.Transmit;
                }
            }

            index = _columns.IndexOf(CanColumnTypes.DLC);
            if (index >= 0 && index < dataFields.Length)
            {
                var dataToParse = dataFields[index];

                if (int.TryParse(dataToParse, out var dlc))
                {
                    newFrame.DLC = dlc;
                }
            }

            index = _columns.IndexOf(CanColumnTypes.Data);
            if (index >= 0 && index < dataFields.Length)
            {
                // Data is a list of items from here onwards
                int start = index;
                // Every field from the Data column to the end of the line is tried as a byte, so
                // any columns after Data are read as data too. For example, with Data at index 6
                // in a 14-field line, fields 6 to 13 are tried.
                int end = dataFields.Length - 1;
                int dataIndex = 0;
                for (int idx = start; idx <= end; idx++)
                {
                    var dataToParse = dataFields[idx];
                    if (dataToParse.TryParseHex(out var dataValue))
                    {
                        // Fields that fail hex parsing take no slot. Values beyond the frame's
                        // Data buffer length are dropped while dataIndex keeps counting.
                        if (dataIndex < newFrame.Data.Length)
                        {
                            // The unchecked cast keeps only the low 8 bits of the parsed value.
                            newFrame.Data[dataIndex] = (byte)dataValue;
                        }

                        dataIndex++;
                    }
                }
            }

            return newFrame;
        }

        /// <summary>
        /// Import a generic CAN trace file
        /// </summary>
        /// <param name="filePath">Path to the CSV file</param>
        /// <param name="progress">Optional progress dialog</param>
        /// <returns>CanDataLog on success, null on failure</returns>
        public CanDataLog? Import(string filePath, IProgressDialog? progress = null)
        {
            var log = new CanDataLog();
            log.FilePath = filePath;

            progress?.Show();

            try
            {
                using (var reader = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read)))
                {
                    // Cleared so that columns from an earlier Import on this handler do not carry
                    // into this file.
                    _columns.Clear();
                    long length = reader.BaseStream.Length;
                    int lineFeedSize = 2; // \r\n at the end of a line
                    int totalCharacters = 0;
                    int lineNumber = 0;

                    var line = reader.ReadLine();
                    // Comment lines are counted toward progress and skipped. The first line that
                    // is neither a comment nor empty, or the null at end of stream, is passed on
                    // as the header.
                    while (line.HasData() && (line.StartsWith("#") || line.StartsWith(";")))
                    {
                        // Cancellation surfaces as OperationCanceledException, which the catch
                        // below turns into a null result.
                        progress?.CancelToken.ThrowIfCancellationRequested();

                        totalCharacters += line.Length + lineFeedSize;
                        lineNumber++;
                        line = reader.ReadLine();
                    }
                    
                    ParseHeaderLine(line);

                    // Every header word adds an entry unless its kind is already present, so this
                    // fails only when the header line gave no words at all.
                    if (_columns.Count < 1)
                    {
                        Factory.Logger.Log(
                            "Could not determine column information.",
                            LogLevel.Error);

                        return null;
                    }

                    var firstFrameFound = false;
                    // Stays zero if no line in the file parses as a frame.
                    log.TimeOffset = TimeSpan.Zero;

                    line = reader.ReadLine();
                    while (line != null)
                    {
                        progress?.CancelToken.ThrowIfCancellationRequested();

                        // Have to check for number parsing failures here since not all lines are CAN data
                        var frame = ParseCanFrame(line);
                        if (frame != null)
                        {
                            // Only the first parsed frame sets the offset, and later frames leave
                            // it unchanged.
                            if (!firstFrameFound)
                            {
                                log.TimeOffset = frame.TimeStamp;
                                firstFrameFound = true;
                            }

                            log.AddFrame(frame);
                        }

                        lineNumber++;
                        totalCharacters += line.Length + lineFeedSize;
                        // Progress is estimated as characters read over stream length. For
                        // example, 5,000 of 20,000 gives 25 percent.
                        double percentComplete = ((double)totalCharacters / (double)length) * 100.0;
                        // lineNumber counts the skipped comment lines but not the header, so
                        // updates come on each 100th counted line.
                        if ((lineNumber % 100) == 0)
                        {
                            // Don't spam the UI with updates
                            progress?.UpdateProgress(percentComplete);
                        }


                        line = reader.ReadLine();
                    }

                    reader.Close();

                    // A final 100 percent is reported after the loop, since the periodic updates
                    // may have stopped short of it.
                    progress?.UpdateProgress(100.0);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns null without logging or calling Cancel on the dialog.
                return null;
            }
            catch (Exception e)
            {
                // Any other error, such as a missing or unreadable file, cancels the dialog, logs
                // the exception and returns null.
                progress?.Cancel();

                Factory.Logger.Log(
                    e, "Error reading CSV file",
                    LogLevel.Error);

                return null;
            }

            return log;
        }

        /// <inheritdoc />
        public bool Export(CanDataLog log, string fileName, IProgressDialog progress)
        {
            return false;
        }
    }
}
