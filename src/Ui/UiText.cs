/*
 * Maps menu keys to English display strings through one static dictionary, and English reads from
 * it, returning the key itself when no entry exists. Keys are matched exactly and
 * case-sensitively. Several values contain composite-format placeholders such as {0}, {1} or {3}.
 * Any string.Format call on them must pass at least one more argument than the highest index, or
 * it throws FormatException.
 */
using System.Collections.Generic;

namespace SteveTheTroll.Ui
{
    /// <summary>
    /// Plain-text menu strings. Every panel resolves its label by key, so a
    /// language mod can localize the same keys.
    /// </summary>
    internal static class UiText
    {
        /// <summary>
        /// English text for a key, falling back to the key when unset.
        /// </summary>
        internal static string English(string key)
        {
            // Dictionary.TryGetValue throws ArgumentNullException for a null key, so English(null)
            // throws instead of falling back.
            string text;
            // English("stevethetroll_yes") returns "Yes". An unknown key such as
            // "stevethetroll_foo" comes back unchanged, so a missing entry shows up as its raw key
            // in the menu rather than as blank text.
            return En.TryGetValue(key, out text) ? text : key;
        }

        /// <summary>
        /// The collection initializer calls Add for each pair, so a repeated key throws
        /// ArgumentException while the class is first initialized, and every later use of UiText
        /// then fails. Repeated values such as "Troll" are fine. The field is readonly, but the
        /// dictionary is not. Entries added or replaced at runtime are seen by English immediately.
        /// </summary>
        internal static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "stevethetroll_menu_title", "SteveTheTroll" },
            { "stevethetroll_tab_settings", "Settings" },
            { "stevethetroll_menu_footer", "Esc to close" },
            { "stevethetroll_slippers", "Fluffy Slippers" },
            { "stevethetroll_slippers_desc", "Soft, fluffy plush slippers with a fur-lined rim. Warm toes, brave heart." },
            { "stevethetroll_se_frost", "Fluffy feet" },
            { "stevethetroll_costume_helmet", "Troll Mascot Head" },
            { "stevethetroll_costume_helmet_desc", "A big plush troll head with ears, fangs and a straw tuft. Nobody will know it is you." },
            { "stevethetroll_costume_chest", "Troll Mascot Suit" },
            { "stevethetroll_costume_chest_desc", "The fluffy top of a troll mascot suit, with clawed mitts and a straw collar." },
            { "stevethetroll_costume_legs", "Troll Mascot Trousers" },
            { "stevethetroll_costume_legs_desc", "Plush troll trousers with a straw loincloth and big clawed feet (the Fluffy Slippers fit right in)." },
            { "stevethetroll_msg_costume_unlocked", "Steve likes your slippers: the troll costume can now be crafted at the workbench." },
            { "stevethetroll_se_set", "Steve The Troll" },
            { "stevethetroll_se_stamina", "Stamina usage" },
            { "stevethetroll_se_set_tooltip", "The troll rush runs through your whole body: your strides grow long, your back grows strong enough to haul a forest, and the trolls of the land smell a friend. Up to 5 tamed trolls follow your lead." },
            { "stevethetroll_club", "Troll Club" },
            { "stevethetroll_club_desc", "A whole tree trunk with a rope grip. Swing it with both hands, like a troll." },
            { "stevethetroll_se_frost_tooltip", "Warm, fluffy slippers: resistant to frost." },
            { "stevethetroll_tab_slippers", "Slippers" },
            { "stevethetroll_tab_costume", "Costume" },
            { "stevethetroll_details_set", "Set" },
            { "stevethetroll_details_set_worn", "Pieces worn" },
            { "stevethetroll_details_set_active", "active" },
            { "stevethetroll_details_set_effects", "Set bonus" },
            { "stevethetroll_details_slot_helmet", "Helmet" },
            { "stevethetroll_details_slot_chest", "Chest" },
            { "stevethetroll_details_slot_legs", "Legs" },
            { "stevethetroll_details_blunt", "Blunt" },
            { "stevethetroll_details_chop", "Chop" },
            { "stevethetroll_details_pickaxe", "Pickaxe" },
            { "stevethetroll_set_move", "+{0} % movement speed" },
            { "stevethetroll_se_carry", "Carry weight" },
            { "stevethetroll_tab_mytrolls", "My trolls" },
            { "stevethetroll_mytrolls_heading", "Your tamed trolls" },
            { "stevethetroll_mytrolls_note", "Follow calls a troll to you (a far one appears next to you). Kill asks first." },
            { "stevethetroll_mytrolls_dead", "dead" },
            { "stevethetroll_troll_distance", "Distance" },
            { "stevethetroll_follow", "Follow" },
            { "stevethetroll_kill", "Kill" },
            { "stevethetroll_kill_confirm", "Kill {0}?" },
            { "stevethetroll_yes", "Yes" },
            { "stevethetroll_no", "No" },
            { "stevethetroll_follow_now", "{0} follows you." },
            { "stevethetroll_follow_brought", "{0} was far away - it is next to you now and follows you." },
            { "stevethetroll_kill_done", "{0} was killed." },
            { "stevethetroll_kill_brought", "{0} was far away - it is brought to you and dies here." },
            { "stevethetroll_order_other", "{0} is run by another player's game right now - try again near it." },
            { "stevethetroll_order_unknown", "That troll is not in this world." },
            { "stevethetroll_set_carry", "+{0} % carry weight" },
            { "stevethetroll_set_stamina", "{0} % stamina use" },
            { "stevethetroll_set_trolls", "Up to {0} tamed trolls" },
            { "stevethetroll_set_stagger", "-{0} % stagger" },
            { "stevethetroll_tab_troll", "Troll work" },
            { "stevethetroll_viewer_hint", "Drag: turn - right-drag: move - wheel: zoom" },
            { "stevethetroll_viewer_reset", "Reset" },
            { "stevethetroll_viewer_unavailable", "3D view not available here" },
            { "stevethetroll_details_unavailable", "No item data (load a world first)." },
            { "stevethetroll_costume_locked", "Craft all four Troll costume items (head, suit, trousers and club) to see the set here." },
            { "stevethetroll_details_general", "General" },
            { "stevethetroll_details_crafting", "Crafting" },
            { "stevethetroll_details_slot", "Slot" },
            { "stevethetroll_details_slot_utility", "Utility" },
            { "stevethetroll_details_armor", "Armor" },
            { "stevethetroll_details_frost", "Frost" },
            { "stevethetroll_details_resistant", "Resistant" },
            { "stevethetroll_details_none", "-" },
            { "stevethetroll_details_worn", "Worn now" },
            { "stevethetroll_details_quality", "Quality" },
            { "stevethetroll_details_not_worn", "Not worn" },
            { "stevethetroll_details_station", "Crafted at" },
            { "stevethetroll_details_level", "level" },
            { "stevethetroll_details_recipe", "Recipe" },
            { "stevethetroll_details_upgrade", "Each upgrade" },
            { "stevethetroll_details_max_quality", "Max quality" },
            { "stevethetroll_details_q1", "Quality 1" },
            { "stevethetroll_details_qmax", "Quality" },
            { "stevethetroll_focus_heading", "Focus farming" },
            { "stevethetroll_focus_note", "Pick what each tamed troll gathers first. No focus: Yggdrasil wood, Ancient bark, Iron scrap, Fine wood, Silver ore, Copper ore, Core wood, Fine wood, Tin ore, then Wood - the first one found nearby." },
            { "stevethetroll_focus_label", "Farm" },
            { "stevethetroll_focus_none", "No focus" },
            { "stevethetroll_focus_wood", "Wood" },
            { "stevethetroll_focus_finewood", "Fine wood" },
            { "stevethetroll_focus_corewood", "Core wood" },
            { "stevethetroll_focus_copper", "Copper ore" },
            { "stevethetroll_focus_tin", "Tin ore" },
            { "stevethetroll_focus_yggdrasilwood", "Yggdrasil wood" },
            { "stevethetroll_focus_elderbark", "Ancient bark" },
            { "stevethetroll_focus_ironscrap", "Iron scrap" },
            { "stevethetroll_focus_silver", "Silver ore" },
            { "stevethetroll_focus_blackwood", "Blackwood" },
            { "stevethetroll_focus_blackmarble", "Black marble" },
            { "stevethetroll_focus_timberwood", "Timberwood" },
            { "stevethetroll_focus_goldore", "Gold ore" },
            { "stevethetroll_focus_flametal", "Flametal" },
            { "stevethetroll_tab_trolls", "Trolls" },
            { "stevethetroll_troll_default", "Troll" },
            { "stevethetroll_troll_none", "No tamed troll yet. Wear the slippers near a wild troll for a minute." },
            { "stevethetroll_troll_name", "Troll" },
            { "stevethetroll_troll_doing", "Doing" },
            { "stevethetroll_troll_farming", "Farming now" },
            { "stevethetroll_troll_backpack", "Backpack" },
            { "stevethetroll_troll_stacks", "{0} / {1} stacks" },
            { "stevethetroll_troll_lastseen_note", "* = far away: last seen values; a new focus is used when the troll is near you again." },
            { "stevethetroll_troll_pick", "Troll" },
            { "stevethetroll_troll_general", "Troll" },
            { "stevethetroll_troll_status", "Doing" },
            { "stevethetroll_troll_lastseen", "last seen" },
            { "stevethetroll_troll_stars", "Stars" },
            { "stevethetroll_troll_health", "Health" },
            { "stevethetroll_troll_damage", "Damage" },
            { "stevethetroll_troll_position", "Position" },
            { "stevethetroll_troll_bed", "Distance from your bed" },
            { "stevethetroll_troll_nobed", "no bed set" },
            { "stevethetroll_troll_hubdist", "Distance from {0}" },
            { "stevethetroll_status_unknown", "Unknown" },
            { "stevethetroll_status_following", "Following you" },
            { "stevethetroll_status_staying", "Staying" },
            { "stevethetroll_status_fighting", "Fighting" },
            { "stevethetroll_status_coming", "Coming to you" },
            { "stevethetroll_status_dead", "Dead" },
            { "stevethetroll_troll_attacks", "Damage" },
            { "stevethetroll_troll_resists", "Resistances" },
            { "stevethetroll_troll_every", "every" },
            { "stevethetroll_troll_noattacks", "not known yet (seen when the troll is near you)" },
            { "stevethetroll_troll_died", "{0} has died." },
            { "stevethetroll_gofarm", "Go farm" },
            { "stevethetroll_gofarm_far", "{0} is too far away to get orders." },
            { "stevethetroll_gofarm_started", "{0} goes to farm {1}." },
            { "stevethetroll_status_farming", "Farming" },
            { "stevethetroll_troll_waits", "{0} is here and waits for your orders." },
            { "stevethetroll_troll_coming", "{0} is coming!" },
            { "stevethetroll_hover_follow", "Follow" },
            { "stevethetroll_backpack_chest", "Backpack chest {0}" },
            { "stevethetroll_backpack_hover", "{0}'s backpack - chest {1}" },
            { "stevethetroll_backpack_full", "{0}'s backpack is full - walking to {1}." },
            { "stevethetroll_backpack_dropped", "{0}'s backpack dropped in {1} cargo crate(s)." },
            { "stevethetroll_order_attack", "{0} attacks {1}!" },
            { "stevethetroll_order_break", "{0} goes to break {1}." },
            { "stevethetroll_home_noslippers", "{0} goes back to your bed and waits (no slippers)." },
            { "stevethetroll_depot_done", "{0} emptied its backpack into the troll depot ({1} stacks)." },
            { "stevethetroll_depot_full", "{0} could not put {1} stack(s) into the troll depot - no room for more depots near your bed." },
            { "stevethetroll_depot_nospot", "{0} found no place for a troll depot near {1}." },
            { "stevethetroll_hover_stay", "Stay" },
            { "stevethetroll_farm_auto", "{0} got no orders and goes farming {1}." },
            { "stevethetroll_farm_nothing", "{0} found nothing to farm within {1} m and waits." },
            { "stevethetroll_dest_bed", "your bed" },
            { "stevethetroll_farm_home", "{0} is at {1} and waits." },
            { "stevethetroll_under_attack", "{0} is under attack. Attacking back." },
            { "stevethetroll_stuck_short", "stuck" },
            { "stevethetroll_troll_stuck", "{0} is stuck at {1} / {2} - it has not moved for {3} s." },
            { "stevethetroll_ledger_missing", "{0} of your trolls are no longer in this world - {1} was last seen at {2} / {3}." },
            { "stevethetroll_focus_following", "Your troll is following you. Press E on it so it stays, or press Go farm - then it farms {0}." },
        };
    }
}
