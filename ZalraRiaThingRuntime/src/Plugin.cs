/*
 * Registers Thing with the Crucible kit and runs its modules through the Unity lifecycle. Awake
 * registers the product, binds settings and initializes the text, notice, freeze, server and
 * pickup modules. Start runs only if Awake set Ready; it decides step-aside, builds the import,
 * initializes the command modules and publishes two capabilities and a console command. Update
 * ticks the text catalog whenever Ready, the other modules only after Start finishes, and the
 * player-bound modules only while a local player exists. A failure in Awake or Start, and
 * OnDestroy, all end in Shutdown, which resets the static Ready and Settings that other modules
 * read.
 */
using System;
using BepInEx;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Thing.Admin;
using ZalraRia.Thing.Config;
using ZalraRia.Thing.Integration;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ZalraRia.Thing.Runtime;

/// <summary>
/// Thing 0.1.14, a Crucible product: registers with the kit, starts its
/// modules after plugin discovery, drives them every frame and tears them
/// down on destroy.
/// </summary>
[BepInPlugin(Plugin.Guid, Plugin.Name, Plugin.Version)]
[BepInDependency("com.cyribex.crucible", "0.3.33")]
[BepInDependency("com.cyribex.crucible.ui", "0.3.22")]
[BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.cyribex.thing";
    public const string Name = "Thing";
    public const string Version = "0.1.14";
    public const string Family = "Runestone";

    /// <summary>
    /// Null until Awake's Register call returns; Start dereferences it with ! because Ready can
    /// only be true after that call succeeded.
    /// </summary>
    private ProductRegistration? registration;
    private CyribexLog? log;
    private ThingImport? import;
    /// <summary>
    /// Separates "Awake succeeded" from "Start finished", so Update never ticks modules whose
    /// Initialize runs in Start before they are set up.
    /// </summary>
    private bool started;

    /// <summary>This plugin's product registration, if any.</summary>
    internal static ProductRegistration? Source =>
        BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out var info)
            ? (info.Instance as Plugin)?.registration
            : null;

    /// <summary>True once initialization succeeded.</summary>
    public static bool Ready { get; private set; }

    /// <summary>True when the process allows UI.</summary>
    public static bool AllowsUi { get; private set; }

    /// <summary>The shared settings surface, bound and typed.</summary>
    public static ThingConfig? Settings { get; private set; }

    private void Awake()
    {
        log = CyribexLog.For(Logger, Name);
        try
        {
            // Throwing sends control to the catch, so Ready stays false and Start and Update do
            // nothing.
            if (!Cyribex.Crucible.Plugin.IsReady) throw new InvalidOperationException("Required Crucible is not ready");

            // System.Version parses "0.1.14" as major 0, minor 1, build 14.
            registration = Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(
                Guid, Name, new Version(Version),
                new Version(0, 1), new Version(0, 1),
                MultiplayerPolicy.RequiredSameVersion, Family));

            AllowsUi = CyribexHeadless.AllowsUi;

            Settings = ThingConfig.Bind(Config, log);
            ThingText.Initialize(Info.Metadata, Logger);
            ThingNotices.Initialize(log);
            ThingPlayerFreeze.Initialize(log);
            ThingServer.Initialize(log);
            ThingPickup.Initialize(log);

            // Set only after every initialization above returned; if any of them throws, Ready
            // stays false.
            Ready = true;
            log.Info(AllowsUi
                ? "Thing registered; modules start after plugin discovery."
                : "Thing registered on a headless process; no UI is created.");
        }
        catch (Exception ex)
        {
            log.Error("Thing initialization rejected: " + ex.GetType().Name + ": " + ex.Message);
            // Tears down whatever part of initialization ran before the exception.
            Shutdown();
        }
    }

    private void Start()
    {
        if (!Ready || log == null) return;

        try
        {
            // The step-aside decision primes every module's entry guard.
            ThingModules.Decide(log);
            import = new ThingImport(Config, Settings!, log);
            // These calls can use registration! because Ready is only true once registration has
            // been assigned.
            ThingRemoteCommands.Initialize(registration!, log);
            ThingTerrainCommands.Initialize(registration!);
            ThingDropCommands.Initialize(registration!);
            ThingTeleportCommands.Initialize(registration!);
            ThingWard.Initialize(registration!);
            ThingPoi.Initialize(registration!);
            ThingTime.Initialize();
            ThingChatMute.Initialize();
            ThingHexAudit.Initialize(registration!);
            ThingAccess.Initialize(log);
            ThingInventory.Initialize(registration!, log);
            // Admin-permission capability and the admin command contract.
            registration!.AddCapability("cyribex.thing.admin_permission", AdminPermissions.CapabilityVersion,
                (Func<string, string, bool>)ThingAccess.Allows);
            // The handler builds a new ThingCommand for each call and reports true once Run
            // returns.
            registration.AddCapability("cyribex.admin.command", AdminCommandContract.ContractVersion,
                (Func<string[], bool>)(args => { new ThingCommand().Run(args); return true; }));
            CommandManager.Instance.AddConsoleCommand(new ThingCommand());
            // Set last, so per-frame module ticks begin only after every step above has succeeded.
            started = true;
        }
        catch (Exception ex)
        {
            log.Error("Thing modules rejected: " + ex.GetType().Name + ": " + ex.Message);
            Shutdown();
        }
    }

    private void Update()
    {
        if (!Ready) return;
        // Runs before the started check, so the translation catalog updates in frames between
        // Awake and Start.
        ThingText.Tick();
        if (!started || log == null) return;

        // Unscaled time keeps settings timing independent of Unity's time scale.
        Settings?.Tick(Time.unscaledTime);
        ThingModules.Tick(log);
        ThingNotices.Tick();
        ThingServer.Tick();
        ThingRemoteCommands.Tick();
        ThingYamlFiles.Tick();
        ThingTeleportCommands.Tick();
        ThingInventory.Tick();
        ThingWard.Tick();

        // Everything below needs a local player; returning here also skips both hotkeys.
        if (Player.m_localPlayer == null) return;
        ThingPlayerFreeze.Tick();

        ThingTime.Tick();

        ThingTerrainCommands.Tick();
        ThingDropCommands.Tick();
        ThingPickup.Tick();
        ThingPanel.Tick();

        // Both hotkeys sit behind the WorldTools module guard, so the drop hotkey also stops when
        // that module steps aside or the kit is off.
        if (Settings is { } settings && ThingModules.Active(ThingModule.WorldTools))
        {
            if (CyribexInput.Pressed(settings.ShortcutValue(ThingSettings.Hotkeys.WardOverride), InputContext.FlyingAllowed))
            {
                // The hotkey goes through the same Run entry as a typed "ward" command.
                ThingWard.Run(new[] { "ward" });
            }

            if (CyribexInput.Pressed(settings.ShortcutValue(ThingSettings.Hotkeys.RemoveDrops), InputContext.FlyingAllowed))
            {
                ThingDropCommands.Run(new[] { "drops" }, false);
            }
        }
    }

    private void OnDestroy()
    {
        Shutdown();
    }

    private void Shutdown()
    {
        // Both flags are cleared before any teardown, so Update and ThingModules.Active treat the
        // product as inactive from here on.
        Ready = false;
        started = false;

        // Each teardown step gets its own try, so a module that throws only logs its exception
        // type and the remaining steps still run.
        void Try(Action action)
        {
            try { action(); } catch (Exception ex) { log?.Warning("Thing teardown: " + ex.GetType().Name); }
        }

        Try(ThingPanel.Shutdown);
        Try(ThingConfigFiles.Reset);
        Try(ThingYamlFiles.Reset);
        Try(ThingTeleportCommands.Shutdown);
        Try(ThingChatMute.Shutdown);
        Try(ThingTime.Shutdown);
        Try(ThingPoi.Shutdown);
        Try(ThingWard.Shutdown);
        Try(ThingPickup.Shutdown);
        Try(ThingDropCommands.Shutdown);
        Try(ThingTerrainCommands.Shutdown);
        Try(ThingInventory.Shutdown);
        Try(ThingRemoteCommands.Shutdown);
        Try(ThingServer.Unload);
        Try(ThingNotices.Shutdown);
        Try(ThingPlayerFreeze.Shutdown);
        Try(() => { import?.Dispose(); });
        Try(ThingModules.Reset);
        // Text shuts down last, after every module that may still look up display strings during
        // its own teardown.
        Try(ThingText.Shutdown);

        import = null;
        // These two calls are outside Try, so an exception here leaves Shutdown and skips the
        // lines after it.
        Settings?.Shutdown();
        Settings = null;
        registration?.Dispose();
        registration = null;
    }
}
