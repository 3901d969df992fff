/*
 * Wraps BepInEx config entries and arbitrary typed values so that each carries a live value plus a
 * separate LocalBaseValue slot. AssignLocalValue on either wrapper decides from current state
 * whether a locally supplied value becomes the live value or is only parked in LocalBaseValue.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;
using UnityEngine;

namespace ServerSync;

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
    public object? LocalBaseValue;

    public abstract ConfigEntryBase BaseConfig { get; }
    /// <summary>
    /// Entries start out marked for synchronization; callers clear this to opt an entry out.
    /// </summary>
    public bool SynchronizedConfig = true;
}

[PublicAPI]
internal class SyncedConfigEntry<T> : OwnConfigEntryBase
{
    public readonly ConfigEntry<T> SourceConfig;

    public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
    {
        SourceConfig = sourceConfig;
    }

    public override ConfigEntryBase BaseConfig => SourceConfig;

    public T Value
    {
        get => SourceConfig.Value;
        set => SourceConfig.Value = value;
    }

    /// <summary>
    /// When LocalBaseValue is null the value goes straight into the BepInEx entry; once
    /// LocalBaseValue holds anything, the new value replaces that slot and the live entry is left
    /// untouched.
    /// </summary>
    public void AssignLocalValue(T value)
    {
        bool shouldSetValue = LocalBaseValue == null;
        if (shouldSetValue)
        {
            Value = value;
        }
        else
        {
            LocalBaseValue = value;
        }
    }
}

[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
    public T Value
    {
        get => (T)BoxedValue;
        // The null-forgiving operator lets a null T be stored in the inherited boxed slot.
        set => BoxedValue = value!;
    }

    public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!, int priority = 0) : base(configSync, identifier, typeof(T), priority) => Value = value;

    /// <summary>
    /// Unlike the config-entry wrapper, the choice here follows the inherited localIsOwner flag
    /// rather than whether LocalBaseValue is null.
    /// </summary>
    public void AssignLocalValue(T value)
    {
        bool shouldSetValue = localIsOwner;
        if (shouldSetValue)
        {
            Value = value;
        }
        else
        {
            LocalBaseValue = value;
        }
    }

}

internal class ConfigurationManagerAttributes
{
    // ReSharper disable once InconsistentNaming
    // ReSharper disable once NotAccessedField.Local
    [UsedImplicitly]
    public bool? ReadOnly = false;
}
