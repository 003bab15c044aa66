using ZalteRio.Modules;

namespace ZalteRio
{
    /// <summary>The procurement module: a product a customer can buy on its own.</summary>
    public static class ProcurementModuleInfo
    {
        public const string Id = "procurement";
        /// <summary>
        /// Presumably the module's position among the other modules.
        /// </summary>
        public const int Order = 420;
        public const string Icon = "suppliers";
        /// <summary>The lowest plan the module can be bought on.</summary>
        public const string MinPlan = "shop";
        /// <summary>The smallest plan that includes the module.</summary>
        public const string IncludedFrom = "business";
        /// <summary>
        /// These are text keys, not displayed text.
        /// </summary>
        public static readonly string[] Includes = { "mod_procurement_i1", "mod_procurement_i2", "mod_procurement_i3", "mod_procurement_i4", "mod_procurement_i5" };
        public static readonly string[] Routes = { "/procurement", "/procurement/requests/{no}", "/procurement/approvals", "/procurement/rfq/{no}", "/procurement/receive/{no}", "/procurement/invoices/{id}", "/procurement/exceptions", "/procurement/ageing" };
        public static readonly string[] SettingsRoutes = { "/settings/procurement" };
        /// <summary>What the feature LEANS ON — procurement without stock is meaningless.</summary>
        public static readonly string[] Requires = { "stock" };
        /// <summary>The desktop capability and switch the module maps to.</summary>
        public const string DesktopCap = "feat_purchasing";
        public const string DesktopSwitch = "feat_proc";
    }

    public sealed class ProcurementModule : IModuleSource
    {
        public ModuleDef Define()
        {
            // PlanKeys, AddonKeys and Switches repeat literals instead of the constants above, so
            // changing a constant does not change these.
            return new ModuleDef
            {
                Id = ProcurementModuleInfo.Id, Order = ProcurementModuleInfo.Order,
                Icon = ProcurementModuleInfo.Icon, Includes = ProcurementModuleInfo.Includes,
                Price = ModulePrice.Plan, Status = ModuleStatus.Available,
                Brands = ModuleBrands.Both, PlanKeys = new[] { "procurement" },
                Switches = new[] { "feat_proc" },
                Routes = ProcurementModuleInfo.Routes,
                SettingsRoutes = ProcurementModuleInfo.SettingsRoutes,
                OwnPagesWhenOff = true, Requires = ProcurementModuleInfo.Requires,
                AddonKeys = new[] { "procurement" }, MinPlan = ProcurementModuleInfo.MinPlan,
                IncludedFrom = ProcurementModuleInfo.IncludedFrom,
                TrialIncluded = true,
                DesktopCaps = new[] { ProcurementModuleInfo.DesktopCap, ProcurementModuleInfo.DesktopSwitch },
            };
        }
    }

}
