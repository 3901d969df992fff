/*
 * Dictionary key for one culled value, made of object id, field hash and value kind, so a Vector3
 * and a Quaternion under the same hash stay separate.
 */
using System;

namespace SkadiNet;

internal readonly struct PayloadCullKey : IEquatable<PayloadCullKey>
{
    private readonly ZdoIdKey _zdoId;
    private readonly int _hash;
    private readonly PayloadCullValueKind _kind;

    internal PayloadCullKey(ZdoIdKey zdoId, int hash, PayloadCullValueKind kind)
    {
        _zdoId = zdoId;
        _hash = hash;
        _kind = kind;
    }

    public bool Equals(PayloadCullKey other)
    {
        return _zdoId.Equals(other._zdoId)
               && _hash == other._hash
               && _kind == other._kind;
    }

    public override bool Equals(object? obj)
    {
        return obj is PayloadCullKey key && Equals(key);
    }

    public override int GetHashCode()
    {
        // Mixes the three parts with multiplier 31; overflow wraps in C#'s default unchecked
        // context.
        return ((_zdoId.GetHashCode() * 31 + _hash) * 31) + (byte)_kind;
    }
}
