/*
 * Reads a script file one byte at a time through a BinaryReader over a read-only FileStream, and
 * keeps its own Position count for progress. The constructor does not throw: a missing or
 * unopenable file leaves Ok false, and every byte then reads as 0xFF.
 */
using System;
using System.IO;
using System.Text;
using Valvario.Common;

namespace CyreZa.Core;

public class ScriptReader : IDisposable
{
    #region VARIABLES

    FileStream _fileStream;

    BinaryReader _reader;

    #endregion

    #region PROPERTIES

    public string FilePath { get; private set; }

    /// <summary>
    /// Zero when no stream exists, as after a failed open or after Dispose, so BytesRemaining and
    /// Progress can still be computed.
    /// </summary>
    public long FileSize => _fileStream?.Length ?? 0;

    public bool Ok { get; private set; }

    public string ErrorMessage { get; private set; }

    public long Position { get; private set; }
    public long BytesRemaining => FileSize - Position;
    /// <summary>
    /// Example: 250 bytes read from a 1000-byte file gives 25.
    /// </summary>
    public double Progress => FileSize <= 0 ? 0 : ((double)Position / (double)FileSize) * 100;

    #endregion

    #region CONSTRUCTORS

    public ScriptReader(string filePath)
    {
        Position = 0;
        if (File.Exists(filePath))
        {
            FilePath = filePath;

            try
            {
                _fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                // leaveOpen is false, so disposing the reader also closes the stream.
                _reader = new BinaryReader(_fileStream, Encoding.UTF8, false);

                Ok = true;
                ErrorMessage = "";
            }
            catch (Exception ex)
            {
                Ok = false;
                ErrorMessage = ex.Message;
            }
        }
        else
        {
            // On this path FilePath and ErrorMessage stay null; only the log records why.
            Factory.Logger.Log($"Script file does not exits: {filePath}", LogLevel.Error);
            Ok = false;
        }
    }

    ~ScriptReader()
    {
        _reader?.Close();
        _fileStream?.Close();
        _fileStream?.Dispose();

        _fileStream = null;

        _reader?.Dispose();
        _reader = null;
    }

    #endregion

    #region METHODS

    public void Dispose()
    {
        _reader?.Dispose();
        _reader = null;
        _fileStream?.Dispose();
        _fileStream = null;
        GC.SuppressFinalize(this);
    }

    public byte NextByte()
    {
        // Past the end it returns 0xFF and still advances Position, so reads beyond the file keep
        // counting.
        if (Position >= FileSize)
        {
            Position++;
            return 0xFF;
        }

        var result = _reader?.ReadByte() ?? 0xFF;

        Position++;

        return result;
    }

    #endregion
}
