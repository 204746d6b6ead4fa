/*
 * Keeps each value as JSON in its own file, named key-id.json, under one folder that is created if
 * missing; Get gives default when no file exists.
 */
using Plugin.Sdk.Interfaces;
using System;
using System.IO;
using System.Text.Json;

namespace Plugin.Sdk.Services
{
    /// <summary>A local store that outlives the plug-in: a JSON file for each key and id.</summary>
    public sealed class LocalCacheService : ILocalCacheService
    {
        private readonly string _folder;

        public LocalCacheService(string folder)
        {
            _folder = Directory.CreateDirectory(folder).FullName;
        }

        public T Get<T>(string key, Guid id)
        {
            var path = GetPath(key, id);
            // Uses the default serializer options, not SailPlayClient.Options, so stored names
            // stay PascalCase.
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;
        }

        public void Insert<T>(string key, T value, Guid id)
        {
            // Replaces any earlier value stored for the same key and id.
            File.WriteAllText(GetPath(key, id), JsonSerializer.Serialize(value));
        }

        private string GetPath(string key, Guid id)
        {
            return Path.Combine(_folder, $"{key}-{id}.json");
        }
    }
}
