using System;

namespace Plugin.Sdk.Attributes
{
    /// <summary>Marks a class that the plug-in creates as it starts.</summary>
    public sealed class PrecreationAttribute : Attribute
    {
    }
}
