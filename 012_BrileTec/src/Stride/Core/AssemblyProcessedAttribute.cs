using System;

namespace Stride.Core
{
    /// <summary>
    /// Indicates that this assembly has already processed for Stride assets or serialization.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyProcessedAttribute : Attribute
    {
    }
}
