using System;

namespace CoreData.Common.Aspects
{
    /// <summary>
    /// Marks a method whose timing is of interest; it has no effect at run time.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PerformanceAspectAttribute : Attribute
    {
        public bool ApplyToStateMachine { get; set; }
    }
}
