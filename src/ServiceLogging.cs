/*
 * Writes service log lines to the console and to a log file in the common application data folder;
 * the file is recreated each time a handler is constructed. ServiceLogHandler owns the file, pads
 * each line into fixed columns and serializes file writes with a lock. Each ServiceLogger carries
 * one service's name and forwards Info, Warning and Error messages to the shared handler. The
 * handler writes a separator and date when it starts and again when it is disposed.
 */
using System;
using System.Linq;
using System.Threading;

namespace torneTec.PlatformManagement.Service
{
    public sealed class ServiceLogHandler : IDisposable
    {
        private System.IO.StreamWriter fileStream = null;
        /// <summary>
        /// A fixed culture keeps timestamps identical regardless of machine settings.
        /// </summary>
        private System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
        /// <summary>
        /// Only the write lock is used. It keeps lines from concurrent loggers from interleaving in
        /// the file.
        /// </summary>
        ReaderWriterLockSlim readWriteLock = new ReaderWriterLockSlim();
        

        public ServiceLogHandler()
        {
            string appDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            string fileName = System.IO.Path.Combine(appDataFolder, @"torneTec\PlatformManagement", "torneTec.PmServices.log");
            
            try
            {
                // CreateText overwrites an earlier log. If it fails, fileStream stays null and
                // output goes to the console only.
                this.fileStream = System.IO.File.CreateText(fileName);
            }
            catch
            {
            }

            LogMessage(GetDateTime());
            LogMessage("===================");
        }

        public ServiceLogger CreateLogger(Type serviceType)
        {
            return new ServiceLogger(this, serviceType);
        }

        public void Log(string serviceName, string severity, string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                try
                {
                    // The name is padded to 30, the severity to 8 and the time to 9 characters, so
                    // message text always starts at column 47.
                    string logMessage = string.Format("{0, -30}{1, -8}{2, -9}", serviceName, severity, GetTimeStamp());

                    if (message.Contains("\n"))
                    {
                        // Empty pieces are dropped, so "a\n\nb" yields two lines. Each
                        // continuation is prefixed by 47 spaces to line up under the first
                        // message. Any formatting error is swallowed, so logging never throws to
                        // its caller.
                        string[] messages = message.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                        if (messages.Length > 0)
                        {
                            LogMessage(string.Format("{0, -47}{1}", logMessage, messages[0]));

                            if (messages.Length > 1)
                            {
                                for (int index = 1; index < messages.Length; index++)
                                {
                                    LogMessage(string.Format("{0, 47}{1}", "", messages[index]));
                                }
                            }
                        }
                    }
                    else
                    {
                        LogMessage(string.Format("{0}{1}", logMessage, message));
                    }
                }
                catch
                {
                }
            }
        }

        private void LogMessage(string message)
        {
            // The console write happens outside the lock.
            System.Console.WriteLine(message);
            
            if (null != this.fileStream)
            {
                readWriteLock.EnterWriteLock();

                try
                {
                    this.fileStream.WriteLine(message);
                    // Flushing each line keeps the file current even if the process ends without
                    // Dispose.
                    this.fileStream.Flush();
                }
                finally
                {
                    readWriteLock.ExitWriteLock();
                }
            }
        }

        private string GetTimeStamp()
        {
            return DateTime.Now.ToString(@"HH:mm:ss", this.culture);
        }

        private string GetDateTime()
        {
            return DateTime.Now.ToString(@"yyyy/MM/dd HH:mm:ss", this.culture);
        }

        /// <summary>
        /// Implemented explicitly, so it is reachable only through IDisposable. Errors from Close
        /// and Dispose are swallowed.
        /// </summary>
        void IDisposable.Dispose()
        {            
            LogMessage("===================");
            LogMessage(GetDateTime());

            if (null != this.fileStream)
            {
                try
                {
                    try
                    {
                        this.fileStream.Close();                        
                    }
                    catch
                    {

                    }

                    this.fileStream.Dispose();
                }
                catch
                {
                }
            }
        }
    }

    public sealed class ServiceLogger : IServiceLogger
    {
        private ServiceLogHandler logHandler;
        private string serviceName = string.Empty;

        /// <summary>
        /// A null serviceType leaves the name empty.
        /// </summary>
        public ServiceLogger(ServiceLogHandler handler, Type serviceType)
        {
            this.logHandler = handler;
            if (null != serviceType)
            {
                this.serviceName = serviceType.Name;
            }
        }

        /// <summary>
        /// A null handler or an empty message logs nothing.
        /// </summary>
        private void Log(string severity, string message)
        {
            if ((null != this.logHandler) && !string.IsNullOrEmpty(message))
            {
                this.logHandler.Log(this.serviceName, severity, message);
            }
        }

        public void LogInfo(string message)
        {
            this.Log("Info", message);
        }

        public void LogWarning(string message)
        {
            this.Log("Warning", message);
        }

        public void LogError(string message)
        {
            this.Log("Error", message);
        }
    }
}
