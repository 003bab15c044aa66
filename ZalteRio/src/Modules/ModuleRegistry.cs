namespace ZalteRio.Modules {
  using System;

  public interface IModuleSource {
    ModuleDef Define();
  }

  /// <summary>
  /// Because of [Flags], values combine. Both is SolsaTec | MelnoDor, which is 3.
  /// </summary>
  [Flags]
  public enum ModuleBrands {
    None = 0,
    SolsaTec = 1,
    MelnoDor = 2,
    Both = SolsaTec | MelnoDor
  }

  public enum ModulePrice {
    Core,
    Plan,
    Addon
  }

  public enum ModuleStatus {
    Available,
    ComingSoon
  }
}
