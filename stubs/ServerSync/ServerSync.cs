// Stand-in for the ServerSync library's ConfigSync and CustomSyncedValueBase: only the members that
// src/ServerSync/ServerSync.cs uses. Nothing in src/ calls ServerSync.
using System;

namespace ServerSync
{
    public class ConfigSync
    {
        public string Name;

        public ConfigSync(string name)
        {
            Name = name;
        }

        public bool IsSourceOfTruth { get; set; } = true;
    }

    public abstract class CustomSyncedValueBase
    {
        public object LocalBaseValue;
        public readonly string Identifier;
        public readonly Type Type;
        public readonly int Priority;
        protected readonly ConfigSync configSync;

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
        {
            this.configSync = configSync;
            Identifier = identifier;
            Type = type;
            Priority = priority;
        }

        /// <summary>
        /// Setting the value in this stub only stores it, unlike ServerSync, whose setter also
        /// raises ValueChanged.
        /// </summary>
        public object BoxedValue { get; set; }

        protected bool localIsOwner => configSync.IsSourceOfTruth;
    }
}
