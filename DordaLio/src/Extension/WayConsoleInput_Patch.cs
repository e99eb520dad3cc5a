/*
 * Postfix on Console.InputText that lets the admin host trigger a shrine reset from console
 * commands. A match prints a long notice to the console, sends the delete RPC with an empty
 * package, and regenerates zone locations locally.
 */
using HarmonyLib;

namespace DordaLio.Extension;

[HarmonyPatch(typeof(Console), "InputText")]
public static class WayConsoleInput_Patch
{
    //When console text is submitted
    private static void Postfix(Console __instance)
    {
        string text = __instance.m_input.text;
        string[] inputs = text.Split(' ');

        // Non-admins return before any command matching, so none of these commands do anything for
        // them.
        if (!DordaLioPlugin.isAdmin)
        {
            return;
        }

        // The first two commands must match the first space-separated token exactly, including
        // case. The third compares the whole lowercased text, so "/WAYSHRINE_ALT2" matches but
        // "/wayshrine_alt2 x" does not.
        if (inputs[0] == "/wayshrine_rg" || inputs[0] == "/wayshrine_alt1" || text.ToLower() == "/wayshrine_alt2")
        {
            __instance.AddString("Relocating Wayshrine: " +
                              " is a preview of upcoming changes to the Portal Reset mod. " +
                              "\nI highly suggest you do not update your version of this mod until Portal Reset has been released, " +
                              "There will be limited time to notify you when a release is fianlly made. " +
                              "\nIn addition to previewing the reset options, I've also added an admin command to move the prefab " +
                              "portal to your current location and reset its cooldown. This command can be run using \"/prefab_reset\". " +
                              "You will not be able to move a player portal. It will not move over other known portals.");

            ZRoutedRpc.instance.InvokeRoutedRPC(DordaLioPlugin.DeleteWayZDOs_RPC, new ZPackage());
            ZoneSystem.instance.GenerateLocations();
        }
    }
}
