/*
 * Samples Steamworks real-time connection status for a ZSteamSocket and turns it into a validated
 * TransportObservation, normally no more than once per SampleIntervalSeconds per socket.
 * ResolveReaders builds compiled expression-tree readers once for each distinct socket type.
 * TryGet then reads the connection handle, decides whether a refresh is due, and calls TryRead to
 * choose between the client and game-server APIs. It passes the result through TryConvert and
 * caches it in a per-socket SocketSample. The readers and the weak table are touched only under
 * Gate; Forget drops one socket's cache and Reset drops all of them.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SkadiNet
{
    /// <summary>
    /// Reads raw Steamworks real-time status from one ZSteamSocket using a
    /// reference-keyed cache and compiled property readers.
    /// A false return means no usable sample is available and the caller
    /// should use its fallback; readers are not installed when the expected
    /// Steamworks types and members are missing.
    /// The cached sample is reset when the socket's connection handle
    /// changes, so a stale value cannot remain keyed to a new connection.
    /// </summary>
    internal static class TransportTelemetry
    {
        /// <summary>
        /// Minimum gap between read attempts for one socket. With a read at 10.0, calls at 10.2 and
        /// 10.9 are served from cache, and the next read happens at the first call at or after
        /// 11.0.
        /// </summary>
        internal const double SampleIntervalSeconds = 1.0;
        /// <summary>
        /// Maximum age of a cached value, measured from its TimestampSeconds. A value sampled at
        /// 10.0 is still returned at 13.0, even if every refresh in between failed, but is rejected
        /// as stale at 13.01.
        /// </summary>
        internal const double SampleLifetimeSeconds = 3.0;
        /// <summary>
        /// Serializes every access to Samples and to the reader fields below, so ResolveReaders
        /// never replaces readers while another call is running them.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by socket reference identity. An entry does not keep its socket alive and goes
        /// away once the socket is collected. The field is not readonly because Reset replaces the
        /// whole table.
        /// </summary>
        private static ConditionalWeakTable<object, SocketSample> Samples =
            new ConditionalWeakTable<object, SocketSample>();
        /// <summary>
        /// Runtime socket type the readers were built for. TryGet accepts only sockets of exactly
        /// this type, not subclasses.
        /// </summary>
        private static Type _socketType;
        /// <summary>
        /// Compiled reader for socket.m_con.m_HSteamNetConnection. Null means the transport is
        /// unsupported, and TryGet checks it first.
        /// </summary>
        private static Func<object, uint> _connection;
        /// <summary>
        /// Compiled GetConnectionRealTimeStatus calls through the client and game-server APIs.
        /// Either may be null when that API, or a type or field it needs, is missing.
        /// </summary>
        private static Func<object, RawStatus> _clientStatus;
        private static Func<object, RawStatus> _gameServerStatus;

        internal static bool TryGet(
            object socket,
            double nowSeconds,
            out TransportObservation observation)
        {
            // Same as the overload below, with the diagnostic reason discarded.
            return TryGet(socket, nowSeconds, out observation, out _);
        }

        internal static bool TryGet(
            object socket,
            double nowSeconds,
            out TransportObservation observation,
            out string reason)
        {
            observation = default;
            // Preset for the argument check just below; every later exit overwrites it.
            reason = socket == null ? "fallback-no-socket" : "fallback-invalid-clock";
            // A NaN, infinite or negative clock would break the interval and age arithmetic, so it
            // is rejected before any cache state changes.
            if (socket == null || double.IsNaN(nowSeconds) ||
                double.IsInfinity(nowSeconds) || nowSeconds < 0.0)
            {
                return false;
            }

            lock (Gate)
            {
                // Cheap when the type is unchanged; readers are rebuilt only when ReflectionCache
                // reports a different socket type.
                ResolveReaders();
                if (_connection == null || socket.GetType() != _socketType)
                {
                    reason = "fallback-unsupported-transport";
                    return false;
                }
                SocketSample sample = Samples.GetValue(socket, _ => new SocketSample());
                uint connection;
                // A throwing read or a zero handle also drops the cached record, so a later valid
                // handle starts from a fresh sample.
                try { connection = _connection(socket); }
                catch
                {
                    Samples.Remove(socket);
                    reason = "fallback-connection-access";
                    return false;
                }
                if (connection == 0)
                {
                    Samples.Remove(socket);
                    reason = "fallback-no-connection";
                    return false;
                }
                // Resets the record when the handle changed or the clock moved backwards, for
                // example with the last attempt at 50.0 and now 20.0. The old value is discarded,
                // and because Attempted is now false the read below runs immediately.
                if (sample.Connection != connection ||
                    (sample.Attempted && nowSeconds < sample.LastAttempt))
                {
                    sample.Connection = connection;
                    sample.Attempted = false;
                    sample.HasValue = false;
                    sample.UseGameServer = false;
                    sample.FailureReason = "fallback-telemetry-unavailable";
                }
                // A refresh happens only on the first call or once at least SampleIntervalSeconds
                // have passed since the last attempt, whether that attempt succeeded or not.
                if (!sample.Attempted ||
                    nowSeconds - sample.LastAttempt >= SampleIntervalSeconds)
                {
                    // The attempt time is recorded before reading, so a failed read is not retried
                    // until the interval passes.
                    sample.Attempted = true;
                    sample.LastAttempt = nowSeconds;
                    if (TryRead(socket, sample, out RawStatus raw))
                    {
                        // A successful read of a non-connected state clears the value outright. A
                        // failed read or a failed conversion instead keeps the previous value
                        // until it ages out.
                        if (!raw.Connected)
                        {
                            sample.HasValue = false;
                            sample.FailureReason = "fallback-disconnected";
                        }
                        else if (TryConvert(raw, nowSeconds, out TransportObservation converted))
                        {
                            // Tags the observation with the handle it came from.
                            converted.ConnectionId = connection;
                            sample.Value = converted;
                            sample.HasValue = true;
                            sample.FailureReason = null;
                        }
                        else
                        {
                            sample.FailureReason = "fallback-invalid-telemetry";
                        }
                    }
                    else
                    {
                        sample.FailureReason = "fallback-telemetry-unavailable";
                    }
                }
                // Age is measured from the value's own timestamp, not from LastAttempt, so
                // repeated failed refreshes cannot keep a value alive past SampleLifetimeSeconds.
                if (!sample.HasValue ||
                    nowSeconds - sample.Value.TimestampSeconds > SampleLifetimeSeconds)
                {
                    reason = sample.HasValue
                        ? "fallback-stale-telemetry" : sample.FailureReason;
                    return false;
                }
                observation = sample.Value;
                // A non-null FailureReason means the latest refresh failed but an earlier value is
                // still fresh enough. A timestamp equal to now means this call produced the value;
                // otherwise it came from cache.
                reason = sample.FailureReason != null
                    ? "cached-refresh-failed"
                    : sample.Value.TimestampSeconds == nowSeconds ? "sampled" : "cached";
                return true;
            }
        }

        internal static void Forget(object socket)
        {
            if (socket == null)
                return;
            // Early release of one entry; entries also disappear when their socket is collected.
            lock (Gate) { Samples.Remove(socket); }
        }

        internal static void Reset()
        {
            // Replacing the table drops every sample at once; the compiled readers are kept.
            lock (Gate) { Samples = new ConditionalWeakTable<object, SocketSample>(); }
        }

        /// <summary>
        /// Tries first the API that last worked. If that reader exists and runs, its Success is
        /// returned as is and the other API is not consulted. The other reader is used only when
        /// the preferred one is null or throws. When it succeeds, UseGameServer flips so it becomes
        /// the preferred reader on the next refresh.
        /// </summary>
        private static bool TryRead(object socket, SocketSample sample, out RawStatus status)
        {
            status = default;
            Func<object, RawStatus> first = sample.UseGameServer
                ? _gameServerStatus : _clientStatus;
            Func<object, RawStatus> second = sample.UseGameServer
                ? _clientStatus : _gameServerStatus;
            try
            {
                if (first != null)
                {
                    status = first(socket);
                    return status.Success;
                }
            }
            catch { }
            try
            {
                if (second == null)
                    return false;
                status = second(socket);
                if (status.Success)
                    sample.UseGameServer = !sample.UseGameServer;
                return status.Success;
            }
            catch { return false; }
        }

        /// <summary>
        /// Rejects a status with any field out of range: ping outside 0..60000, a negative or
        /// non-finite send rate, a quality that is neither -1 nor within 0..1, or a negative queue
        /// size.
        /// </summary>
        private static bool TryConvert(
            RawStatus raw,
            double now,
            out TransportObservation value)
        {
            value = default;
            if (!raw.Success || !raw.Connected || raw.Ping < 0 || raw.Ping > 60000 ||
                !FiniteNonnegative(raw.OutBytes) ||
                !ValidQuality(raw.LocalQuality) || !ValidQuality(raw.RemoteQuality) ||
                raw.PendingReliable < 0 || raw.PendingUnreliable < 0 || raw.Unacked < 0)
            {
                return false;
            }
            // A zero ping together with both qualities at 0 or -1 is rejected as a reading with no
            // measurement.
            if (raw.Ping == 0 && raw.LocalQuality <= 0.0f && raw.RemoteQuality <= 0.0f)
                return false;
            // RTT is raised to at least 1 ms, so a valid zero ping becomes 1. Pending bytes are
            // summed as long and then clamped: 2,000,000,000 reliable plus 500,000,000 unreliable
            // gives 2,147,483,647 instead of overflowing.
            value = new TransportObservation
            {
                TimestampSeconds = now,
                RttMs = Math.Max(1, raw.Ping),
                OutBytesPerSecond = raw.OutBytes,
                LocalQuality = raw.LocalQuality,
                RemoteQuality = raw.RemoteQuality,
                PendingBytes = (int)Math.Min(
                    int.MaxValue,
                    (long)raw.PendingReliable + raw.PendingUnreliable),
                UnackedBytes = raw.Unacked,
            };
            return true;
        }

        private static bool FiniteNonnegative(float value)
        { return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0.0f; }

        /// <summary>
        /// Accepts -1 exactly, or any value from 0 to 1; NaN fails both tests.
        /// </summary>
        private static bool ValidQuality(float value)
        { return value == -1.0f || (FiniteNonnegative(value) && value <= 1.0f); }

        private static void ResolveReaders()
        {
            Type socketType = ReflectionCache.ZSteamSocketType;
            // A null type keeps the current readers. The same type means the readers were already
            // built, or already failed, and nothing is redone.
            if (socketType == null || socketType == _socketType)
                return;
            // The type is recorded before building, so a failed build for this type is not
            // retried. Its readers stay null and TryGet reports an unsupported transport.
            _socketType = socketType;
            _connection = null;
            _clientStatus = null;
            _gameServerStatus = null;
            try
            {
                // The handle field must be an instance field, and its type is matched by full name
                // because it is known here only through reflection.
                FieldInfo connectionField = socketType.GetField("m_con",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (connectionField == null || connectionField.IsStatic ||
                    connectionField.FieldType.FullName != "Steamworks.HSteamNetConnection")
                {
                    return;
                }
                FieldInfo handleField = RequiredField(
                    connectionField.FieldType, "m_HSteamNetConnection", typeof(uint));
                ParameterExpression socket =
                    Expression.Parameter(typeof(object), "socket");
                // Compiles socket => ((SocketType)socket).m_con.m_HSteamNetConnection, so each
                // call reads the handle without reflection.
                _connection = Expression.Lambda<Func<object, uint>>(
                    Expression.Field(
                        Expression.Field(
                            Expression.Convert(socket, socketType), connectionField),
                        handleField),
                    socket).Compile();
                // The API types are looked up in the same assembly that defines the handle type.
                Assembly steamworks = connectionField.FieldType.Assembly;
                _clientStatus = CreateStatusReader(
                    socketType, connectionField,
                    steamworks.GetType("Steamworks.SteamNetworkingSockets"));
                _gameServerStatus = CreateStatusReader(
                    socketType, connectionField,
                    steamworks.GetType("Steamworks.SteamGameServerNetworkingSockets"));
                // A handle reader with no status reader cannot produce samples, so it is dropped
                // and the transport counts as unsupported.
                if (_clientStatus == null && _gameServerStatus == null)
                    _connection = null;
            }
            catch { _connection = null; }
        }

        /// <summary>
        /// For one API type, compiles a function that declares status, lanes and result locals and
        /// runs result = Api.GetConnectionRealTimeStatus(socket.m_con, ref status, 0, ref lanes).
        /// It then copies the result check, the state check and seven status fields into a
        /// RawStatus. Any missing type, method, enum name or field makes it return null rather than
        /// throw.
        /// </summary>
        private static Func<object, RawStatus> CreateStatusReader(
            Type socketType, FieldInfo connection, Type api)
        {
            try
            {
                if (api == null)
                    return null;
                Assembly steamworks = connection.FieldType.Assembly;
                Type status = steamworks.GetType("Steamworks.SteamNetConnectionRealTimeStatus_t");
                Type lanes = steamworks.GetType("Steamworks.SteamNetConnectionRealTimeLaneStatus_t");
                Type result = steamworks.GetType("Steamworks.EResult");
                Type state = steamworks.GetType("Steamworks.ESteamNetworkingConnectionState");
                if (status == null || lanes == null || result == null || state == null ||
                    !status.IsValueType || !lanes.IsValueType ||
                    !result.IsEnum || !state.IsEnum)
                {
                    return null;
                }
                // Matched by exact parameter list, including the by-ref status and lane structs; a
                // method returning anything other than EResult is rejected.
                MethodInfo method = api.GetMethod(
                    "GetConnectionRealTimeStatus",
                    BindingFlags.Static | BindingFlags.Public,
                    null,
                    new[] { connection.FieldType, status.MakeByRefType(), typeof(int), lanes.MakeByRefType() },
                    null);
                if (method == null || method.ReturnType != result || method.ContainsGenericParameters)
                    return null;

                ParameterExpression socket =
                    Expression.Parameter(typeof(object), "socket");
                ParameterExpression resultStatus = Expression.Variable(status, "status");
                ParameterExpression resultLanes = Expression.Variable(lanes, "lanes");
                // Success and Connected compare against enum constants parsed once here.
                // Enum.Parse throws on an unknown name, and the catch turns that into null.
                ParameterExpression resultCode = Expression.Variable(result, "result");
                MemberInitExpression raw = Expression.MemberInit(
                    Expression.New(typeof(RawStatus)),
                    BindRaw("Success", Expression.Equal(
                        resultCode, Expression.Constant(
                            Enum.Parse(result, "k_EResultOK"), result))),
                    BindRaw("Connected", Expression.Equal(
                        Expression.Field(
                            resultStatus,
                            RequiredField(status, "m_eState", state)),
                        Expression.Constant(
                            Enum.Parse(state, "k_ESteamNetworkingConnectionState_Connected"),
                            state))),
                    BindRaw("Ping", Expression.Field(
                        resultStatus, RequiredField(status, "m_nPing", typeof(int)))),
                    BindRaw("OutBytes", Expression.Field(
                        resultStatus, RequiredField(status, "m_flOutBytesPerSec", typeof(float)))),
                    BindRaw("LocalQuality", Expression.Field(
                        resultStatus, RequiredField(status, "m_flConnectionQualityLocal", typeof(float)))),
                    BindRaw("RemoteQuality", Expression.Field(
                        resultStatus, RequiredField(status, "m_flConnectionQualityRemote", typeof(float)))),
                    BindRaw("PendingReliable", Expression.Field(
                        resultStatus, RequiredField(status, "m_cbPendingReliable", typeof(int)))),
                    BindRaw("PendingUnreliable", Expression.Field(
                        resultStatus, RequiredField(status, "m_cbPendingUnreliable", typeof(int)))),
                    BindRaw("Unacked", Expression.Field(
                        resultStatus, RequiredField(status, "m_cbSentUnackedReliable", typeof(int)))));
                // Zero lanes are requested, so lanes only fills the by-ref slot. The block's value
                // is its last expression, the RawStatus initializer, which runs after the call has
                // filled status.
                Expression sequence = Expression.Block(
                    new[] { resultStatus, resultLanes, resultCode },
                    Expression.Assign(
                        resultCode,
                        Expression.Call(
                            method,
                            Expression.Field(
                                Expression.Convert(socket, socketType),
                                connection),
                            resultStatus,
                            Expression.Constant(0),
                            resultLanes)),
                    raw);
                return Expression.Lambda<Func<object, RawStatus>>(sequence, socket).Compile();
            }
            catch { return null; }
        }

        /// <summary>
        /// RawStatus fields are internal, which reflection treats as non-public; that is why the
        /// NonPublic flag is used.
        /// </summary>
        private static MemberAssignment BindRaw(string name, Expression expression)
        {
            return Expression.Bind(
                typeof(RawStatus).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic),
                expression);
        }

        /// <summary>
        /// Requires an instance field of exactly the given type. A mismatch throws
        /// MissingFieldException, so the caller's catch abandons the whole reader.
        /// </summary>
        private static FieldInfo RequiredField(Type type, string name, Type fieldType)
        {
            FieldInfo field = type.GetField(
                name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null || field.FieldType != fieldType || field.IsStatic)
                throw new MissingFieldException(type.FullName, name);
            return field;
        }

        /// <summary>
        /// Unvalidated copy of the native status fields, filled only by the compiled readers;
        /// TryConvert does the checking.
        /// </summary>
        private struct RawStatus
        {
            internal bool Success;
            internal bool Connected;
            internal int Ping;
            internal float OutBytes;
            internal float LocalQuality;
            internal float RemoteQuality;
            internal int PendingReliable;
            internal int PendingUnreliable;
            internal int Unacked;
        }
        /// <summary>
        /// Per-socket cache record, read and written only under Gate. FailureReason is null only
        /// after the latest refresh produced a valid value.
        /// </summary>
        private sealed class SocketSample
        {
            internal uint Connection;
            internal bool Attempted;
            internal double LastAttempt;
            internal bool HasValue;
            internal bool UseGameServer;
            internal TransportObservation Value;
            internal string FailureReason = "fallback-telemetry-unavailable";
        }
    }
}
