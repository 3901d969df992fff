/*
 * Holds one object and hash pair per thread for the life of a using block; the constructor saves
 * the previous pair and Dispose restores it, so nested scopes unwind correctly.
 */
using System;

namespace SkadiNet;

internal readonly struct CreatureQuaternionWriteScope : IDisposable
{
    [ThreadStatic]
    private static object _zdo;
    [ThreadStatic]
    private static int _hash;
    private readonly object _previousZdo;
    private readonly int _previousHash;

    internal CreatureQuaternionWriteScope(object zdo, int hash)
    {
        _previousZdo = _zdo;
        _previousHash = _hash;
        _zdo = zdo;
        _hash = hash;
    }

    /// <summary>
    /// Matching is by reference, so a distinct but equal object does not count, and a null object
    /// never matches.
    /// </summary>
    internal static bool Contains(object zdo, int hash)
        => zdo != null && ReferenceEquals(_zdo, zdo) && _hash == hash;

    public void Dispose()
    {
        _zdo = _previousZdo;
        _hash = _previousHash;
    }
}
