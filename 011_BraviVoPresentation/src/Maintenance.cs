using BraviVo.Core;

namespace BraviVo.Presentation.Maintenance;

/// <summary>Bir işin gerektirdiği yardımcı programın bu bilgisayardaki bakım durumu.</summary>
public enum MaintenanceStatus
{
    Ready,
    Missing,
}

/// <summary>Bakım listesinin bir satırı: yardımcı, durumu ve biliniyorsa resmî sayfası.</summary>
public sealed record MaintenanceItem(HelperProfile Helper, MaintenanceStatus Status, string? Page);
