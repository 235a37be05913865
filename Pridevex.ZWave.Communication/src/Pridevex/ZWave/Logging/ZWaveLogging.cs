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
        // One file, so one lock for the writes of every instance.
        private static Mutex mutexFileLog=new Mutex();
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
            // The live log file is always the relative "log.txt", resolved against the process
            // working directory, so two processes started in the same directory share one file.
            logFile = new System.IO.FileInfo(logFilePath);


            if (!FileCreated)
            {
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
                
                // FileCreated is static and never reset, so the startup archive happens at most
                // once per process.
                FileCreated = true;
            }
            // Every module writes its lines to the one log file.
            LogEvent += new LogEventHandler(LogFileWrite);
        }

        //Constructor
        public ZWaveLogging()
        {
            enable = true;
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
            // and the enable argument only takes effect on the call that creates it. The lock
            // makes two threads asking for a new module get the same instance.
            lock (logTable)
            {
                if (logTable.ContainsKey(module.ToLower(CultureInfo.CurrentCulture)))
                    return (ZWaveLogging)logTable[module.ToLower(CultureInfo.CurrentCulture)];
                else
                {
                    ZWaveLogging log = new ZWaveLogging(module, enable);
                    logTable.Add(module.ToLower(CultureInfo.CurrentCulture), log);
                    return log;
                }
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
        }//end static EnableModule

        public static void EnableDebug(bool enable)
        {
            // A module not created yet is created here, so the layer that asks for it later gets
            // it with this setting.
            ZWaveLogging log = GetInstance("FrameLayer", enable);
            log.Enable = enable;
            log = GetInstance("SessionLayer", enable);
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

            // An instance made with the public constructor starts enabled.
            if (!enable) return;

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
                    // A caller's own handler gets the line at once; the file write goes through
                    // the queue below.
                    if (!handler.Equals(new LogEventHandler(LogFileWrite)))
                    {
                        handler(elem.str);
                        continue;
                    }
                    // Only one file write runs at a time; later lines wait in writeQueue and are
                    // sent out one by one when each write finishes, so the file order matches the
                    // Write order.
                    lock (writeQueue)
                    {
                        if(writeCompleted)
                        {
                            writeCompleted=false;
                            ThreadPool.QueueUserWorkItem(new WaitCallback(LogFileWrite),elem.str);                      
                        }else
                        {
                            writeQueue.Enqueue(elem);
                        }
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
            // A file that cannot be renamed, opened or written costs this line only: the error is
            // printed, the lock released and the next queued line still written.
            try
            {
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
                            throw;
                        }

                    }
                }


                using (System.IO.FileStream fs = new System.IO.FileStream(logFilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write))
                {
                    System.IO.StreamWriter w = new System.IO.StreamWriter(fs);

                    w.WriteLine(logString);

                    w.Flush();
                    w.Close();
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
            finally
            {
                mutexFileLog.ReleaseMutex();
            }

            // The queue and writeCompleted are used under the queue's lock, as in Write.
            lock (writeQueue)
            {
                if(writeQueue.Count>0)
                {
                    writeElement elem=(writeElement)writeQueue.Dequeue();
                    ThreadPool.QueueUserWorkItem(new WaitCallback(LogFileWrite),elem.str);              

                }else
                {
                    writeCompleted=true;
                }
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
                // The instance leaves the static logTable, so GetInstance makes a new one;
                // mutexFileLog is shared by all instances and stays open.
                disposed = true;
                if (module != null)
                {
                    lock (logTable)
                    {
                        if (logTable[module.ToLower(CultureInfo.CurrentCulture)] == this)
                            logTable.Remove(module.ToLower(CultureInfo.CurrentCulture));
                    }
                }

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
}//end namespace Pridevex.ZWave.Logging
