/*
 * Reads a string kept on an order under a key.
 */
using Resto.Front.Api.Data.Common;

namespace Plugin.Sdk.Interfaces
{
    public interface ISafeExternalDataService
    {
        string GetExternalData(Order order, string key);
    }
}
