namespace MechanicalHangers
{
    /// <summary>
    /// Collector settings the window hands to CollectorBridgeFromSystems: the tolerances and the link switch of
    /// UnifiedRunCollector.Params, with its defaults.
    /// </summary>
    public class UiCollectorSettings
    {
        private static readonly UnifiedRunCollector.Params Defaults = new UnifiedRunCollector.Params();

        public double DirTolDeg = Defaults.DirTolDeg;
        public double SlopeTol = Defaults.SlopeTol;
        public double ZTol = Defaults.ZTol;
        public double LateralTol = Defaults.LateralTol;
        public double GapTol = Defaults.GapTol;
        public double SnapTol = Defaults.SnapTol;
        public bool IncludeAcrossLinks = Defaults.IncludeAcrossLinks;
    }
}
