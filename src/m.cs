/*
 * Holds five shared static string-to-integer dictionaries, none initialized here, so each is null
 * until something assigns it.
 */
using System.Collections.Generic;
using System.Windows.Forms;

class m
{
    internal static Dictionary<string, int> ep;

    internal static Dictionary<string, int> eq;
    internal static Dictionary<string, int> er;
    internal static Dictionary<string, int> et;
    internal static Dictionary<string, int> eu;
}
