/*
 * Adds Keepsake's page to Risk of Options, with a description and a button. The button opens a
 * confirmation dialog, and only its Delete action calls Engine.ResetAll and logs how many settings
 * went back to the pack default. Start calls Register only when Risk of Options is loaded.
 */
using System;
using System.Runtime.CompilerServices;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2.UI;

namespace BriviTo.Keepsake
{
    /// <summary>
    /// Keepsake's Risk of Options page: a description and a button that
    /// deletes keepsake.cfg after asking to confirm.
    /// </summary>
    internal static class RiskOfOptionsCompat
    {
        const string Guid = "BriviTo.Keepsake";
        const string Name = "Keepsake";

        /// <summary>
        /// Not inlined, so the RiskOfOptions types this method uses are only resolved when it runs,
        /// which Start allows only after finding that plugin.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            ModSettingsManager.SetModDescription("Keeps your choices for supported mods across modpack updates. They're saved in keepsake.cfg in the game folder.", Guid, Name);
            ModSettingsManager.AddOption(new GenericButtonOption("Delete keepsake.cfg", "Saved Choices", "Deletes keepsake.cfg and forgets every choice Keepsake has saved. Asks to confirm first.", "Delete", ConfirmDelete), Guid, Name);
        }

        static void ConfirmDelete()
        {
            SimpleDialogBox dialog;
            // If the dialog can't be created, the handler returns before anything is reset.
            try { dialog = SimpleDialogBox.Create(null); }
            catch (Exception e)
            {
                KeepsakePlugin.Caution("Couldn't open the confirmation dialog; keepsake.cfg was not deleted. " + e.Message);
                return;
            }
            dialog.headerToken = new SimpleDialogBox.TokenParamsPair("Delete keepsake.cfg?");
            dialog.descriptionToken = new SimpleDialogBox.TokenParamsPair("This forgets every choice Keepsake has saved for you and puts those settings back to your modpack's defaults. It can't be undone!!!");
            // DeleteNow runs only from this button; Cancel closes the dialog without calling it.
            dialog.AddActionButton(DeleteNow, "Delete", true);
            dialog.AddCancelButton("Cancel");
        }

        static void DeleteNow()
        {
            // Without an engine there is nothing to reset, so the click does nothing.
            if (KeepsakePlugin.Engine == null) return;
            try
            {
                // ResetAll's return value is the count given in the log message; any exception is
                // logged as a failed delete.
                int reset = KeepsakePlugin.Engine.ResetAll();
                KeepsakePlugin.Say("Deleted " + KeepsakePlugin.KeepsakeCfgPath + "; " + reset + " setting(s) went back to the pack default.");
            }
            catch (Exception e) { KeepsakePlugin.Caution("Couldn't delete keepsake.cfg: " + e.Message); }
        }
    }
}
