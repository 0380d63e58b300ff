namespace BraviVo.Core.Calculations;

/// <summary>Bir kıdem basamağı — en az bu kadar tam yıl çalışılan kıdemde bu kadar gün.</summary>
public sealed record LeaveTier(int FromYears, int Days);

/// <summary>Yıllık izin kuralları.</summary>
public sealed record LeaveRules(IReadOnlyList<LeaveTier> Tiers, int AgeMinimum, int UndergroundExtra);

/// <summary>Kıdem tazminatı tavanı — aralığı boyunca geçerli tutar.</summary>
public sealed record SeveranceCeiling(DateOnly From, DateOnly To, decimal Amount);
