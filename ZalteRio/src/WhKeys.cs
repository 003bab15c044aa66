/*
 * Setting keys, modes and location kinds for compartments inside one branch, plus the rules for
 * building and splitting stock keys. A stock key is either the branch id alone or branch, '~',
 * location. StockKey builds it, and BranchOfKey and LocationOfKey take it apart. Generated
 * location ids are "L" followed by a number, which IsMadeLocationId checks.
 */
using System;

namespace ZalteRio
{
    // In-shop compartments inside one branch, with an owner's own names for them.
    public static class WhKeys
    {
        /// <summary>
        /// Plan and Module hold the same value, and Switch is the same key as KOn.
        /// </summary>
        public const string Plan = "warehouses";
        public const string Switch = "wh_on";
        public const string Module = "warehouses";

        public const string KOn = "wh_on";
        public const string KTransit = "wh_transit";
        public const string KLateDays = "wh_late_days";
        public const string KSerialCats = "wh_serial_cats";
        public const string KBlind = "wh_blind";

        public const string ModeInstant = "instant";
        public const string ModeTransit = "transit";

        public const int LateDaysDefault = 3;

        // The kinds the till knows as words; anything else falls to the floor kind.
        public const string Floor = "floor";
        public const string Back = "back";
        public const string Warehouse = "warehouse";
        public const string Van = "van";
        public const string Consignment = "consignment";
        public static readonly string[] Kinds = { Floor, Back, Warehouse, Van, Consignment };

        /// <summary>
        /// The five setting keys declared above.
        /// </summary>
        public static readonly string[] AllKeys =
            { KOn, KTransit, KLateDays, KSerialCats, KBlind };

        public static bool KnownKind(string k)
        {
            // A null kind counts as "", which is not a kind. The match is exact and
            // case-sensitive.
            return Array.IndexOf(Kinds, k ?? "") >= 0;
        }

        // One key for "which branch" everywhere stock or a transfer is written: a BRANCH
        // key for the shelf or a whole branch, and a LOCATION key for a compartment.
        public const char Sep = '~';

        public static string StockKey(string branch, string location)
        {
            // For example, ("B1", "L3") gives "B1~L3". An empty location, or one equal to the
            // branch, gives just "B1", and a null branch in that case gives "".
            return string.IsNullOrEmpty(location) || location == branch ? (branch ?? "") : branch + Sep + location;
        }

        public static bool IsLocationKey(string key)
        {
            // The separator has to come after at least one character, so "~L3" is not a location
            // key.
            return !string.IsNullOrEmpty(key) && key.IndexOf(Sep) > 0;
        }

        public static string BranchOfKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }
            var i = key.IndexOf(Sep);
            // "B1~L3" gives "B1", and a key with no separator is returned whole.
            return i <= 0 ? key : key.Substring(0, i);
        }

        public static string LocationOfKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }
            var i = key.IndexOf(Sep);
            // "B1~L3" gives "L3". A key with no separator is returned whole, so for a branch key
            // this returns the branch id.
            return i <= 0 ? key : key.Substring(i + 1);
        }

        public const int MaxLocations = 50;
        public const int MaxNameLength = 60;
        public const int MaxBinLength = 20;

        public static string NewLocationId(long n)
        {
            // For example, 12 gives "L12". A negative number gives "L-12", which IsMadeLocationId
            // rejects.
            return "L" + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool IsMadeLocationId(string id)
        {
            // Needs an uppercase 'L' followed by at least one ASCII digit and nothing else, so "L"
            // alone and "l12" fail.
            if (string.IsNullOrEmpty(id) || id.Length < 2 || id[0] != 'L')
            {
                return false;
            }
            for (int i = 1; i < id.Length; i++)
            {
                if (id[i] < '0' || id[i] > '9')
                {
                    return false;
                }
            }
            return true;
        }

        public static string KindKey(string kind)
        {
            // Null or unknown kinds map to the floor key, "wh_kind_floor".
            return "wh_kind_" + (KnownKind(kind) ? kind : Floor);
        }
    }
}
