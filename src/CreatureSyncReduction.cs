/*
 * Sits between creature movement code and its networked object (ZDO), and can skip writes of
 * position, transform velocity, body velocity and ground tilt when the change is small, leaving
 * the stored value untouched. Initialize resolves game types and members by reflection and
 * compiles them into delegates. Until that succeeds, or after any later check fails, every Write
 * and Cache method just performs the plain write. Each Write call runs TryContext to find the
 * character's CreatureSyncState and measure its motion, asks that state whether to suppress the
 * channel, and only then writes. The Cache methods consult the same state, so a cached copy is
 * left alone while the state reports a pending value for that channel.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Object = UnityEngine.Object;

namespace SkadiNet
{
    internal static class CreatureSyncReduction
    {
        private static Type _characterType;
        /// <summary>
        /// Reads a transform sync component's m_character field; every transform-side caller is
        /// mapped to its character through this.
        /// </summary>
        private static Func<object,object> _character;
        private static Func<object,bool> _parentSync;
        private static Func<object,bool> _isPlayer,_isAttached,_isTeleporting,_isOwner;
        private static Func<object,Vector3> _velocity,_moveDir,_position;
        /// <summary>
        /// Builds a ZdoIdKey from the user and id parts of the object's m_uid; compiled in
        /// Initialize.
        /// </summary>
        private static Func<object,ZdoIdKey> _id;
        private static Func<object,long> _owner;
        private static Func<object,ushort> _ownerRevision;
        private static Func<object,int,Vector3,Vector3> _getVector;
        private static Func<object,int,Quaternion,Quaternion> _getQuaternion;
        private static Action<object,Vector3> _setPosition,_cachePosition,_cacheTransformVelocity,_cacheBodyVelocity;
        private static Action<object,int,Vector3> _setVector;
        private static Action<object,int,Quaternion> _setQuaternion;
        private static Action<object,Quaternion> _cacheTilt;
        /// <summary>
        /// A single shared factory handed to GetValue, so a CreatureSyncState is built only the
        /// first time a character is seen.
        /// </summary>
        private static readonly ConditionalWeakTable<object,CreatureSyncState>.CreateValueCallback NewState=_=>new CreatureSyncState();
        /// <summary>
        /// Keyed by the character object; ConditionalWeakTable does not keep keys alive, so entries
        /// go away with their characters. Reset and Fail replace the table rather than clearing it.
        /// </summary>
        private static ConditionalWeakTable<object,CreatureSyncState> _states=new ConditionalWeakTable<object,CreatureSyncState>();
        /// <summary>
        /// _ready gates every interception; _loggedFailure limits the failure warning to one per
        /// Reset.
        /// </summary>
        private static bool _ready,_loggedFailure;
        /// <summary>
        /// Resolved members kept visible to other code in the assembly; all are assigned before
        /// _ready turns true.
        /// </summary>
        internal static MethodInfo OwnerSyncMethod,SyncVelocityMethod,GroundTiltMethod,SetPositionMethod,SetVectorMethod,SetQuaternionMethod;
        internal static FieldInfo VelocityHashField,BodyVelocityHashField,TiltHashField,PositionCacheField,TransformVelocityCacheField,BodyVelocityCacheField,TiltCacheField;
        internal static bool Ready{get{return _ready;}}
        internal static void Initialize()
        {
            // Unhooks the settings handler and clears state first, so calling Initialize again
            // neither subscribes twice nor carries old states over.
            Shutdown();
            try
            {
                // Falls back to a name lookup when the cache has no ZDO type; if that also yields
                // null, the null-conditional lookups pass null on and RequireMethod throws into
                // the catch.
                var zdo=ReflectionCache.ZDOType??AccessTools.TypeByName("ZDO");
                var transform=zdo?.Assembly.GetType("ZSyncTransform",true);
                _characterType=zdo?.Assembly.GetType("Character",true);
                var vars=zdo?.Assembly.GetType("ZDOVars",true);
                OwnerSyncMethod=RequireMethod(transform,"OwnerSync",typeof(void));
                SyncVelocityMethod=RequireMethod(_characterType,"SyncVelocity",typeof(void));
                GroundTiltMethod=RequireMethod(_characterType,"UpdateGroundTilt",typeof(void),typeof(float));
                SetPositionMethod=RequireMethod(zdo,"SetPosition",typeof(void),typeof(Vector3));
                SetVectorMethod=RequireMethod(zdo,"Set",typeof(void),typeof(int),typeof(Vector3));
                SetQuaternionMethod=RequireMethod(zdo,"Set",typeof(void),typeof(int),typeof(Quaternion));
                // ZDOVars hashes are static fields while the other required fields are instance
                // fields; RequireField rejects a mismatch either way.
                VelocityHashField=RequireField(vars,"s_velHash",typeof(int),true);
                BodyVelocityHashField=RequireField(vars,"s_bodyVelocity",typeof(int),true);
                TiltHashField=RequireField(vars,"s_tiltrot",typeof(int),true);
                // The cached-copy fields the Cache methods write through compiled setters.
                PositionCacheField=RequireField(transform,"m_positionCached",typeof(Vector3));
                TransformVelocityCacheField=RequireField(transform,"m_velocityCached",typeof(Vector3));
                BodyVelocityCacheField=RequireField(_characterType,"m_bodyVelocityCached",typeof(Vector3));
                TiltCacheField=RequireField(_characterType,"m_tiltRotCached",typeof(Quaternion));
                _cachePosition=FieldSetter<Vector3>(PositionCacheField);
                _cacheTransformVelocity=FieldSetter<Vector3>(TransformVelocityCacheField);
                _cacheBodyVelocity=FieldSetter<Vector3>(BodyVelocityCacheField);
                _cacheTilt=FieldSetter<Quaternion>(TiltCacheField);
                // m_character must be declared with exactly the Character type, or RequireField
                // throws.
                _character=FieldGetter<object>(RequireField(transform,"m_character",_characterType));
                _parentSync=FieldGetter<bool>(RequireField(transform,"m_characterParentSync",typeof(bool)));
                _moveDir=FieldGetter<Vector3>(RequireField(_characterType,"m_moveDir",typeof(Vector3)));
                _isPlayer=Getter<bool>(RequireMethod(_characterType,"IsPlayer",typeof(bool)));
                _isAttached=Getter<bool>(RequireMethod(_characterType,"IsAttached",typeof(bool)));
                _isTeleporting=Getter<bool>(RequireMethod(_characterType,"IsTeleporting",typeof(bool)));
                _velocity=Getter<Vector3>(RequireMethod(_characterType,"GetVelocity",typeof(Vector3)));
                _isOwner=Getter<bool>(RequireMethod(zdo,"IsOwner",typeof(bool)));
                _owner=Getter<long>(RequireMethod(zdo,"GetOwner",typeof(long)));
                _ownerRevision=Getter<ushort>(RequireMethod(zdo,"get_OwnerRevision",typeof(ushort)));
                _position=Getter<Vector3>(RequireMethod(zdo,"GetPosition",typeof(Vector3)));
                _getVector=MethodDelegate<Func<object,int,Vector3,Vector3>>(RequireMethod(zdo,"GetVec3",typeof(Vector3),typeof(int),typeof(Vector3)));
                _getQuaternion=MethodDelegate<Func<object,int,Quaternion,Quaternion>>(RequireMethod(zdo,"GetQuaternion",typeof(Quaternion),typeof(int),typeof(Quaternion)));
                _setPosition=MethodDelegate<Action<object,Vector3>>(SetPositionMethod);
                _setVector=MethodDelegate<Action<object,int,Vector3>>(SetVectorMethod);
                _setQuaternion=MethodDelegate<Action<object,int,Quaternion>>(SetQuaternionMethod);
                var zdoArg=Expression.Parameter(typeof(object),"zdo");
                var zdoId=ReflectionCache.ZDOIDType??AccessTools.TypeByName("ZDOID");
                var uid=Expression.Field(Expression.Convert(zdoArg,zdo),RequireField(zdo,"m_uid",zdoId));
                // ZdoIdKey's constructor is non-public and takes (long, uint); the lambda passes
                // m_uid's UserID and ID to it.
                _id=Expression.Lambda<Func<object,ZdoIdKey>>(Expression.New(typeof(ZdoIdKey).GetConstructor(BindingFlags.Instance|BindingFlags.NonPublic,null,new[]{typeof(long),typeof(uint)},null),Expression.Call(uid,RequireMethod(zdoId,"get_UserID",typeof(long))),Expression.Call(uid,RequireMethod(zdoId,"get_ID",typeof(uint)))),zdoArg).Compile();
                // Set only after every lookup and compile succeeded; any throw above leaves the
                // feature off and writes unchanged.
                _ready=true;
                // Toggling the Enabled setting runs Reset, discarding all per-character states.
                ModConfig.Enabled.SettingChanged+=SettingsChanged;
            }
            catch(Exception ex){_ready=false;Plugin.Log?.LogWarning("Creature sync reduction unavailable; original writes retained: "+ex.Message);}
        }
        /// <summary>
        /// Clearing _ready makes every Write and Cache call fall straight through to the plain
        /// write.
        /// </summary>
        internal static void Shutdown(){if(ModConfig.Enabled!=null)ModConfig.Enabled.SettingChanged-=SettingsChanged;_ready=false;Reset();}
        /// <summary>
        /// Does not touch _ready, so after Fail the feature stays off until Initialize runs again.
        /// </summary>
        internal static void Reset(){_states=new ConditionalWeakTable<object,CreatureSyncState>();_loggedFailure=false;}
        private static void SettingsChanged(object sender,EventArgs args){Reset();}
        /// <summary>
        /// Position writes come from a transform sync, so the character is read through it. A
        /// failed check goes to Fail and counts as no suppression, so the value is still written.
        /// </summary>
        internal static void WritePosition(object zdo,Vector3 value,object sync)
        {
            bool suppress=false;
            try
            {
                CreatureSyncState state;bool moving,stopped;
                // Small means the stored and new positions differ by under 0.02 units, since
                // SmallPosition compares the squared distance with 0.0004.
                if(TryContext(zdo,sync,true,out state,out moving,out stopped))
                    suppress=state.Suppress(CreatureSyncChannel.Position,moving,stopped,SmallPosition(_position(zdo),value),Now());
            }
            catch(Exception ex){Fail(ex);}
            if(suppress)return;
            // If the real write throws, the character's state is dropped so the next call starts a
            // fresh one, and the exception is rethrown unchanged.
            try{_setPosition(zdo,value);}
            catch{ForgetCaller(sync,true);throw;}
        }
        internal static void WriteTransformVelocity(object zdo,int hash,Vector3 value,object sync)
        {WriteVelocity(zdo,hash,value,sync,true,CreatureSyncChannel.TransformVelocity);}
        internal static void WriteBodyVelocity(object zdo,int hash,Vector3 value,object character)
        {WriteVelocity(zdo,hash,value,character,false,CreatureSyncChannel.BodyVelocity);}
        /// <summary>
        /// Shared by both velocity channels; transform says whether caller is a transform sync,
        /// with the character looked up through it, or the character itself. The stored vector is
        /// read with Vector3.zero as the fallback argument.
        /// </summary>
        private static void WriteVelocity(object zdo,int hash,Vector3 value,object caller,bool transform,CreatureSyncChannel channel)
        {
            bool suppress=false;
            try
            {
                CreatureSyncState state;bool moving,stopped;
                if(TryContext(zdo,caller,transform,out state,out moving,out stopped))
                    suppress=state.Suppress(channel,moving,stopped,SmallVelocity(_getVector(zdo,hash,Vector3.zero),value),Now());
            }
            catch(Exception ex){Fail(ex);}
            if(suppress)return;
            try{_setVector(zdo,hash,value);}
            catch{ForgetCaller(caller,transform);throw;}
        }
        internal static void WriteTilt(object zdo,int hash,Quaternion value,object character)
        {
            // checked_ records that the context check completed, and is cleared if it threw, so
            // the write scope wraps only writes that went through the state.
            bool suppress=false,checked_=false;
            try
            {
                CreatureSyncState state;bool moving,stopped;
                if(TryContext(zdo,character,false,out state,out moving,out stopped))
                {checked_=true;suppress=state.Suppress(CreatureSyncChannel.Tilt,moving,stopped,SmallTilt(_getQuaternion(zdo,hash,Quaternion.identity),value),Now());}
            }
            catch(Exception ex){checked_=false;Fail(ex);}
            if(suppress)return;
            try
            {
                // Only a checked write is wrapped in a CreatureQuaternionWriteScope for this
                // object and hash; otherwise the quaternion is set directly.
                if(checked_)
                    using(new CreatureQuaternionWriteScope(zdo,hash))
                        _setQuaternion(zdo,hash,value);
                else _setQuaternion(zdo,hash,value);
            }
            catch{ForgetCaller(character,false);throw;}
        }
        /// <summary>
        /// Swallows its own errors so the caller's original exception is the one that propagates.
        /// </summary>
        private static void ForgetCaller(object caller,bool transform)
        {try{var character=transform?_character(caller):caller;if(character!=null)_states.Remove(character);}catch{}}
        internal static void CachePosition(object sync,Vector3 value)
        {if(!KeepCache(sync,true,CreatureSyncChannel.Position))_cachePosition(sync,value);}
        internal static void CacheTransformVelocity(object sync,Vector3 value)
        {if(!KeepCache(sync,true,CreatureSyncChannel.TransformVelocity))_cacheTransformVelocity(sync,value);}
        internal static void CacheBodyVelocity(object character,Vector3 value)
        {if(!KeepCache(character,false,CreatureSyncChannel.BodyVelocity))_cacheBodyVelocity(character,value);}
        internal static void CacheTilt(object character,Quaternion value)
        {if(!KeepCache(character,false,CreatureSyncChannel.Tilt))_cacheTilt(character,value);}
        /// <summary>
        /// Returns true to skip updating the cached copy. Disabled, a thrown error, parent sync or
        /// no state for the character all give false, so the cache is written as normal.
        /// </summary>
        private static bool KeepCache(object caller,bool transform,CreatureSyncChannel channel)
        {
            if(!_ready||!ModConfig.Enabled.Value)return false;
            try
            {
                var character=transform?_character(caller):caller;CreatureSyncState state;
                // Under parent sync the transform channels of any existing state are reset and
                // nothing is kept.
                if(transform&&_parentSync(caller)){if(character!=null&&_states.TryGetValue(character,out state))state.ResetTransform();return false;}
                return character!=null&&_states.TryGetValue(character,out state)&&state.HasPending(channel);
            }
            catch(Exception ex){Fail(ex);return false;}
        }
        /// <summary>
        /// Returns false, with state null, when the feature is off, an argument is null, the
        /// transform follows a parent, the character is a player, attached or teleporting, IsOwner
        /// is false, or the id part is zero.
        /// </summary>
        private static bool TryContext(object zdo,object caller,bool transform,out CreatureSyncState state,out bool moving,out bool stopped)
        {
            // A rejected call reports moving and not stopped; callers use these values only when
            // true is returned.
            state=null;moving=true;stopped=false;
            if(!_ready||!ModConfig.Enabled.Value||zdo==null||caller==null)return false;
            var character=transform?_character(caller):caller;
            if(transform&&_parentSync(caller)){if(character!=null&&_states.TryGetValue(character,out state))state.ResetTransform();state=null;return false;}
            Vector3 velocity,intent;ZdoIdKey id;
            // Ineligible characters lose any stored state, so becoming eligible again starts from
            // a new CreatureSyncState.
            if(character==null||!_characterType.IsInstanceOfType(character)||_isPlayer(character)||_isAttached(character)||_isTeleporting(character)||!_isOwner(zdo))
            {if(character!=null)_states.Remove(character);return false;}
            // moving and stopped are independent: zero velocity with a nonzero move direction is
            // both moving and stopped.
            velocity=_velocity(character);intent=_moveDir(character);moving=IsMoving(velocity,intent);stopped=Zero(velocity);id=_id(zdo);
            if(id.Id==0)return false;
            // Identify is given the current id, owner and owner revision on every call.
            state=_states.GetValue(character,NewState);state.Identify(id,_owner(zdo),_ownerRevision(zdo));return true;
        }
        /// <summary>
        /// Moving when either vector is NaN or infinite, the move direction is nonzero, or speed is
        /// at least 0.05 (squared 0.0025). Example: velocity (0.03,0,0.03) squares to 0.0018, so
        /// with zero intent it is not moving.
        /// </summary>
        internal static bool IsMoving(Vector3 velocity,Vector3 intent){return !Finite(velocity)||!Finite(intent)||!Zero(intent)||Square(velocity)>=0.0025;}
        /// <summary>
        /// Any non-finite component makes the change count as not small.
        /// </summary>
        internal static bool SmallPosition(Vector3 current,Vector3 next){return Finite(current)&&Finite(next)&&Square(next-current)<0.0004;}
        internal static bool SmallVelocity(Vector3 current,Vector3 next)
        {
            // A change between zero and nonzero velocity, or a non-finite value, never counts as
            // small.
            if(!Finite(current)||!Finite(next)||Zero(current)!=Zero(next))return false;
            double dot=(double)current.x*next.x+(double)current.y*next.y+(double)current.z*next.z;
            // Nonzero vectors must also point within 90 degrees of each other (positive dot
            // product) and differ by under 0.05. Example: (1,0,0) to (1.03,0,0) gives 0.0009,
            // small; (0.02,0,0) to (-0.02,0,0) has a negative dot, not small.
            return (Zero(current)||dot>0)&&Square(next-current)<0.0025;
        }
        internal static bool SmallTilt(Quaternion current,Quaternion next)
        {
            double cs=(double)current.x*current.x+(double)current.y*current.y+(double)current.z*current.z+(double)current.w*current.w;
            double ns=(double)next.x*next.x+(double)next.y*next.y+(double)next.z*next.z+(double)next.w*next.w;
            // Both quaternions must be near unit length, their squared norm within 0.0001 of 1,
            // else the change is not small.
            if(double.IsNaN(cs)||double.IsNaN(ns)||Math.Abs(cs-1)>0.0001||Math.Abs(ns-1)>0.0001)return false;
            // The absolute value of the normalized dot product lets q and -q, which are the same
            // rotation, compare as identical; identical quaternions give 1.
            double similarity=Math.Abs((double)current.x*next.x+(double)current.y*next.y+(double)current.z*next.z+(double)current.w*next.w)/Math.Sqrt(cs*ns);
            return similarity>0.9999619230641713;
        }
        /// <summary>
        /// Exact comparison; any tiny nonzero component counts as nonzero.
        /// </summary>
        private static bool Zero(Vector3 v){return v.x==0&&v.y==0&&v.z==0;}
        private static bool Finite(Vector3 v){return !float.IsNaN(v.x)&&!float.IsNaN(v.y)&&!float.IsNaN(v.z)&&!float.IsInfinity(v.x)&&!float.IsInfinity(v.y)&&!float.IsInfinity(v.z);}
        private static double Square(Vector3 v){return (double)v.x*v.x+(double)v.y*v.y+(double)v.z*v.z;}
        /// <summary>
        /// Seconds from the high-resolution stopwatch, used only as the time passed to Suppress.
        /// </summary>
        private static double Now(){return Stopwatch.GetTimestamp()/(double)Stopwatch.Frequency;}
        /// <summary>
        /// Turns the whole feature off and drops all states, so later calls write directly; the
        /// warning is logged once until Reset clears the flag.
        /// </summary>
        private static void Fail(Exception ex){if(!_loggedFailure)Plugin.Log?.LogWarning("Creature sync check failed; original writes retained: "+ex.Message);_loggedFailure=true;_ready=false;_states=new ConditionalWeakTable<object,CreatureSyncState>();}
        /// <summary>
        /// Accepts only a method declared on the type itself, non-static, with those parameter
        /// types and exactly that return type; otherwise it throws, which Initialize catches.
        /// </summary>
        private static MethodInfo RequireMethod(Type type,string name,Type result,params Type[] args)
        {var method=type==null?null:AccessTools.DeclaredMethod(type,name,args);if(method==null||method.IsStatic||method.ReturnType!=result)throw new MissingMethodException(type!=null?type.FullName:null,name);return method;}
        /// <summary>
        /// Requires a declared field of exactly the given type with matching static-ness, or
        /// throws.
        /// </summary>
        private static FieldInfo RequireField(Type type,string name,Type value,bool isStatic=false)
        {var field=type==null?null:AccessTools.DeclaredField(type,name);if(field==null||field.FieldType!=value||field.IsStatic!=isStatic)throw new MissingFieldException(type!=null?type.FullName:null,name);return field;}
        /// <summary>
        /// Compiles instance =&gt; (T)((DeclaringType)instance).field; with T as object, the value
        /// is converted to object.
        /// </summary>
        private static Func<object,T> FieldGetter<T>(FieldInfo field)
        {var instance=Expression.Parameter(typeof(object),"instance");
        return Expression.Lambda<Func<object,T>>(Expression.Convert(Expression.Field(Expression.Convert(instance,field.DeclaringType),field),typeof(T)),instance).Compile();}
        /// <summary>
        /// Compiles an assignment of value into the field after casting instance to the declaring
        /// type.
        /// </summary>
        private static Action<object,T> FieldSetter<T>(FieldInfo field)
        {var instance=Expression.Parameter(typeof(object),"instance");var value=Expression.Parameter(typeof(T),"value");
        return Expression.Lambda<Action<object,T>>(Expression.Assign(Expression.Field(Expression.Convert(instance,field.DeclaringType),field),value),instance,value).Compile();}
        private static Func<object,T> Getter<T>(MethodInfo method){return MethodDelegate<Func<object,T>>(method);}
        /// <summary>
        /// Turns an instance method into an open delegate: the delegate's first parameter is cast
        /// to the declaring type and becomes the target, the rest are passed as arguments, so T's
        /// remaining parameter types must fit the method's or Expression.Call throws.
        /// </summary>
        private static T MethodDelegate<T>(MethodInfo method) where T : Delegate
        {
            var parameters=typeof(T).GetMethod("Invoke").GetParameters();var args=new ParameterExpression[parameters.Length];
            for(int i=0;i<args.Length;i++)args[i]=Expression.Parameter(parameters[i].ParameterType,"p"+i);
            var operands=new Expression[args.Length-1];for(int i=0;i<operands.Length;i++)operands[i]=args[i+1];
            var call=Expression.Call(Expression.Convert(args[0],method.DeclaringType),method,operands);
            return Expression.Lambda<T>(call,args).Compile();
        }
    }
}
