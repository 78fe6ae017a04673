/*
 * Defines the text keys that core code uses by name as string constants, and gathers them, each
 * with a count, into one read-only list, All. All also holds many keys with no constant, such as
 * the terrain_, delve_ and ui_ keys, so code using one of those must spell the literal exactly as
 * it appears in All. Each constant declared here also appears in All. The entry
 * "step_aside_worldtools" matches StepAsideNotice.KeyOf(ThingModule.WorldTools): "step_aside_"
 * plus "WorldTools" lower-cased gives "step_aside_worldtools". A module added to
 * ModuleStepAside.Sources would produce a step_aside_ key that is not in All unless an entry is
 * added for it.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Thing.Localization
{
    /// <summary>
    /// Every text key core produces, with the number of arguments each one takes.
    /// </summary>
    public static class ThingTextKeys
    {
        /// <summary>
        /// Setup and import keys. In All, OffNoCrucible, OffNoThing and HintNotAdmin are entered
        /// with a count of 0, and ImportDone with 2, so the import message is the only one in this
        /// group that carries values.
        /// </summary>
        public const string OffNoCrucible = "off_no_crucible";
        public const string OffNoThing = "off_no_thing";
        /// <summary>
        /// Entered in All with a count of 2, so text formatted for this key is expected to carry
        /// two values.
        /// </summary>
        public const string ImportDone = "import_done";
        public const string HintNotAdmin = "hint_not_admin";

        /// <summary>
        /// Moderation outcome keys. Their counts in All are 1 for Kicked, Banned, Warned and
        /// MutedFor, 2 for BannedFor, and 0 for MutedUntilLifted and Unmuted. A timed ban therefore
        /// carries one more value than a permanent one.
        /// </summary>
        public const string Kicked = "kicked";
        public const string Banned = "banned";
        /// <summary>
        /// Count 2 in All against Banned's 1, so changing what a timed ban reports means changing
        /// this entry's count together with the text.
        /// </summary>
        public const string BannedFor = "banned_for";
        public const string Warned = "warned";
        /// <summary>
        /// The two mute keys split on whether a duration exists: MutedFor is entered with one
        /// value, MutedUntilLifted with none.
        /// </summary>
        public const string MutedFor = "muted_for";
        public const string MutedUntilLifted = "muted_until_lifted";
        /// <summary>
        /// Entered with a count of 0, so the lift message carries no duration or reason.
        /// </summary>
        public const string Unmuted = "unmuted";

        /// <summary>
        /// Notices sent to players and around shutdown and bans. ShutdownWarning and TempBanLifted
        /// are entered in All with a count of 1, and the other keys in this group with 0.
        /// </summary>
        public const string YouAreMuted = "you_are_muted";
        /// <summary>
        /// Count 1 in All, so the shutdown warning text takes one value. The saving and cancelled
        /// notices that follow take none.
        /// </summary>
        public const string ShutdownWarning = "shutdown_warning";
        public const string ShutdownSaving = "shutdown_saving";
        /// <summary>
        /// The constant's name and its key string spell the word differently. The key is
        /// "shutdown_canceled" with one l, so translation files and searches must use that spelling
        /// rather than the constant's name.
        /// </summary>
        public const string ShutdownCancelled = "shutdown_canceled";
        public const string TimeReleased = "time_released";
        /// <summary>
        /// Entered with a count of 1 in All, unlike the permanent-ban keys above, which have no
        /// lift message.
        /// </summary>
        public const string TempBanLifted = "temp_ban_lifted";
        /// <summary>
        /// Count 0 in All: this key stands in where a moderation action is given no reason text.
        /// </summary>
        public const string NoReason = "no_reason";

        /// <summary>
        /// Replies to chat commands. In All, CommandStatus has a count of 4, CommandHelp and
        /// CommandReasonRequired have 0, and CommandDone, CommandUnknownPlayer, CommandUsage,
        /// CommandUnknownVerb and CommandFailed have 1 each.
        /// </summary>
        public const string CommandHelp = "cmd_help";
        public const string CommandDone = "cmd_done";
        /// <summary>
        /// Count 1 in All; the single value it carries is formatted into the reply about the
        /// unmatched player.
        /// </summary>
        public const string CommandUnknownPlayer = "cmd_unknown_player";
        public const string CommandUsage = "cmd_usage";
        public const string CommandReasonRequired = "cmd_reason_required";
        /// <summary>
        /// Entered with a count of 4, the most in this group, so any status text must stay in step
        /// with four values.
        /// </summary>
        public const string CommandStatus = "cmd_status";
        public const string CommandUnknownVerb = "cmd_unknown_verb";
        /// <summary>
        /// Count 1 in All, so a failed command reply carries one value.
        /// </summary>
        public const string CommandFailed = "cmd_failed";

        /// <summary>
        /// Keys for commands passed on elsewhere. In All, CommandRemoteSent has a count of 0 and
        /// CommandRemoteFailed has 1.
        /// </summary>
        public const string CommandRemoteSent = "cmd_remote_sent";
        public const string CommandRemoteFailed = "cmd_remote_failed";

        /// <summary>
        /// Built once by a static initializer, with the array wrapped by Array.AsReadOnly, so
        /// callers cannot add, remove or replace entries through this list. Blank lines group the
        /// keys by prefix: the constants with the time, refusal and freeze keys, then terrain_,
        /// drops_, seed and ward, basic ui_ controls, config_, teleport_, delve_, moderation UI,
        /// tabs and identity lists, messages, regeneration and help, and last grants and inventory.
        /// Most entries have a count of 0. The largest counts are delve_counts at 5, delve_schedule
        /// at 4 and ui_page at 3.
        /// </summary>
        public static IReadOnlyList<TextKey> All { get; } = Array.AsReadOnly(new[]
        {
            new TextKey("time_unavailable", 0), new TextKey("time_set", 1), new TextKey("time_frozen", 1),
            new TextKey("time_resumed", 0), new TextKey("step_aside_worldtools", 1), new TextKey(OffNoCrucible, 0),
            new TextKey(OffNoThing, 0), new TextKey("refused_not_admin", 0), new TextKey("refused_no_other_players", 0),
            new TextKey("refused_needs_delve", 0), new TextKey("refused_disabled_by_server", 0), new TextKey("refused_product_off", 0),
            new TextKey("refused_needs_relay", 0), new TextKey(ImportDone, 2), new TextKey(HintNotAdmin, 0),
            new TextKey(Kicked, 1), new TextKey("player_frozen", 0), new TextKey("player_unfrozen", 0),
            new TextKey(Banned, 1), new TextKey(BannedFor, 2), new TextKey(Warned, 1),
            new TextKey(MutedFor, 1), new TextKey(MutedUntilLifted, 0), new TextKey(Unmuted, 0),
            new TextKey(YouAreMuted, 0), new TextKey(ShutdownWarning, 1), new TextKey(ShutdownSaving, 0),
            new TextKey(ShutdownCancelled, 0), new TextKey(TimeReleased, 0), new TextKey(TempBanLifted, 1),
            new TextKey(NoReason, 0), new TextKey(CommandHelp, 0), new TextKey(CommandDone, 1),
            new TextKey(CommandUnknownPlayer, 1), new TextKey(CommandUsage, 1), new TextKey(CommandReasonRequired, 0),
            new TextKey(CommandStatus, 4), new TextKey(CommandUnknownVerb, 1), new TextKey(CommandFailed, 1),
            new TextKey(CommandRemoteSent, 0), new TextKey(CommandRemoteFailed, 1),

            new TextKey("terrain_usage", 0), new TextKey("terrain_incomplete", 0),
            new TextKey("terrain_ownership", 0), new TextKey("terrain_other_pieces", 0),
            new TextKey("terrain_canceled", 0), new TextKey("terrain_expired", 0),
            new TextKey("terrain_preview", 1), new TextKey("terrain_done", 1),
            new TextKey("terrain_unknown", 0),

            new TextKey("drops_usage", 0), new TextKey("drops_unavailable", 0), new TextKey("drops_canceled", 0),
            new TextKey("drops_expired", 0), new TextKey("drops_preview", 2), new TextKey("drops_done", 1),
            new TextKey("drops_unknown", 0),

            new TextKey("seed_value", 1), new TextKey("seed_unavailable", 0),
            new TextKey("ward_usage", 0), new TextKey("ward_unavailable", 0),
            new TextKey("ward_on", 0), new TextKey("ward_off", 0),

            new TextKey("ui_close", 0), new TextKey("ui_refresh", 0),
            new TextKey("ui_previous", 0), new TextKey("ui_next", 0), new TextKey("ui_ledger", 0), new TextKey("ui_audit", 0),
            new TextKey("ui_kick", 0), new TextKey("ui_ban", 0), new TextKey("ui_tempban", 0), new TextKey("ui_warn", 0),
            new TextKey("ui_unban", 0), new TextKey("ui_select_ban", 0),
            new TextKey("ui_select_player", 0), new TextKey("ui_duration", 0),
            new TextKey("ui_reason", 0), new TextKey("ui_broadcast", 0), new TextKey("ui_text", 0),
            new TextKey("ui_shutdown", 0), new TextKey("ui_minutes", 0), new TextKey("ui_cancel_shutdown", 0), new TextKey("ui_save_world", 0),
            new TextKey("ui_world_step_aside", 0),
            new TextKey("ui_seed", 0), new TextKey("ui_time", 0), new TextKey("ui_clock", 0), new TextKey("ui_freeze", 0),

            new TextKey("config_unavailable", 0), new TextKey("config_bound", 0), new TextKey("config_yaml", 0),
            new TextKey("ui_config_yaml_hint", 0), new TextKey("config_yaml_saved", 0), new TextKey("config_unbound", 0), new TextKey("config_readonly", 0),
            new TextKey("config_invalid", 0), new TextKey("config_stale", 0), new TextKey("config_saved", 0),
            new TextKey("config_unknown", 0), new TextKey("config_failed", 0), new TextKey("ui_config_back", 0),
            new TextKey("ui_config_hint", 0), new TextKey("ui_settings_delegation", 0), new TextKey("ui_config_open", 0), new TextKey("ui_config_select", 0),
            new TextKey("ui_config_write_warning", 0), new TextKey("ui_config_restart", 0), new TextKey("ui_config_choose_value", 0),

            new TextKey("teleport_usage", 0), new TextKey("teleport_unavailable", 0), new TextKey("teleport_unknown", 0),
            new TextKey("teleport_expired", 0), new TextKey("teleport_declined", 0), new TextKey("teleport_busy", 0),
            new TextKey("teleport_waiting", 0), new TextKey("teleport_accepted", 0), new TextKey("teleport_prompt_title", 0),
            new TextKey("teleport_prompt_goto", 1), new TextKey("teleport_prompt_bring", 1), new TextKey("teleport_accept", 0), new TextKey("teleport_decline", 0),
            new TextKey("teleport_unsafe", 0), new TextKey("teleport_arrived", 0), new TextKey("teleport_recovering", 0),
            new TextKey("ui_goto", 0), new TextKey("ui_bring", 0),

            new TextKey("delve_unavailable", 0), new TextKey("delve_not_checked", 0), new TextKey("delve_counts", 5),
            new TextKey("delve_schedule", 4), new TextKey("delve_none_active", 0),
            new TextKey("delve_requested_skip", 1), new TextKey("delve_requested_due", 1),
            new TextKey("ui_delve_actions", 0), new TextKey("ui_delve_kinds", 0), new TextKey("ui_delve_request", 0),
            new TextKey("ui_delve_select", 0), new TextKey("ui_delve_request_warning", 0),
            new TextKey("ui_delve_dryrun", 0), new TextKey("ui_delve_dryrun_hint", 0), new TextKey("ui_delve_scope", 0),
            new TextKey("delve_kind_fullreset", 0), new TextKey("delve_kind_chests", 0), new TextKey("delve_kind_mudpiles", 0),
            new TextKey("delve_kind_frostcavecrystals", 0), new TextKey("delve_kind_blackcores", 0), new TextKey("delve_kind_morkhalla", 0),
            new TextKey("delve_kind_hole", 0), new TextKey("delve_kind_ancientarmor", 0), new TextKey("delve_kind_obsidian", 0),
            new TextKey("delve_kind_flametal", 0), new TextKey("delve_kind_ice", 0), new TextKey("delve_kind_queen", 0),
            new TextKey("delve_kind_campspawners", 0), new TextKey("delve_kind_dungeonspawners", 0),

            new TextKey("ui_top_left", 0), new TextKey("ui_mute", 0), new TextKey("ui_unmute", 0),
            new TextKey("ui_freeze_player", 0), new TextKey("ui_unfreeze_player", 0), new TextKey("ui_mute_duration", 0),
            new TextKey("mute_persistence_unknown", 0), new TextKey("ui_on", 0), new TextKey("ui_off", 0),
            new TextKey("ui_resume_time", 0), new TextKey("ui_ward_on", 0), new TextKey("ui_ward_off", 0),
            new TextKey("ui_terrain", 0), new TextKey("ui_drops", 0), new TextKey("ui_world_console_result", 0), new TextKey("ui_invalid", 0), new TextKey("ui_request_failed", 0), new TextKey("ui_pending", 0),
            new TextKey("ui_apply", 0), new TextKey("ui_cancel", 0), new TextKey("ui_confirm", 0),
            new TextKey("ui_hold", 0), new TextKey("ui_hold_progress", 1),
            new TextKey("ui_read_invalid", 0), new TextKey("ui_read_failed", 0), new TextKey("ui_page", 3), new TextKey("ui_audit_bounded", 0),
            new TextKey("ui_radius", 0),

            new TextKey("ui_tab_people", 0), new TextKey("ui_tab_moderation", 0),
            new TextKey("ui_tab_messages", 0), new TextKey("ui_tab_world", 0), new TextKey("ui_tab_regeneration", 0),
            new TextKey("ui_tab_server_config", 0),
            new TextKey("ui_players", 0), new TextKey("ui_permitted", 0), new TextKey("ui_admins", 0),
            new TextKey("ui_permit", 0), new TextKey("ui_unpermit", 0),
            new TextKey("ui_admin_add", 0), new TextKey("ui_admin_remove", 0), new TextKey("ui_platform_id", 0),
            new TextKey("ui_admin_readonly", 0), new TextKey("ui_select_identity", 0),

            new TextKey("message_saved", 0), new TextKey("message_stale", 0), new TextKey("message_invalid", 0),
            new TextKey("message_unknown", 0), new TextKey("message_failed", 0),
            new TextKey("ui_motd", 0), new TextKey("ui_motd_hint", 0), new TextKey("ui_announcements", 0),
            new TextKey("ui_announcement_hint", 0), new TextKey("ui_add", 0), new TextKey("ui_edit", 0),
            new TextKey("ui_remove", 0), new TextKey("ui_clear", 0), new TextKey("ui_announcement_every", 1),
            new TextKey("ui_add_announcement", 0), new TextKey("ui_edit_announcement", 0),
            new TextKey("ui_select_announcement", 0), new TextKey("ui_repeat_minutes", 0),
            new TextKey("ui_remove_announcement", 0), new TextKey("ui_clear_announcements_warning", 0),

            new TextKey("ui_delve_due", 0), new TextKey("ui_delve_nearest", 0),
            new TextKey("delve_position_unknown", 0), new TextKey("delve_site_requested", 0),
            new TextKey("delve_site_unknown", 0), new TextKey("delve_site_due", 0), new TextKey("ui_delve_site_scope", 0),
            new TextKey("delve_nearest_none", 0), new TextKey("delve_nearest_queued", 2), new TextKey("delve_nearest_refused", 0),
            new TextKey("ui_delve_reset_nearest", 0), new TextKey("ui_delve_reset_nearest_warning", 0),
            new TextKey("ui_delve_nature", 0), new TextKey("ui_delve_nature_scope", 0),
            new TextKey("pickup_usage", 0), new TextKey("pickup_set", 1), new TextKey("pickup_reset", 1),
            new TextKey("ui_pickup_radius", 0), new TextKey("ui_pickup_radius_hint", 0),
            new TextKey("ui_regenerate_nature", 0), new TextKey("ui_regenerate_nature_warning", 0),
            new TextKey("ui_reset_resources", 0), new TextKey("ui_reset_resources_warning", 0),
            new TextKey("ui_settings_delegation_hint", 0),
            new TextKey("ui_freeze_hint", 0), new TextKey("ui_top_left_hint", 0), new TextKey("ui_clock_hint", 0),
            new TextKey("ui_reason_hint", 0), new TextKey("ui_minutes_hint", 0), new TextKey("ui_platform_id_hint", 0),
            new TextKey("ui_duration_hint", 0), new TextKey("ui_terrain_radius_hint", 0), new TextKey("ui_message_hint", 0),
            new TextKey("ui_apply_hint", 0), new TextKey("ui_cancel_hint", 0),
            new TextKey("ui_help_close", 0), new TextKey("ui_help_refresh", 0), new TextKey("ui_help_previous", 0),
            new TextKey("ui_help_next", 0), new TextKey("ui_help_identity_lists", 0), new TextKey("ui_help_delve_views", 0),
            new TextKey("ui_help_moderation_views", 0), new TextKey("ui_help_select", 0),
            new TextKey("ui_help_tab_people", 0), new TextKey("ui_help_tab_moderation", 0),
            new TextKey("ui_help_tab_messages", 0), new TextKey("ui_help_tab_world", 0),
            new TextKey("ui_help_tab_regeneration", 0),
            new TextKey("ui_help_kick", 0), new TextKey("ui_help_ban", 0), new TextKey("ui_help_tempban", 0),
            new TextKey("ui_help_warn", 0), new TextKey("ui_help_mute", 0), new TextKey("ui_help_unmute", 0),
            new TextKey("ui_help_freeze_player", 0), new TextKey("ui_help_unfreeze_player", 0),
            new TextKey("ui_help_goto", 0), new TextKey("ui_help_bring", 0),
            new TextKey("ui_help_unban", 0), new TextKey("ui_help_permit", 0), new TextKey("ui_help_unpermit", 0),
            new TextKey("ui_help_admin_add", 0), new TextKey("ui_help_admin_remove", 0), new TextKey("ui_help_broadcast", 0),
            new TextKey("ui_help_shutdown", 0), new TextKey("ui_help_cancel_shutdown", 0), new TextKey("ui_help_save_world", 0),
            new TextKey("ui_help_motd", 0), new TextKey("ui_help_announcements", 0), new TextKey("ui_help_seed", 0),
            new TextKey("ui_help_time", 0), new TextKey("ui_help_resume_time", 0), new TextKey("ui_help_ward_on", 0),
            new TextKey("ui_help_ward_off", 0), new TextKey("ui_help_terrain", 0), new TextKey("ui_help_drops", 0), new TextKey("ui_help_add", 0), new TextKey("ui_help_edit", 0),
            new TextKey("ui_help_remove", 0),

            new TextKey("ui_grants", 0), new TextKey("ui_help_grants", 0), new TextKey("ui_grant_world", 0),
            new TextKey("ui_help_grant_world", 0), new TextKey("ui_grant_spawn", 0), new TextKey("ui_help_grant_spawn", 0),
            new TextKey("ui_grant_teleport", 0), new TextKey("ui_help_grant_teleport", 0), new TextKey("ui_grant_freeze", 0),
            new TextKey("ui_help_grant_freeze", 0), new TextKey("ui_grant_inventory", 0), new TextKey("ui_help_grant_inventory", 0),
            new TextKey("ui_grant_ward", 0), new TextKey("ui_help_grant_ward", 0),
            new TextKey("ui_inventory", 0), new TextKey("ui_help_inventory", 0), new TextKey("ui_inventory_empty", 0),
            new TextKey("ui_inventory_take", 0), new TextKey("ui_inventory_delete", 0), new TextKey("ui_inventory_take_body", 2),
            new TextKey("ui_inventory_delete_body", 2), new TextKey("ui_inventory_delete_again", 2),
            new TextKey("ui_inventory_stored", 0), new TextKey("ui_inventory_dropped", 0), new TextKey("ui_inventory_deleted", 0),
            new TextKey("ui_inventory_missing", 0), new TextKey("ui_inventory_busy", 0), new TextKey("ui_inventory_denied", 0),
            new TextKey("ui_inventory_failed", 0), new TextKey("ui_inventory_offline", 0), new TextKey("ui_select_item", 0),
            new TextKey("ui_permissions_loading", 0), new TextKey("ui_permissions_failed", 0), new TextKey("ui_permissions_empty", 0),
            new TextKey("ui_grant_add", 0), new TextKey("ui_help_grant_add", 0), new TextKey("ui_grant_remove", 0),
            new TextKey("ui_help_grant_remove", 0), new TextKey("grant_saved", 0), new TextKey("grant_unchanged", 0),
            new TextKey("grant_unsaved", 0), new TextKey("ui_grant_subadmin", 0), new TextKey("ui_help_grant_subadmin", 0),
            new TextKey("ui_subadmin_confirm_1", 1), new TextKey("ui_subadmin_confirm_2", 1),
            new TextKey("ui_subadmin_revoke_self", 0), new TextKey("ui_subadmin_revoke_self_hint", 0), new TextKey("ui_subadmin_revoke_self_confirm", 0),
        });
    }
}
