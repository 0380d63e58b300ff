/*
 * Gives IClock the machine's current UTC time.
 */
using System;

namespace BraviVo.Presentation;

public sealed class SystemClock : IClock
{
    /// <summary>
    /// Reads the system clock anew on each access; nothing is cached.
    /// </summary>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
