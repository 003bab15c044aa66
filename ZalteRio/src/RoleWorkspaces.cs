/*
 * Defines a fixed set of job workspaces, each with a landing route, the route patterns it opens
 * and the rights that grant it. It works out which workspaces a person gets and which routes a
 * workspace shows. Of builds a person's list from their rights, and Current picks the active
 * workspace from that list. Shows, Visible and AnyShows test a route against Common plus a
 * workspace's patterns through Matches, and the manager workspace needs no patterns because Shows
 * lets it see every route. Extras reports the rights in a perms string that no workspace accounts
 * for.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // A person does one job, so the first screen they see is that job's bench and
    // what they may touch on it.
    public sealed class RoleWs
    {
        public string Id = "";
        public string Landing = "/";
        public string[] Routes = new string[0];   // the tools they keep
        public string[] AnyRight = new string[0]; // rights that give the job

        /// <summary>
        /// The key of the workspace's display name, for example "rws_cashier".
        /// </summary>
        public string NameKey { get { return "rws_" + Id; } }
    }

    public static class RoleWorkspaces
    {
        public const string Manager = "manager";
        public const string Cashier = "cashier";
        public const string Waiter = "waiter";
        public const string Kitchen = "kitchen";
        public const string Stock = "stock";
        public const string Accountant = "accountant";
        public const string Hr = "hr";
        public const string Self = "self";
        // Where a workspace that does not exist lands.
        public const string NonePage = "/workspace/none";

        // Open in every workspace.
        public static readonly string[] Common = new string[] {
            "/help/*", "/account/*", "/palette", "/logout",
            "/workspace/*", "/me/*", "/suite",
            "/pos/clock", "/expenses/claims/*", "/staff/timesheet", "/hr/me/*", "/projects/time"};

        /// <summary>
        /// Find returns the first entry with a given Id, and Of lists workspaces in this order. The
        /// first non-manager entry a person qualifies for therefore becomes their fallback in
        /// Current.
        /// </summary>
        public static readonly RoleWs[] All = new RoleWs[] {
            new RoleWs { Id = Manager, Landing = "/" },
            new RoleWs { Id = Cashier, Landing = "/pos/sell", AnyRight = new string[] { "sell" },
                Routes = new string[] { "/pos/*", "/receipts/*", "/shifts/*", "/tables", "/products",
                    "/customers", "/customers/*", "/orders/*", "/delivery/*", "/returns/*",
                    "/credit/pay", "/front-desk", "/jobs/*" } },
            new RoleWs { Id = Waiter, Landing = "/waiter", AnyRight = new string[] { Waiter },
                Routes = new string[] { "/waiter/*", "/pos/clock" } },
            new RoleWs { Id = Kitchen, Landing = "/kitchen", AnyRight = new string[] { Kitchen },
                Routes = new string[] { "/kitchen/*", "/pos/board", "/pos/clock" } },
            new RoleWs { Id = Stock, Landing = "/stock", AnyRight = new string[] { "inventory" },
                Routes = new string[] { "/stock/*", "/products/*", "/categories", "/suppliers/*",
                    "/purchase-orders/*", "/procurement/*", "/wh/*", "/weigh/*", "/pos/clock" } },
            new RoleWs { Id = Accountant, Landing = "/reports/sales",
                AnyRight = new string[] { "reports", "books_view", "read_only" },
                Routes = new string[] { "/reports/*", "/books/*", "/money/*", "/stock/*", "/assets/*",
                    "/expenses/*", "/receipts/*", "/shifts/*", "/customers/*", "/credit/*",
                    "/suppliers/*", "/purchase-orders/*", "/production/*", "/weigh/batches", "/analytics/*" } },
            new RoleWs { Id = RoleWorkspaces.Hr, Landing = "/hr", AnyRight = new string[] { "hr_view", "hr_manage", "hr_payroll" },
                Routes = new string[] { "/hr/*", "/staff/*" } },
            // Self-service is never granted by a right; it is offered on request.
            new RoleWs { Id = Self, Landing = "/hr/me", AnyRight = new string[0],
                Routes = new string[] { "/hr/me/*", "/staff/timesheet", "/pos/clock" } }
        };

        public static RoleWs Find(string id)
        {
            // Ids compare ordinally and are case-sensitive; an unknown or null id gives null.
            foreach (RoleWs w in All) if (w.Id == id) return w;
            return null;
        }

        public static bool IsWorkspace(string id) { return Find(id) != null; }

        // The workspaces a person may choose between: a manager has all of them,
        // anyone else those a held right gives, plus self-service where offered.
        public static List<string> Of(bool isManager, Func<string, bool> can, bool selfService)
        {
            List<string> mine = new List<string>();
            foreach (RoleWs w in All)
            {
                // A manager gets every entry, Self included, with no right checked. Anyone else
                // never gets the manager workspace, and gets no right-granted workspace when can
                // is null.
                if (isManager) { mine.Add(w.Id); continue; }
                if (w.Id == Manager) continue;
                if (w.Id == Self)
                {
                    if (selfService) mine.Add(w.Id);
                    continue;
                }
                // ANY right the job is promised by, not its canonical one.
                foreach (string right in w.AnyRight)
                    if (can != null && can(right)) { mine.Add(w.Id); break; }
            }
            return mine;
        }

        public static bool GivesWorkspace(string right)
        {
            foreach (RoleWs w in All)
                if (Array.IndexOf(w.AnyRight, right ?? "") >= 0) return true;
            return false;
        }

        // The rights a perms string grants beyond those that give a workspace.
        public static System.Collections.Generic.HashSet<string> Extras(string perms)
        {
            System.Collections.Generic.HashSet<string> set =
                new System.Collections.Generic.HashSet<string>(
                    System.StringComparer.Ordinal);
            // Rights are tested as if a cashier held this perms string, and read_only and
            // workspace-granting rights are left out.
            User owner = new User { Role = Cashier, Perms = perms ?? "" };
            foreach (string right in Perms.All)
                if (right != "read_only" && !GivesWorkspace(right)
                    && Perms.Can(owner, right)) set.Add(right);
            // Explicit "+right" tokens are added as written even when Perms.All does not list
            // them; a lone "+" is ignored.
            foreach (string raw in (perms ?? "").Split(','))
            {
                string a = raw.Trim();
                if (a.Length >= 2 && a[0] == '+')
                {
                    string right = a.Substring(1);
                    if (right != "read_only" && !GivesWorkspace(right)) set.Add(right);
                }
            }
            return set;
        }

        // The remembered workspace while it is still one of mine, else the first.
        public static string Current(System.Collections.Generic.IList<string> mine, string remembered)
        {
            // An empty list gives no workspace, and a remembered id that is no longer allowed
            // falls back to the first.
            if (mine == null || mine.Count == 0) return "";
            if (!string.IsNullOrEmpty(remembered) && mine.Contains(remembered)) return remembered;
            return mine[0];
        }

        // Trailing "/*" matches the route itself and everything under it.
        public static bool Matches(string pattern, string route)
        {
            if (string.IsNullOrEmpty(pattern) || route == null) return false;
            if (pattern.EndsWith("/*", StringComparison.Ordinal))
            {
                string under = pattern.Substring(0, pattern.Length - 2);
                return string.Equals(route, under, StringComparison.OrdinalIgnoreCase)
                    || route.StartsWith(under + "/", StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(route, pattern, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsCommon(string route)
        {
            foreach (string pattern in Common) if (Matches(pattern, route)) return true;
            return false;
        }

        public static bool Shows(string workspace, string route)
        {
            // Common routes show everywhere, even for an unknown workspace; an unknown one shows
            // nothing else, and the manager workspace shows every route.
            if (IsCommon(route)) return true;
            RoleWs w = Find(workspace);
            if (w == null) return false;
            if (w.Id == Manager) return true;
            foreach (string pattern in w.Routes) if (Matches(pattern, route)) return true;
            return false;
        }

        public static bool Visible(System.Collections.Generic.IList<string> mine, string current, string route)
        {
            if (Shows(current, route)) return true;
            // Self-service routes stay visible from any current workspace when Self is among the
            // person's workspaces.
            return mine != null && mine.Contains(Self) && Shows(Self, route);
        }

        public static bool AnyShows(System.Collections.Generic.IList<string> mine, string route)
        {
            // True if any of the person's workspaces would show the route, whichever one is
            // current.
            if (IsCommon(route)) return true;
            if (mine == null) return false;
            foreach (string id in mine) if (Shows(id, route)) return true;
            return false;
        }

        public static string LandingOf(string workspace)
        {
            RoleWs w = Find(workspace);
            // An unknown workspace lands on NonePage.
            return w != null ? w.Landing : NonePage;
        }
    }
}
