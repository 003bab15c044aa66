using System;
using System.Collections.Generic;

namespace ZalteRio.Consolidation
{
    /// <summary>
    /// Roles and statuses as they sit on disk. Every comparison in the group
    /// feature is made against these canonical lower-case tokens.
    /// </summary>
    public static class GroupKeys
    {
        public const string Plan = "group";

        public const string RoleOwner = "owner";
        public const string RoleViewer = "viewer";
        public const string RoleAccountant = "accountant";

        public static readonly string[] Roles =
        {
            RoleOwner,
            RoleViewer,
            RoleAccountant,
        };

        public const string Invited = "invited";
        public const string Active = "active";
        public const string Left = "left";
        public const string Declined = "declined";
        public const string Removed = "removed";
        public const string Erased = "erased";

        public const string GroupActive = "active";
        public const string GroupDissolved = "dissolved";

        // The three syncable master-data feeds, canonical lower-case tokens.
        // Never rename, only add.
        public const string SyncProducts = "products";
        public const string SyncPrices = "prices";
        public const string SyncSuppliers = "suppliers";

        // A group member's counterparty kind.
        public const string PartyCustomer = "customer";
        public const string PartySupplier = "supplier";

        public const int MaxMembers = 20;
        public const int MaxRoles = 40;
        public const int MaxTransferLines = 30;

        public const int InviteDays = 14;

        public static bool IsRole(string r)
        {
            // Null is not a role. Matching is exact and case-sensitive on the canonical tokens.
            return Array.IndexOf(Roles, r ?? "") >= 0;
        }

        /// <summary>Group reads are owner, viewer and accountant.</summary>
        public static bool CanRead(string role)
        {
            return IsRole(role);
        }

        /// <summary>Books are owner or accountant.</summary>
        public static bool CanBooks(string role)
        {
            // Viewers cannot reach the books.
            return role == RoleOwner || role == RoleAccountant;
        }

        public static bool CanManage(string role)
        {
            return role == RoleOwner;
        }

        // Group-internal stock movement is owner or accountant.
        public static bool CanTransfer(string role)
        {
            return role == RoleOwner || role == RoleAccountant;
        }

        public static bool IsSyncKind(string k)
        {
            return Array.IndexOf(SyncKinds, k ?? "") >= 0;
        }

        // Feed names the sync covers: `products`, `prices` and `suppliers`.
        public static readonly string[] SyncKinds =
        {
            SyncProducts,
            SyncPrices,
            SyncSuppliers,
        };

        /// <summary>
        /// Known feeds only, de-duplicated and in feed order.
        /// </summary>
        public static List<string> CleanKinds(IEnumerable<string> kinds)
        {
            var have = new HashSet<string>(StringComparer.Ordinal);
            if (kinds != null)
                foreach (var k in kinds)
                    if (IsSyncKind((k ?? "").Trim())) have.Add(k.Trim());
            var outList = new List<string>();
            // The output follows SyncKinds order, whatever order came in.
            foreach (var k in SyncKinds)
                if (have.Contains(k)) outList.Add(k);
            return outList;
        }

        /// <summary>Trims, collapses doubled spaces, and requires 2 to 60
        /// characters; otherwise null.</summary>
        public static string CleanName(string name)
        {
            var s = (name ?? "").Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            return s.Length >= 2 && s.Length <= 60 ? s : null;
        }
    }
}
