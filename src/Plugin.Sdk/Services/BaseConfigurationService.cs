/*
 * Reads a settings object of type T from a JSON file and watches that file. Get reads the file on
 * every call. Changed emits a fresh read after each burst of writes, with null when the read
 * fails.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using Newtonsoft.Json;

namespace Plugin.Sdk.Services
{
    /// <summary>
    /// Настройки из JSON-файла, перечитываемые при его изменении
    /// </summary>
    public class BaseConfigurationService<T> : IDisposable where T : class
    {
        private readonly string _path;
        private readonly FileSystemWatcher _watcher;

        public BaseConfigurationService(string path)
        {
            _path = path;
            // The filter is the exact file name, so other files in the folder raise no events.
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
            {
                EnableRaisingEvents = true
            };
            // Throttle waits for 500 ms of quiet. Two change events 100 ms apart give one read,
            // 500 ms after the second. Each subscriber attaches its own handler to the watcher.
            Changed = Observable
                .FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(
                    h => _watcher.Changed += h, h => _watcher.Changed -= h)
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Select(_ => TryGet());
        }

        /// <summary>
        /// Настройки после каждого изменения файла; null, если файл не прочитан
        /// </summary>
        public IObservable<T> Changed { get; }

        /// <summary>
        /// Читает настройки из файла
        /// </summary>
        public T Get()
        {
            // There is no caching. A missing file or invalid JSON throws here.
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(_path));
        }

        private T TryGet()
        {
            try
            {
                return Get();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
            // Disposing the watcher stops further Changed values.
            _watcher.Dispose();
        }
    }
}
