// Plain stand-in for ServerSync, written from this project's calls. The game here is single
// player, so the local game is the server and the source of truth: values are kept locally, the
// lock and the version gate are recorded, and AssignLocalValue raises ValueChanged.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;
        /// <summary>The entries registered for syncing, in order.</summary>
        public readonly List<OwnConfigEntryBase> Entries = new();
        internal readonly List<CustomSyncedValueBase> Values = new();
        public ConfigEntryBase LockingConfigEntry { get; private set; }

        public ConfigSync(string name) { }

        /// <summary>True on the server, and while no network runs; a single-player game is its own server.</summary>
        public bool IsSourceOfTruth => ZNet.instance == null || ZNet.instance.IsServer();

        /// <summary>Locked when the locking entry is on; the source of truth may still edit.</summary>
        public bool IsLocked => LockingConfigEntry != null && Convert.ToBoolean(LockingConfigEntry.BoxedValue);

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            LockingConfigEntry = lockingConfig;
            return AddConfigEntry(lockingConfig);
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var e = new SyncedConfigEntry<T>(configEntry);
            Entries.Add(e);
            return e;
        }

        /// <summary>Whether a peer with this version may join: the mod is required at the minimum version.</summary>
        public bool Accepts(string peerVersion)
        {
            if (peerVersion == null) return !ModRequired;
            return !Version.TryParse(MinimumRequiredVersion, out var min) || (Version.TryParse(peerVersion, out var v) && v >= min);
        }

        internal void AddCustomValue(CustomSyncedValueBase v)
        {
            foreach (var other in Values)
                if (other.Identifier == v.Identifier) throw new Exception($"A synced value named {v.Identifier} is already registered.");
            Values.Add(v);
        }
    }

    public class OwnConfigEntryBase
    {
        public readonly ConfigEntryBase BaseConfig;
        public bool SynchronizedConfig = true;
        public OwnConfigEntryBase(ConfigEntryBase baseConfig) => BaseConfig = baseConfig;
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) : base(sourceConfig) { }
    }

    public abstract class CustomSyncedValueBase
    {
        public readonly string Identifier;
        public event Action ValueChanged;
        protected CustomSyncedValueBase(ConfigSync configSync, string identifier)
        {
            Identifier = identifier;
            configSync.AddCustomValue(this);
        }
        protected void RaiseValueChanged() => ValueChanged?.Invoke();
    }

    public sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        T _value;
        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default) : base(configSync, identifier)
            => _value = value;

        public T Value
        {
            get => _value;
            set { _value = value; RaiseValueChanged(); }
        }

        /// <summary>Sets the value here, as the source of truth, and raises ValueChanged.</summary>
        public void AssignLocalValue(T value)
        {
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            Value = value;
        }
    }
}
