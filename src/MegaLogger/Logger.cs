namespace MegaLogger
{
	using System;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Security.Policy;

	/// <summary>
	/// File logger with two modes, Files (rotating by size) and Dates (one folder per day). Writes
	/// are serialized by WriteLogLock, and I/O failures are swallowed.
	/// </summary>
	public class Logger
    {
		#region Properties
		/// <summary>
		/// Logging type: Files or Dates.
		/// This value is automatically set at logging initialization.
		/// </summary>
		public LoggerType Type { get; set; }

		/// <summary>
		/// Root directory for logging:
		/// For Logger.Files: logs will be place in folder {MainPath}/{logfilename}
		/// For Logger.Dates: logs will be place in folders {MainPath}/{yyyy_MM_dd}/{HH_mm_ss}.log
		/// This value is automatically set at logging initialization.
		/// </summary>
		public string MainPath { get; set; } = "";
		/// <summary>
		/// Log file name.
		/// This value is automatically set at logging initialization.	
		/// </summary>
		public string FileLogName { get; set; } = "";
		/// <summary>
		/// The maximum length of the log file. After exceeding this value, 
		/// Logger.Files: a new log file will be created
		/// Logger.Dates: the log has a new name
		/// </summary>
		/// <remarks>Default size 20MB</remarks>
		public long MaxFileLength { get; set; } = 20 * 1000 * 1000;
		/// <summary>
		/// For Logger.Dates type only.
		/// Specifies the number of days after which the old logs should be deleted.
		/// </summary>
		/// <remarks>Default = 7 days</remarks>
		public int AutoDeleteLogsDays { get; set; } = 7;
		/// <summary>
		/// For Logger.Files type only.
		/// Specifies maximum log files
		/// </summary>
		public int MaxNumberFiles { get; set; } = 3;
		/// <summary>
		/// Turns on/off logging
		/// </summary>
		public bool IsWriteLog { get; set; } = true;
		#endregion

		#region Variables
		/// <summary>
		/// Full file name for logging.
		/// This value is automatically set at logging initialization and update.
		/// </summary>
		private string FileLog = "";

		private bool IsInitialized = false;

		private object WriteLogLock = new object();

		/// <summary>
		/// Short date of the day the current Dates file belongs to. It starts empty, so the first
		/// write always picks a new file.
		/// </summary>
		private string CurrentDate = "";
		#endregion

		/// <summary>
		/// New logger: method of file logging
		/// </summary>
		/// <param name="MainPath">Default: main process file folder</param>
		/// <param name="FileLogName">Default: main process file name</param>
		/// <param name="MaxFileLength">Specifies the maximum file size in Bytes after which the log should be closed</param>
		/// <param name="MaxNumberFiles">Specifies maximum log files</param>
		public static Logger InitializeFiles(string MainPath = "", string FileLogName = "", long MaxFileLength = 20 * 1000 * 1000, int MaxNumberFiles = 3)
        {
			// Factories are the intended entry point. A Logger built with new stays uninitialized,
			// and its Write throws.
			Logger logger = new Logger() { 
				Type = LoggerType.Files,
				MainPath = MainPath, 
				FileLogName = FileLogName, 
				MaxFileLength = MaxFileLength, 
				MaxNumberFiles = MaxNumberFiles
			};
			logger.Initialize();
			return logger;
		}

		/// <summary>
		/// New logger: method of logging by dates
		/// </summary>
		/// <param name="MainPath">Default: main process file folder</param>
		/// <param name="FileLogName">Default: main process file name</param>
		/// <param name="MaxFileLength">Specifies the maximum file size in Bytes after which the log should be closed</param>
		/// <param name="AutoDeleteLogsDays">Specifies the number of days after which the old logs should be deleted</param>
		public static Logger InitializeDates(string MainPath = "", string FileLogName = "", long MaxFileLength = 20 * 1000 * 1000, int AutoDeleteLogsDays = 7)
		{
			Logger logger = new Logger()
			{
				Type = LoggerType.Dates,
				MainPath = MainPath,
				FileLogName = FileLogName,
				MaxFileLength = MaxFileLength,
				AutoDeleteLogsDays = AutoDeleteLogsDays
			};
			logger.Initialize();
			return logger;
		}

		#region Initialize & Check
		/// <summary>
		/// IsInitialized is set in finally, so the logger counts as initialized even if creating
		/// the directory failed. Later writes then fail silently.
		/// </summary>
		private void Initialize()
		{
			// already initialized
			if (IsInitialized) { return; }
			// initializer
			try
			{
				// logger
				if (String.IsNullOrEmpty(MainPath))
				{
					// process file name
					string exeProcessFileName = Process.GetCurrentProcess().MainModule.FileName;
					// folder of process file
					MainPath = Path.GetDirectoryName(exeProcessFileName);
				}
				// An empty FileLogName defaults to the executable's name without its extension.
				if (String.IsNullOrEmpty(FileLogName))
				{
					// process file name
					FileLogName = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName);
				}
				// create logger directory
				if (!Directory.Exists(MainPath))
				{
					Directory.CreateDirectory(MainPath);
				}
            }
            finally
            {
				// Initialization is complete
				IsInitialized = true;
            }
			

		}

		/// <summary>
		/// Arranges automatic deletion of old logs
		/// </summary>
		public void AutoDeleteLogs()
		{
			// check that the logger is initialized
			if (!IsInitialized) { throw new Exception("To initialize, use the InitializeFiles and InitializeDates methods"); }
			// check the type of the logger
			if (Type!= LoggerType.Dates) { return; }

			// Has no effect in Files mode.
			AutoDeleteLogs_Dates(MainPath);
		}

		#endregion
		#region Log Write
		/// <summary>
		/// write logs to file with a dash (Win) Arrangement, for easy viewing 
		/// by means of the standard local file system.
		/// They will be stored in the root directory of the logger. nested with the yyyy_MM_dd
		/// </summary>
		/// <param name="ex"></param>
		/// <remarks>You can turn off / on using the IsWriteLog property. Thus, the recording can be disabled, and enabled at any time.</remarks>
		public void Information(Exception ex)
        {
			Write(ex);
		}
		/// <summary>
		/// write messages to file with division, to facilitate 
		/// viewing through the standard local file system.
		/// They will be stored in the root directory of the logger. nested with the yyyy_MM_dd
		/// </summary>
		/// <param name="text"></param>
		/// <remarks>You can turn off / on using the IsWriteLog property. Thus, the recording can be disabled, and enabled at any time.</remarks>
		public void Information(string text)
		{
			Write(text);
		}
		/// <summary>
		/// write errors to the file, with distraction, to facilitate 
		/// viewing through the standard local file system.
		/// They will be stored in the root directory of the logger. nested with the yyyy_MM_dd
		/// </summary>
		/// <param name="ex"></param>
		/// <remarks>You can turn off / on using the IsWriteLog property. Thus, the recording can be disabled, and enabled at any time.</remarks>
		public void Error(Exception ex)
		{
			Write(ex);
		}
		/// <summary>
		/// write messages to file with division, to facilitate 
		/// viewing through the standard local file system.
		/// They will be stored in the root directory of the logger. nested with the yyyy_MM_dd
		/// </summary>
		/// <param name="text"></param>
		/// <remarks>You can turn off / on using the IsWriteLog property. Thus, the recording can be disabled, and enabled at any time.</remarks>
		public void Error(string text)
		{
			Write(text);
		}
		/// <summary>
		/// write logs to a file, with a layout (Win), to facilitate
		/// viewing through the standard local file system. 
		/// They will be stored in the root directory of the logger. nested with the yyyy_MM_dd
		/// </summary>
		/// <param name="ex"></param>
		/// <remarks>You can turn off / on using the IsWriteLog property. Thus, the recording can be disabled, and enabled at any time.</remarks>
		public void Log(Exception ex)
		{
			Write(ex);
		}
		/// <summary>
		/// write messages to file with division, to facilitate 
		/// viewing through the standard local file system.
		/// They will be stored in the root directory of the logger. nested with the yyyy_MM_dd
		/// </summary>
		/// <param name="text"></param>
		/// <remarks>You can turn off / on using the IsWriteLog property. Thus, the recording can be disabled, and enabled at any time.</remarks>
		public void Log(string text)
		{
			Write(text);
		}
		/// <summary>
		/// write logs with a dash to a file to facilitate 
		/// viewing through the standard local file system.
		/// They will be stored in the root directory of the logger. nested with the yyyy_MM_dd
		/// </summary>
		/// <param name="ex"></param>
		/// <remarks>You can turn off / on using the IsWriteLog property. Thus, the recording can be disabled, and enabled at any time.</remarks>
		public void WriteProcessLog(Exception ex)
		{
			Write(ex);
		}
		/// <summary>
		/// write messages to file with division, to facilitate 
		/// viewing through the standard local file system.
		/// They will be stored in the root directory of the logger. nested with the yyyy_MM_dd
		/// </summary>
		/// <param name="text"></param>
		/// <remarks>You can turn off / on using the IsWriteLog property. Thus, the recording can be disabled, and enabled at any time.</remarks>
		public void WriteProcessLog(string text)
		{
			Write(text);
		}
		/// <summary>
		/// write with leveling to a file for easy viewing via 
		/// the standard local file system. 
		/// They will be stored in the root directory of the logger. nested with the yyyy_MM_dd
		/// </summary>
		/// <param name="ex"></param>
		/// <remarks>You can turn off / on using the IsWriteLog property. Thus, the recording can be disabled, and enabled at any time.</remarks>
		public void WriteLog(Exception ex)
		{
			Write(ex);
		}
		/// <summary>
		/// write messages to file with division, to facilitate 
		/// viewing through the standard local file system.
		/// They will be stored in the root directory of the logger. nested with the yyyy_MM_dd
		/// </summary>
		/// <param name="text"></param>
		/// <remarks>You can turn off / on using the IsWriteLog property. Thus, the recording can be disabled, and enabled at any time.</remarks>
		public void WriteLog(string text)
		{
			Write(text);
		}

		/// <summary>
		/// write exception to file, where date and full file sizes check
		/// If the write was successful, the logger will not receive an error
		/// </summary>
		/// <param name="ex"></param>
		public void Write(Exception ex)
		{
			// Builds "outer => inner => ... => stack trace". Only the outermost exception's stack
			// trace is included.
			string ExceptionErrorMessage = ex.Message;
			for(Exception ex_internal = ex.InnerException;ex_internal!=null;ex_internal = ex_internal.InnerException)
            {
				ExceptionErrorMessage += " => " + ex_internal.Message;
            }
			if (ex.StackTrace != null)
			{
				ExceptionErrorMessage += " => " + ex.StackTrace;
			}
			Write(ExceptionErrorMessage);
		}

		/// <summary>
		/// write them to file, where date and full file sizes check
		/// If the write was successful, the logger will not receive an error
		/// </summary>
		/// <param name="text"></param>
		public void Write(string text)
		{
			// check that the logger is initialized
			if (!IsInitialized) { throw new Exception("To initialize, use the InitializeFiles and InitializeDates methods"); }
			// check the logging status
			if (!IsWriteLog) { return; }

			// Using the lock to prevent multiple threads from writing to the log at the same time.
			lock (WriteLogLock)
			{
				// logger type: logging to a single file with limited size
				if (Type == LoggerType.Files)
				{
					// The uninitialized check above runs before the IsWriteLog check, so an
					// uninitialized logger throws even with logging off. A Type other than Files
					// or Dates writes nothing.
					WriteFiles(text);
					return;
				}
				if (Type == LoggerType.Dates)
				{
					WriteDates(text);
					return;
				}
			}
				

				
		}
		#endregion
		#region Files
		private void WriteFiles(string text)
		{
			// check log type
			try
			{
				CheckLog_Files();
			}
			catch { }
			// write text to file
			try
			{
				// Each line is prefixed with DateTime.Now in the current culture's format and
				// written as UTF-8.
				System.IO.File.AppendAllText(FileLog, DateTime.Now.ToString() + " " + text + Environment.NewLine,System.Text.Encoding.UTF8);
			}
			catch {  /* there is no log in the log. :) */ }
		}

		/// <summary>
		/// It checks if the log is full, and then closes it and creates a new one
		/// </summary>
		private void CheckLog_Files()
        {
			try
			{
				// create a file in initialization
				// file can not be null
				if (string.IsNullOrEmpty(FileLog))
                {
					// The path is resolved on first use as MainPath/FileLogName.log.
					FileLog = Path.Combine(MainPath, FileLogName + ".log");
				}
				// check the log size
				System.IO.FileInfo fileInfo = new System.IO.FileInfo(FileLog);
				// case 1: The file is full. You need to create a new log
				if (fileInfo.Length > MaxFileLength)
				{
					// Rotation happens only once the file is strictly larger than MaxFileLength,
					// so a file can overrun the limit by up to one line.
					MoveFile_Files(FileLog);
				}
			}
			catch
			{
				// there is no log in the log. :) 
				// if the file can not be created, something is wrong.
			}
        }

		/// <summary>
		/// Switches the current log to a new file
		/// </summary>
		/// <param name="fileLog">current log</param>
		private void MoveFile_Files(string fileLog,int index = 1)
        {
			// Shifts older logs up before moving. With MaxNumberFiles 3, name_1 moves to name_2,
			// an existing name_2 is deleted first, and name.log becomes name_1, leaving at most 3
			// files.
			try
			{
				// create the name of the log to which to save the old log
				string MoveLogName = Path.Combine(MainPath, FileLogName + $"_{index}.log");

				// if the file already exists, we increase the index
				//    and check that the index has already reached the MaxNumberFiles value
				//    if it was reached, then we delete the file and save with it
				//    otherwise, we check the index again
				if (File.Exists(MoveLogName))
				{
					// The highest kept suffix is MaxNumberFiles - 1; a file already in that slot
					// is deleted rather than shifted.
					if (index > MaxNumberFiles - 2)
                    {
						File.Delete(MoveLogName);
                    }
					else
                    {
						MoveFile_Files(MoveLogName, index + 1);
                    }
				}
				
				// We save the old log
				File.Move(fileLog, MoveLogName);
			}
			catch
			{
				// there is no log in the log. :) 
			}
		}
        #endregion
        #region Dates
        private void WriteDates(string text)
		{
			try
			{
				CheckLog_Dates();
			}
			catch { }
			try
			{
				System.IO.File.AppendAllText(FileLog, DateTime.Now.ToString() + " " + text + Environment.NewLine, System.Text.Encoding.UTF8);
			}
			catch {  /* there is no log in the log. :) */ }
		}

		private void CheckLog_Dates()
		{
			try
			{
				// check the day of change
				// if the day has changed, then it's time to start a new log.
				if (this.CurrentDate != DateTime.Now.ToShortDateString())
				{
					// Runs on the first write and whenever the culture-formatted short date
					// changes, such as after midnight.
					Initialize_Dates();
					return;
				}

				// check the size of the file
				// check the log size
				System.IO.FileInfo fileInfo = new System.IO.FileInfo(FileLog);
				// case 1: The file is full. A new log should be created
				if (fileInfo.Length >= MaxFileLength)
				{
					// Uses >= here, whereas Files mode uses >.
					Initialize_Dates();
				}
			}
			catch
			{
				// there is no log in the log. :) 
			}
		}

		/// <summary>
		/// Picks MainPath/yyyy_MM_dd/HH_mm_ss.log. If that name is taken, it tries HH_mm_ss_1.log,
		/// _2 and so on. The time is re-read on each try, so the seconds part can advance.
		/// </summary>
		internal void Initialize_Dates()
		{
            try
            {
				// sequence number of log
				int logindex = 1;
				// create a date folder
				string logDirectory = Path.Combine(MainPath, DateTime.Now.ToString("yyyy_MM_dd"));
				try
				{
					System.IO.Directory.CreateDirectory(logDirectory);
				}
				catch { }
				// set new log name with a startup time
				FileLog = Path.Combine(logDirectory, DateTime.Now.ToString("HH_mm_ss") + ".log");
				// As long as we work only with seconds, the new file should not be created in this second.
				while (System.IO.File.Exists(FileLog))
				{
					FileLog = Path.Combine(logDirectory, DateTime.Now.ToString("HH_mm_ss") + "_" + logindex.ToString() + ".log");
					logindex++;
				}
				// update the log active day
				this.CurrentDate = DateTime.Now.ToShortDateString();
				
			}
            finally
            {
				// Runs in finally, so old-folder cleanup follows every rollover even if choosing
				// the file name failed.
				AutoDeleteLogs();
			}
			
		}

		/// <summary>
		/// Arranges automatic deletion of old logs.
		/// For folders in the form of dates that are older than the specified number of days for storing logs, the folder and all logs that are in it are deleted.
		/// </summary>
		/// <param name="pathLog"></param>
		private void AutoDeleteLogs_Dates(string pathLog)
        {
			try
			{
				// A value of 0 disables deletion.
				if (AutoDeleteLogsDays==0) { return; }
				DateTime dateTimeNow = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
				var Dirs = Directory.GetDirectories(pathLog);
				foreach (var logDir in Dirs)
				{
					System.IO.DirectoryInfo dirInfo = new DirectoryInfo(logDir);
					// Age is taken from the folder's creation day, not from its name, with both
					// dates truncated to midnight. With 7 days, a folder created 7 calendar days
					// ago is removed. Only folders whose names parse as yyyy_MM_dd are ever
					// deleted.
					DateTime Dt = new DateTime(dirInfo.CreationTime.Year, dirInfo.CreationTime.Month, dirInfo.CreationTime.Day);
					double TotalDays = (dateTimeNow - Dt).TotalDays;
					if (TotalDays >= AutoDeleteLogsDays && DateTime.TryParseExact(dirInfo.Name, "yyyy_MM_dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
					{
						dirInfo.Delete(true);
					}
				}
			}
			catch { }
		}
        #endregion
    }
}
