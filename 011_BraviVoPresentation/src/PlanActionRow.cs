
namespace BraviVo.Presentation;

/// <summary>Plandaki bir eylemin kullanıcıya gösterilen satırı.</summary>
public sealed record PlanActionRow(
    string Component,
    string Action,
    string Version,
    string Publisher,
    string Risk,
    string Reboot,
    string Rollback);
