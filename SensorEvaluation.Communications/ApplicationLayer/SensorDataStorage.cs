/*
 * Buffers sensor readings in memory for each sensor, appends them to binary files, and reads file
 * rows and memory rows back in order. Restart creates a timestamped folder and has the hub buffer
 * build one SensorDataBuffer per sensor, placed at slot sensor Id minus one. AddSensorData sends
 * each reading to that slot by its id. Each SensorDataBuffer alternates two DataBuffers: readings
 * fill the active one and spill into the other. A full buffer is appended to the sensor's file by
 * a background task under the buffer's mutex. A SensorDataReader shares that mutex, reads the file
 * in windows the size of one buffer, then reads a snapshot of the active buffer. Column indexes
 * come from a static map that all instances share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using SensorEvaluation.Models.SensorHubModels;
using SensorEvaluation.Common;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;

namespace SensorEvaluation.Communications.ApplicationLayer
{
    #region SensorDataStorage
    /// <summary>
    /// Restart must run before AddSensorData accepts anything. Stop starts writing the buffered
    /// rows. GetSensorDataBuffer returns the buffer that a SensorDataReader is built from.
    /// </summary>
    public class SensorDataStorage
    {
        #region Sensor Hub Buffer
        /// <summary>
        /// Holds one SensorDataBuffer per sensor in an array indexed by sensor Id minus one; slots
        /// with no configured sensor stay null.
        /// </summary>
        private class HubBoardBuffer
        {
            #region Private data members
            /// <summary>
            /// Target size of one DataBuffer, 61440 bytes, used to work out how many rows it holds.
            /// </summary>
            private static readonly int BytesInBuf = 60 * 1024;
            /// <summary>
            /// Starts empty, so lookups and resets before the first Initialize find nothing.
            /// </summary>
            private SensorDataBuffer[] _sensors = new SensorDataBuffer[0];
            private string _workingFolder;
            #endregion


            #region Public methods

            public SensorDataBuffer GetSensorDataBuffer(int inx)
            {
                // Returns null for an index out of range; a slot inside the range can also be
                // null.
                if (-1 >= inx || inx >= _sensors.Length) return null;
                return _sensors[inx];
            }

            /// <summary>
            /// Builds new buffers when the array size or the folder changes. Otherwise, or when no
            /// ports are given, it only resets the existing buffers and keeps their files.
            /// </summary>
            public void Initialize(string workingFolder, List<SensorHubPort> sensorHubPorts)
            {
                if (null != sensorHubPorts && 0 < sensorHubPorts.Count)
                {
                    int snum = 0;
                       
                    // Build one dimentional array with sensor data. Size of the array
                    // is a PortNumber of the last port * 4 (4 sensors on one port)
                    var buflen = (sensorHubPorts.Last().PortNumber + 1) * 4;
                    // A new working folder gets new buffers, so that their files are in it
                    if (null == _sensors || buflen != _sensors.Length || workingFolder != _workingFolder)
                    {                  
                        // Example: if the last port has PortNumber 2, buflen is 12, so sensor Ids
                        // 1 to 12 fit. Each sensor Id must parse to an integer from 1 to buflen
                        // for the store further down.
                        _workingFolder = workingFolder;
                        // The index map is static, so clearing it drops the column mapping for
                        // every instance; it is refilled here for the new sensor set, and a sensor
                        // Id seen twice makes Add throw.
                        _sensorDataIndexes.Clear();
                        _sensors = new SensorDataBuffer[buflen];
                        foreach (var sensorHubPort in sensorHubPorts)
                        {
                            foreach (var sensor in sensorHubPort.Sensors)
                            {
                                // Set the indexes of all data types for the sensor
                                // according to the order in Data descriptors 
                                var colSize = sensor.DataDescriptors.Count;
                                int ind = 0;
                                // A column index is the descriptor's position in the list:
                                // descriptors A, B, C map to 0, 1, 2. A repeated descriptor Id
                                // makes ToDictionary throw.
                                _sensorDataIndexes.Add(sensor.Id, sensor.DataDescriptors.ToDictionary(x => x.Id, y => (ind++)));

                                // Size the buffer to hold about BytesInBuf bytes, but at least 100 rows
                                var rowsCount = Math.Max(100, (BytesInBuf / (colSize * DataBuffer.ColSize)));

                                // Set the file path name for this sensor
                                var fpath = workingFolder + "\\sensor_" + (snum++) + ".dat";

                                // Example: 3 descriptors give 61440 / (3 * 24) = 853 rows, while
                                // 30 give 85, which is raised to 100. Files are named sensor_0,
                                // sensor_1 and so on in port and sensor order, whatever Id picks
                                // the slot.
                                _sensors[int.Parse(sensor.Id)-1] = new SensorDataBuffer(fpath, colSize, rowsCount);
                            }
                        }
                        // Returning here skips the reset below, because new buffers start empty.
                        return;
                    }
                }

                // Reset all buffers
                foreach (var sensor in _sensors)
                {
                    // Reset empties only each sensor's active buffer; files already written are
                    // kept.
                    if (null != sensor) sensor.Reset();
                }
            }

            /// <summary>
            /// Returns false for an id that is not a positive integer, is above the array size or
            /// has no buffer; otherwise returns the sensor buffer's result.
            /// </summary>
            public bool AddSensorData(ISensorData<double> sensorData, long utcTimeStamp)
            {
                if (!int.TryParse(sensorData.GetId(), out int sind) || sind < 1 || sind > _sensors.Length || null == _sensors[sind-1])
                {
                    return false;
                }
                return _sensors[sind-1].AddSensorData(sensorData, utcTimeStamp);
            }

            /// <summary>
            /// Starts the background writes and returns without waiting for them. A failure for one
            /// sensor is logged and the loop moves on.
            /// </summary>
            public void StoreToFile()
            {
                foreach (var sensor in _sensors)
                {
                    try
                    {
                        // Twice: the second stores the rows that overflowed into the other buffer
                        if (null != sensor) { sensor.StoreToFileAsync(); sensor.StoreToFileAsync(); }
                    }
                    catch (Exception e)
                    {
                        Logger.err("Failed to store sensor data to file. Issue: '" + e.Message + "' WorkingFolder: '" + (null == sensor ? "NULL" : sensor.FilePath) + "'.");
                    }
                }
            }
            #endregion
        }
        private readonly HubBoardBuffer _hubBoardBuf = new HubBoardBuffer();
        #endregion
        #region Data buffer to write data to and to store in the file

        /// <summary>
        /// Fixed-size table of rows with one 24-byte column per data descriptor: UTC timestamp,
        /// sensor timestamp, value. Each column fills rows on its own, so a row exists once any
        /// column reaches it.
        /// </summary>
        public class DataBuffer
        {
            /// <summary>
            /// Flat row storage: row r, column c starts at r * RowSize + c * ColSize.
            /// </summary>
            public volatile byte[] Buf;
            /// <summary>
            /// Next row to write for each column; it equals RowCount when that column is full.
            /// </summary>
            public volatile int[] RowInx;
            /// <summary>
            /// Two Int64 timestamps plus one 8-byte double, 24 bytes in all.
            /// </summary>
            public static readonly int ColSize = 3 * sizeof(Int64);
            /// <summary>
            /// Template copied into a row when the row is first used. Each column holds -1, -1 and
            /// zero bits, so a column that gets no value reads as timestamps -1 and value 0.
            /// </summary>
            byte[] _emptyRow;
            public int RowSize;
            /// <summary>
            /// Highest row index started by any column, or -1 when empty. In the reader's window it
            /// is instead the number of whole rows read.
            /// </summary>
            public int MaxRowInx;
            /// <summary>
            /// Row capacity. In a snapshot from SensorDataBuffer.CopyTo it holds the running row
            /// count instead.
            /// </summary>
            public int RowCount;
            /// <summary>
            /// ExtendBuffer runs before RowInx exists, so its Reset skips the columns; the final
            /// Reset zeroes them.
            /// </summary>
            public DataBuffer(int rowCount, int colCount)
            {
                RowSize = ColSize*colCount;
                ExtendBuffer(rowCount);
                RowInx = new int[colCount];

                _emptyRow = new byte[RowSize];
                var val = new Int64[]{-1, -1, 0};
                for (int i = 0; i < colCount; i++)
                {
                    // Example: 3 columns give a 72-byte template with the pattern at offsets 0, 24
                    // and 48.
                    System.Buffer.BlockCopy(val, 0, _emptyRow, i * ColSize, ColSize);                   
                }
                Reset();
            }

            private DataBuffer() { }

            /// <summary>
            /// Adds rowCount to the capacity and allocates a new array, which drops any rows
            /// already held; a count below 1 is ignored.
            /// </summary>
            private void ExtendBuffer(int rowCount)
            {
                 if (rowCount < 1) return;
                Reset();
                RowCount += rowCount;
                Buf = new byte[RowSize * RowCount];
            }
            public void Reset()
            {
                MaxRowInx = -1;
                if (null != RowInx)
                {
                    for (int i = 0; i < RowInx.Length; i++) RowInx[i] = 0;
                }
            }

            /// <summary>
            /// True once any column has started the last row, even if other columns still have
            /// room.
            /// </summary>
            public bool IsFull()
            {
                return MaxRowInx >= RowCount - 1;
            }

            /// <summary>
            /// True only when every column has written all of its rows.
            /// </summary>
            public bool IsComplete()
            {
                for (int i = 0; i < RowInx.Length; i++)
                {
                    if (RowInx[i] < RowCount) return false;
                }
                return true;
            }

            /// <summary>
            /// Writes the reading into the next free row of its column. Returns false when the id
            /// is unknown, the column is full or a copy fails.
            /// </summary>
            public bool AddSensorData(ISensorData<double> sensorData, long utcTimeStamp)
            {
                int ind = GetSensorDataIndex(sensorData.GetId(), sensorData.GetDataId());
                if (0 > ind) return false;
                if (ind >= RowInx.Length)
                {
                    // In case one parameter, just force it to be used to first column
                    if (1 == RowInx.Length) ind = 0;
                    else return false;
                }

                // A full column rejects the value, and SensorDataBuffer then sends it to its other
                // buffer.
                if (RowInx[ind] >= RowCount) return false;

                int rowpos = RowInx[ind]++;

                // The first column to reach a row fills that row with the template before writing
                // its own value.
                if (MaxRowInx < rowpos)
                {
                    MaxRowInx = rowpos;

                    // Initialize fields that doesn't recieve the values to -1
                    try
                    {
                        System.Buffer.BlockCopy(_emptyRow, 0, Buf, rowpos* RowSize, _emptyRow.Length);
                    }
                    catch (Exception e)
                    {
                        Logger.err("Failed to add empty record to Sensor Data Storage. Issue: " + e.Message + "'.");
                        return false;
                    }
                }

                // Example: with 3 columns, column 1 in row 2 starts at 2 * 72 + 1 * 24 = 168. The
                // timestamps take bytes 168 to 183 and the value takes 184 to 191.
                int row_index = rowpos * RowSize + ind * ColSize;
                try
                {
                    System.Buffer.BlockCopy(new long[] { utcTimeStamp, sensorData.GetTimeStamp() }, 0, Buf, row_index, ColSize - 8);
                    System.Buffer.BlockCopy(new double[] { sensorData.GetData() }, 0, Buf, row_index + ColSize - 8, 8);
                }
                catch (Exception e)
                {
                    Logger.err("Failed to add received data to Sensor Data Storage. Issue: '" + e.Message + "'.");
                    return false;
                }

                return true;
            }
            private int GetSensorDataIndex(string sensorId, string dataId)
            {
                // -1 for a sensor or data id that is not among the configured descriptors
                return _sensorDataIndexes.TryGetValue(sensorId, out var inds) && inds.TryGetValue(dataId, out var ind) ? ind : -1;
            }

            /// <summary>
            /// Appends rows 0 to MaxRowInx to the file, including partly filled rows with their -1
            /// markers. It waits up to 3 seconds for the mutex and loses the rows if it does not
            /// get it. The buffer is not reset here.
            /// </summary>
            public void StoreToFile(string filePath, Mutex fmutex)
            {
                if (0 > MaxRowInx) return;

                bool locked = fmutex.WaitOne(3000);
                
                if (!locked)
                {
                    Logger.err("Failed to write to file because it's locked; " + (MaxRowInx + 1) + " rows are lost. FilePath: '" + filePath + "'.");
                    return;
                }

                BinaryWriter fwriter = null;
                try
                {
                    if (0 <= MaxRowInx)
                    {
                        // Append mode keeps the rows from earlier writes, so the file grows in the
                        // order of the writes.
                        var fs = File.Open(filePath, FileMode.Append, FileAccess.Write);
                        fwriter = new BinaryWriter(fs);
                        fwriter.Write(Buf, 0, (MaxRowInx + 1) * RowSize);
                    }
                }
                catch (Exception e)
                {
                    Logger.err("Failed to write to file. Issue: '" + e.Message + "'. FilePath: '" + filePath + "'. RowCount="+ MaxRowInx+". RowSize="+ RowSize + " bytes.");
                }
                try
                {
                    if (null != fwriter)
                    {
                        fwriter.Close();
                        fwriter.Dispose();
                    }
                }
                catch (Exception e)
                {
                    Logger.err("Failed to close file after writing sensor data. FilePath: " + filePath + ". Issue: " + e.Message + ".");
                }
                // Released on the thread that took it, after both the write and the close have
                // been tried.
                fmutex.ReleaseMutex();
            }

            /// <summary>
            /// Returns a copy with its own arrays, so later writes to this buffer do not change it.
            /// </summary>
            public DataBuffer CopyTo()
            {
                DataBuffer buf = new DataBuffer
                {
                    Buf = (byte[]) Buf.Clone(),
                    RowInx = (int[]) RowInx.Clone(),
                    _emptyRow = (byte[])_emptyRow.Clone(),
                    RowSize = RowSize,
                    MaxRowInx = MaxRowInx,
                    RowCount = RowCount
                };
                return buf;
            }

        }
        #endregion

        #region SensorDataBuffer
        /// <summary>
        /// Double buffer for one sensor. Readings go to the active DataBuffer and spill into the
        /// other when it is full; the full one is written by a background task while the other
        /// keeps taking readings.
        /// </summary>
        public class SensorDataBuffer
        {
            private DataBuffer _buffer0, _buffer1;
            private DataBuffer _activeBuf;
            /// <summary>
            /// Counts the readings sent to the other buffer since the active one filled; zero means
            /// no spill is pending.
            /// </summary>
            private int _activeBufFull = 0;
            /// <summary>
            /// Running count of rows started across both buffers, increased by each rise of
            /// MaxRowInx; Reset does not clear it.
            /// </summary>
            private int _rowCount;
            /// <summary>
            /// Latest background write, waited on before a buffer is used again.
            /// </summary>
            private Task _storing = Task.CompletedTask;
            /// <summary>
            /// Guards the sensor's file between writer tasks and readers.
            /// </summary>
            public readonly Mutex Fmutex = new Mutex();
            public SensorDataBuffer(string fpath, int colCount, int rowCount)
            {
                FilePath = fpath;
                _buffer0 = new DataBuffer(rowCount, colCount);
                _buffer1 = new DataBuffer(rowCount, colCount);
                _activeBuf = _buffer0;
            }

            public string FilePath { get; }

            public void Reset()
            {
                _activeBuf.Reset();
            }
            /// <summary>
            /// The spill branch runs whenever the add fails while the active buffer is full,
            /// whatever the cause. Example: a column that has filled all 853 rows gets a new value,
            /// so the value goes to row 0 of the other buffer.
            /// </summary>
            public bool AddSensorData(ISensorData<double> sensorData, long utcTimeStamp)
            {
                int baseInx = _activeBuf.MaxRowInx;
                var res = _activeBuf.AddSensorData(sensorData, utcTimeStamp);

                if (_activeBuf.IsFull() && !res)
                {
                    // Put the data to the other buffer if active buffer is full; it holds stored rows until its first value,
                    // and is emptied once they are in the file
                    DataBuffer otherBuf = _activeBuf == _buffer0 ? _buffer1 : _buffer0;
                    // Only the first spill waits for the pending write and resets the buffer, so
                    // later spills add to the rows already there.
                    if (0 == _activeBufFull++) { _storing.Wait(); otherBuf.Reset(); }
                    baseInx = otherBuf.MaxRowInx;
                    res = otherBuf.AddSensorData(sensorData, utcTimeStamp);
                    _rowCount += otherBuf.MaxRowInx - baseInx;
                    
                    // Schedule StoreToFileAsync when both buffers are full
                    if (_activeBuf.IsComplete() || 10 < _activeBufFull)
                    {
                        // The store runs when every column of the active buffer is full, or on the
                        // 11th spill so that a lagging column cannot hold back the write.
                        StoreToFileAsync();
                    }
                } 
                else
                {
                    // Example: if MaxRowInx moves from 4 to 5, one row is counted; a value that
                    // lands in a row already started adds nothing.
                    _rowCount += (_activeBuf.MaxRowInx - baseInx);
                }

                return res;
            }

            /// <summary>
            /// Swaps the active buffer and starts writing the old one. With no spill, it waits for
            /// the previous write and resets the new active buffer before use; after a spill, that
            /// buffer already holds the spilled rows. It does not wait for the new write.
            /// </summary>
            public void StoreToFileAsync()
            {
                DataBuffer toStore = _activeBuf;

                _activeBuf = _buffer0 == _activeBuf ? _buffer1 : _buffer0;
                if (0 == _activeBufFull) { _storing.Wait(); _activeBuf.Reset(); }
                _activeBufFull = 0;

                if (null != toStore) _storing = Task.Factory.StartNew(() => toStore.StoreToFile(FilePath, Fmutex));
            }

            /// <summary>
            /// Snapshot of the active buffer with RowCount set to the running row count, which a
            /// reader uses as the in-memory tail.
            /// </summary>
            public DataBuffer CopyTo()
            {
                if (null == _activeBuf) return null;
                var simpleCopy = _activeBuf.CopyTo();
                simpleCopy.RowCount = _rowCount;
                return simpleCopy;
            }

        }
        #endregion

        #region Sensor Data Reader
        /// <summary>
        /// Reads a sensor's rows in order: first the file, in windows the size of one buffer, then
        /// the rows of the snapshot taken at construction. StartReading must run before ReadRow.
        /// </summary>
        public class SensorDataReader
        {
            public readonly DataBuffer DataBuf;
            public readonly string FilePath;
            
            /// <summary>
            /// Window for file reads. Its MaxRowInx counts the whole rows read, unlike DataBuf,
            /// where MaxRowInx is the last row index.
            /// </summary>
            private readonly DataBuffer _rdBuffer;
            /// <summary>
            /// Byte offset for the next file read, or -1 once the file is used up or missing.
            /// </summary>
            private long _fpos;
            /// <summary>
            /// Next row to return: in the window while it has rows, then in DataBuf.
            /// </summary>
            private int _rdRowInx;
            private readonly Mutex _fmutex;

            public SensorDataReader(SensorDataBuffer buf)
            {
                FilePath = buf.FilePath;
                DataBuf = buf.CopyTo();
                _fmutex = buf.Fmutex;
                // A copy of the snapshot gives the window the same row size and byte length as the
                // buffer.
                _rdBuffer = DataBuf.CopyTo();
                _rdBuffer.Reset();
            }
            public bool StartReading()
            {
                _rdRowInx = 0;
                _fpos = 0;
                try
                {
                    if (!FillBufferFromFile()) throw new Exception("Error in FillBufferFromFile.");
                }
                catch (Exception e)
                {
                    Logger.err("Failed to open file for reading. FilePath: '" + FilePath + ". Issiue: " + e.Message + ".");
                    return false;
                }
                return true;
            }

            /// <summary>
            /// A missing file counts as success with nothing to read. Returns false if the mutex is
            /// not obtained within 3 seconds. A read exception is logged, the file is closed and
            /// the exception is thrown again.
            /// </summary>
            private bool FillBufferFromFile()
            {
                if (!System.IO.File.Exists(FilePath))
                {
                    // Make fpos negative to signal that all file is already read
                    _fpos = -1;
                    return true;
                }

                bool locked = _fmutex.WaitOne(3000);

                if (!locked)
                {
                    Logger.warn("Failed to read sensor data from file because it's locked. FilePath: " + FilePath + ".");
                    return false;
                }

                FileStream fstream = null;
                BinaryReader freader = null;
                bool fileRet;
                try
                {
                    fstream = File.Open(FilePath, FileMode.Open, FileAccess.Read);
                    fstream.Seek(_fpos, SeekOrigin.Begin);
                    freader = new BinaryReader(fstream);
                    fileRet = ReadFromFIle(freader, fstream);
                }
                catch (Exception e)
                {
                    Logger.err("Failed read sensor data from file. FilePath: " + FilePath + ". Issue: " + e.Message + ".");
                    CloseFile(FilePath, _fmutex, ref fstream, ref freader);
                    throw e;
                }

                CloseFile(FilePath, _fmutex, ref fstream, ref freader);
                return fileRet;
            }

            /// <summary>
            /// Closing the reader also closes its stream, so the stream reference is cleared to
            /// avoid a second close. The mutex is released even if closing fails.
            /// </summary>
            private void CloseFile(string fpath, Mutex fmutex, ref FileStream fstream, ref BinaryReader freader)
            {
                try
                {
                    if (null != freader)
                    {
                        freader.Close();
                        fstream = null;
                    }

                    if (null != fstream)
                    {
                        fstream.Close();
                    }
                }
                catch (Exception e)
                {
                    Logger.err("Failed to close file. FilePath: " + fpath + ". Issue: " + e.Message+".");
                }
                fmutex.ReleaseMutex();
            }

            /// <summary>
            /// Reads until the window is full or the stream ends. Example: with a 72-byte row and
            /// 7200 bytes read, MaxRowInx becomes 100; fewer bytes than one row leave it at -1 from
            /// the reset.
            /// </summary>
            private bool ReadFromFIle(BinaryReader freader, FileStream fstream)
            {
                _rdRowInx = 0;
                _rdBuffer.Reset();
                int read;
                int total = 0;
                try
                {
                    do
                    {
                        read = freader.Read(_rdBuffer.Buf, total, _rdBuffer.Buf.Length - total);
                        total += read;
                    } while (0 < read && total < _rdBuffer.Buf.Length);
                }
                catch (Exception e)
                {
                    Logger.err("Failed to read export data from file. FilePath: " + FilePath + ". Issue: " + e.Message);
                    return false;
                }
                // A zero-byte last read means end of file. A full window keeps the position so the
                // next fill continues from there; if nothing is left, that fill reads zero bytes
                // and marks the end.
                if (0 == read)
                {
                    // Eof
                    _fpos = -1;
                } 
                else
                {
                    _fpos = fstream.Position;
                }

                if (total >= _rdBuffer.RowSize)
                {
                    _rdBuffer.MaxRowInx = total / _rdBuffer.RowSize;
                }
                return true;
            }

            /// <summary>
            /// Done when the file is used up, the window is empty and every snapshot row has been
            /// returned.
            /// </summary>
            public bool IsComplete()
            {
                return (-1 == _fpos && 0 >= _rdBuffer.MaxRowInx && _rdRowInx > DataBuf.MaxRowInx);
            }

            /// <summary>
            /// Copies one row per call and returns false when no row is left or the arrays are too
            /// small. Example: with 3 columns, timeStamps needs 6 entries and values needs 3.
            /// </summary>
            public bool ReadRow(long[] timeStamps, double[] values)
            {
                if (null == DataBuf || null == timeStamps || null == values) return false;

                // Size of 'timeStamps' array should be twice as big as the 'values' array
                if (2 * DataBuf.RowInx.Length > timeStamps.Length || DataBuf.RowInx.Length > values.Length) return false;

                if (-1 != _fpos && _rdRowInx >= _rdBuffer.MaxRowInx)
                {
                    // The rows in memory follow the rest of the file
                    if (!FillBufferFromFile()) return false;
                }

                bool found = false;
                if (0 < _rdBuffer.MaxRowInx)
                {
                    if (_rdRowInx < _rdBuffer.MaxRowInx)
                    {
                        found = GetRow(timeStamps, values, _rdRowInx, _rdBuffer);
                    }
                    _rdRowInx += found ? 1 : 0;

                    // Reset read buffer if all filled data is read
                    if (_rdRowInx >= _rdBuffer.MaxRowInx)
                    {
                        // Emptying the used-up window and restarting at row 0 means that, once the
                        // file is used up, the next call reads DataBuf from its first row.
                        _rdBuffer.Reset();
                        _rdRowInx = 0;
                    }
                }
                else
                {
                    // With the window empty, rows come from the snapshot.
                    found = GetRow(timeStamps, values, _rdRowInx, DataBuf);
                    _rdRowInx += found? 1 : 0;
                }

                return found;
            }

            /// <summary>
            /// For each column, the UTC and sensor timestamps go to timeStamps[2 * col] and
            /// timeStamps[2 * col + 1], and the value goes to values[col]. Example: row 1, column 2
            /// with a 72-byte row starts at byte 120 and fills timeStamps[4], timeStamps[5] and
            /// values[2].
            /// </summary>
            private bool GetRow(long[] timeStamps, double[] values, int rinx, DataBuffer buf)
            {
                // The read buffer counts its rows, the data buffer holds the index of its last row.
                if (rinx >= buf.MaxRowInx + (buf == DataBuf ? 1 : 0)) return false;

                for (int col = 0; col < buf.RowInx.Length; col++)
                {
                    // The window's row size is used for both sources; they match because the
                    // window is a copy of DataBuf.
                    int pos = _rdBuffer.RowSize * rinx + col * DataBuffer.ColSize;

                    // Timestamp and utctimestamp
                    System.Buffer.BlockCopy(buf.Buf, pos, timeStamps, col * (DataBuffer.ColSize - 8), DataBuffer.ColSize - 8);

                    // the value
                    System.Buffer.BlockCopy(buf.Buf, pos + DataBuffer.ColSize - 8, values, col * 8, 8);
                }
                return true;
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// A folder that does not exist is logged and leaves the working folder null; a null or
        /// empty folder is accepted as it is.
        /// </summary>
        public SensorDataStorage(string folder)
        {
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Logger.err("SensorDataStorage cannot be started because working folder doens't exist. WoringFolder: '" + folder + "'.");
                return;
            }

            _workingFolder = folder;
        }
        /// <summary>
        /// Prefix for session folders; Restart appends the timestamp to it directly, with no
        /// separator.
        /// </summary>
        private readonly string _workingFolder;
        /// <summary>
        /// Gates AddSensorData: Restart sets it, and Stop and the start of Restart clear it.
        /// </summary>
        private bool _isStarted;
        #endregion

        #region Public methods
        /// <summary>
        /// The index is sensor Id minus one; returns null when it is out of range or the slot is
        /// unused.
        /// </summary>
        public SensorDataBuffer GetSensorDataBuffer(int sensorInx)
        {
            return _hubBoardBuf.GetSensorDataBuffer(sensorInx);

        }
        /// <summary>
        /// Each call makes a folder name ending in yyyyMMdd.HHmmss, so Initialize builds fresh
        /// buffers and files unless two calls fall in the same second with the same ports. Returns
        /// false only for null ports; errors creating the directory are thrown.
        /// </summary>
        public bool Restart(List<SensorHubPort> sensorHubPorts)
        {
            _isStarted = false;
            if (null == sensorHubPorts)
            {
                return false;
            }

            // Create new folder if needed
            var newWorkingFolder = _workingFolder  + DateTime.Now.ToString("yyyyMMdd.HHmmss");
            if (!Directory.Exists(newWorkingFolder))
            {
                Directory.CreateDirectory(newWorkingFolder);
            }

            _hubBoardBuf.Initialize(newWorkingFolder, sensorHubPorts);
            _isStarted = true;

            return true;
        }

        /// <summary>
        /// Starts background writes of the buffered rows and returns at once; readings that arrive
        /// after this are rejected.
        /// </summary>
        public void Stop()
        {
            _isStarted = false;
            StoreToFileAndResetAsync();
        }

        /// <summary>
        /// Returns false when the reading is null, storage is not started, or the hub buffer
        /// rejects the reading.
        /// </summary>
        public bool AddSensorData(ISensorData<double> sensorData, long utcTimeStamp)
        {
            if (null != sensorData && _isStarted &&_hubBoardBuf.AddSensorData(sensorData, utcTimeStamp)) return true;
            return false;
        }
        #endregion

        private void StoreToFileAndResetAsync()
        {
            _hubBoardBuf.StoreToFile();
        }
        /// <summary>
        /// Static map from sensor Id to data descriptor Id to column index. It is shared by all
        /// instances and nested buffers, and Initialize rebuilds it.
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> _sensorDataIndexes = new Dictionary<string, Dictionary<string, int>>();
    }
    #endregion
}
