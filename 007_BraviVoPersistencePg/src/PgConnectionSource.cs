using System;
using System.Data;
using System.Threading;
using Npgsql;

namespace BraviVo.Persistence.Pg;

/// <summary>
/// PostgreSQL bağlantılarını açar; isteğe bağlı yuvayı bağlantı kapanana kadar tutar.
/// </summary>
public sealed class PgConnectionSource
{
    private readonly Func<IDisposable>? _acquire;
    private readonly string _connectionString;

    /// <summary>
    /// Pooling is forced off even if the given string enables it, so Close ends the server session
    /// and the slot release matches a real disconnect.
    /// </summary>
    public PgConnectionSource(string connectionString, Func<IDisposable>? acquire = null)
    {
        _acquire = acquire;
        // Bağlantı havuzu kapalı: kapatılan her bağlantı fiziksel olarak da kapanır.
        _connectionString = new NpgsqlConnectionStringBuilder(connectionString) { Pooling = false }.ConnectionString;
    }

    public NpgsqlConnection Open()
    {
        // The slot is taken before opening, so a caller blocked in acquire holds no connection.
        var state = new LeaseState { Lease = _acquire?.Invoke() };
        var connection = new NpgsqlConnection(_connectionString);

        // Yuva bağlantı kapanana kadar tutulur; kapanınca ya da açılamazsa bir kez bırakılır.
        if (state.Lease != null)
            connection.StateChange += state.OnStateChanged;

        try
        {
            connection.Open();
        }
        catch
        {
            // On failure the connection is disposed and the slot released; Release's guard keeps a
            // Closed event from Dispose from releasing twice.
            connection.Dispose();
            state.Release();
            throw;
        }
        return connection;
    }

    private sealed class LeaseState
    {
        public int Released;
        public IDisposable? Lease;

        internal void Release()
        {
            // Exchange makes release at most once even if close and failure paths, or threads,
            // race.
            if (Interlocked.Exchange(ref Released, 1) == 0)
                Lease?.Dispose();
        }

        internal void OnStateChanged(object sender, StateChangeEventArgs e)
        {
            if (e.CurrentState == ConnectionState.Closed && e.OriginalState != ConnectionState.Closed)
                Release();
        }
    }
}
