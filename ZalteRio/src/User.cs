/*
 * User accounts and the permission rules applied to them. A user's Perms string is a comma list of
 * tokens such as "+void" or "-sell". Can reads that string for one key, admins pass every check,
 * and keys the user's list does not mention fall back to Default. Encode goes the other way and
 * stores only keys that differ from Default. KeepHidden fills in keys outside DesktopRights, so a
 * dictionary holding only desktop rights can be encoded without losing the other keys' current
 * values.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    public class User
    {
        public const string Admin = "admin";
        public const string Cashier = "cashier";

        public string Id = "";
        public string Name = "";
        public string Role = Cashier;
        public string Salt = "";
        public string Hash = "";
        public bool Active = true;
        public string Perms = "";
        public string Card = "";

        public string PwAlgo = "";
        public string CardHash = "";

        public bool IsAdmin { get { return Role == Admin; } }
    }

    public static class Perms
    {
        /// <summary>
        /// Encode walks this array, so its order sets the token order, and a key missing from it is
        /// never written out.
        /// </summary>
        public static readonly string[] All = new string[]
        {
            "sell", "waiter", "kitchen", "drawer", "reprint", "void", "returns",
            "discount_over", "price_change", "reports", "inventory", "products",
            "credit", "parties", "expenses", "shifts_any", "held_delete",
            "invoice", "exit",
            "ins_plan", "ins_edit", "ins_refund",
            "read_only",
            "books_view", "books_sales", "books_purchases", "books_bank",
            "books_post", "books_close",
            "bookings_view", "bookings_manage", "bookings_setup", "bookings_reports", "bookings_own",
            "proc_request", "proc_approve", "proc_match",
            "projects", "prj_manage", "prj_approve",
            "assets_view", "assets_manage",
            "exp_claim", "exp_approve", "exp_pay", "exp_cash",
            "crm_view", "crm_manage", "crm_send",
            "sub_view", "sub_manage", "sub_bill",
            "field_service_view", "field_service_manage", "field_service_bill",
            "desk_view", "desk_manage",
            "forms_view", "forms_manage", "forms_review",
            "automations_view", "automations_manage",
            "production_view", "production_manage",
            "rentals_view", "rentals_manage", "rentals_bill",
            "analytics_view", "analytics_manage",
            "customer_portal_manage",
            "trade_view", "trade_manage", "trade_approve", "trade_bill",
            "supplier_market_view", "supplier_market_manage"
        };

        public static readonly string[] DesktopRights = new string[]
        {
            "sell", "waiter", "kitchen", "drawer", "reprint", "void", "returns",
            "discount_over", "price_change", "reports", "inventory", "products",
            "credit", "parties", "expenses", "shifts_any", "held_delete",
            "invoice", "exit", "ins_plan", "ins_edit", "ins_refund",
            "proc_request", "proc_approve", "proc_match"
        };

        public static bool IsDesktopRight(string key)
        {
            return Array.IndexOf(DesktopRights, key) >= 0;
        }

        /// <summary>
        /// Changes the given dictionary in place and leaves keys already present untouched. A new
        /// user with no existing record gets the defaults.
        /// </summary>
        public static void KeepHidden(Dictionary<string, bool> effective, User existing)
        {
            foreach (string key in All)
                if (!IsDesktopRight(key) && !effective.ContainsKey(key))
                    effective[key] = existing == null ? Default(key) : Can(existing, key);
        }

        /// <summary>
        /// "bookings_view" becomes "apt_right_view", "books_post" becomes "bks_books_post",
        /// "ins_plan" becomes "ins_plan_right", and anything else gets the prefix. A null key
        /// yields the prefix alone.
        /// </summary>
        public static string LabelKey(string prefix, string key)
        {
            if ((key ?? "").StartsWith("bookings_", StringComparison.Ordinal)) return "apt_right_" + key.Substring(9);
            if ((key ?? "").StartsWith("books_", StringComparison.Ordinal)) return "bks_" + key;
            if ((key ?? "").StartsWith("ins_", StringComparison.Ordinal)) return key + "_right";
            return prefix + key;
        }

        public const string Drawer = "drawer";
        public const string Reprint = "reprint";
        public const string Void = "void";
        public const string Returns = "returns";
        public const string DiscountOver = "discount_over";
        public const string Reports = "reports";
        public const string Inventory = "inventory";
        public const string Products = "products";
        public const string Credit = "credit";
        public const string Parties = "parties";
        public const string Expenses = "expenses";
        public const string ShiftsAny = "shifts_any";
        public const string HeldDelete = "held_delete";
        public const string Invoice = "invoice";
        public const string Exit = "exit";
        public const string PriceChange = "price_change";
        public const string InsPlan = "ins_plan";
        public const string InsEdit = "ins_edit";
        public const string InsRefund = "ins_refund";
        public const string ReadOnly = "read_only";

        /// <summary>
        /// The first read_only token decides; with no such token the user is not read-only.
        /// </summary>
        public static bool IsReadOnly(string perms)
        {
            foreach (string part in (perms ?? "").Split(','))
            {
                string tok = part.Trim();
                if (tok == "+" + ReadOnly) return true;
                if (tok == "-" + ReadOnly) return false;
            }
            return false;
        }

        public const string Sell = "sell";
        public const string Waiter = "waiter";
        public const string Kitchen = "kitchen";

        /// <summary>
        /// Only these five keys are granted by default; every other key must be granted explicitly.
        /// </summary>
        public static bool Default(string key)
        {
            return key == Sell || key == Drawer || key == Reprint || key == Invoice || key == "exp_claim";
        }

        /// <summary>
        /// The first token naming the key decides, so "+void,-void" grants void. Tokens are
        /// trimmed, tokens shorter than two characters are ignored, and a matching token that
        /// starts with neither '+' nor '-' is skipped. With Perms "-sell, +reports", sell is
        /// refused, reports is granted and drawer falls back to its default.
        /// </summary>
        public static bool Can(User u, string key)
        {
            if (u == null) return false;
            if (u.IsAdmin) return true;
            foreach (string part in (u.Perms ?? "").Split(','))
            {
                string tok = part.Trim();
                if (tok.Length < 2 || tok.Substring(1) != key) continue;
                if (tok[0] == '+') return true;
                if (tok[0] == '-') return false;
            }
            return Default(key);
        }

        public static bool CanTakePayment(User u)
        {
            // Admins are exempt from the read-only check; a null user already fails the sell
            // check.
            return Can(u, Sell) && (u == null || u.IsAdmin || !IsReadOnly(u.Perms));
        }

        public static string[] PresetRights(string preset)
        {
            if (preset == Waiter) return new string[] { Waiter };
            if (preset == Kitchen) return new string[] { Kitchen };
            // Any preset other than waiter or kitchen gives null.
            return null;
        }

        public static bool Can(string key)
        {
            // With nobody signed in, every key is granted while no users exist, and refused once
            // any user exists.
            if (Session.Current == null)
                return Host.Data.Users == null || Host.Data.Users.Count == 0;
            return Can(Session.Current, key);
        }

        /// <summary>
        /// {sell: true, drawer: false, void: true} gives "-drawer,+void". Sell matches its default
        /// and is left out, and drawer comes before void in All.
        /// </summary>
        public static string Encode(Dictionary<string, bool> effective)
        {
            List<string> toks = new List<string>();
            foreach (string key in All)
            {
                bool want;
                if (!effective.TryGetValue(key, out want)) continue;
                if (want == Default(key)) continue;
                toks.Add((want ? "+" : "-") + key);
            }
            return string.Join(",", toks.ToArray());
        }
    }
}
