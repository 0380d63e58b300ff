using BraviVo.Core;

namespace BraviVo.Presentation;

/// <summary>Otomatik eklenen kayıt bildirimindeki tek satır.</summary>
public sealed record AutoAddNoticeItem(string Name, RegisterKind Kind, DateOnly Until, bool Renewed);
