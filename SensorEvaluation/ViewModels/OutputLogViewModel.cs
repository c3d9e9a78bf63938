/*
 * Mirrors queued Logger entries into a rich text box and a rolling log file in the app home
 * folder. A 400 ms timer drains Logger.loggedEntries on a pool thread and hands each batch to
 * LogToView on the UI dispatcher. LogToView appends colored runs to the current paragraph and
 * writes each message plus CRLF to the file stream. The same tick rotates the file once it passes
 * 3 MiB, and otherwise flushes after the tick counter passes 20. A mutex serializes the timer, the
 * UI writer and the closing handler around the stream and its byte counters, and nothing is
 * drained until an OutputLogInitEvent supplies the box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Timers;
using SensorEvaluation.Common;

namespace SensorEvaluation.ViewModels
{
    internal class OutputLogViewModel : ViewModelBase, EventAggregator.ISubscriber<SensorEvaluation.EventAggregator.OutputLogInitEvent>, EventAggregator.ISubscriber<EventAggregator.AppClosingEvent>
    {
        /// <summary>
        /// Err entries get the red brush and every other type the black one; LogToView compares
        /// these brushes' colors to decide whether a new Run is needed.
        /// </summary>
        private readonly SolidColorBrush _black = new SolidColorBrush(Color.FromRgb(0x0, 0x0, 0x0));
        private readonly SolidColorBrush _red = new SolidColorBrush(Color.FromRgb(0xff, 0x0, 0x0));

        private RichTextBox _outputBox;
        private Paragraph _actualParagraph;
        private Run _actualRun;

        /// <summary>
        /// 3 MiB, that is 3,145,728 bytes; rotation happens once the size at open plus the bytes
        /// written since then exceeds this.
        /// </summary>
        private const long FileSizeLimitBytes = 1024 * 1024 * 3;
        /// <summary>
        /// Backups are named LogFileName + "." + timestamp + LogFileBackupExt, so the constructor's
        /// pattern "sensor.evaluation.log*.txt" matches them but not the live file.
        /// </summary>
        private const string LogFileName = "sensor.evaluation.log";
        private const string LogFileBackupExt = ".txt";

        private FileStream _fileStream = null;
        /// <summary>
        /// Guards _fileStream, the two byte counters and _existedLogFiles, which the UI thread, the
        /// timer thread and the closing handler all touch.
        /// </summary>
        private readonly System.Threading.Mutex _logMutex = new System.Threading.Mutex();

        private string _openedFileName;
        private long _fileSizeOpen = 0;
        private long _fileWrittenBytes = 0;
        private int _flushCallCount = 0;
        /// <summary>
        /// Backup paths known to this instance; index 0 is deleted at the next rotation and new
        /// backups are appended at the end.
        /// </summary>
        private List<string> _existedLogFiles = new List<string>();
        /// <summary>
        /// Elapsed fires on a thread pool thread, not the UI thread, hence the dispatcher hop and
        /// the mutex.
        /// </summary>
        private System.Timers.Timer _timerFlushFile = new System.Timers.Timer(400);

        public OutputLogViewModel()
        {
            // Subscribe for events
            SensorEvaluation.EventAggregator.EventAggregator.Instance.SubscribeEvent(this);
            try
            {
                // Creating the folder first keeps EnumerateFiles and the FileStream from failing
                // on a first run.
                if (false == Directory.Exists(SharedResources.AppHomeFolder)) { Directory.CreateDirectory(SharedResources.AppHomeFolder); }
                _existedLogFiles.AddRange(Directory.EnumerateFiles(SharedResources.AppHomeFolder, $"{LogFileName}*{LogFileBackupExt}"));
                // The stream is opened before the timer starts, so the first tick finds it; if
                // anything here throws, the timer is never started and no entries are drained.
                OpenLogFile();

                _timerFlushFile.Elapsed += (tsender, tevent) => OnTimerFlushOutput();
                _timerFlushFile.Start();
            }
            catch (Exception e)
            {
                Logger.err($"Failed to open log file. Error: '{e.Message}'.");
            }
        }

        private void OpenLogFile()
        {
            string fName = SharedResources.AppHomeFolder + @"\" + LogFileName;
            // Append starts at the end of an existing file, ReadWrite sharing lets other processes
            // read it while open, and the 128 KiB buffer means data reaches disk only on Flush or
            // when the buffer fills.
            _fileStream = new FileStream(fName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 1024 * 128);
            // The existing length counts toward the limit, e.g. a file reopened at 2 MiB rotates
            // after about 1 MiB more.
            _fileSizeOpen = new FileInfo(fName).Length;
            _fileWrittenBytes = 0;
            _openedFileName = fName;
            Logger.info($"Opened log file: '{fName}'.");
        }

        /// <summary>
        /// Typed delegate for Dispatcher.BeginInvoke, which takes a Delegate plus its arguments.
        /// </summary>
        private delegate void LogToViewDelegate(Logger.Entry[] entries);

        /// <summary>
        /// Runs on the UI thread; consecutive entries of the same color share one Run, so info,
        /// info, err produces a black run holding two lines followed by a red run.
        /// </summary>
        private void LogToView(Logger.Entry[] entries)
        {
            if (entries == null)
            {
                return;
            }

            _logMutex.WaitOne(); // the timer thread rotates and flushes the same stream and byte count
            try
            {
                // Stops at the first null slot, because the timer's array keeps trailing nulls
                // when a dequeue fails partway through.
                for (int eIdx = 0; eIdx < entries.Length && entries[eIdx] != null; ++eIdx)
                {
                    SolidColorBrush reqColor = (entries[eIdx].msgType == Logger.Type.Err) ? _red : _black;
                    SolidColorBrush actColor = (_actualRun != null) ? (_actualRun.Foreground as SolidColorBrush) : _black;
                    if (_actualRun == null || actColor?.Color != reqColor?.Color)
                    {
                        _actualRun = new Run { Foreground = reqColor };
                        // _actualParagraph is set only by OutputLogInitEvent; the timer dispatches
                        // batches only once it is non-null.
                        _actualParagraph.Inlines.Add(_actualRun);
                    }

                    if (_actualRun != null)
                    {
                        _actualRun.Text += entries[eIdx].msg + "\n";
                    }

                    if (_outputBox != null)
                    {
                        // The scroll is queued once per entry, so it runs after the current
                        // batch's text changes.
                        Application.Current.Dispatcher.BeginInvoke(new SharedResources.VoidVoid(_outputBox.ScrollToEnd));
                    }

                    if (_fileStream != null)
                    {
                        // The logged message doesn't have \r\n at the end - the rich text box will wrap automatically.
                        byte[] output = Encoding.Default.GetBytes($"{entries[eIdx].msg}\r\n");
                        if (output.Length > 0)
                        {
                            _fileStream.Write(output, 0, output.Length);
                            // The encoded byte length is what counts toward the rotation limit.
                            _fileWrittenBytes += output.Length;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception abandons the rest of the batch, and those entries are already
                // dequeued.
                Logger.debg(e.Message);
            }
            finally
            {
                _logMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// This could be called from Timer in an arbitrary thread. To be safe - use mutex
        /// </summary>
        private void OnTimerFlushOutput()
        {
            // Cheap checks before taking the mutex; a tick with an empty queue does not count
            // toward the flush counter.
            if (_fileStream == null || _actualParagraph==null || 
                Logger.loggedEntries.Count==0 || Application.Current==null)
            {
                return;
            }

            // Waits at most 100 ms, so a busy writer makes the tick skip; queued entries stay for
            // the next tick.
            if (_logMutex.WaitOne(100) == false)
            {
                return;
            }

            try
            {
                _flushCallCount++;

                // The count is taken once, and entries added later wait for the next tick.
                int arraySize = Logger.loggedEntries.Count;
                var entries = new Logger.Entry[arraySize];
                for (int iEntry = 0; arraySize > iEntry; ++iEntry)
                {
                    if (Logger.loggedEntries.TryDequeue(out entries[iEntry]) == false)
                    {
                        break;
                    }
                }
                // The cast to object passes the array as the single argument instead of as the
                // params argument list; the write runs later on the UI thread, so the size check
                // below sees only earlier batches.
                Application.Current.Dispatcher.BeginInvoke(new LogToViewDelegate(LogToView), (object)entries);

                // Time to finalize the existing file and create a new one
                if (FileSizeLimitBytes < (_fileSizeOpen + _fileWrittenBytes))
                {
                    // Only one backup, the first in the list, is deleted per rotation.
                    if (0 < _existedLogFiles.Count)
                    {
                        var fNameObsolte = _existedLogFiles[0];
                        _existedLogFiles.RemoveAt(0);
                        DeleteLogFile(fNameObsolte);
                    }

                    // The name is kept because CloseLogFile clears _openedFileName; the stream is
                    // closed before the rename and reopened afterwards under the original name.
                    var fOrigName = _openedFileName;
                    CloseLogFile();
                    BackupFile(fOrigName);
                    OpenLogFile();
                }
                else if (20 < _flushCallCount)
                {
                    _flushCallCount = 0;
                    // Pushes the 128 KiB buffer to disk even when no rotation is due.
                    _fileStream.Flush();
                }
            }
            catch(Exception e)
            {
                Logger.err($"{e.Message}");
            }

            // Placed after the catch, so the mutex is also released when an exception was logged.
            _logMutex.ReleaseMutex();
        }

        public void OnEventHandler(SensorEvaluation.EventAggregator.OutputLogInitEvent e)
        {
            // Ignores anything that is not a RichTextBox, and ignores the same box sent again so
            // its document is not cleared.
            if (!(e.OutputLogObj is RichTextBox outputBox) || outputBox.Equals(_outputBox))
            {
                return;
            }

            // A zero margin keeps successive log lines from getting paragraph spacing; the new
            // document replaces whatever the box showed.
            Paragraph p = new Paragraph { Margin = new Thickness(0, 0, 0, 0)};
            outputBox.Document = new FlowDocument(p);
            _outputBox = outputBox;
            _actualParagraph = p;
        }

        private void CloseLogFile()
        {
            if (_fileStream == null) { return; }

            // Fields are cleared before Flush and Close, so even if closing throws, later ticks
            // see no stream and LogToView stops writing.
            FileStream toFinalize = _fileStream;
            string toFinalizeName = _openedFileName;
            try
            {
                _openedFileName = null;
                _fileSizeOpen = 0;
                _fileWrittenBytes = 0;
                _fileStream = null;

                toFinalize.Flush();
                toFinalize.Close();
            }
            catch(Exception e)
            {
                Logger.warn($"Failed to finalize log file. Path: '{toFinalizeName}'. Issue: '{e.Message}'.");
            }
        }

        private void DeleteLogFile(string fpath)
        {
            try
            {
                File.Delete(fpath);
            }
            catch (Exception e)
            {
                Logger.warn($"Failed to delete obsolte log file. Path: '{fpath}'. Issue: '{e.Message}'.");
            }
        }

        private void BackupFile(string fpath)
        {
            // We don't delete old files - this information could be useful for debugging purposes.
            string bckName = fpath + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + LogFileBackupExt;
            try
            {
                File.Move(fpath, bckName);
                // Only successful backups are tracked for later deletion.
                _existedLogFiles.Add(bckName);
            }
            catch (Exception e)
            {
                Logger.warn($"Failed to backup file. FilePath: '{fpath}', BackupPath: '{bckName}'. Issue: '{e.Message}'.");
            }
        }

        public void OnEventHandler(EventAggregator.AppClosingEvent e)
        {
            _logMutex.WaitOne(); // a timer tick may be rotating or flushing the file
            // The timer keeps running, but its ticks return early once _fileStream is null.
            CloseLogFile();
            _logMutex.ReleaseMutex();
        }
    }
}
