/*
 * Starts an executable directly without the shell, from its own folder, adding each argument to
 * ArgumentList so the runtime quotes them individually; the Process handle is disposed at once,
 * without waiting for exit.
 */
using System.Diagnostics;

namespace BraviVo.Esitleme.Windows;

public sealed class SurecBaslatici : ISurecBaslatici
{
    public void Baslat(string exeYolu, IReadOnlyList<string> argumanlar)
    {
        ProcessStartInfo info = new ProcessStartInfo(exeYolu)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exeYolu),
        };

        foreach (string arg in argumanlar)
        {
            info.ArgumentList.Add(arg);
        }

        using var surec = Process.Start(info);
    }
}
