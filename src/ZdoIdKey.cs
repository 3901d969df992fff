/*
 * Value key pairing a long user id and a uint id, compared field by field.
 */
using System;

namespace SkadiNet
{
    internal readonly struct ZdoIdKey : IEquatable<ZdoIdKey>
    {
        internal readonly long UserId;
        internal readonly uint Id;
        internal ZdoIdKey(long userId, uint id) { UserId = userId; Id = id; }
        public bool Equals(ZdoIdKey other) => UserId == other.UserId && Id == other.Id;
        public override bool Equals(object obj) => obj is ZdoIdKey key && Equals(key);
        /// <summary>
        /// Combines both field hashes using the multipliers 17 and 31.
        /// </summary>
        public override int GetHashCode() => (17 * 31 + UserId.GetHashCode()) * 31 + Id.GetHashCode();
    }
}
