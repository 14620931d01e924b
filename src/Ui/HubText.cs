/*
 * Holds the English texts for the hub sign editor, the hub building piece, the hub tab and the hub
 * messages as one static table from localization key to text. Nothing here looks a key up; callers
 * read En by key. Several entries carry numbered placeholders such as {0} and {1}, which the
 * caller fills in that order.
 */
using System.Collections.Generic;

namespace SteveTheTroll.Ui
{
    /// <summary>
    /// Default English strings for the Troll Hub: sign editor, hub piece,
    /// hub tab and messages, keyed by their localization key.
    /// </summary>
    internal static class HubText
    {
        /// <summary>
        /// The table is built once, when the class is first used. The collection initializer calls
        /// Add, so a repeated key would throw during type initialization and make the whole class
        /// unusable; every key must stay unique. The field is readonly, but the dictionary it
        /// points to can still be changed. Placeholder counts matter: stevethetroll_hub_return
        /// takes four values ({0} to {3}) and stevethetroll_hub_tab_count takes two. The 500 m,
        /// 1000 m and 10-hub figures are written into the text rather than being placeholders, so
        /// they must be edited here if those values change.
        /// </summary>
        internal static readonly Dictionary<string, string> En =
            new Dictionary<string, string>
            {
                // sign editor
                { "stevethetroll_sign_title", "Troll Hub sign" },
                { "stevethetroll_sign_esc_close", "Esc closes" },
                { "stevethetroll_sign_name", "Name" },
                { "stevethetroll_sign_emoji", "Emoji" },
                { "stevethetroll_sign_emoji_note", "Click an emoji to add it to the name." },
                { "stevethetroll_sign_text", "Text" },
                { "stevethetroll_sign_font", "Font" },
                { "stevethetroll_sign_font_default", "Sign default" },
                { "stevethetroll_sign_style", "Style" },
                { "stevethetroll_sign_bold", "Bold" },
                { "stevethetroll_sign_italic", "Italic" },
                { "stevethetroll_sign_underline", "Underline" },
                { "stevethetroll_sign_strike", "Strike" },
                { "stevethetroll_sign_upper", "Upper case" },
                { "stevethetroll_sign_align", "Alignment" },
                { "stevethetroll_sign_left", "Left" },
                { "stevethetroll_sign_center", "Centre" },
                { "stevethetroll_sign_right", "Right" },
                { "stevethetroll_sign_spacing", "Letter spacing" },
                { "stevethetroll_sign_colour", "Text colour" },
                { "stevethetroll_sign_letters", "Letter colours" },
                { "stevethetroll_sign_letters_note",
                    "Click letters to select them, then pick a colour, Paint, Rainbow or Gradient." },
                { "stevethetroll_sign_all", "All" },
                { "stevethetroll_sign_none", "None" },
                { "stevethetroll_sign_paint", "Paint" },
                { "stevethetroll_sign_rainbow", "Rainbow" },
                { "stevethetroll_sign_gradient", "Gradient" },
                { "stevethetroll_sign_clear", "Clear" },
                { "stevethetroll_sign_pref", "Preferred style" },
                { "stevethetroll_sign_pref_save", "Save as preferred" },
                { "stevethetroll_sign_pref_use", "Use preferred" },
                { "stevethetroll_sign_reset", "Reset style" },
                { "stevethetroll_sign_pref_saved", "Preferred style saved." },
                { "stevethetroll_sign_pref_failed", "Could not save the preferred style." },
                { "stevethetroll_sign_pref_none", "No preferred style saved yet." },
                { "stevethetroll_sign_pref_used", "Preferred style used." },
                { "stevethetroll_sign_reset_done", "Style reset." },
                { "stevethetroll_sign_select_first", "Select letters first." },
                { "stevethetroll_sign_name_full", "The name is full." },
                { "stevethetroll_sign_letters_reset",
                    "Every letter had its own colour: cleared, so the text colour shows." },
                { "stevethetroll_sign_save", "Save" },
                { "stevethetroll_sign_cancel", "Cancel" },

                // hub piece, hub tab and messages
                { "stevethetroll_hub_piece", "Troll Hub" },
                { "stevethetroll_hub_piece_desc",
                    "Where your tamed trolls go when you log out and where they unload. Serves 500 m around it. Removing it gives back what it cost." },
                { "stevethetroll_hub_tab", "Troll Hub" },
                { "stevethetroll_hub_tab_heading", "Your Troll Hubs" },
                { "stevethetroll_hub_tab_note",
                    "A Troll Hub serves a 500 m circle: trolls unload there, rest there when you log out and heal there. Hubs stand at least 1000 m apart; 10 at most." },
                { "stevethetroll_hub_tab_none",
                    "You have no Troll Hub yet. Build one with the hammer (KY-Items)." },
                { "stevethetroll_hub_tab_locked",
                    "The Troll Hub appears in the hammer menu once the Steve The Troll set bonus has been active." },
                { "stevethetroll_hub_tab_trolls", "Trolls" },
                { "stevethetroll_hub_tab_no_trolls", "no troll" },
                { "stevethetroll_hub_tab_assign", "Assign trolls" },
                { "stevethetroll_hub_tab_auto", "Nearest hub" },
                { "stevethetroll_hub_tab_hubs_off", "Troll Hubs are switched off in the config." },
                { "stevethetroll_hub_tab_where", "{0} m from you" },
                { "stevethetroll_hub_tab_count", "{0} of {1} hubs" },
                { "stevethetroll_hub_msg_toomany", "You already have {0} Troll Hubs." },
                { "stevethetroll_hub_msg_tooclose", "Too close to another Troll Hub ({0} m, at least {1} m)." },
                { "stevethetroll_hub_msg_uneven", "The ground is too uneven for a Troll Hub." },
                { "stevethetroll_hub_msg_locked", "The Troll Hub is not unlocked yet." },
                { "stevethetroll_hub_msg_unlocked",
                    "The Troll Hub can now be built with the hammer (KY-Items)." },
                { "stevethetroll_hub_msg_half",
                    "Your trolls need a Troll Hub: none within {0} m, so they work at half speed." },
                { "stevethetroll_hub_msg_built", "{0} built." },
                { "stevethetroll_hub_return", "{0} is {1} m from {2} - walks back to it ({3} m farm zone)." },
                { "stevethetroll_hub_return_done", "{0} is back in the farm zone of {1}." },
                { "stevethetroll_hub_hover_edit", "rename" },
            };
    }
}
