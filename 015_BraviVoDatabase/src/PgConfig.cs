namespace BraviVo.Database;

/// <summary>
/// postgresql.conf sonuna eklenen ayarlar: TCP kapalı, yalnız iki Unix soketi, günlük küme
/// kökündeki log klasörüne.
/// </summary>
public static class PgConfig
{
    public const string Header = "# Calvavia Pusula ayarlari";

    public static string Settings(PgLayout layout) =>
        "\n" + Header + "\n"
        + "listen_addresses = ''\n"
        + "port = " + layout.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n"
        + Sockets(layout)
        + "logging_collector = on\n"
        + "log_directory = " + Quote(PgLayout.Forward(layout.LogDirectory)) + "\n"
        + "log_filename = 'postgresql-%Y-%m-%d.log'\n"
        + "password_encryption = scram-sha-256\n";

    public static bool HasSettings(string text) => text.Contains(Header, StringComparison.Ordinal);

    /// <summary>
    /// Eklenti soketi sonradan geldi: eski bir kümenin ayarında yoksa soket satırı yeniden eklenir
    /// (postgresql.conf'ta son satır geçerlidir).
    /// </summary>
    public static void EnsurePluginSocket(string path, PgLayout layout)
    {
        var text = File.ReadAllText(path);
        if (!text.Contains(Sockets(layout), StringComparison.Ordinal))
            File.AppendAllText(path, "\n" + Sockets(layout), new System.Text.UTF8Encoding(false));
    }

    private static string Sockets(PgLayout layout) =>
        "unix_socket_directories = " + Quote(layout.SocketDirectoryForward + "," + layout.PluginSocketDirectoryForward) + "\n";

    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
}
