/*
 * Saves logged series data in three forms and reads two of them back. The forms are a CSV export,
 * a flat binary layout with one shared time column, and a password-protected zip. The zip holds an
 * XML metadata entry and a per-series binary stream of (time, value) pairs. The two save entry
 * points stop the shared data logger and set its status to Saving. On the paths shown they set it
 * back to Stopped before returning. The device overload copies each runtime's logged series into a
 * new LogFile and passes it to the LogFile overload, which writes the zip through
 * WriteLoggedDataToFilePerRuntime. Both binary layouts begin with the same header fields in the
 * same order, and the loaders read them in that order. The loaders and the CSV importer do their
 * work inside Factory.Task.Run and block on Wait. A failure inside that task cancels the progress
 * dialog, is logged, and makes the method return null.
 */
using System;
using System.Threading;
using System.Buffers.Binary;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.CodeDom;
using Ionic.Zip;
using Valvario.Common;
using System.Threading.Tasks;
using System.Globalization;

namespace CyreZa.Core
{
    /// <summary>
    /// Holds no state besides the data logger it stops and whose Status it sets while saving.
    /// </summary>
    public class LogFileHandler
    {
        /// <summary>
        /// Written as the first string of both binary layouts; a loader accepts a file whose first
        /// string contains either this or LOG_FILE_HEADER.
        /// </summary>
        public const string LogFileHeader = "Valvario Logged Series Data";
        /// <summary>
        /// When the first string contains this header, the loader takes the older pre-1.4 layout
        /// and reads the version digits from this string itself.
        /// </summary>
        public const string LOG_FILE_HEADER = "Valvario Log File";
        /// <summary>
        /// Written before each series block and stored in the header as the data-start value; the
        /// per-runtime loader rejects any series block whose leading uint differs from the header's
        /// value.
        /// </summary>
        public const uint RuntimeStartConstant = 0xAAAA;
        /// <summary>
        /// Stored in the header as the marker-start value; both constants are added into the
        /// checksum that both binary layouts end with.
        /// </summary>
        public const uint MarkersStartConstant = 0xBBBB;

        /// <summary>
        /// Type code stored in the header of logs built from a live device.
        /// </summary>
        public const Valvario.Common.RuntimeTypes DATA_TYPE = Valvario.Common.RuntimeTypes.Float32;
        /// <summary>
        /// Bytes per float; the per-runtime loader reads DATA_SIZE * 2 bytes for each (time, value)
        /// pair, so 8 bytes per point.
        /// </summary>
        public const int DATA_SIZE = 4;
        /// <summary>
        /// Chooses the CSV column titles: series abbreviation or series name.
        /// </summary>
        public enum CsvHeaderModes
        {
            Abbreviation, SeriesName
        }

        /// <summary>
        /// Set from Factory.DataLogger at construction and shared by both save paths.
        /// </summary>
        DataLogging _logging;

        public LogFileHandler()
        {
            _logging = Factory.DataLogger;
        }

        /// <summary>
        /// Always writes comment headers and abbreviation column titles. Returns false when
        /// cancelled. WriteLoggedDataToCsvFile returns false both for missing data and for a logged
        /// write error, so either one ends in a DisplayableException here.
        /// </summary>
        public bool SaveCsvLogFile(LogFile logFile, string filePath, IProgressDialog progress)
        {
            var writeHeaders = true;
            var headerMode = CsvHeaderModes.Abbreviation;

            // The logger is stopped even when the save is then cancelled or fails.
            _logging.Stop();

            try
            {
                // A cancellation requested before writing starts is caught below and returns
                // false.
                progress.CancelToken.ThrowIfCancellationRequested();

                _logging.Status = DataLoggingStatus.Saving;
                var success = WriteLoggedDataToCsvFile(logFile, filePath, progress, writeHeaders, headerMode);
                // Progress is set to 100 before the result is checked, so a failure also passes
                // through 100 first.
                progress.UpdateProgress(100);
                if (!success)
                {
                    _logging.Status = DataLoggingStatus.Stopped;
                    progress.Cancel();
                    // The status is reset first, because this exception is not the
                    // OperationCanceledException caught below and so reaches the caller.
                    throw new DisplayableException(CyreZa.Core.Languages.Errors.NoLogDataToSave);
                }
            }
            catch (OperationCanceledException)
            {
                _logging.Status = DataLoggingStatus.Stopped;
                return false;
            }

            _logging.Status = DataLoggingStatus.Stopped;

            return true;
        }

        /// <summary>
        /// Writes the zip format through WriteLoggedDataToFilePerRuntime. Returns null on null
        /// input, cancellation, writer failure or any other exception, logging the last two. On
        /// success it returns a fresh LogFile for the saved path.
        /// </summary>
        public LogFile SaveLogFile(LogFile logFile, string filePath, IProgressDialog progress)
        {
            _logging.Stop();

            LogFile newLogFile = null;

            // The logger has already been stopped at this point, so a null input still stops
            // logging.
            if (logFile == null)
            {
                progress?.Cancel();
                return null;
            }

            try
            {
                progress?.CancelToken.ThrowIfCancellationRequested();

                _logging.Status = DataLoggingStatus.Saving;

                // The writer returns the same LogFile it was given, or null; on success it has
                // already updated that file's StartTime and EndTime.
                newLogFile = WriteLoggedDataToFilePerRuntime(logFile, filePath, progress);
                progress?.UpdateProgress(100);
                if (newLogFile == null)
                {
                    _logging.Status = DataLoggingStatus.Stopped;
                    progress?.Cancel();
                    Factory.Logger.Log("No logged data to save.");
                    return null;
                }

            }
            catch (OperationCanceledException)
            {
                _logging.Status = DataLoggingStatus.Stopped;
                return null;
            }
            catch (Exception e)
            {
                _logging.Status = DataLoggingStatus.Stopped;
                Factory.Logger.Log(e, "Error writing log file.");
                return null;
            }

            _logging.Status = DataLoggingStatus.Stopped;

            // Returns a new LogFile object that points at the saved path and type and shares the
            // written series. Its data is its own, as LogFile.FilePath reads Data.FilePath.
            LogFile saveFile = Factory.CreateLogFile(filePath, DataLogFileTypes.ValvarioLogFile);
            saveFile.DeviceType = newLogFile.DeviceType;
            var source = newLogFile.Data;
            // StartTime and EndTime copied here are the minimum and maximum x values that the
            // writer computed over all series just before saving.
            saveFile.Data = new LogFileData { FilePath = filePath, DataType = source.DataType, DataSize = source.DataSize, TimeStamp = source.TimeStamp, StartTime = source.StartTime, EndTime = source.EndTime, MetaData = source.MetaData };
            foreach (var series in source.DataSeriesCollection.Values) saveFile.Data.AddSeries(series);

            return saveFile;
        }

        /// <summary>
        /// Builds metadata and a LogFileData with the fixed type code and DATA_SIZE from the
        /// device. It copies each runtime's logged points into a new series and saves through the
        /// LogFile overload.
        /// </summary>
        public LogFile SaveLogFile(IDevice device, string filePath, IProgressDialog progress)
        {
            _logging.Stop();

            if (device == null)
            {
                progress?.Cancel();
                return null;
            }

            // Date and TimeStamp use the "g" short date/time pattern of the current culture and
            // local time.
            LogFileMetaData metaData = new LogFileMetaData()
            {
                TargetDeviceId = device.ID,
                TargetDeviceName = device.DeviceType.ToString(),
                Date = DateTime.Now.ToString("g"),
                DeviceFirmware = device.FirmwareString,
                DeviceSerialNumber = device.SerialNumber,
                SystemComment = "Auto saved log file"
            };

            LogFileData data = new LogFileData()
            {
                FilePath = filePath,
                DataType = (byte)DATA_TYPE,
                DataSize = DATA_SIZE,
                MetaData = metaData
            };
            // A null from the factory ends the save with the progress dialog cancelled.
            LogFile saveFile = Factory.CreateLogFile(filePath, DataLogFileTypes.ValvarioLogFile, device);
            if(saveFile == null)
            {
                progress?.Cancel();
                return null;
            }
            // Replaces whatever data the factory attached, so only the series gathered below are
            // saved.
            saveFile.Data = data;
            saveFile.Data.TimeStamp = DateTime.Now.ToString("g");


            // If the device, firmware or runtime list is missing, no series are added. The writer
            // then finds no series, returns null, and the overload logs "No logged data to save."
            // and returns null.
            if (device.Firmware?.Runtimes?.Runtimes != null)
            foreach (var r in device.Firmware.Runtimes.Runtimes)
            {
                // Each copy is keyed by its runtime abbreviation. It is added only when
                // CopyPointsFrom returns true, and TryAdd skips a later runtime whose abbreviation
                // is already present.
                ILoggingDataSeries s = Factory.CreateLoggingSeries(r.LoggedSeries.TargetRuntimeAbbreviation, r.LoggedSeries.TargetRuntimeId, r.LoggedSeries.SeriesName, true);
                if (s.CopyPointsFrom(r.LoggedSeries))
                    data.DataSeriesCollection.TryAdd(s.TargetRuntimeAbbreviation, s);
            }

            // The delegate stops the logger again and sets the Saving and Stopped status itself.
            return SaveLogFile(saveFile, filePath, progress);
           
        }

        /// <summary>
        /// Returns false for a null file or data, for no series, or when the first series has no
        /// time points. Otherwise it writes a header row and one row per time point of the first
        /// series. Each other series is sampled at those times. Cancellation passes out to the
        /// caller; other exceptions are logged and give false.
        /// </summary>
        public bool WriteLoggedDataToCsvFile(LogFile logFile, string filePath, IProgressDialog progress = null, bool writeFileHeaders = false, CsvHeaderModes headerMode = CsvHeaderModes.Abbreviation)
        {
            if (logFile == null) return false;

            LogFileData data = logFile.Data;

            if (data == null) return false;

            // Check for valid data
            var seriesCount = data.DataSeriesCollection.Count;
            if (seriesCount < 1) { return false; }
            // Used only for the emptiness check and as the progress denominator; the rows
            // themselves come from GetAllTimePoints.
            var linesCount = data.DataSeriesCollection.First().Value.TimePointsCount;
            if (linesCount < 1) { return false; }

            // Thrown before the file is opened, so a cancelled export leaves any existing file
            // untouched.
            progress?.CancelToken.ThrowIfCancellationRequested();

            try
            {
                // The StreamWriter(string) constructor creates or overwrites the file and writes
                // UTF-8.
                using (StreamWriter writer = new StreamWriter(filePath))
                {

                    // Each header line starts with '#', the form the CSV importer passes to
                    // ParseMetaData when its comment character is '#'.
                    if (writeFileHeaders)
                    {
                        writer.WriteLine("#" + "Valvario Log File Export");
                        writer.WriteLine("#" + "Date: " + DateTime.Now.ToString("f"));

                        if (data.MetaData is not null)
                        {
                            // Each metadata line is written only when its value is present: the ID
                            // when zero or more, the serial when above zero, and the comment once
                            // per non-empty line.
                            if (data.MetaData.TargetDeviceName.HasData())
                                writer.WriteLine("#" + "Device: " + data.MetaData.TargetDeviceName);
                            if (data.MetaData.TargetDeviceId >= 0)
                                writer.WriteLine($"#" + $"Device ID: {data.MetaData.TargetDeviceId}");
                            if (data.MetaData.DeviceFirmware.HasData())
                                writer.WriteLine("#" + "Firmware: " + data.MetaData.DeviceFirmware);
                            if (data.MetaData.DeviceSerialNumber > 0)
                                writer.WriteLine($"#" + $"Serial: {data.MetaData.DeviceSerialNumber}");
                            if (data.MetaData.Comment.HasData())
                                foreach (var commentLine in data.MetaData.Comment.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                                    writer.WriteLine("#" + commentLine);
                        }
                    }


                    // One list fixes the column order, so titles and values line up; column 0
                    // after Time is the series whose times drive the rows.
                    var all = data.DataSeriesCollection.Values.ToList();

                    writer.Write("Time,");
                    for (int i = 0; i < seriesCount; i++)
                    {
                        if (headerMode == CsvHeaderModes.SeriesName)
                            writer.Write(all[i].SeriesName);
                        else
                            writer.Write(all[i].TargetRuntimeAbbreviation);

                        // Commas go only between columns, so no line has a trailing delimiter.
                        if (i < seriesCount - 1) writer.Write(",");
                    }

                    writer.WriteLine();

                    int k = 0;
                    // For example, a first series timed at 0, 0.5 and 1 gives three rows, and
                    // every other series is evaluated at exactly those three times.
                    var pts = all[0].GetAllTimePoints();
                    foreach (var x in pts)
                    {
                        writer.Write(x.ToString(CultureInfo.InvariantCulture) + ",");
                        for (int i = 0; i < seriesCount; i++)
                        {
                            float y = all[i].GetYValueAtTime(x, true);
                            // A NaN is written as 0, so in the CSV a gap looks the same as a real
                            // zero reading.
                            if (float.IsNaN(y))
                                y = 0;
                            // The invariant culture always writes '.' as the decimal mark, so the
                            // comma delimiter never collides with a decimal comma.
                            writer.Write(y.ToString(CultureInfo.InvariantCulture));

                            if (i < seriesCount - 1) writer.Write(",");
                        }

                        writer.WriteLine();

                        if (progress != null)
                        {
                            progress.CancelToken.ThrowIfCancellationRequested();
                            // Reports the row count before this row is counted; for example, k =
                            // 49 of 200 lines gives 24. The last row reports below 100, and the
                            // caller then sets 100.
                            int per = (int)(k * 100 / linesCount);
                            progress.UpdateProgress(per.LimitToRange(0, 100));
                        }

                        k++;
                    }


                    writer.Close();
                }

            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                progress?.Cancel();
                Factory.Logger.Log(e, CyreZa.Core.Languages.Errors.SaveLogFileFailed);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the flat layout that LoadLoggedDataFromFile reads: the header, one descriptor per
        /// series, one row per time point of the first series (time, then each series' value), and
        /// a final checksum. Returns the same LogFile, or null on invalid input or any exception.
        /// </summary>
        public LogFile WriteLoggedDataToFile(LogFile logFile, string filePath, IProgressDialog progress = null)
        {
            if (logFile == null) return null;

            LogFileData data = logFile.Data;
            if (data == null) return null;

            // Check for valid data
            var seriesCount = data.DataSeriesCollection.Count;
            if (seriesCount < 1) { return null; }
            var timePoints = data.DataSeriesCollection.Values.First()?.GetAllTimePoints();
            if (timePoints is null) return null;
            long linesCount = timePoints.Length;
            if (linesCount < 1) { return null; }
            // Duration is the last time point minus the first; times 2.0 through 12.5 give 10.5.
            float startT = timePoints[0], endT = timePoints[timePoints.Length - 1], duration = endT - startT;
            int markersCount = 0;

            progress?.CancelToken.ThrowIfCancellationRequested();

            try
            {
                // FileMode.Create overwrites an existing file. The writer is not left open, so
                // disposing it also closes the file.
                using (var target = File.Open(filePath, FileMode.Create))
                using (BinaryWriter writer = new BinaryWriter(target, Encoding.UTF8, false))
                {
                    // Field order must match the loader exactly. BinaryWriter length-prefixes each
                    // string, and each field is read back in the order written here.
                    writer.Write(LogFileHeader);
                    writer.Write("1.2");
                    writer.Write(data.MetaData.TargetDeviceId);
                    writer.Write(data.MetaData.TargetDeviceName);
                    writer.Write(data.MetaData.DeviceSerialNumber);
                    writer.Write(data.MetaData.DeviceFirmware);
                    writer.Write(duration);
                    writer.Write(data.DataType);
                    writer.Write(data.DataSize);
                    writer.Write(data.TimeStamp);
                    writer.Write(data.MetaData.SystemComment);
                    // Four Int32 zeros fill the slots the loader reads as start ID, start type,
                    // scan time and reserved.
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(data.MetaData.Comment);

                    // Series count, row count, marker count, then the two constants, which the
                    // loader reads back as dataStart and markerStart.
                    writer.Write(seriesCount);
                    writer.Write(linesCount);
                    writer.Write(markersCount);
                    writer.Write(RuntimeStartConstant);
                    writer.Write(MarkersStartConstant);

                    // The loader rebuilds the same sum from the header. For 3 series and 100 rows
                    // it is the two constants plus 3 + 100 + 1.
                    ulong checkSum = (ulong)RuntimeStartConstant + (ulong)MarkersStartConstant + (ulong)seriesCount + (ulong)linesCount + 1;

                    if (markersCount > 0)
                    {
                        writer.Write(MarkersStartConstant);

                        for (int i = 0; i < markersCount; i++)
                        {
                            var marker = new LogMarker(0, LogMarkers.None);
                            writer.Write(marker.Time);
                            writer.Write((int)marker.Marker);
                        }
                    }

                    var all = data.DataSeriesCollection.Values.ToList();

                    // Each descriptor begins with RuntimeStartConstant. PointsCount is stored, but
                    // the number of rows comes from the first series' time points.
                    for (int i = 0; i < seriesCount; i++)
                    {
                        var a = all[i];

                        writer.Write(RuntimeStartConstant);
                        writer.Write((int)a.DataType);
                        writer.Write(a.TargetRuntimeId);
                        writer.Write(a.TargetRuntimeAbbreviation);
                        writer.Write(a.SeriesName);
                        writer.Write(a.EnumListID);
                        writer.Write(a.PointsCount);
                    }

                    int k = 0;
                    // Row width is one time float plus one value per series, which gives the
                    // loader's size check of Lines * size + Items * size * Lines bytes.
                    foreach (var t in timePoints)
                    {

                        writer.Write(t);
                        for (int i = 0; i < seriesCount; i++)
                        {
                            // Unlike the CSV export, NaN values are written as they are.
                            writer.Write(all[i].GetYValueAtTime(t, false));
                        }

                        if (progress != null)
                        {
                            progress.CancelToken.ThrowIfCancellationRequested();
                            // Same progress formula as the CSV export.
                            int per = (int)(k * 100 / linesCount);
                            progress.UpdateProgress(per.LimitToRange(0, 100));
                        }

                        k++;
                    }

                    // The checksum is the last field; the loader reads it as an Int64, the same 8
                    // bytes.
                    writer.Write(checkSum);
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                progress?.Cancel();
                Factory.Logger.Log(e, "Error writing log file");
                return null;
            }

            return logFile;
        }

        /// <summary>
        /// Builds the per-runtime layout in memory. The header matches WriteLoggedDataToFile, but
        /// each series block carries its own count and interleaved (x, y) floats. The stream is
        /// zipped with the XML metadata into a password-protected file at filePath. On success it
        /// sets logFile.Data.StartTime and EndTime to the x range over all series and returns
        /// logFile.
        /// </summary>
        public LogFile WriteLoggedDataToFilePerRuntime(LogFile logFile, string filePath, IProgressDialog progress = null)
        {
            if (logFile == null) return null;

            LogFileData data = logFile.Data;
            if (data == null) return null;

            // Check for valid data
            var seriesCount = data.DataSeriesCollection.Count;
            if (seriesCount < 1) { return null; }
            // The header's row count is written as long.MaxValue and duration as NaN. The
            // per-runtime loader reads the row count but sizes everything from each series' own
            // count.
            long linesCount = long.MaxValue;
            if (linesCount < 1) { return null; }
            float duration = float.NaN;
            int markersCount = 0;

            progress?.CancelToken.ThrowIfCancellationRequested();
            XMLHandler XML = new XMLHandler();
            // XMLHandler serialises the metadata. A null or empty result means the zip gets no
            // metadata entry.
            Stream _metaStream = XML.WriteLogMetaXmlStream(logFile?.Data?.MetaData);
            // Created outside the try so the finally block can dispose them on every outcome.
            MemoryStream mlfStream = new MemoryStream();
            ZipFile logFileZip = new ZipFile();

            try
            {
                using (var bStream = new BinaryWriter(mlfStream, Encoding.UTF8, false))
                {
                    bStream.Write(LogFileHeader);
                    bStream.Write("1.2");
                    bStream.Write(data.MetaData.TargetDeviceId);
                    bStream.Write(data.MetaData.TargetDeviceName);
                    bStream.Write(data.MetaData.DeviceSerialNumber);
                    bStream.Write(data.MetaData.DeviceFirmware);
                    bStream.Write(duration);
                    bStream.Write(data.DataType);
                    bStream.Write(data.DataSize);
                    bStream.Write(data.TimeStamp);
                    bStream.Write(data.MetaData.SystemComment);
                    bStream.Write(0);
                    bStream.Write(0);
                    bStream.Write(0);
                    bStream.Write(0);
                    bStream.Write(data.MetaData.Comment);

                    bStream.Write(seriesCount);
                    bStream.Write(linesCount);
                    bStream.Write(markersCount);
                    bStream.Write(RuntimeStartConstant);
                    bStream.Write(MarkersStartConstant);

                    // Unlike the flat layout, the row count is left out of this sum, matching the
                    // per-runtime loader. For 2 series it is the two constants plus 2 + 1.
                    ulong checkSum = (ulong)RuntimeStartConstant + (ulong)MarkersStartConstant + (ulong)seriesCount + 1;

                    if (markersCount > 0)
                    {
                        bStream.Write(MarkersStartConstant);

                        for (int i = 0; i < markersCount; i++)
                        {
                            var marker = new LogMarker(0, LogMarkers.None);
                            bStream.Write(marker.Time);
                            bStream.Write((int)marker.Marker);
                        }
                    }

                    var all = data.DataSeriesCollection.Values.ToList();

                    int k = 0;
                    // Both start at the opposite extreme, so the first x replaces them. If every
                    // series is empty they stay float.MaxValue and float.MinValue, and those
                    // become StartTime and EndTime.
                    float minX = float.MaxValue, maxX = float.MinValue;
                    for (int i = 0; i < seriesCount; i++)
                    {
                        var a = all[i];

                        bStream.Write(RuntimeStartConstant);
                        bStream.Write((int)a.DataType);
                        bStream.Write(a.TargetRuntimeId);
                        bStream.Write(a.TargetRuntimeAbbreviation);
                        bStream.Write(a.SeriesName);
                        bStream.Write(a.EnumListID);

                        var allX = a.GetAllXPoints();
                        var allY = a.GetAllYPoints();

                        int count = allX.Length;

                        // When the x and y arrays differ in length, the descriptor is still
                        // written with a count of 0. The loader then creates no series for it.
                        if (allX.Length != allY.Length)
                            count = 0;

                        // Written as a long to match the loader's ReadInt64.
                        bStream.Write((long)count);

                        for (int j = 0; j < count; j++)
                        {
                            float x = allX[j];

                            // Pairs alternate time then value, which the loader reinterprets as a
                            // float array with times at even and values at odd indexes.
                            bStream.Write(x);
                            minX = Math.Min(minX, x);
                            maxX = Math.Max(maxX, x);
                            bStream.Write(allY[j]);
                        }

                        

                        if (progress != null)
                        {
                            progress.CancelToken.ThrowIfCancellationRequested();
                            // Integer division happens before the conversion to double; k = 1 of 3
                            // series gives 33.
                            double per = (k * 100) / seriesCount;
                            progress.UpdateProgress(per.LimitToRange(0, 100));
                        }

                        k++;
                    }

                    duration = maxX - minX;
                    logFile.Data.StartTime = minX;
                    logFile.Data.EndTime = maxX;

                    bStream.Write(checkSum);


                    // The zip is protected with this password, so a reader must supply the same
                    // one to open either entry.
                    logFileZip.Password = FileHandler.GetZipPassword();

                    //Add the metadata file
                    if (_metaStream != null && _metaStream.Length > 0)
                    {
                        // The metadata stream was written to its end; without rewinding, the entry
                        // would be read from the end and come out empty.
                        _metaStream.Position = 0;
                        logFileZip.UpdateEntry("_metadata", _metaStream!);
                    }
                    //Add the data file
                    mlfStream.Position = 0;
                    // UpdateEntry adds the entry, or replaces one with the same name.
                    logFileZip.UpdateEntry("PcLog_PerRuntime.mlf", mlfStream);

                    // Save must run inside the using block. Disposing bStream also disposes
                    // mlfStream, because the writer was not left open, and the zip reads its entry
                    // streams while saving.
                    logFileZip.Save(filePath);
                    bStream.Close();
                }
            }
            catch (Exception e)
            {
                progress?.Cancel();
                Factory.Logger.Log(e, "Error writing log file");
                return null;
            }
            finally
            {
                // Runs after success, failure or cancellation; closing streams the using block
                // already disposed has no further effect.
                _metaStream?.Close();
                _metaStream?.Dispose();
                mlfStream?.Close();
                mlfStream?.Dispose();
                logFileZip?.Dispose();
            }

            return logFile;
        }

        /// <summary>
        /// Reads the flat layout, or the older pre-1.4 layout, into a new LogFileData. The work
        /// runs on Factory.Task.Run and the caller blocks until it ends. Returns null when the
        /// header, size or checksum check fails, when cancelled, or on any read error.
        /// </summary>
        public LogFileData LoadLoggedDataFromFile(string filePath, IProgressDialog progress = null)
        {
            LogFileData data = new LogFileData();
            data.FilePath = filePath;
            Factory.Task.Run(() =>
            {

                try
                {
                    progress?.UpdateProgress(0);
                    progress?.Show();
                    using (BinaryReader r = new BinaryReader(new FileStream(filePath, FileMode.Open, FileAccess.Read)))
                    {
                        data.FilePath = filePath;

                        string verify = r.ReadString();
                        // Contains rather than equality, because a pre-1.4 header carries its
                        // version after the header text.
                        if (!verify.HasData() || (!verify.Contains(LogFileHandler.LOG_FILE_HEADER) && !verify.Contains(LogFileHandler.LogFileHeader)))
                        {
                            throw new Exception("Log file header is invalid.");
                        }

                        bool checkValid = true;
                        long checkSum = 0;
                        long logCheckSum = 0;
                        uint dataStart = 0;
                        uint markerStart = 0;
                        int markersCount = 0;
                        float duration = 0f;

                        bool isPreV14 = false;
                        // The pre-1.4 branch also returns true for the other header when that
                        // string contains this one.
                        if (verify.Contains(LOG_FILE_HEADER))// Pre v1.4
                        {
                            // Takes three characters after the header text and one separator; a
                            // header followed by " 1.3" yields "1.3". A shorter string yields
                            // "1.0".
                            data.FileVersion = verify.Length >= LOG_FILE_HEADER.Length + 4 ? verify.Substring(LOG_FILE_HEADER.Length + 1, 3) : "1.0";
                            // The pre-1.4 layout has no serial number, firmware, duration, system
                            // comment, reserved slots, markers, start constants or checksum, so
                            // checkValid is turned off.
                            data.MetaData.TargetDeviceId = r.ReadInt32();
                            data.MetaData.TargetDeviceName = r.ReadString();
                            data.DataType = r.ReadByte();
                            data.DataSize = r.ReadByte();
                            data.TimeStamp = r.ReadString();
                            data.MetaData.Comment = r.ReadString();
                            data.Items = r.ReadInt32();
                            data.Lines = r.ReadInt64();
                            checkValid = false;
                            isPreV14 = true;
                        }
                        else
                        {
                            data.FileVersion = r.ReadString();
                            data.MetaData.TargetDeviceId = r.ReadInt32();
                            data.MetaData.TargetDeviceName = r.ReadString();
                            data.MetaData.DeviceSerialNumber = r.ReadUInt32();
                            data.MetaData.DeviceFirmware = r.ReadString();
                            duration = r.ReadSingle();
                            data.DataType = r.ReadByte();
                            data.DataSize = r.ReadByte();
                            data.TimeStamp = r.ReadString();
                            data.MetaData.SystemComment = r.ReadString();
                            // Read only to stay aligned with the writer's four Int32 slots.
                            int startID = r.ReadInt32();
                            int startType = r.ReadInt32();
                            int scanTime = r.ReadInt32();
                            int reserved = r.ReadInt32();
                            data.MetaData.Comment = r.ReadString();
                            data.Items = r.ReadInt32();
                            data.Lines = r.ReadInt64();
                            markersCount = r.ReadInt32();
                            dataStart = r.ReadUInt32();
                            markerStart = r.ReadUInt32();

                            // Same sum the writer stores last, built from values read back from
                            // the header.
                            checkSum = dataStart + markerStart + data.Items + data.Lines + 1;
                        }

                        // Load markers
                        if (markersCount > 0)
                        {
                            // Consumes the MarkersStartConstant the writer puts before the marker
                            // block.
                            uint markerDataStart = r.ReadUInt32();

                            for (int i = 0; i < markersCount; i++)
                            {
                                float time = r.ReadSingle();
                                int marker = r.ReadInt32();
                                LogMarker logMarker = new LogMarker(time, marker);
                                data.AddMarker(logMarker);
                            }
                        }

                        // Read in points
                        List<ILoggingDataSeries> collection = new List<ILoggingDataSeries>(data.DataSeriesCollection.Values.ToList());

                        for (int j = 0; j < data.Items; j++)
                        {
                            int rId;
                            string rAbbrev = "";
                            string seriesName = "";
                            ILoggingDataSeries v;
                            if (isPreV14)
                            {
                                rId = r.ReadInt32();
                                // The pre-1.4 layout stores only the runtime ID. An abbreviation
                                // is looked up only when the connected device has the file's
                                // device ID, and "Series{rId}" is used when that runtime is not
                                // found; otherwise it stays empty.
                                if (Factory.AppController?.CurrentDevice?.ID == data.MetaData.TargetDeviceId)
                                    rAbbrev = Factory.AppController?.CurrentDevice?.Firmware?.Runtimes?.GetRuntime(rId)?.Abbreviation ?? $"Series{rId}";
                            }
                            else
                            {
                                // Only the ID, abbreviation and name are kept; the other fields
                                // are read to stay aligned.
                                uint dataStartConstant = r.ReadUInt32();
                                int itemDataType = r.ReadInt32();
                                rId = r.ReadInt32();
                                rAbbrev = r.ReadString();
                                seriesName = r.ReadString();
                                int enumListID = r.ReadInt32();
                                long count = r.ReadInt64();
                            }

                            v = Factory.CreateLoggingSeries(rAbbrev, rId, seriesName);
                            collection.Add(v);
                            data.AddSeries(v);
                        }

                        // Bytes needed for the rows. For example, 100 lines, 3 series and size 4
                        // need 400 + 1200 = 1600 bytes after the descriptors.
                        long expectedSize = (data.Lines * data.DataSize) + (data.Items * data.DataSize * data.Lines);
                        long actualSize = r.BaseStream.Length - r.BaseStream.Position;
                        if(actualSize < expectedSize)
                        {
                            throw new Exception("Data log file not long enough for data to be valid");
                        }
                        // Read in log data
                        for (long i = 0; i < data.Lines; i++)
                        {
                            float time = r.ReadSingle();
                            data.StartTime = System.Math.Min(data.StartTime, time);
                            data.EndTime = System.Math.Max(data.EndTime, time);
                            for (int seriesIndex = 0; seriesIndex < data.Items; seriesIndex++)
                            {
                                float yValue = r.ReadSingle();

                                collection[seriesIndex].Append(time, yValue);
                            }

                            if (progress != null)
                            {
                                progress.CancelToken.ThrowIfCancellationRequested();
                                // Same integer-percent scheme as the writers, using the row index.
                                int per = (int)(i * 100 / data.Lines);
                                progress.UpdateProgress(per.LimitToRange(0, 100));
                            }
                        }

                        if (checkValid)
                        {
                            // Only the current layout ends with a checksum. A mismatch throws the
                            // localized checksum error, which the catch turns into a null result.
                            logCheckSum = r.ReadInt64();

                            if (checkSum != logCheckSum)
                            {
                                throw new Exception(CyreZa.Core.Languages.Errors.LogFileChecksumError);
                            }
                        }

                        r.Close();
                        progress?.UpdateProgress(100);
                    }
                }

                catch (Exception e)
                {
                    // This catches cancellation as well. Setting the captured data to null is what
                    // makes the method return null after Wait.
                    progress?.Cancel();
                    Factory.Logger.Log(e, "Error reading log file");
                    data = null;
                }


            }).Wait();

            return data;
        }

        /// <summary>
        /// Read Per-Runtime log (.mlf) data from a stream.
        /// </summary>
        public LogFileData LoadLoggedDataFromFilePerRuntime(Stream logStream, LogFileMetaData metaData = null, IProgressDialog progress = null)
        {
            // Reads a per-runtime stream into a new LogFileData. Reading is sequential: header,
            // descriptors, raw bytes for each series, then the checksum. The bytes are then parsed
            // into series in parallel. The BinaryReader closes logStream when done, and the result
            // is null on any failure.
            LogFileData data = new LogFileData();
            Factory.Task.Run(() =>
            {

                try
                {
                    progress?.UpdateProgress(0);
                    progress?.Show();
                    using (BinaryReader r = new BinaryReader(logStream))
                    {
                        string verify = r.ReadString();
                        if (!verify.HasData() || (!verify.Contains(LogFileHandler.LOG_FILE_HEADER) && !verify.Contains(LogFileHandler.LogFileHeader)))
                        {
                            throw new Exception("Log file header is invalid.");
                        }

                        bool checkValid = true;
                        long checkSum = 0;
                        long logCheckSum = 0;
                        uint dataStart = 0;
                        uint markerStart = 0;
                        int markersCount = 0;
                        float duration = 0f;

                        string fileVersion = r.ReadString();
                        int targetDeviceId = r.ReadInt32();
                        string targetDeviceName = r.ReadString();
                        uint deviceSerialNumber = r.ReadUInt32();
                        string deviceFirmware = r.ReadString();
                        duration = r.ReadSingle();
                        byte dataType = r.ReadByte();
                        byte dataSize = r.ReadByte();
                        string timeStamp = r.ReadString();
                        string systemComment = r.ReadString();
                        int startID = r.ReadInt32();
                        int startType = r.ReadInt32();
                        int scanTime = r.ReadInt32();
                        int reserved = r.ReadInt32();
                        string comment = r.ReadString();

                        // When metaData is given, the header values are read only to advance and
                        // are discarded. FileVersion, DataType, DataSize and TimeStamp are then
                        // left unset as well.
                        if (metaData == null)
                        {
                            data.FileVersion = fileVersion;
                            data.MetaData.TargetDeviceId = targetDeviceId;
                            data.MetaData.TargetDeviceName = targetDeviceName;
                            data.MetaData.DeviceSerialNumber = deviceSerialNumber;
                            data.MetaData.DeviceFirmware = deviceFirmware;
                            data.DataType = dataType;
                            data.DataSize = dataSize;
                            data.TimeStamp = timeStamp;
                            data.MetaData.SystemComment = systemComment;
                            data.MetaData.Comment = comment;
                        }
                        else
                            data.MetaData = metaData;

                        data.Items = r.ReadInt32();
                        data.Lines = r.ReadInt64();
                        markersCount = r.ReadInt32();
                        dataStart = r.ReadUInt32();
                        markerStart = r.ReadUInt32();

                        // Leaves out the row count, matching the per-runtime writer's sum.
                        checkSum = dataStart + markerStart + data.Items + 1;

                        // Load markers
                        if (markersCount > 0)
                        {
                            uint markerDataStart = r.ReadUInt32();

                            for (int i = 0; i < markersCount; i++)
                            {
                                float time = r.ReadSingle();
                                int marker = r.ReadInt32();
                                LogMarker logMarker = new LogMarker(time, marker);
                                data.AddMarker(logMarker);
                            }
                        }

                        // Read in points
                        var pendingSeries = new List<(ILoggingDataSeries series, byte[] bytes, int count)>(data.Items);

                        for (int j = 0; j < data.Items; j++)
                        {
                            uint dataStartConstant = r.ReadUInt32();
                            // Each series block must start with the header's data-start value;
                            // anything else means the reader is out of alignment.
                            if (dataStartConstant != dataStart)
                                throw new Exception("Log file data invalid");
                            int itemDataType = r.ReadInt32();
                            int rId = r.ReadInt32();
                            string rAbbrev = r.ReadString();
                            string seriesName = r.ReadString();
                            int enumListID = r.ReadInt32();
                            long storedCount = r.ReadInt64();
                            // Keeps count * 8 within int for ReadBytes, so at most int.MaxValue /
                            // 8 = 268435455 points per series.
                            if (storedCount > int.MaxValue / (DATA_SIZE * 2))
                                throw new Exception("Log file data invalid");
                            // On a seekable stream, a count larger than the remaining bytes is
                            // rejected before any buffer is allocated; 1000 points need 8000
                            // bytes.
                            if (storedCount > 0 && r.BaseStream.CanSeek
                                && storedCount * (DATA_SIZE * 2) > r.BaseStream.Length - r.BaseStream.Position)
                                throw new Exception("Data log file not long enough for data to be valid");
                            int count = (int)storedCount;

                            // A series with no points is neither created nor added, including one
                            // written with count 0 because its arrays differed in length.
                            if (count > 0)
                            {
                                var v = Factory.CreateLoggingSeries(rAbbrev, rId, seriesName);
                                v.EnumListID = enumListID;
                                data.AddSeries(v);
                                // Read raw data first - sequential I/O only.
                                byte[] rawData = r.ReadBytes(count * (DATA_SIZE * 2));
                                // ReadBytes returns fewer bytes at end of stream instead of
                                // throwing, so a short read is checked explicitly.
                                if (rawData.Length != count * (DATA_SIZE * 2))
                                    throw new Exception("Data log file not long enough for data to be valid");
                                pendingSeries.Add((v, rawData, count));
                            }

                            if (progress != null)
                            {
                                progress.CancelToken.ThrowIfCancellationRequested();
                                // The reading phase fills 0 to 50 percent; j = 5 of 10 series
                                // gives 25.
                                double per = (j * 100d) / data.Items / 2d;
                                progress.UpdateProgress(per.LimitToRange(0, 100));
                            }
                            
                        }

                        // Checked before parsing, so a bad checksum throws before any points reach
                        // a series.
                        if (checkValid)
                        {
                            logCheckSum = r.ReadInt64();

                            if (checkSum != logCheckSum)
                            {
                                throw new Exception(CyreZa.Core.Languages.Errors.LogFileChecksumError);
                            }
                        }
                        // Parse series data in parallel
                        int seriesDone = 0;
                        object rangeLock = new object();
                        var po = new ParallelOptions();
                        if (progress != null)
                            po.CancellationToken = progress.CancelToken;
                        // A token from the progress dialog stops new iterations and throws
                        // OperationCanceledException, which the catch below turns into null.
                        Parallel.ForEach(pendingSeries, po, entry =>
                        {
                            // Reinterprets the bytes in the machine's byte order. BinaryWriter
                            // writes floats little-endian, so the two agree on little-endian
                            // hosts.
                            var floatSpan = System.Runtime.InteropServices.MemoryMarshal
                                .Cast<byte, float>((ReadOnlySpan<byte>)entry.bytes);
                            float[] timePoints = new float[entry.count];
                            float[] dataPoints = new float[entry.count];
                            float localMinX = float.MaxValue, localMaxX = float.MinValue;
                            for (int ii = 0; ii < entry.count; ii++)
                            {
                                // Pairs alternate time and value; the bytes of (0.0, 1.5) and
                                // (0.1, 1.7) give the floats [0.0, 1.5, 0.1, 1.7].
                                float timePoint = floatSpan[ii * 2];
                                float dataPoint = floatSpan[ii * 2 + 1];
                                timePoints[ii] = timePoint;
                                dataPoints[ii] = dataPoint;
                                if (timePoint < localMinX) localMinX = timePoint;
                                if (timePoint > localMaxX) localMaxX = timePoint;
                            }
                            // Each entry owns a different series, so parallel AppendRange calls
                            // never touch the same series.
                            entry.series.AppendRange(timePoints, dataPoints, entry.count);
                            // StartTime and EndTime are shared by all iterations; the lock keeps
                            // each read-compare-write from interleaving with another thread's.
                            lock (rangeLock) { data.StartTime = Math.Min(data.StartTime, localMinX); data.EndTime = Math.Max(data.EndTime, localMaxX); }
                            if (progress != null)
                            {
                                // Parsing fills 50 to 100 percent; 3 of 6 series done gives 50 + 3
                                // * 100 / 6 / 2 = 75.
                                int done = Interlocked.Increment(ref seriesDone);
                                double per = 50.0 + (done * 100.0 / pendingSeries.Count / 2.0);
                                progress.UpdateProgress(per.LimitToRange(0, 100));
                            }
                        });

                        r.Close();
                        progress?.UpdateProgress(100);
                    }
                }

                catch (Exception e)
                {
                    progress?.Cancel();
                    Factory.Logger.Log(e, "Error reading log file");
                    data = null;
                }


            }).Wait();

            return data;
        }

        /// <summary>
        /// Imports CSV. Leading comment lines go to ParseMetaData, and the first other line gives
        /// one series per non-empty, non-time column, with IDs from 1. Each later row with enough
        /// columns and a parseable time is appended with the time converted to seconds. Returns
        /// null on any error, including a header line with fewer than two columns.
        /// </summary>
        public LogFileData ImportLoggedDataFromCsv(string filePath, CsvImportOptions options, IProgressDialog progress = null)
        {
            LogFileData data = new LogFileData();
            data.FilePath = filePath;
            data.CsvImportOptions = options;
            data.MetaData.TargetDeviceName = options.TargetDeviceName;
            Factory.Task.Run(() =>
            {
                try
                {
                    using (var readFile = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read)))
                    {
                        long size = readFile.BaseStream.Length;
                        // bytesRead counts one byte per character plus two per line ending. It is
                        // an estimate used only for progress and for spotting the last line.
                        int lineTerminators = 2;
                        long bytesRead = 0;


                        string line = "";
                        line = readFile.ReadLine();
                        // A comment character must be configured for any line to count as
                        // metadata; ReadLine returns null at end of file.
                        while (line.HasData() && options.CommentChar.Length > 0 && line.StartsWith(options.CommentChar))
                        {
                            bytesRead += (long)(line.Length + lineTerminators);
                            data.MetaData.ParseMetaData(line);
                            line = readFile.ReadLine();
                        }

                        var headers = line?.Split(options.Delimiter);
                        if (headers == null || headers.Length < 2) throw new Exception($"CSV file contains no useable headers");
                        else
                        {
                            bytesRead += (long)(line.Length + lineTerminators);

                            string timeHeader = headers[options.TimeChannel];

                            List<ILoggingDataSeries> series = new List<ILoggingDataSeries>();
                            int nextSeriesId = 1;
                            // The time column index is clamped to the header's range before it is
                            // used to skip that column when creating series.
                            int timeChannel = options.TimeChannel.LimitToRange(0, headers.Length - 1);

                            for (int i = 0; i < headers.Length; i++)
                            {
                                if (i != timeChannel && headers[i].Length >= 1)
                                {
                                    string name = headers[i];
                                    string channelName = headers[i];
                                    // Abbreviation and name are both the header text; IDs run 1,
                                    // 2, 3 in column order.
                                    ILoggingDataSeries s = Factory.CreateLoggingSeries(name, nextSeriesId++, channelName);
                                    // Any other import mode leaves the series' default stored
                                    // type.
                                    if (options.DataImportMode == CsvDataImportOptions.ImportAsDisplayValue)
                                        s.StoredDataType = LoggedDataTypes.DisplayValues;
                                    else if (options.DataImportMode == CsvDataImportOptions.ImportAsRawValue)
                                        s.StoredDataType = LoggedDataTypes.RawValues;

                                    series.Add(s);
                                    data.AddSeries(s);
                                    data.Items++;
                                }
                            }

                            int valueCount = series.Count;

                            line = readFile.ReadLine();

                            while (line != null)
                            {
                                bytesRead += (long)(line.Length + lineTerminators);

                                var cols = line.Split(options.Delimiter);


                                // A row with fewer columns than series plus time is skipped and
                                // not counted; extra columns are ignored.
                                if (cols.Length >= valueCount + 1)
                                {
                                    double percentRead = ((double)bytesRead / (double)size) * 100;

                                    // Convert Time channel first
                                    string timeString = cols[options.TimeChannel];
                                    // float.TryParse without a culture argument uses the current
                                    // culture, and a row whose time fails to parse is skipped.
                                    if (float.TryParse(timeString, out float timef))
                                    {
                                        float timePoint = timef; // Seconds

                                        // Times are stored in seconds: 1500 ms gives 1.5, 2
                                        // minutes give 120, 0.5 hours give 1800.
                                        if (options.TimeUnits == CsvTimeUnits.Seconds)
                                            timePoint = timef;
                                        else if (options.TimeUnits == CsvTimeUnits.Milliseconds)
                                            timePoint = timef / 1000;
                                        else if (options.TimeUnits == CsvTimeUnits.Minutes)
                                            timePoint = timef * 60; // 1 minute = 60 seconds
                                        else if (options.TimeUnits == CsvTimeUnits.Hours)
                                            timePoint = timef * 3600; // 1 Hour = 3600 Seconds
                                        data.StartTime = Math.Min(data.StartTime, timePoint);
                                        data.EndTime = Math.Max(data.EndTime, timePoint);
                                        // The last line is taken to be any line that ends within
                                        // three estimated bytes of the file's end.
                                        bool isLastLine = (size - bytesRead) <= 3;
                                        // Convert value 
                                        int skipper = 0;
                                        // skipper becomes 1 once the time column is passed. With
                                        // time in column 1, column 0 goes to series 0 and column 2
                                        // to series 1.
                                        for (int y = 0; y < valueCount + 1; y++)
                                        {
                                            if (y == options.TimeChannel)
                                                skipper = 1;
                                            else
                                            {
                                                var columnSeries = series[y - skipper];
                                                string cellText = cols[y];
                                                float yVal;
                                                bool rParse = float.TryParse(cellText, out yVal);
                                                if (rParse)
                                                {
                                                    // Counts digits after the first '.'; "3.250" gives
                                                    // 3, and the series keeps the largest count it has
                                                    // seen.
                                                    string[] readField = cellText.Split('.');
                                                    int decimals = 0;
                                                    if (readField.Length > 1)
                                                    {
                                                        decimals = readField[1].Length;

                                                    }
                                                    columnSeries.Decimals = System.Math.Max(columnSeries.Decimals, decimals);

                                                }
                                                else yVal = float.NaN;
                                                // A cell that fails to parse is still appended, as
                                                // NaN, so every series gets a point at each accepted
                                                // time.
                                                columnSeries.Append(timePoint, yVal, isLastLine);
                                            }
                                        }
                                        data.Lines++;

                                        // Update Progress
                                        bool update = false;
                                        // Progress is reported every 100 accepted rows, using the
                                        // byte estimate rather than the row count.
                                        update = data.Lines % 100 == 0;

                                        if (update)
                                        {
                                            progress?.UpdateProgress(percentRead);
                                        }
                                    }
                                }

                                line = readFile.ReadLine();
                            }
                        }

                        readFile.Close();

                        progress?.UpdateProgress(100);
                    }
                }

                catch (Exception e)
                {
                    // Setting the captured data to null is what makes the method return null once
                    // Wait returns.
                    progress?.Cancel();
                    Factory.Logger.Log(e, "Error reading CSV file");
                    data = null;
                }
            }).Wait();

            return data;
        }
    }
}
