/*
 * Reports whether a named mutex exists; access denial counts as existing, while IO, argument or
 * cannot-open errors count as absent.
 */
namespace BraviVo.Windows;

internal static class NamedLock
{
    public static bool Exists(string name)
    {
        try
        {
            if (!Mutex.TryOpenExisting(name, out var mutex)) return false;
            // The opened handle only proves existence and is released at once.
            mutex.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException) { return true; }                // object exists
        catch (Exception e) when (e is IOException or ArgumentException
                or WaitHandleCannotBeOpenedException)
        {
            return false;
        }
    }
}
