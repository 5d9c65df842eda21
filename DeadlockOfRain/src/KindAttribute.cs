using System;

namespace DeadlockOfRain
{
    /// <summary>
    /// Every move names its kind in one word.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class KindAttribute : Attribute
    {
        public readonly string Kind;

        public KindAttribute(string kind)
        {
            Kind = kind;
        }
    }
}
