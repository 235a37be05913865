using System;
using System.Text;
using System.Security.Cryptography;
using System.Security.Principal;
using System.IO;
using System.Collections;
using System.Globalization;
using System.Threading;

namespace Pridevex.ZWave.Logging
{
    //*******************************************************
    //Summary
    //********************************************************
    /// <summary>
    /// The class ZWaveLogging used with others classes of
    /// ZWave and the Serialapi to save log information.
    /// </summary>
    public class ZWaveLogging :IDisposable
    {
        private static Hashtable logTable = new Hashtable(10);
        private string module;
        private bool enable;
        private string _logFilePath = "log.txt";

        private System.IO.FileInfo logFile ;
        private bool disposed = false;

        private LogEventHandler logHandlers;
        private Mutex mutexLog=new Mutex();
        private Mutex mutexFileLog=new Mutex();
        private long _logMaxSize = 1000000;

        private bool writeCompleted=true;

        private Queue writeQueue=new Queue();

        private struct writeElement
        {
            public string str;
            public LogEventHandler handler;
        }

        private string logFilePath
        {
            get
            {
                return _logFilePath;
            }
        }

        private string current_path
        {
            get
            {
                return "";
            }

        }

        //constructor
        private ZWaveLogging(string module, bool enable)
        {
            this.module = module;
            this.enable = enable;


            if (!FileCreated)
            {
                // The live log file is always the relative "log.txt", resolved against the process
                // working directory, so two processes started in the same directory share one
                // file.
                logFile = new System.IO.FileInfo(logFilePath);

                if (logFile.Exists)
                {
                    DateTime time = DateTime.Now;
                    // Day and month come first and the year is left out, so a file archived on the
                    // same day and second in a later year gets the same name and CopyTo throws.
                    string archiveFileName = string.Format(CultureInfo.InvariantCulture, "{0:00}-{1:00}-{2:00}_{3:00}_{4:00}.txt", time.Day, time.Month, time.Hour, time.Minute, time.Second);
                    // current_path is empty, so the archive lands in the working directory.
                    logFile.CopyTo(System.IO.Path.Combine(current_path, archiveFileName));
                    logFile.Delete();
                }
                // Only the first instance created through GetInstance, or one made with the public
                // constructor, gets LogFileWrite attached; later modules hold no handler, so Write
                // on them formats nothing and does nothing.
                LogEvent += new LogEventHandler(LogFileWrite);
                
                // FileCreated is static and never reset, so the startup archive happens at most
                // once per process.
                FileCreated = true;
            }
        }

        //Constructor
        public ZWaveLogging()
        {
            logFile = new System.IO.FileInfo(logFilePath);
            LogEvent += new LogEventHandler(LogFileWrite);
        }

        //Stop or start eneble=false or enable=true
        public bool Enable
        {
            get { return enable; }//end get
            set { enable = value; }//end set

        }//end property Enable

        //*****************************************************
        //Summary
        //******************************************************

        //Get poiter to class ZWaveLogging
        //module is used as a source name
        //Enable is used to start or stop log
        //module is used as a key to Hashtable that save
        //poiters to ZWaveLogging
        //
        //*****************************************************
        //Arguments
        //*****************************************************

        //module - source name/module name

        //*****************************************************
        //Return value
        //*****************************************************
        //ZWaveLogging - poiter to ZWaveLogging

        //******************************************************


        public static ZWaveLogging GetInstance(string module)
        {
            return GetInstance(module, true);
        }//end static GetInstance

        public static ZWaveLogging GetInstance(string module, bool enable)
        {
            if (module == null)
            {
                throw new ArgumentNullException("module");
            }

            // Keys are lower-cased, so "SessionLayer" and "sessionlayer" map to the same instance,
            // and the enable argument only takes effect on the call that creates it.
            if (logTable.ContainsKey(module.ToLower(CultureInfo.CurrentCulture)))
                return (ZWaveLogging)logTable[module.ToLower(CultureInfo.CurrentCulture)];
            else
            {
                ZWaveLogging log = new ZWaveLogging(module, enable);
                // logTable is a plain Hashtable with no lock, so two threads asking for a new
                // module at the same moment can both miss and the second Add throws on the
                // duplicate key.
                logTable.Add(module.ToLower(CultureInfo.CurrentCulture), log);
                return log;
            }



        }

        //*****************************************************
        //Arguments
        //*****************************************************

        //enable-true or false
        //module-name of module/source

        //*****************************************************
        //Return value
        //*****************************************************
        //none
        //******************************************************

        public static void EnableModule(string module, bool enable)
        {
            if (module == null)
            {
                throw new ArgumentNullException("module");
            }

            if (logTable.ContainsKey(module.ToLower(CultureInfo.CurrentCulture)))
            {
                ZWaveLogging log = (ZWaveLogging)logTable[module.ToLower(CultureInfo.CurrentCulture)];
                log.Enable = enable;
            }
        }//end static EnableModel

        public static void EnableDebug(bool enable)
        {
            // This looks up "framelayer" and "sessionlayer" without a ContainsKey check; if either
            // module has not been created yet, the cast gives null and setting Enable throws
            // NullReferenceException.
            ZWaveLogging log = (ZWaveLogging)logTable["framelayer"];
            log.Enable = enable;
            log = (ZWaveLogging)logTable["sessionlayer"];
            log.Enable = enable;
        }


        //*****************************************************
        //Summary
        //******************************************************
        //This method is use save string to stream or file.

        //*****************************************************
        //Arguments
        //*****************************************************

        //text - string

        //*****************************************************
        //Return value
        //*****************************************************
        //none
        //******************************************************


        public void Write(string text)
        {

            // An instance made with the public constructor has a null module and logs even when
            // enable is false.
            if (module != null)
            {
                if (!enable) return;
            }

            mutexLog.WaitOne();

            if (logHandlers != null)
            {
                StringBuilder builder = new StringBuilder(32);

                DateTime time = DateTime.Now;
                // This gives a prefix like "20240105-" followed by the culture's long time and
                // milliseconds, for example "20240105-14:03:07.042 text".
                builder.Append(string.Format(CultureInfo.InvariantCulture, "{0:0000}{1:00}{2:00}-", time.Year, time.Month, time.Day));
                builder.Append(time.ToLongTimeString());
                builder.Append(".");
                builder.Append(string.Format(CultureInfo.InvariantCulture, "{0:000} ", time.Millisecond));
                builder.Append(text);

                writeElement elem;
                elem.str = builder.ToString();
                elem.handler=null;

                Delegate []list=logHandlers.GetInvocationList();

                for(int i=0;i<list.Length;++i)
                {
                    LogEventHandler handler=(LogEventHandler)list[i];
                    elem.handler=handler;
                    // Only one file write runs at a time; later lines wait in writeQueue and are
                    // sent out one by one when each write finishes, so the file order matches the
                    // Write order.
                    if(writeCompleted)
                    {
                        writeCompleted=false;
                        // Each handler in the list takes the same line, but the work item always
                        // calls LogFileWrite with the text, never elem.handler.
                        ThreadPool.QueueUserWorkItem(new WaitCallback(LogFileWrite),elem.str);                      
                    }else
                    {
                        writeQueue.Enqueue(elem);
                    }
                }
                
            }

            mutexLog.ReleaseMutex();

        }//end Write


        public event LogEventHandler LogEvent
        {
            // Lock-free add: the combine is retried until no other thread has swapped logHandlers
            // between the read and the CompareExchange.
            add
            {
                LogEventHandler current=logHandlers;
                LogEventHandler previous;
                do
                {
                    previous = current;
                    LogEventHandler combined = (LogEventHandler) Delegate.Combine (previous, value);
                    current = Interlocked.CompareExchange (ref this.logHandlers, combined, previous);
                }
                while (!Object.ReferenceEquals (current, previous));
            }
            remove
            {
                LogEventHandler current=logHandlers;
                LogEventHandler previous;
                do
                {
                    previous = current;
                    LogEventHandler reduced = (LogEventHandler) Delegate.Remove (previous, value);
                    current = Interlocked.CompareExchange (ref this.logHandlers, reduced, previous);
                }
                while (!Object.ReferenceEquals (current, previous));
            }
        }//end event s

      

        //write string logString to file p
        private void LogFileWrite(Object logStr)
        {
  
            string logString=(string)logStr;

            mutexFileLog.WaitOne();

            logFile.Refresh();

            if (logFile.Exists)
            {
                // With the default 1000000 bytes, once log.txt reaches that size it is renamed to
                // log_.txt, replacing any earlier log_.txt, so at most one old generation is kept.
                if (logFile.Length >= LogMaxSize)
                {
                    string newFile;
                    try
                    {
                        int index = logFilePath.LastIndexOf('.');
                        // The else branch only runs for a path with no dot, or one whose dot is
                        // the first character; it appends a timestamp down to the minute.
                        if (index>0)
                        {
                            int lenDif = logFilePath.Length - index;
                            newFile = logFilePath.Substring(0, index) + "_" + logFilePath.Substring(index, lenDif);
                        }
                        else
                        {
                            DateTime time = DateTime.Now;
                            string fileTime = string.Format(CultureInfo.InvariantCulture, "{0}{1:00}{2:00}-{3:00}{4:00}", time.Year, time.Month, time.Day, time.Hour, time.Minute);
                            newFile = logFilePath + "_" + fileTime;
                        }
                        if (System.IO.File.Exists(newFile))
                        {
                            System.IO.File.Delete(newFile);
                        }
                        System.IO.File.Move(logFilePath, newFile);

                    }
                    catch
                    {
                        System.IO.File.Delete(logFilePath);
                        // If the rename fails, the current log is deleted and the exception goes
                        // to the thread-pool callback, where an unhandled exception ends the
                        // process and mutexFileLog is not released.
                        throw;
                    }

                }
            }


            System.IO.FileStream fs = new System.IO.FileStream(logFilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write);

            System.IO.StreamWriter w = new System.IO.StreamWriter(fs);

            w.WriteLine(logString);

            w.Flush();
            w.Close();
            mutexFileLog.ReleaseMutex();

            // Here the queue and writeCompleted are used outside mutexLog, while Write reads and
            // changes them under that mutex.
            if(writeQueue.Count>0)
            {
                writeElement elem=(writeElement)writeQueue.Dequeue();
                ThreadPool.QueueUserWorkItem(new WaitCallback(LogFileWrite),elem.str);              

            }else
            {
                writeCompleted=true;
            }

        }



        public long LogMaxSize
        {
            get { return _logMaxSize; }
            set { _logMaxSize = value; }

        }//end LogMaxSize

        public void Backup(string path)
        {

            if (!System.IO.Directory.Exists(path))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(path);

                }
                catch
                {
                    System.Console.WriteLine("Failed to create backup directory");
                    throw;
                }
            }


            // The copy fails if a backup of the same name already exists in path, because
            // File.Copy is called without overwrite.
            System.IO.File.Copy(logFilePath, System.IO.Path.Combine(path, logFilePath));
        }

        private static bool FileCreated = false;

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }


        #endregion

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // Only mutexLog is closed; mutexFileLog is not, and the instance stays in the
                // static logTable after Dispose.
                disposed = true;

                if (disposing)
                {
                    // Free other state (managed objects).
                    mutexLog.Close();
                    GC.SuppressFinalize(this);
                }


            }
        }

        public delegate void LogEventHandler(string logString);
    }//end class ZWaveLogging
}//end namespace ZWave
