/*
 * Holds Steamworks UGC items in one static, mutable list shared process-wide.
 */
using System.Collections.Generic;
using Steamworks.Ugc;

public static class LoadedWorkshopSubscriptions
{
    public static List<Item> Mods = new List<Item>();
}
