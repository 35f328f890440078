/*
 * Pairs a name string with a parameterless callback, both held in readonly fields.
 */
using System;
using System.Collections.Concurrent;

namespace Unity.Scripting.LifecycleManagement
{
    internal sealed class LifecycleMethodData
    {
        public readonly string FullName;
        public readonly Action Callback;
    }
}
