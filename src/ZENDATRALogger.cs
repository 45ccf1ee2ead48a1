using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow
{
    /// <summary>
    /// Writes the plugin's debug log to its log file in the plugin's folder
    /// </summary>
    public class ZENDATRALogger
    {
        private const string LOG_FILE_NAME = "SquarePaymentFlow.log";
        private static readonly SemaphoreSlim _fileLock = new SemaphoreSlim(1, 1);
        private readonly bool _enabled;

        public ZENDATRALogger(bool enabled)
        {
            _enabled = enabled;
        }

        /// <summary>
        /// Gets the path of the log file
        /// </summary>
        public string GetLogFilePath()
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            return fileProvider.Combine(fileProvider.MapPath(SquarePaymentDefaults.PluginFolder), LOG_FILE_NAME);
        }

        /// <summary>
        /// Adds a timestamped entry to the log file, when logging is enabled
        /// </summary>
        /// <param name="message">Message</param>
        public async Task LogMessageAsync(string message)
        {
            if (!_enabled)
                return;

            var path = GetLogFilePath();
            await _fileLock.WaitAsync();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                await File.AppendAllTextAsync(path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            finally
            {
                _fileLock.Release();
            }
        }

        /// <summary>
        /// Deletes the log file
        /// </summary>
        public void ClearLogFile()
        {
            File.Delete(GetLogFilePath());
        }

        /// <summary>
        /// Reads the log file
        /// </summary>
        /// <returns>The file's bytes, or null when there is no log file</returns>
        public async Task<byte[]> ReadAllBytesAsync()
        {
            var path = GetLogFilePath();
            return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
        }
    }
}
