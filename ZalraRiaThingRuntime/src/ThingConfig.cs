using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Config;
using ZalraRia.Cyribex.Crucible;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ZalraRia.Thing.Runtime {

    public sealed class ThingConfig {
        private readonly ConfigFile file;
        private readonly CyribexLog log;
        private readonly Dictionary<ThingSetting, ConfigEntryBase> entries = new Dictionary<ThingSetting, ConfigEntryBase>();
        private readonly HashSet<ThingSetting> trackedLocks = new HashSet<ThingSetting>();
        private readonly ThingSyncReceipt syncReceipt = new ThingSyncReceipt();
        private readonly ConfigEntry<string> lockedValues;
        private readonly ConfigEntry<bool> settingsGrant;
        private readonly ConfigEntry<bool> settingsStatus;
        public const string LockedValuesKey = "Locked Player Values";
        public const string AdminSettingsGrantKey = "Allow Admin Settings Editing";
        public const string AdminSettingsStatusKey = "Admin Settings Editing Status";
        private const string Product = "com.cyribex.thing";
        private const float RefreshSeconds = 0.5f;
        private string lockListText;
        private LockList lockList = LockList.Empty;
        private IReadOnlyDictionary<string, string> values = new Dictionary<string, string>();
        private string valuesText;
        private float nextRefresh;

        private ThingConfig(ConfigFile file, CyribexLog log) {
            this.file = file;
            this.log = log;
            bool save = file.SaveOnConfigSet; file.SaveOnConfigSet = false;
            try {
                foreach (ThingSetting setting in ThingSettings.All) { BindSetting(setting); }
                settingsGrant = CyribexConfig.BindHidden(file, "General", AdminSettingsGrantKey, false,
                    "Host-only: allow listed server admins to edit settings. This local server policy is never synchronized from clients.");
                settingsStatus = CyribexConfig.BindHidden(file, "General", AdminSettingsStatusKey, false,
                    "Managed by Thing: display-only projection of the host's settings delegation.", ConfigScope.ServerAuthoritative);
                lockedValues = CyribexConfig.BindHidden(file, "General", LockedValuesKey, "",
                    "Managed by Thing: the server's values for Locked Player Settings. Do not edit.", ConfigScope.ServerAuthoritative);
            } finally { file.SaveOnConfigSet = save; }
            file.Save();
            SynchronizationManager.OnConfigurationSynchronized += OnSynchronized;
        }
        public ConfigFile File { get { return file; } }
        public bool AllowAdminSettingsEditing {
            get { return !CruciblePlugin.IsReady || CruciblePlugin.Session.Role != SessionRole.Client ? settingsGrant.Value : ServerBinds() && settingsStatus.Value; }
        }
        public bool IsSettingsPolicy(ConfigEntryBase entry) { return ReferenceEquals(entry, settingsGrant) || ReferenceEquals(entry, settingsStatus); }
        public bool SetAdminSettingsEditing(bool enabled, long expectedGeneration) {
            if (!CruciblePlugin.IsReady || !CruciblePlugin.Session.AuthorityReady || !CruciblePlugin.Session.IsAuthority || CruciblePlugin.Session.Generation != expectedGeneration || ZNet.instance == null || !ZNet.instance.IsServer()) { return false; }
            settingsGrant.Value = enabled; file.Save(); PublishSettingsAccess(); return true;
        }
        private void PublishSettingsAccess() {
            if (!CruciblePlugin.IsReady || CruciblePlugin.Session.Role == SessionRole.Client || settingsStatus.Value == settingsGrant.Value)
                return;
            CyribexConfig.Amend(settingsStatus, Product, ConfigScope.ServerAuthoritative,
                settingsGrant.Value);
        }
        public event Action Changed;

        public static ThingConfig Bind(ConfigFile file, CyribexLog log) {
            if (file == null) { throw new ArgumentNullException("file"); }
            if (log == null) { throw new ArgumentNullException("log"); }
            ThingConfig config = new ThingConfig(file, log);
            foreach (KeyValuePair<ThingSetting, ConfigEntryBase> pair in config.entries)
                if (pair.Key.Scope != SettingScope.Local)
                    CyribexBlockedOptions.Track(Product, pair.Value, Map(pair.Key.Scope), true);
            file.SettingChanged += config.OnSettingChanged;
            file.ConfigReloaded += config.OnReloaded;
            config.Refresh(true);
            log.Verbose("Configuration bound: " + ThingSettings.All.Count(delegate(ThingSetting s) { return s.Scope == SettingScope.Local; }).ToString() + " Local, " + ThingSettings.All.Count(delegate(ThingSetting s) { return s.Scope == SettingScope.ServerAuthoritative; }).ToString() + " ServerAuthoritative, no cheats.");
            return config;
        }

        public static ConfigScope Map(SettingScope scope) { return scope == SettingScope.Local ? ConfigScope.Local : ConfigScope.ServerAuthoritative; }
        public ConfigEntryBase Entry(ThingSetting setting) {
            ConfigEntryBase entry;
            if (!entries.TryGetValue(setting ?? throw new ArgumentNullException("setting"), out entry)) { throw new ArgumentException("Not a Thing setting.", "setting"); }
            return entry;
        }
        public T Get<T>(ThingSetting<T> setting) {
            if (setting.Hotkey) { throw new ArgumentException(setting.Id + " is a keyboard shortcut; use Shortcut.", "setting"); }
            ConfigEntry<T> entry = (ConfigEntry<T>)Entry(setting);
            if (setting.Scope == SettingScope.ServerAuthoritative)
                return setting.Normalize(CyribexConfig.Effective(entry,
                    Product, ConfigScope.ServerAuthoritative, setting.Default));
            PlayerLock locked = Lock(setting);
            T lockedValue;
            if (locked.Locked && TryConvert(locked.ServerText, out lockedValue)) { return setting.Normalize(lockedValue); }
            return setting.Normalize(entry.Value);
        }
        public ConfigEntry<KeyboardShortcut> Shortcut(ThingSetting<string> setting) {
            if (!setting.Hotkey) { throw new ArgumentException(setting.Id + " is not a keyboard shortcut.", "setting"); }
            return (ConfigEntry<KeyboardShortcut>)Entry(setting);
        }
        public KeyboardShortcut ShortcutValue(ThingSetting<string> setting) {
            ConfigEntry<KeyboardShortcut> entry = Shortcut(setting);
            PlayerLock locked = Lock(setting);
            if (locked.Locked) { try { return KeyboardShortcut.Deserialize(locked.ServerText); } catch (Exception) { } }
            return entry.Value;
        }
        public LockList Locks { get { return lockList; } }
        public bool IsLocked(ThingSetting setting) { return setting != null && setting.Lockable && Lock(setting).Locked; }
        public void Tick(float now) { if (now >= nextRefresh) { nextRefresh = now + RefreshSeconds; Refresh(false); } }
        private void Refresh(bool force) {
            try {
                PublishSettingsAccess();
                PublishLockedValues();
                ReadLocks(force);
                foreach (ThingSetting setting in ThingSettings.All.Where(delegate(ThingSetting s) { return s.Lockable; })) {
                    bool locked = IsLocked(setting);
                    if (locked && trackedLocks.Add(setting))
                        CyribexBlockedOptions.Track(Product, entries[setting],
                            ConfigScope.ServerAuthoritative, true);
                    else if (!locked && trackedLocks.Remove(setting))
                        CyribexBlockedOptions.Untrack(entries[setting]);
                }
            } catch (Exception e) { log.Warning("Configuration refresh failed: " + e.GetType().Name + ": " + e.Message); }
        }
        private void PublishLockedValues() {
            if (!CruciblePlugin.IsReady || CruciblePlugin.Session.Role == SessionRole.Client)
                return;
            string composed = LockedValues.Compose(LockList.Parse(((ConfigEntry<string>)entries[
                ThingSettings.General.LockedPlayerSettings]).Value),
                delegate(string id) {
                    ThingSetting setting = ThingSettings.Find(id);
                    ConfigEntryBase entry; return setting == null || !entries.TryGetValue(setting,
                        out entry) ? null : entry.GetSerializedValue(); });
            if (composed == lockedValues.Value) { return; }
            ConfigAmendResult result = CyribexConfig.Amend(lockedValues, Product,
                ConfigScope.ServerAuthoritative, composed);
            log.Verbose("Locked player values: " + result.Route + (result.Applied ? " applied" : " not applied"));
        }
        private void ReadLocks(bool force) {
            string text = Get(ThingSettings.General.LockedPlayerSettings);
            if (force || text != lockListText) {
                lockListText = text; lockList = LockList.Parse(text);
                if (lockList.Unknown.Count > 0 || lockList.NotLockable.Count > 0) { log.Warning("Locked Player Settings: " + lockList.Describe()); }
                else { log.Verbose("Locked Player Settings: " + lockList.Describe()); }
            }
            string effective = CyribexConfig.Effective(lockedValues, Product,
                ConfigScope.ServerAuthoritative, "");
            if (force || effective != valuesText) { valuesText = effective; values = LockedValues.Decode(effective); }
        }
        private PlayerLock Lock(ThingSetting setting) {
            return PlayerLocks.Evaluate(setting.Id, ServerBinds(), lockList, values);
        }
        private bool ServerBinds() {
            if (!CruciblePlugin.IsReady) { return false; }
            SessionSnapshot session = CruciblePlugin.Session;
            if (session.Role != SessionRole.Client || syncReceipt.CurrentGeneration != session.Generation) { return false; }
            return CyribexAuthority.Decide(Product, ConfigScope.ServerAuthoritative, true).Source ==
                   ConfigValueSource.AdoptedRemote;
        }
        private void OnSynchronized(object sender, ConfigurationSynchronizationEventArgs args) {
            if (args.UpdatedPluginGUIDs == null || !args.UpdatedPluginGUIDs.Contains(Product) || !CruciblePlugin.IsReady) { return; }
            syncReceipt.Observe();
            Refresh(true);
        }
        private static bool TryConvert<T>(string text, out T value) { try { value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T)); return true; } catch (Exception) { value = default(T); return false; } }
        public ServerRules Rules() {
            return ThingSettings.Rules(
                Get(ThingSettings.General.AdminListEditable),
                Get(ThingSettings.Remote.Editing),
                Get(ThingSettings.World.WardOverrideAllowed),
                Get(ThingSettings.World.TerrainNonAdminOwnPieces),
                Get(ThingSettings.World.RemoveDropsForEveryone));
        }
        public void Shutdown() {
            file.SettingChanged -= OnSettingChanged; file.ConfigReloaded -= OnReloaded; SynchronizationManager.OnConfigurationSynchronized -= OnSynchronized;
            trackedLocks.Clear();
            foreach (ConfigEntryBase entry in entries.Values) { CyribexBlockedOptions.Untrack(entry); }
            entries.Clear(); Changed = null;
        }
        private void OnSettingChanged(object sender, SettingChangedEventArgs e) {
            if (ReferenceEquals(e.ChangedSetting, settingsGrant) || ReferenceEquals(e.ChangedSetting, settingsStatus))
                PublishSettingsAccess();
            if (Changed != null) { Changed(); }
        }
        private void OnReloaded(object sender, EventArgs e) { if (Changed != null) { Changed(); } }

        private void BindSetting(ThingSetting setting) {
            ConfigEntryBase entry;
            if (setting.Hotkey) {
                string text = (string)setting.DefaultValue;
                entry = CyribexConfig.Bind(file, setting.Section, setting.Key,
                    text.Length == 0 ? KeyboardShortcut.Empty : KeyboardShortcut.Deserialize(text),
                    setting.Description, Map(setting.Scope));
            } else {
                ThingSetting<bool> boolSetting = setting as ThingSetting<bool>;
                if (boolSetting != null) entry = Bind(boolSetting, null);
                else {
                    ThingSetting<int> intSetting = setting as ThingSetting<int>;
                    if (intSetting != null) entry = Bind(intSetting,
                        new AcceptableValueRange<int>((int)intSetting.Minimum, (int)intSetting.Maximum));
                    else {
                        ThingSetting<string> stringSetting = setting as ThingSetting<string>;
                        if (stringSetting != null) entry = Bind(stringSetting, null);
                        else {
                            ThingSetting<RemoteConfigScope> scopeSetting = setting as ThingSetting<RemoteConfigScope>;
                            if (scopeSetting != null) entry = Bind(scopeSetting, null);
                            else throw new NotSupportedException(setting.Id + ": unsupported value type " + setting.ValueType.Name + ".");
                        }
                    }
                }
            }
            entries.Add(setting, entry);
        }
        private ConfigEntry<T> Bind<T>(ThingSetting<T> setting, AcceptableValueBase acceptable) {
            if (ReferenceEquals(setting, ThingSettings.Remote.AllowList)) {
                return CyribexConfig.Bind(file, setting.Section, setting.Key, setting.Default,
                    new ConfigDescription(setting.Description, acceptable, new ConfigDependency(
                        delegate() { return Get(ThingSettings.Remote.Scope) == RemoteConfigScope.AllowList; },
                        delegate() { return "Requires Remote Config Scope: AllowList."; })),
                    Map(setting.Scope));
            }
            return CyribexConfig.Bind(file, setting.Section, setting.Key, setting.Default,
                setting.Description, Map(setting.Scope), acceptable);
        }
    }
}
