/*
 * Makes sure the pusula database and its roles exist, then returns a pusula connection string
 * carrying the caller's superuser credentials. A first connection to the postgres database checks
 * pg_database and creates pusula when it is absent. A second connection to pusula runs the role
 * script in one transaction. The app password is passed through a transaction-local setting rather
 * than placed in the SQL text. Running it again keeps the existing database and roles and resets
 * the app role's password and limits.
 */
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace BraviVo.Persistence.Pg;

/// <summary>
/// Veritabanını ve uygulama rollerini hazırlar; pusula veritabanının süper kullanıcı bağlantı dizesini
/// döndürür (şema göçü bu bağlantıyla yapılır).
/// </summary>
public static class PgBootstrap
{
    public static async Task<string> EnsureAsync(string superConnectionString,
        string appPassword, CancellationToken cancellationToken = default)
    {
        // PostgreSQL does not allow CREATE DATABASE inside a transaction block, so this step uses
        // its own connection to the postgres database with no transaction open.
        await using (var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(superConnectionString)
        {
            Pooling = false,
            Database = "postgres",
        }.ConnectionString))
        {
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var exists = new NpgsqlCommand(
                "SELECT 1 FROM pg_database WHERE datname = 'pusula'", conn);
            if (await exists.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is null)
            {
                await using var create = new NpgsqlCommand(
                    "CREATE DATABASE pusula ENCODING 'UTF8' TEMPLATE template1", conn);
                await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        var target = new NpgsqlConnectionStringBuilder(superConnectionString)
        {
            Pooling = false,
            Database = "pusula",
        };
        await using var connection = new NpgsqlConnection(target.ConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // The third argument, true, makes the setting local to this transaction. It must therefore
        // be set on the same transaction before RoleSql reads it with current_setting, and it
        // disappears at commit.
        await using (var set = new NpgsqlCommand("SELECT set_config('pusula.uyg_pw', @pw, true)", connection, transaction))
        {
            set.Parameters.AddWithValue("pw", appPassword);
            await set.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        }

        await using var roles = new NpgsqlCommand(RoleSql, connection, transaction);
        await roles.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The returned string keeps the superuser credentials, with Database switched to pusula
        // and pooling off.
        return target.ConnectionString;
    }

    /// <summary>
    /// pusula_sahip is only created when missing, while pusula_uyg is either created or altered, so
    /// its password always ends up as appPassword. format's %L quotes the password as a literal.
    /// The statements after the block revoke PUBLIC access to the database and the public schema,
    /// grant CONNECT to pusula_uyg, and set its search_path to pusula within this database.
    /// </summary>
    private const string RoleSql = """
        DO $$
        DECLARE pw text := current_setting('pusula.uyg_pw');
        BEGIN
          IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'pusula_sahip') THEN
            CREATE ROLE pusula_sahip NOLOGIN NOSUPERUSER NOCREATEDB NOCREATEROLE NOBYPASSRLS NOREPLICATION NOINHERIT;
          END IF;
          IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'pusula_uyg') THEN
            EXECUTE format('CREATE ROLE pusula_uyg LOGIN PASSWORD %L NOSUPERUSER NOCREATEDB NOCREATEROLE NOBYPASSRLS NOREPLICATION NOINHERIT CONNECTION LIMIT 15', pw);
          ELSE
            EXECUTE format('ALTER ROLE pusula_uyg LOGIN PASSWORD %L NOSUPERUSER NOCREATEDB NOCREATEROLE NOBYPASSRLS NOREPLICATION NOINHERIT CONNECTION LIMIT 15', pw);
          END IF;
        END $$;
        REVOKE ALL ON DATABASE pusula FROM PUBLIC;
        GRANT CONNECT ON DATABASE pusula TO pusula_uyg;
        REVOKE ALL ON SCHEMA public FROM PUBLIC;
        ALTER ROLE pusula_uyg IN DATABASE pusula SET search_path = pusula;
        """;
}
