/*
 * Wraps a System.IO.Ports serial port as an ICommunicationPort that splits the incoming byte
 * stream into two kinds of framed message. A high-priority reader thread scans for start bytes.
 * One start byte is followed by a fixed-size binary package and the other by a text line ending at
 * the port's newline, and each result goes on its own concurrent queue. Two consumer threads drain
 * those queues and raise BinaryDataReceived and AsciiDataReceived, so event handlers run on those
 * threads and not on the caller's. The reader, Write and Close share _lockObject, so a write waits
 * while a read holds the port, and all three threads loop only while IsOpen.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using SensorEvaluation.Common;

namespace SensorEvaluation.Communications
{
    /// <summary>
    /// The debugger shows the static Tag, so every instance displays as "Debug Data
    /// SerialPortExtended".
    /// </summary>
    [DebuggerDisplay("Debug Data {" + nameof(Tag) + "}")]
    public class SerialPortExtended : ICommunicationPort, IDisposable
    {
        private static readonly string Tag = typeof(SerialPortExtended).Name;
        
        private const byte ASCII_PACKAGE_START_BYTE = 36;
        private const byte BINARY_PACKAGE_START_BYTE = 37;
        /// <summary>
        /// The reader reads this many bytes after a binary start byte, so each queued array holds
        /// exactly 1032 bytes and the start byte is not part of it.
        /// </summary>
        private const int BINARY_PACKAGE_SIZE = 1032;
        /// <summary>
        /// Milliseconds a Write may block before the port throws a TimeoutException.
        /// </summary>
        private const int WRITE_TIMEOUT = 2000;

        /// <summary>
        /// Serializes access to _sp between the reader thread, Write and Close.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Guards only the background close started by Close, so two closes started back to back
        /// don't flush and close the port at the same time.
        /// </summary>
        private readonly object _innerLock = new object();
        private readonly SerialPort _sp;
        /// <summary>
        /// Not readonly because Close clears it after aborting the reader.
        /// </summary>
        private Thread _readerThread;
        private readonly Thread _asciiConsumerThread;
        private readonly Thread _binaryConsumerThread;
        private readonly ConcurrentQueue<byte[]> _binaryQueue = new ConcurrentQueue<byte[]>();
        private readonly ConcurrentQueue<string> _asciiQueue = new ConcurrentQueue<string>();

        /// <summary>
        /// Only builds the port and the threads; nothing is opened or started until Open.
        /// </summary>
        public SerialPortExtended(string portName, int baudRate)
        {
            this._sp = new SerialPort(portName, baudRate)
            {
                WriteTimeout = WRITE_TIMEOUT,
                ReadTimeout = 1
            };

            // an unplugged port or a read that times out ends the reader, not the program (Close's abort is no error)
            this._readerThread = new Thread(() =>
            {
                try { this.ReaderThread(); }
                catch (Exception ex) when (!(ex is ThreadAbortException)) { Logger.err("Error in serial port communication: " + ex.Message); }
            })
            {
                // Background, so a running reader doesn't keep the process alive; highest priority
                // schedules it ahead of the consumers.
                IsBackground = true,
                Priority = ThreadPriority.Highest
            };

            this._asciiConsumerThread = new Thread(this.AsciiConsumer)
            {
                IsBackground = true
            };

            this._binaryConsumerThread = new Thread(this.BinaryConsumer)
            {
                IsBackground = true
            };

            // ReadLine uses this encoding to turn a line's bytes into the queued string.
            this._sp.Encoding = Encoding.ASCII;
            // Buffer sizes are set here, before Open, because SerialPort rejects a ReadBufferSize
            // change on an open port; 30 * 1024 * 1000 is 30,720,000 bytes.
            this._sp.ReadBufferSize = 30 * 1024 * 1000;
            this._sp.WriteBufferSize = 64736;
            // This replaces the 1 ms set above, so each Read or ReadLine waits up to 10 s for data
            // before throwing a TimeoutException.
            this._sp.ReadTimeout = 10000;
        }

        /// <summary>
        /// Reads the input one byte at a time and turns each start byte into one queued message;
        /// every byte that is neither start byte is read and dropped.
        /// </summary>
        private void ReaderThread()
        {          
            while (IsOpen)
            {
                // Reads only while at least two bytes are waiting, so a lone start byte stays in
                // the buffer until something follows it; the outer loop rechecks every 5 ms.
                while (this._sp.BytesToRead > 1)
                {
                    int readByte;
                    // The lock is taken per byte, so a Write can slip in between single-byte
                    // reads.
                    lock (this._lockObject)
                    {
                        readByte = this._sp.ReadByte();
                    }

                    if (readByte == BINARY_PACKAGE_START_BYTE)
                    {
                        var package = new byte[BINARY_PACKAGE_SIZE];
                        var bytesRead = 0;
                        // Read may return fewer bytes than asked, so the partial reads are summed
                        // until the package is full, e.g. 1000 and then 32, with a 1 ms pause
                        // after each short read.
                        while (bytesRead < BINARY_PACKAGE_SIZE)
                        {
                            lock (this._lockObject)
                            {
                                bytesRead += this._sp.Read(package, bytesRead, BINARY_PACKAGE_SIZE - bytesRead);
                            }
                            if (bytesRead < BINARY_PACKAGE_SIZE)
                            {
                                Thread.Sleep(1);
                            }
                        }
                        this._binaryQueue.Enqueue(package);
                    }
                    else if (readByte == ASCII_PACKAGE_START_BYTE)
                    {
                        // The lock is held for the whole ReadLine, so a Write waits until the
                        // line's newline arrives or the read times out; a timeout is logged and
                        // nothing is queued for that line.
                        lock (this._lockObject)
                        {
                            try
                            {
                                var line = this._sp.ReadLine();
                                this._asciiQueue.Enqueue(line);
                            }
                            catch (Exception ex)
                            {
                                Logger.err("Error in serial port communication: " + ex.Message);
                            }                       
                        }
                    }
                }

                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Raises one line per pass, in arrival order, and sleeps 1 ms when the queue is empty;
        /// lines still queued when the port closes are never raised.
        /// </summary>
        private void AsciiConsumer()
        {
            while (IsOpen)
            {
                if (this._asciiQueue.Count != 0 && this._asciiQueue.TryDequeue(out var message))
                {
                    this.AsciiDataReceived?.Invoke(this, message);
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// Drains every queued package before sleeping 5 ms, so a burst of packages is raised back
        /// to back.
        /// </summary>
        private void BinaryConsumer()
        {
            while (IsOpen)
            {
                while (this._binaryQueue.Count > 0)
                {
                    if (this._binaryQueue.TryDequeue(out var data))
                    {
                        this.BinaryDataReceived?.Invoke(this, data);
                    }
                }

                Thread.Sleep(5);
            }
        }

        public event ReceivedEventHandler AsciiDataReceived;
        public event ReceivedEventHandler BinaryDataReceived;

        /// <summary>
        /// Synchronized locks the instance, so concurrent Open and Close calls run one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)] 
        public void Open()
        {
            // Does nothing when the port is already open. Every failure inside, including the two
            // exceptions thrown below, is caught and logged as a warning, so callers learn of a
            // failed open only through IsOpen.
            if (this._sp != null && !this._sp.IsOpen)
            {
                try
                {
                    this._sp.Handshake = Handshake.RequestToSend;
                    this._sp.Open();

                    if (this._sp.IsOpen)
                    {
                        // SerialPort exposes no native handle, so it is read by reflection from
                        // the base stream's private _handle field; SetCommMask below needs it.
                        var safeFileHandle = (SafeFileHandle)this._sp.BaseStream.GetType()
                            .GetField("_handle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                            .GetValue(this._sp.BaseStream);

                        if (safeFileHandle == null)
                        {
                            throw new InvalidOperationException("Cant't find Serial Port BaseStream, Thread not started");
                        }

                        // Applies the comm event mask through Kernel32 before any reading starts.
                        SetCommMask(safeFileHandle, 0x1F9);
                        // Discards whatever was buffered before this point, so the reader starts
                        // scanning on fresh input.
                        this.Flush();
                        // The threads are started here and not in the constructor because each
                        // loops only while IsOpen and would exit at once on a closed port.
                        this._readerThread.Start();
                        this._asciiConsumerThread.Start();
                        this._binaryConsumerThread.Start();
                    }
                    else
                    {
                        throw new InvalidOperationException("SerialPort is not open, Thread not started");
                    }
                }
                catch (Exception e)
                {
                    Logger.warn(e.Message);
                }
            }
        }

        /// <summary>
        /// Aborts the reader first while holding _lockObject, so the reader is between locked reads
        /// when the abort lands. It then closes the port on a separate thread, so the caller
        /// doesn't wait for Flush and SerialPort.Close.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Close()
        {
            lock (this._lockObject)
            {
                if (this._readerThread != null)
                {
                    try
                    {
                        this._readerThread.Abort();
                        // Clearing the field makes a second Close skip the abort.
                        this._readerThread = null;
                    }
                    catch (Exception ex)
                    {
                        Logger.err("Serial port extention Failure in aborting. Issue: '" + ex.Message +
                                           "'.");
                    }
                }
                // The consumers need no abort: once the background close shuts the port, IsOpen
                // turns false and their loops end.
                if (!IsOpen) return;

                // background task closing in order to shorten delay when exiting app
                var t = new Thread(() =>
                {
                    try
                    {
                        lock (this._innerLock)
                        {
                            // Rechecked under _innerLock, so a second pending close finds the port
                            // already closed and only disposes.
                            if (IsOpen)
                            {
                                this.Flush();
                                this._sp.Close();
                            }
                        }
                    }
                    catch (System.IO.IOException ioe)
                    {
                        Logger.info(ioe.Message);
                    }
                    catch (Exception ex)
                    {
                        Logger.err("Serial port extention closing is failed. Issue: '" + ex.Message + "'.");
                    }
                    finally
                    {
                        try
                        {
                            // Disposal runs even when Flush or SerialPort.Close threw.
                            this._sp?.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Logger.err("Serial port disposing is failed. Issue: '" + ex.Message + "'.");
                        }
                    }
                });
                t.Start();
            }
        }

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetCommMask(SafeFileHandle hFile, int dwEvtMask);

        /// <summary>
        /// Every thread loop in this class depends on this value, which is false once the port is
        /// closed.
        /// </summary>
        public bool IsOpen => this._sp != null && this._sp.IsOpen;

        /// <summary>
        /// Returns without sending when the port is closed. An InvalidOperationException is logged
        /// and rethrown, while a TimeoutException after WRITE_TIMEOUT ms passes up unlogged.
        /// </summary>
        public void Write(byte[] byteStream)
        {
            if (this._sp == null || !this._sp.IsOpen) return;
            lock (this._lockObject)
            {
                try
                {
                    this._sp.Write(byteStream, 0, byteStream.Length);
                }
                catch (InvalidOperationException ioe)
                {
                    Logger.err("Serial port extention: Write error. Issue: '" + ioe.Message + "'.");
                    throw ioe;
                }
            }
        }

        /// <summary>
        /// Flush runs first, so pending output is discarded rather than sent.
        /// </summary>
        public void Dispose()
        {
            this.Flush();
            this.Close();
        }

        /// <summary>
        /// Discards both unread input and unsent output, swallows any exception and does nothing on
        /// a closed port.
        /// </summary>
        public void Flush()
        {
            if (this._sp == null || !this._sp.IsOpen) return;
            try
            {
                this._sp.DiscardInBuffer();
                this._sp.DiscardOutBuffer();
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}
