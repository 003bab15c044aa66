namespace ZalteRio.Modules
{
    using System;
    
    // SalesModule.cs - Core, always on, the seed of the explore-then-pay
    // curve: everything here is something the customer ALREADY pays for,
    // and the planKeys are the ReadOnlyModeModule.AllowedRoutes entries,
    // so this Define() and the pad's allow-list cannot disagree.
    // Shared.fs drops '/register' (the till itself), which is why it is
    // absent here.
    
    /// <summary>
    /// Core, always on, the seed of the explore-then-pay curve: everything
    /// here is something the customer already pays for, and the planKeys are
    /// the ReadOnlyModeModule.AllowedRoutes entries, so this Define() and the
    /// pad's allow-list cannot disagree. Shared.fs drops '/register' (the till
    /// itself), which is why it is absent here.
    /// </summary>
    public sealed class SalesModule : IModuleSource
    {
        /// <summary>
        /// Core price: IsCore is true, so no switch turns this module off. Routes, SettingsRoutes,
        /// Switches and Extras stay empty because it only names the always-paid keys.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "sales";
            def.Order = 10;
            def.Icon = "pos";
            def.Price = ModulePrice.Core;
            /* The read-only UNIVERSE: sell/returns/discounts/products/
             * pictures are what About says read-only keeps; dashboard and
             * reports are what AllowedRoutes adds on top. */
            def.PlanKeys = new string[] { "sell", "returns", "discounts", "products", "pictures", "dashboard", "reports" };
            // Includes lists the shared pieces this module contributes; the p_ prefix matches the
            // other base modules rather than a module-specific one.
            def.Includes = new string[] { "p_sell", "p_receipts", "p_products" };
            def.DesktopCaps = new string[] { "base" };
            return def;
        }
    }

    /// <summary>
    /// Merchandising and fulfilment: lots, purchasing, slow-movers,
    /// smart reorder, expiry. The whole inventory landscape ships as one
    /// price tier, so a shop never strands relying on parallel systems. 26.15
    /// lifted the reconcile module gates (lots/expiry/soh/labels), so this
    /// module no longer ships empty.
    /// </summary>
    public sealed class StockModule : IModuleSource
    {
        /// <summary>
        /// The one Plan tier for all inventory work. Every path in Routes only works while this
        /// module is held, and dependants such as warehouses and trade name "stock" in Requires.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "stock";
            def.Order = 20;
            def.Icon = "inventory";
            def.Price = ModulePrice.Plan;
            /* The plan-gated universe AllowedRoutes only just ALLOWS
             * (money/net, catalogue+transfers+lots+reorder+expiry:view). */
            def.PlanKeys = new string[] { "stock", "expiry", "parties", "payables", "labels", "lots", "purchasing", "stock_alerts" };
            // Extras feed the plan-gated settings union, so these four settings stay hidden
            // wherever stock is not held.
            def.Extras = new string[] { "feat_lots", "feat_purchasing", "rst_reorder", "rst_expiry" };
            // Route templates keep their placeholders ({id}, {no}, {sid}) verbatim; a route added
            // to a stock page must be listed here too, or it is not treated as a stock route.
            def.Routes = new string[] { "/stock", "/stock/receive", "/stock/take", "/stock/take/{id}", "/stock/movements", "/stock/low", "/stock/slow", "/stock/margins", "/stock/expiring", "/stock/transfers", "/stock/lots", "/stock/reorder", "/stock/expiry", "/stock/print", "/stock/prepare", "/stock/waste", "/purchase-orders", "/purchase-orders/{no}", "/suppliers", "/suppliers/{sid}", "/suppliers/{sid}/deliveries", "/expenses", "/money/net", "/reports/stock", "/reports/profit", "/reports/expired-lots" };
            // A settings window sits in its own list because a different guard fences it from the
            // admin routes above.
            def.SettingsRoutes = new string[] { "/settings/stock-rst" };
            def.Includes = new string[] { "p_stock", "p_purchase_orders", "p_suppliers" };
            def.DesktopCaps = new string[] { "inventory" };
            return def;
        }
    }

    /// <summary>
    /// Customers, credit, loyalty and promotions: the retention tier. Customer
    /// history is plain SaleCustomer queries (no module rows), credit and
    /// loyalty are rows the module owns.
    /// </summary>
    public sealed class CustomersModule : IModuleSource
    {
        /// <summary>
        /// Customers is the module that jobs, projects, crm, subscriptions, customer_portal,
        /// field_service, rentals and trade name in Requires, so renaming Id "customers" breaks
        /// those references.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "customers";
            def.Order = 30;
            def.Icon = "customers";
            def.Price = ModulePrice.Plan;
            def.PlanKeys = new string[] { "customers", "credit", "loyalty", "promotions", "instalments" };
            // Extras are settings that go live with the tier, not switches that turn the module
            // off.
            def.Extras = new string[] { "feat_instal", "stamp_enabled" };
            def.Routes = new string[] { "/customers", "/customers/{cid}/statement", "/customers/{cid}/points", "/customers/{cid}/stamps", "/credit", "/credit/pay", "/instalments", "/instalments/customer", "/reports/credit", "/reports/loyalty", "/reports/stamps" };
            def.SettingsRoutes = new string[] { "/settings/loyalty", "/settings/stamps", "/settings/stamps/print", "/settings/promotions", "/settings/instalments" };
            def.Includes = new string[] { "p_customers", "p_credit", "p_set_loyalty" };
            def.DesktopCaps = new string[] { "parties" };
            return def;
        }
    }

    /// <summary>
    /// Job cards: order intake - who brought the goods, in what state, and
    /// when they are ready. Sits under the retention tier: its natural home
    /// (suits, glasses) is a shop that already here for customers and credit.
    /// Its nav entry lives in sales.html, unconditionally, until this module
    /// has its own shell - hiding it needs one extension point per page, so
    /// that is deferred to the first module that has its own page.
    /// </summary>
    public sealed class JobsModule : IModuleSource
    {
        /// <summary>
        /// OwnPagesWhenOff is true, so switching this off keeps its own pages rather than
        /// collapsing them to a 404. Requires only shows on the card and is not enforced.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "jobs";
            def.Order = 40;
            def.Icon = "setup";
            def.Price = ModulePrice.Plan;
            // "credit" is also a customers plan key; listing it here makes this module join that
            // bundle too.
            def.PlanKeys = new string[] { "jobs", "credit" };
            def.Switches = new string[] { "feat_jobs", "feat_remind" };
            // Some of these paths sit under /customers and /credit, yet only work with this module
            // held.
            def.Routes = new string[] { "/jobs", "/jobs/{id}", "/reports/jobs", "/customers/{cid}/measures", "/credit/book", "/credit/queue", "/credit/report" };
            def.SettingsRoutes = new string[] { "/settings/jobs", "/settings/credit-book" };
            def.OwnPagesWhenOff = true;
            def.Requires = new string[] { "customers" };
            def.Includes = new string[] { "job_nav", "rem_w_book" };
            def.DesktopCaps = new string[] { "feat_jobs" };
            return def;
        }
    }

    /// <summary>
    /// Double-entry books, invoices and profit & loss: the accountant's year-end
    /// book, so it sits in the back-office canvas rather than the merchandising
    /// tier. It owns one route - /books, the whole period read-out - and two
    /// have always hung off the reports hub (/reports/profit-loss,
    /// /reports/balance-sheet), gathered under that hub's Books heading. Its one
    /// setting, the posting rule, stays in settings.html, which does not varying
    /// by which modules are installed; the journal batch size and backfill are
    /// environment setup and have no rows at all.
    /// </summary>
    public sealed class BooksModule : IModuleSource
    {
        /// <summary>
        /// Routes has only /books; the profit-and-loss and balance-sheet pages are reached through
        /// the reports hub and show up here only as Includes entries.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "books";
            def.Order = 50;
            def.Icon = "reports";
            def.Price = ModulePrice.Plan;
            def.PlanKeys = new string[] { "books" };
            // A single switch, feat_books, turns part of the module off. There are no Extras or
            // SettingsRoutes, so no settings are gated on this tier.
            def.Switches = new string[] { "feat_books" };
            def.Routes = new string[] { "/books" };
            def.OwnPagesWhenOff = true;
            def.Includes = new string[] { "bks_invoice", "bks_profit_loss", "bks_balance_sheet" };
            return def;
        }
    }

    /// <summary>
    /// Attendance, wages and commission: the people running the shop and how
    /// they are clocked in and paid. It owns its own menu, its own settings
    /// tab and its own POS pad, so - like Jobs - its nav entry ships in the
    /// pages it lives on, the only change to base shared pages. Every route
    /// here is gated by Admin.CanUse; the gate was added with the module (the
    /// settings pages had none before).
    /// </summary>
    public sealed class HrModule : IModuleSource
    {
        /// <summary>
        /// Two switches, feat_hr and feat_staff, each turn part of the module off. /pos/clock is a
        /// POS route but counts as an hr route for gating.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "hr";
            def.Order = 60;
            def.Icon = "team";
            def.Price = ModulePrice.Plan;
            def.PlanKeys = new string[] { "staff_attendance", "staff_pay" };
            def.Switches = new string[] { "feat_hr", "feat_staff" };
            def.Routes = new string[] { "/hr", "/hr/me", "/staff", "/staff/edit", "/staff/timesheet", "/staff/commission", "/staff/ledger", "/pos/clock" };
            def.SettingsRoutes = new string[] { "/settings/hr", "/settings/attendance", "/settings/hr-api", "/settings/staff" };
            def.OwnPagesWhenOff = true;
            def.Includes = new string[] { "hr_nav", "stf_timesheet", "stf_commission" };
            def.DesktopCaps = new string[] { "feat_hr" };
            return def;
        }
    }

    /// <summary>
    /// Appointments and the staff calendar: when customers are coming in and
    /// which staff member is meant to be there for them. Rota is the planned
    /// hours each person works in each week; an appointment books one of those
    /// people for a window and names the service it is for. It owns its own
    /// page, its own settings page and its own POS pad, so - like Jobs and
    /// HR - its nav entry ships in the pages it lives on, the only change to
    /// base shared pages. Pure scheduling: nothing here decides who QUALIFIES
    /// for a service - that is the later Services module's job.
    /// </summary>
    public sealed class BookingsModule : IModuleSource
    {
        /// <summary>
        /// One route and one settings page. DesktopCaps is left at its empty default, so no desktop
        /// capability block is drawn on.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "bookings";
            def.Order = 70;
            def.Icon = "today";
            def.Price = ModulePrice.Plan;
            def.PlanKeys = new string[] { "bookings" };
            def.Switches = new string[] { "feat_bookings" };
            def.Routes = new string[] { "/bookings" };
            def.SettingsRoutes = new string[] { "/settings/bookings" };
            def.OwnPagesWhenOff = true;
            def.Includes = new string[] { "apt_title", "apt_calendar" };
            return def;
        }
    }

    /// <summary>
    /// Online and table service: the floor, QR ordering and the kitchen boards,
    /// gathered into one commercial presentation. It owns its own routes and
    /// settings pages.
    /// </summary>
    public sealed class OnlineModule : IModuleSource
    {
        /// <summary>
        /// Online is priced as Plan, yet its AddonKeys match its PlanKeys, so a shop at MinPlan
        /// "cashier" or above can also add it as an add-on.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "online";
            def.Order = 80;
            def.Icon = "products";
            def.Price = ModulePrice.Plan;
            def.PlanKeys = new string[] { "menu", "table_qr", "online_shop" };
            def.AddonKeys = new string[] { "menu", "table_qr", "online_shop" };
            def.MinPlan = "cashier";
            // scr_enabled is an Extra, so the screens setting is hidden unless this module is
            // held; /settings/screens below belongs to it for the same reason.
            def.Extras = new string[] { "scr_enabled" };
            // OwnPagesWhenOff stays false, so with this module off each of these routes collapses
            // to the generic 404.
            def.Routes = new string[] { "/orders", "/orders/{no}", "/waiter", "/waiter/{spot}", "/pos/board" };
            def.SettingsRoutes = new string[] { "/settings/online", "/settings/online/spots", "/settings/online/table-ordering", "/settings/online/shop", "/settings/online/products", "/settings/online/spots/print", "/settings/screens" };
            def.Includes = new string[] { "p_online", "p_online_shop", "scr_nav" };
            return def;
        }
    }

    /// <summary>
    /// Front desk is an add-on with MinPlan "business" and TrialIncluded true. A new platform
    /// licence therefore entitles it without it being a named tier.
    /// </summary>
    public sealed class FrontDeskModule : IModuleSource
    {
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "frontdesk";
            def.Order = 90;
            def.Icon = "help";
            def.Price = ModulePrice.Addon;
            def.PlanKeys = new string[] { "front_desk" };
            def.AddonKeys = new string[] { "front_desk" };
            def.MinPlan = "business";
            def.TrialIncluded = true;
            def.Routes = new string[] { "/front-desk" };
            def.SettingsRoutes = new string[] { "/settings/front-desk" };
            def.Includes = new string[] { "fdw_nav", "fdw_settings" };
            return def;
        }
    }

    /// <summary>
    /// Exports, webhook feeds, email report.
    /// </summary>
    public sealed class ConnectionsModule : IModuleSource
    {
        /// <summary>
        /// Plan keys cover exports and feeds, but only one admin route and one settings page depend
        /// on this module.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "connections";
            def.Order = 100;
            def.Icon = "settings";
            def.Price = ModulePrice.Plan;
            def.PlanKeys = new string[] { "exports", "telegram", "email_report" };
            def.Routes = new string[] { "/reports/export" };
            def.SettingsRoutes = new string[] { "/settings/integrations" };
            def.Includes = new string[] { "p_set_integrations", "p_rep_export" };
            def.DesktopCaps = new string[] { "feed" };
            return def;
        }
    }

    /// <summary>
    /// Intelligence: owner's alerts, AI assistant, invoice-photo import. The
    /// mobile-API and AI license feature keys are carried UNCHANGED (the module
    /// id is "ai"; only the keys differ) so existing mobile tokens and AI
    /// licences keep working. The default-branch consumer of feat_ai was
    /// removed in 26.33, but the column must stay written so OLDER desktops'
    /// `mod_ai` fallback still reads it as on.
    /// </summary>
    public sealed class AiModule : IModuleSource
    {
        /// <summary>
        /// feat_ai is an Extra, so it is written as a setting with the tier and stays visible only
        /// while this module is held. The plan keys keep names that differ from the Id "ai".
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "ai";
            def.Order = 110;
            def.Icon = "check";
            def.Price = ModulePrice.Plan;
            def.PlanKeys = new string[] { "owner_alerts", "ai_access" };
            def.Extras = new string[] { "feat_ai" };
            // Two of these routes sit under /stock and /suppliers, yet they gate on this module
            // rather than on stock.
            def.Routes = new string[] { "/owner/ask", "/stock/invoice-photo", "/stock/price-list/{id}", "/suppliers/{sid}/price-list" };
            def.SettingsRoutes = new string[] { "/settings/ai", "/settings/invoice-photo" };
            def.Includes = new string[] { "own_w_ask", "ivp_nav", "ai_title" };
            return def;
        }
    }

    /// <summary>
    /// Consolidation: multi-outlet rollup reporting. A branch EXPORTS its totals
    /// as an audited CSV file; the head office IMPORTS the set and sees the
    /// combined trade with every branch still shown separately. Two shapes only,
    /// the ones the owner asked for - per-branch exports and branch-to-branch
    /// movements are deliberately NOT present. One store, external transfers and
    /// nothing cross-outlet in stock or the ledger, and the branch's own
    /// books/reports pages are untouched. The read-only tier only SHIFTS the
    /// plan boundary ("growth" for consolidation rather than "business"); the
    /// export-side mechanics are unchanged. Additive over the GROUP CHAIN
    /// catalogue, and its settings controls stay in settings.html, which does
    /// not vary by which modules are installed.
    /// </summary>
    public sealed class ConsolidationModule : IModuleSource
    {
        /// <summary>
        /// Order 220 places this after the 210 warehouses entry. Its plan keys and includes come
        /// from GroupModule, so the bundle is declared in one place.
        /// </summary>
        public ModuleDef Define()
        {
            return new ModuleDef()
            {
                Id = "consolidation",
                Order = 220,
                Icon = "reports",
                Price = ModulePrice.Plan,
                Status = ModuleStatus.Available,
                PlanKeys = ZalteRio.Consolidation.GroupModule.PlanKeys,
                Switches = new string[0],
                Requires = new string[0],
                Routes = new string[0],
                SettingsRoutes = new string[0],
                Includes = ZalteRio.Consolidation.GroupModule.Includes,
            };
        }
    }

    // MODULES - catalogue additions (26.25)

    /// <summary>
    /// Warehouses &amp; bins: virtual locations beneath a branch plus internal
    /// transfers. Net zero at branch scope means every transfer is an audited
    /// stock movement; the optional group view nets it out.
    /// </summary>
    public sealed class WarehousesModule : IModuleSource
    {
        /// <summary>
        /// Requires "stock" only shows on the card and is not enforced, so a shop can hold
        /// warehouses without stock.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "warehouses";
            def.Order = 210;
            def.Icon = "inventory";
            def.Price = ModulePrice.Plan;
            def.Status = ModuleStatus.Available;
            def.PlanKeys = new string[] { "warehouses" };
            def.AddonKeys = new string[] { "warehouses" };
            def.MinPlan = "shop";
            def.TrialIncluded = true;
            def.Requires = new string[] { "stock" };
            def.Switches = new string[] { "wh_on" };
            def.Routes = new string[] { "/wh", "/wh/transfers", "/wh/counts" };
            def.SettingsRoutes = new string[] { "/settings/warehouses" };
            def.OwnPagesWhenOff = true;
            def.Includes = new string[] { "wh_locations", "wh_transfers", "wh_counts", "wh_replenish", "wh_recall" };
            // An explicit empty array, the same as the default: no desktop capability block exists
            // for this module.
            def.DesktopCaps = new string[] { };
            return def;
        }
    }

    /// <summary>
    /// Fixed assets &amp; depreciation binding to '210' / '246'. The month-end
    /// accrual posts through the existing accruals affordance; disposal values
    /// the remaining NBV through the current COGS convention.
    /// </summary>
    public sealed class FixedAssetsModule : IModuleSource
    {
        /// <summary>
        /// Requires "books" because asset depreciation posts to the books. Ids and keys say
        /// "assets", not "fixed_assets", so SettingKey is mod_assets.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "assets";
            def.Order = 230;
            def.Icon = "assets";
            def.Price = ModulePrice.Plan;
            def.Status = ModuleStatus.Available;
            def.Brands = ModuleBrands.Both;
            def.PlanKeys = new string[] { "assets" };
            def.AddonKeys = new string[] { "assets" };
            def.MinPlan = "shop";
            def.TrialIncluded = true;
            def.Requires = new string[] { "books" };
            def.Switches = new string[] { "fa_on" };
            def.Routes = new string[] { "/assets", "/assets/{id}", "/assets/depreciation", "/assets/count" };
            def.SettingsRoutes = new string[] { "/settings/assets" };
            def.OwnPagesWhenOff = true;
            def.Includes = new string[] { "fa_i_register", "fa_i_depreciation", "fa_i_disposal", "fa_i_transfer", "fa_i_count" };
            def.DesktopCaps = new string[] { };
            return def;
        }
    }

    /// <summary>
    /// Projects &amp; job costing: project codes on documents and postings,
    /// profit by project. Jobs cards stay for retail job tracking.
    /// </summary>
    public sealed class ProjectsModule : IModuleSource
    {
        /// <summary>
        /// Order 430 and Requires "customers". The route /projects/{no} uses {no}, like other
        /// numbered documents, not {id}.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "projects";
            def.Order = 430;
            def.Icon = "projects";
            def.Price = ModulePrice.Plan;
            def.Status = ModuleStatus.Available;
            def.Brands = ModuleBrands.Both;
            def.PlanKeys = new string[] { "projects" };
            def.AddonKeys = new string[] { "projects" };
            def.MinPlan = "shop";
            def.TrialIncluded = true;
            def.Requires = new string[] { "customers" };
            def.Switches = new string[] { "prj_on" };
            def.Routes = new string[] { "/projects", "/projects/{no}", "/projects/board", "/projects/time" };
            def.SettingsRoutes = new string[] { "/settings/projects" };
            def.OwnPagesWhenOff = true;
            def.Includes = new string[] { "prj_i_projects", "prj_i_tasks", "prj_i_time", "prj_i_costs", "prj_i_billing", "prj_i_profit" };
            def.DesktopCaps = new string[] { };
            return def;
        }
    }

    /// <summary>
    /// Business cards + customer 360: the CRM read/write surface over parties
    /// already held. Segments, campaigns, activities, tasks and pipeline. The
    /// PII snapshot a business card carries is retention-swept and excluded from
    /// sync/backup by design.
    /// </summary>
    public sealed class CrmModule : IModuleSource
    {
        /// <summary>
        /// Order 460 is shared with subscriptions; anything sorting by Order alone gives no fixed
        /// order between the two.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "crm";
            def.Order = 460;
            def.Icon = "crm";
            def.Price = ModulePrice.Plan;
            def.Status = ModuleStatus.Available;
            def.Brands = ModuleBrands.Both;
            def.PlanKeys = new string[] { "crm" };
            def.AddonKeys = new string[] { "crm" };
            def.MinPlan = "shop";
            def.TrialIncluded = true;
            def.Requires = new string[] { "customers" };
            def.Switches = new string[] { "crm_on" };
            def.Routes = new string[] { "/crm", "/crm/customers/{cid}", "/crm/segments", "/crm/campaigns", "/crm/campaigns/{id}", "/crm/flows", "/crm/pipeline" };
            def.SettingsRoutes = new string[] { "/settings/crm" };
            def.OwnPagesWhenOff = true;
            def.Includes = new string[] { "scrm_i_360", "scrm_i_segments", "scrm_i_campaigns", "scrm_i_flows", "scrm_i_pipeline", "scrm_i_reports" };
            def.DesktopCaps = new string[] { };
            return def;
        }
    }

    /// <summary>
    /// Expense claims &amp; approvals: an always-allowed /my-claims self-service
    /// route, employee-owned claims, configurable approval ladder tiers, direct-pay
    /// or reimbursement settlement (an always-allowed settle route), employee-owned
    /// petty cash lifecycle (issue/return/reconcile-shortage), business-card
    /// statement loader + reconcile keyed on the import_line_id dup key, and
    /// per-class expense reports. Self-service employee claims need the Staff
    /// module's employee records.
    /// </summary>
    public sealed class ExpensesModule : IModuleSource
    {
        /// <summary>
        /// Requires is explicitly empty even though self-service claims lean on staff records, so
        /// the card shows no dependency. The routes extend the /expenses path that stock already
        /// owns.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "expenses";
            def.Order = 450;
            def.Icon = "expenses";
            def.Price = ModulePrice.Plan;
            def.Status = ModuleStatus.Available;
            def.Brands = ModuleBrands.Both;
            def.PlanKeys = new string[] { "expenses" };
            def.AddonKeys = new string[] { "expenses" };
            def.MinPlan = "shop";
            def.TrialIncluded = true;
            def.Requires = new string[] { };
            def.Switches = new string[] { "exp_on" };
            def.Routes = new string[] { "/expenses/claims", "/expenses/claims/{id}", "/expenses/petty-cash", "/expenses/approvals" };
            def.SettingsRoutes = new string[] { "/settings/expenses" };
            def.OwnPagesWhenOff = true;
            def.Includes = new string[] { "exp_i_claims", "exp_i_approval", "exp_i_reimburse", "exp_i_petty", "exp_i_card", "exp_i_reports" };
            def.DesktopCaps = new string[] { };
            return def;
        }
    }

    /// <summary>
    /// Subscriptions &amp; recurring billing: plans, subscriptions, idempotent
    /// renewals, dunning, digital entitlement tokens. Like Rentals, the renewal
    /// process has no operator, so it ships as an ON-THE-SIDE feature
    /// (ZalteRio.Subscriptions.SubscriptionRunner): it claims a batch with a
    /// CAS, snapshots a frozen period from the renewal-start dt, advances the
    /// row BEFORE calling the pure renew proc, and writes a tax-true invoice
    /// reference line per renewal so GROUP BY base-INV reconciles. Entitlement
    /// delivery is an HMAC-sealed token gated on invoice LIVENESS. Its own
    /// pages ride a Switches gate; every module router carries
    /// Admin.ModuleRoutes by both doors.
    /// </summary>
    public sealed class SubscriptionsModule : IModuleSource
    {
        /// <summary>
        /// Same Order 460 as crm. Requires "customers" because each subscription belongs to a
        /// customer.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "subscriptions";
            def.Order = 460;
            def.Icon = "subscriptions";
            def.Price = ModulePrice.Plan;
            def.Status = ModuleStatus.Available;
            def.Brands = ModuleBrands.Both;
            def.PlanKeys = new string[] { "subscriptions" };
            def.AddonKeys = new string[] { "subscriptions" };
            def.MinPlan = "shop";
            def.TrialIncluded = true;
            def.Requires = new string[] { "customers" };
            def.Switches = new string[] { "sub_on" };
            def.Routes = new string[] { "/subscriptions", "/subscriptions/plans", "/subscriptions/{id}", "/subscriptions/dunning" };
            def.SettingsRoutes = new string[] { "/settings/subscriptions" };
            def.OwnPagesWhenOff = true;
            def.Includes = new string[] { "sub_i_plans", "sub_i_signup", "sub_i_billing", "sub_i_dunning", "sub_i_deliveries", "sub_i_reports" };
            def.DesktopCaps = new string[] { };
            return def;
        }
    }

    // MODULES - catalogue additions (26.26)
    /// <summary>
    /// One shared cross-module vocabulary: Analytics (explore, saved reports,
    /// snapshots) and Automations (rule engine, webhooks, digests) both read
    /// this. A precondition, not a premium tier - ModulePrice.Addon because
    /// the plan tier governs depth (168h vs 90d), never version.
    /// </summary>
    public sealed class AnalyticsModule : IModuleSource
    {
        /// <summary>
        /// DefaultOn false: no management route and no workspace card by default. With Price Addon
        /// and AddonKeys set, EffectiveAddonKeys returns the listed key rather than the Id.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "analytics";
            def.Order = 570;
            def.Icon = "reports";
            def.Price = ModulePrice.Addon;
            def.Status = ModuleStatus.Available;
            def.PlanKeys = new string[] { "analytics" };
            def.AddonKeys = new string[] { "analytics" };
            def.DefaultOn = false;
            def.TrialIncluded = false;
            def.Routes = new string[] { "/analytics" };
            // IntegratesWith is for display context only; "field_service", "desk", "forms" and the
            // others listed here are other module ids in this catalogue.
            def.IntegratesWith = new string[] { "sales", "field_service", "desk", "forms", "automations", "production", "rentals" };
            return def;
        }
    }

    /// <summary>
    /// Owner rules/webhooks/digests. Every rule action is delegated to an
    /// existing feature's own primitive - never a parallel mutation path.
    /// </summary>
    public sealed class AutomationsModule : IModuleSource
    {
        /// <summary>
        /// Order 540 sorts before analytics at 570, though each lists the other in IntegratesWith.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "automations";
            def.Order = 540;
            def.Icon = "settings";
            def.Price = ModulePrice.Addon;
            def.Status = ModuleStatus.Available;
            def.PlanKeys = new string[] { "automations" };
            def.AddonKeys = new string[] { "automations" };
            def.DefaultOn = false;
            def.TrialIncluded = false;
            def.Routes = new string[] { "/automations" };
            def.IntegratesWith = new string[] { "forms", "field_service", "desk", "production", "rentals", "analytics" };
            return def;
        }
    }

    /// <summary>
    /// Branded, scoped self-serve for an existing customer: the SAME
    /// /pad/my/{slug} reads the candlelit lookup UI already serves a walk-in, but
    /// gated on an owner-issued grant and confined to that ONE customer_id by a
    /// repo-side wall (the store-shared ps_sync_* pipe gives next to NO isolation).
    /// ADDITIVE over the existing Customers tier: a shop already running /pad/my/{slug}
    /// gets the same wall for free by upgrading. The consent ledger and self-service
    /// portal TOKEN stay in customers.html and Customers.cs, where state (A).5a-iii
    /// left them.
    /// </summary>
    public sealed class CustomerPortalModule : IModuleSource
    {
        /// <summary>
        /// Includes mixes cportal_ entries with mod_ keys of other modules, the same form as
        /// SettingKey (mod_{id}).
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "customer_portal";
            def.Order = 580;
            def.Icon = "customers";
            def.Price = ModulePrice.Addon;
            def.Status = ModuleStatus.Available;
            def.PlanKeys = new string[] { "customer_portal" };
            def.AddonKeys = new string[] { "customer_portal" };
            // mod_bookings and similar values equal those modules' SettingKey strings, so renaming
            // a module Id leaves these entries stale.
            def.Includes = new string[] { "cportal_sales", "cportal_documents", "mod_desk", "mod_field_service", "mod_bookings", "mod_rentals", "mod_subscriptions", "mod_projects" };
            def.DefaultOn = false;
            def.TrialIncluded = false;
            def.MinPlan = "cashier";
            def.Requires = new string[] { "customers" };
            def.Routes = new string[] { "/customer-access" };
            def.IntegratesWith = new string[] { "sales", "books", "crm", "online", "field_service", "desk", "subscriptions", "bookings", "rentals", "projects" };
            return def;
        }
    }

    /// <summary>
    /// Customer support ticketing. Not Helpdesk - its tier keys read other
    /// modules' tables, which only exist under group_db.
    /// </summary>
    public sealed class DeskModule : IModuleSource
    {
        /// <summary>
        /// No MinPlan and no Requires, so any tier may add it and the card shows no dependency.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "desk";
            def.Order = 520;
            def.Icon = "help";
            def.Price = ModulePrice.Addon;
            def.Status = ModuleStatus.Available;
            def.PlanKeys = new string[] { "desk" };
            def.AddonKeys = new string[] { "desk" };
            def.DefaultOn = false;
            def.TrialIncluded = false;
            def.Routes = new string[] { "/desk" };
            def.IntegratesWith = new string[] { "customers", "frontdesk", "field_service", "automations", "analytics" };
            return def;
        }
    }

    /// <summary>
    /// In-house dispatch, visits, assets and recurring work schedules. Plan
    /// keys are the EXISTING svc_* entitlement keys - each desktop module pads
    /// add-on on the default branch but still fences those keys by TIER
    /// (UnlockedKeys.Contains) on older branches, and an unknown key would
    /// lock the page permanently (the warehouses lesson).
    /// </summary>
    public sealed class FieldServiceModule : IModuleSource
    {
        /// <summary>
        /// Its only route is /services, which does not match the Id field_service. MinPlan cashier.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "field_service";
            def.Order = 510;
            def.Icon = "projects";
            def.Price = ModulePrice.Addon;
            def.Status = ModuleStatus.Available;
            def.PlanKeys = new string[] { "field_service" };
            def.AddonKeys = new string[] { "field_service" };
            def.DefaultOn = false;
            def.TrialIncluded = false;
            def.MinPlan = "cashier";
            def.Requires = new string[] { "customers" };
            def.Routes = new string[] { "/services" };
            def.IntegratesWith = new string[] { "stock", "books", "hr", "desk", "automations", "analytics" };
            return def;
        }
    }

    /// <summary>
    /// Declarative structured data capture. Like Helpdesk, NO site-contact or
    /// right-to-invoice forms here - both belong to commitments this row
    /// supersedes (tax-law review, 2026-07-20). Its respondentLinkage column
    /// (none|customer|ticket) is an inert allowlisted field this row does not
    /// set; a later 27.xx sub-row ships it and its two base-table migrations
    /// together.
    ///
    /// EXEMPT FROM TaxReportsTest.AllReportActionsRequireBasePlus500
    /// (deliberate, for Helpdesk's reason): a form response is sync-local,
    /// untraceable DATA with no amounts on either branch. The base permission
    /// still gates the page through RequireAccess; only the TIER step is kept.
    /// </summary>
    public sealed class FormsModule : IModuleSource
    {
        /// <summary>
        /// No Requires and no MinPlan. IntegratesWith customers, automations, analytics.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "forms";
            def.Order = 530;
            def.Icon = "check";
            def.Price = ModulePrice.Addon;
            def.Status = ModuleStatus.Available;
            def.PlanKeys = new string[] { "forms" };
            def.AddonKeys = new string[] { "forms" };
            def.DefaultOn = false;
            def.TrialIncluded = false;
            def.Routes = new string[] { "/forms" };
            def.IntegratesWith = new string[] { "customers", "automations", "analytics" };
            return def;
        }
    }

    /// <summary>
    /// Batches and yield. Deliberately NO dedicated COGS account, and consumed
    /// inputs post WITHOUT a price - PostingEngine's COGS valuation model
    /// (27.03).
    /// </summary>
    public sealed class ProductionModule : IModuleSource
    {
        /// <summary>
        /// Order 550. There are no Extras or switches, so nothing partially disables it.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "production";
            def.Order = 550;
            def.Icon = "products";
            def.Price = ModulePrice.Addon;
            def.Status = ModuleStatus.Available;
            def.PlanKeys = new string[] { "production" };
            def.AddonKeys = new string[] { "production" };
            def.DefaultOn = false;
            def.TrialIncluded = false;
            def.Routes = new string[] { "/production" };
            def.IntegratesWith = new string[] { "stock", "automations", "analytics" };
            return def;
        }
    }

    /// <summary>
    /// Rental agreements, deposits, returns and due-return reminders. The
    /// reminder sweep is the FIRST in-process background job in the codebase
    /// (ZalteRio.Automations.ReminderSweep): no operator triggers it, so both
    /// ticker classes (SyncBackfillStartupHook, ByteCron) carry
    /// TrySweep("rentals", ...). It uses poll-then-atomic-claim, NOT the
    /// table-wide CAS the March 2026 ticker was rewritten away from, because
    /// that CAS cannot pass the repo-side wall's per-group tenant-guard probe.
    /// </summary>
    public sealed class RentalsModule : IModuleSource
    {
        /// <summary>
        /// MinPlan cashier and Requires customers; the automations and analytics entries in
        /// IntegratesWith pair with rentals listed in theirs.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "rentals";
            def.Order = 560;
            def.Icon = "assets";
            def.Price = ModulePrice.Addon;
            def.Status = ModuleStatus.Available;
            def.PlanKeys = new string[] { "rentals" };
            def.AddonKeys = new string[] { "rentals" };
            def.DefaultOn = false;
            def.TrialIncluded = false;
            def.MinPlan = "cashier";
            def.Requires = new string[] { "customers" };
            def.Routes = new string[] { "/rentals" };
            def.IntegratesWith = new string[] { "books", "automations", "analytics" };
            return def;
        }
    }

    // MODULES - shop core (26.27)
    /// <summary>
    /// Browse verified suppliers, their announcements and price lists - the
    /// core of retailer-driven B2B. Only APPROVED wholesalers appear here, so a
    /// retailer is never entitled to read an unverified trader's catalogue.
    ///
    /// NOT IntegratesWith "trade": that key means a module's BOOKS are supplier-
    /// marketplace settlements, and this module settles nothing. It is "auth"-gated
    /// instead, so a directory a retailer explored at will could end on a page its
    /// plan refused to show.
    /// </summary>
    public sealed class SupplierMarketModule : IModuleSource
    {
        /// <summary>
        /// Priced as Plan and DefaultOn true. Its single plan key is "auth", not a module-specific
        /// key, so any plan carrying "auth" reaches this page.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "supplier_market";
            def.Order = 590;
            def.Icon = "suppliers";
            def.Price = ModulePrice.Plan;
            def.Status = ModuleStatus.Available;
            // "auth" is the gate, the exact key the header "Supplier market" link uses.
            def.PlanKeys = new string[] { "auth" };
            def.DefaultOn = true;
            def.Routes = new string[] { "/supplier-market" };
            // "trade" is listed here even though the summary says it is not.
            def.IntegratesWith = new string[] { "trade", "procurement" };
            return def;
        }
    }

    /// <summary>
    /// Wholesale settlement. Suppliers choose TWO-WAY settlement; the creator
    /// holds the canonical books entry. Settlement records come from delivery
    /// acceptance or explicit return-completion - nothing else.
    /// </summary>
    public sealed class TradeModule : IModuleSource
    {
        /// <summary>
        /// Order 580 is shared with customer_portal. Requires two modules, customers and stock,
        /// both shown on the card only.
        /// </summary>
        public ModuleDef Define()
        {
            ModuleDef def = new ModuleDef();
            def.Id = "trade";
            def.Order = 580;
            def.Icon = "products";
            def.Price = ModulePrice.Addon;
            def.Status = ModuleStatus.Available;
            def.PlanKeys = new string[] { "trade" };
            def.AddonKeys = new string[] { "trade" };
            def.DefaultOn = false;
            def.TrialIncluded = false;
            def.MinPlan = "shop";
            def.Requires = new string[] { "customers", "stock" };
            def.Routes = new string[] { "/trade" };
            def.IntegratesWith = new string[] { "books", "customer_portal", "procurement", "warehouses", "automations", "analytics" };
            return def;
        }
    }

    /// <summary>
    /// One module's definition.
    ///
    /// <para>Stock is distinct from the System setting "stock control level",
    /// which this module deliberately does not fold together: that is how a
    /// sale treats the stock it does not have, and is a per-shop judgement.
    /// Everything this module gates on is a commitment, fixed at purchase.</para>
    /// </summary>
    public sealed class ModuleDef
    {
        /// <summary>
        /// Empty by default; derived keys such as SettingKey then read "mod_", so every source sets
        /// Id.
        /// </summary>
        public string Id = "";
        /// <summary>
        /// 500 is the default sort position for a source that leaves Order unset; explicit Orders
        /// here range from 10 to 590.
        /// </summary>
        public int Order = 500;
        public string Icon = "settings";
        public string[] Includes = new string[0];

        // ---- Catalogue fields (26.25) ----

        /// <summary>
        /// How the module is paid for. Core means always on and a plan change
        /// cannot turn it off - Sales lives here and ships an EMPTY Features
        /// list (the bill is by setting, not module). InstallerText keeps its
        /// wording so existing installers track the catalogue unchanged.
        /// </summary>
        public ModulePrice Price = ModulePrice.Plan;

        /// <summary>
        /// Who is selling. Display only, never a gate: PlanGate.IsAllowed and
        /// AdminGuard.Authorize both take no brand argument, so two brands on
        /// one catalogue can never diverge on what is allowed. A brand-excluded
        /// module already held by its installers still gates and reports as
        /// normal (SwitchKey is not brand-filtered).
        /// </summary>
        public ModuleBrands Brands = ModuleBrands.Both;

        /// <summary>
        /// Plan-bundle keys this module joins (posApp Add-on only).
        /// ModulePlan.Keys is where they are declared, so the installable
        /// payload has one source.
        /// </summary>
        public string[] PlanKeys = new string[0];

        /// <summary>Store-settings switches that turn some of the module off.</summary>
        public string[] Switches = new string[0];

        /// <summary>
        /// The settings that are live once the module has a tier. SINGLE
        /// source: PlanEnvironment's posShipped set and the settings page both
        /// read ModuleCatalogue.PlanGatedSettings, which is the union of these
        /// lists, so a new Extra ships hidden behind its module everywhere at
        /// once.
        /// </summary>
        public string[] Extras = new string[0];

        /// <summary>
        /// Routes under /admin/ that only work with this module. Pad GUEST
        /// routes are outside this contract.
        /// </summary>
        public string[] Routes = new string[0];

        /// <summary>
        /// Settings-page windows (suffix, no .html). Their OWN section of
        /// ModuleCatalogue.ProtectedPages, because these are fenced by
        /// Guard_SettingsPage in AdminPage.fs, not by Guard_ModuleRoutes.
        /// </summary>
        public string[] SettingsRoutes = new string[0];

        /// <summary>Other modules this one leans on - shown on the card, not yet enforced.</summary>
        public string[] Requires = new string[0];

        /// <summary>
        /// False for the few modules that exist only to be CALLED (Loyalty) or
        /// only to give another module something (Payables). They never take a
        /// management route and never appear on the workspace card - showing
        /// "activate" on a module you cannot reach is the most visible bug this
        /// whole system prevents.
        /// </summary>
        public bool DefaultOn = true;

        /// <summary>
        /// Its own pages when switched off. False means every one of its
        /// routes collapses to one generic 404, so being switched off reveals
        /// nothing about the shop.
        /// </summary>
        public bool OwnPagesWhenOff;

        /// <summary>
        /// The shop tiers that may have this module ADDED to a subscription.
        /// NEW shops never get it - they redo onboarding with the platform's
        /// current entitlements (= ModuleEntitlement.ChoiceTierFor(key, false)).
        /// </summary>
        public string[] AddonKeys = new string[0];

        /// <summary>
        /// The ORDINARY level for this add-on, one spelling for both doors.
        /// Desktop's UnlockedKeys.ConfidenceTier and the dynamic Worker table
        /// (RegistryRender.kind config) were two hand-typed copies.
        /// </summary>
        public string MinPlan = "";

        /// <summary>
        /// No summary and no use in the shown code; left empty by every module defined here.
        /// </summary>
        public string IncludedFrom = "";

        /// <summary>
        /// The module a record LOOKS WRONG without, when it is not the one that
        /// owns it: a due-return reminder is drained by whichever module holds
        /// 'automations', but has "rentals" here so a shop that gave Rentals back
        /// while keeping Automations does not see an unexplained empty queue.
        /// </summary>
        public string[] IntegratesWith = new string[0];

        /// <summary>Whether a NEW platform-issued licence entitles this key without
        /// it being a named tier. Left true for every existing module so no shop and
        /// no desktop changes in 26.23; turned off module by module as its add-on or
        /// trial entitlement becomes a first-class item.</summary>
        public bool TrialIncluded = true;

        /// <summary>
        /// The desktop capability blocks (an `{"main" : {...}}` JSON with a
        /// "modules" member) this module draws on - the SAME `cap` strings the
        /// desktop's shared.js mChr reads, and the same names RegistryRender.capField
        /// derives for the web that keeps pages/spec module-shaped. One home each,
        /// so an installer has no second list of them. Static module->cap mapping
        /// ONLY: capability differs per device, so a user's devices are never read
        /// here. Empty for a module this checkout has no capability block for.
        /// </summary>
        public string[] DesktopCaps = new string[0];
        // DERIVED ACCESSORS

        /// <summary>The switch prefix that is written to Setting as "mod_sales".</summary>
        public string SettingKey { get { return "mod_" + Id; } }

        /// <summary>The add-on definition keys. An empty AddonKeys list means the
        /// module is exactly one add-on; a module in more than one add-on bundle
        /// (Bookings) declares all of its keys explicitly.</summary>
        public string[] EffectiveAddonKeys
        {
            // An add-on with no AddonKeys falls back to its own Id as the one key: Price Addon, Id
            // "desk", AddonKeys empty gives {"desk"}. A Plan or Core module with no AddonKeys
            // gives an empty array.
            get
            {
                // Listing AddonKeys at all, even for a Plan-priced module like online, disables
                // the Id fallback, so every key must be given.
                if (AddonKeys.Length == 0 && Price == ModulePrice.Addon) { return new string[] { Id }; }
                return AddonKeys;
            }
        }

        // ---- Derived accessors (26.25) ----

        /// <summary>Core is always on; the switch cannot turn it off.</summary>
        public bool IsCore { get { return Price == ModulePrice.Core; } }

        /// <summary>Ships launch CLOSED. Flip Status to ship - no restart.</summary>
        public bool ComingSoon { get { return Status == ModuleStatus.ComingSoon; } }

        /// <summary>A module is shown on the installer for every brand except the
        /// one it excludes. Display only - see Brands.</summary>
        public bool OfferedIn(ModuleBrands brand) { return (Brands & brand) != 0; }

        /// <summary>Resource key for the catalogue name, mod_{id}.</summary>
        public string NameKey { get { return "mod_" + Id; } }

        /// <summary>Resource key for the catalogue description, mod_{id}_desc.</summary>
        public string DescKey { get { return "mod_" + Id + "_desc"; } }

        /// <summary>
        /// The launch state. Lives outside PlanKeys/Switches (26.25) so
        /// ModulePlan.Keys - the installable payload - cannot carry it. One
        /// source for AdminPage's pad guard and EnvironmentView's sidebar, so
        /// the two can never disagree about a closed module.
        /// </summary>
        public ModuleStatus Status;
    }
}
