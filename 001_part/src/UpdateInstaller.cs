using BraviVo.Core;

/// <summary>
/// Replaces the installed tree: the old release's files and its sums list move into the backup
/// folder, then the staged files and their sums list are copied in. A failure on the way moves
/// the old files back.
/// </summary>
public static class UpdateInstaller
{
    public static string Apply(string staged, string[] newFiles, string target, string[] oldFiles, string backup)
    {
        var moved = new List<string>();
        var copied = new List<string>();
        var created = new List<string>();
        try
        {
            foreach (var relative in oldFiles.Append(ReleasePackage.SumsFile))
            {
                // A listed file that is already gone has nothing to back up.
                if (!File.Exists(Full(target, relative))) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Full(backup, relative))!);
                File.Move(Full(target, relative), Full(backup, relative));
                moved.Add(relative);
            }
            foreach (var relative in newFiles.Append(ReleasePackage.SumsFile))
            {
                for (var dir = Path.GetDirectoryName(Full(target, relative))!; !Directory.Exists(dir); dir = Path.GetDirectoryName(dir)!)
                    created.Add(dir);
                Directory.CreateDirectory(Path.GetDirectoryName(Full(target, relative))!);
                // A file that is still in the way was not the old release's and is not overwritten.
                File.Copy(Full(staged, relative), Full(target, relative));
                copied.Add(relative);
            }
            return "UPDATE_APPLIED";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try
            {
                foreach (var relative in copied) File.Delete(Full(target, relative));
                // The folders the copy created go deepest first, so an old file can stand where one of them was.
                foreach (var dir in created.OrderByDescending(d => d.Length)) if (Directory.Exists(dir)) Directory.Delete(dir);
                foreach (var relative in moved) File.Move(Full(backup, relative), Full(target, relative));
                return "UPDATE_ROLLED_BACK";
            }
            catch (Exception again) when (again is IOException or UnauthorizedAccessException)
            {
                return "UPDATE_ROLLBACK_FAILED";
            }
        }
    }

    static string Full(string root, string relative) => Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
}
