/*
 * Stores and reads values by a key name paired with a Guid.
 */
using System;

namespace Plugin.Sdk.Interfaces
{
    public interface ILocalCacheService
    {
        T Get<T>(string key, Guid id);

        void Insert<T>(string key, T value, Guid id);
    }
}
