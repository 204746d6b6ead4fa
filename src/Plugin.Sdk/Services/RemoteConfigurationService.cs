using System;
using System.IO;
using System.Reactive.Linq;
using System.Text.Json;

namespace Plugin.Sdk.Services
{
    /// <summary>The plug-in's settings, read from its JSON file; Changed gives them read anew on each change of the file.</summary>
    public sealed class RemoteConfigurationService<T> : IDisposable
    {
        private readonly string _path;
        private readonly FileSystemWatcher _watcher;

        public RemoteConfigurationService(string path)
        {
            // The full path is fixed now, so later changes of the working directory don't move it.
            _path = Path.GetFullPath(path);
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path), Path.GetFileName(_path))
            {
                EnableRaisingEvents = true
            };
            // Cold: each subscriber attaches its own handler. One write may raise several Changed
            // events, and a failed read yields default, so subscribers can get null or repeats.
            Changed = Observable
                .FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(
                    handler => _watcher.Changed += handler,
                    handler => _watcher.Changed -= handler)
                .Select(_ => TryGet());
        }

        public IObservable<T> Changed { get; }

        /// <summary>
        /// Reads the file anew on every call; nothing is cached, and a partial or missing file
        /// throws.
        /// </summary>
        public T Get()
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(_path));
        }

        private T TryGet()
        {
            try
            {
                return Get();
            }
            catch (Exception)
            {
                // The file is read while it is written: the next change event reads it whole.
                return default;
            }
        }

        public void Dispose()
        {
            // After this, subscribers get no more values and no completion.
            _watcher.Dispose();
        }
    }
}
