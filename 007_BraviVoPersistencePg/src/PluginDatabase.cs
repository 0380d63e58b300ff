/*
 * Provisions a PostgreSQL schema for one plugin, with an owner role and a login app role. It then
 * applies the plugin's versioned migrations as the owner role, and can drop the schema and both
 * roles again. Every method validates the schema through PluginSchema.TryCreate, which yields the
 * schema and role names placed into SQL text, and connects as superuser to the pusula database
 * with pooling off. PrepareAsync must run before MigrateAsync, because MigrateAsync logs in as the
 * owner role and writes to the schema that PrepareAsync creates. The password and plugin id reach
 * SQL through transaction-local settings read back with current_setting, not through text
 * substitution.
 */
using System.Globalization;
using System.Security.Cryptography;
using BraviVo.Core;
using BraviVo.Core.Plugins;
using Npgsql;

namespace BraviVo.Persistence.Pg;

/// <summary>Eklentilere ait PostgreSQL şemalarını ve sahip/uygulama rollerini hazırlar, göçlerini uygular ve kaldırır.</summary>
public sealed class PluginDatabase : IPluginDatabase
{
   /// <summary>Eklenti uygulama rolünün eşzamanlı bağlantı sınırı.</summary>
   public const int AppConnectionLimit = 3;
   /// <summary>Eklenti şemasının sahiplik açıklamasının öneki.</summary>
   public const string OwnerCommentPrefix = "pusula-eklenti:";
   const string SetupSql =
      "DO $$\n" +
      "DECLARE owner text;\n" +
      "BEGIN\n" +
      "  SELECT obj_description(oid, 'pg_namespace') INTO owner FROM pg_namespace WHERE nspname = '@SCHEMA@';\n" +
      "  IF owner IS NOT NULL AND owner <> 'pusula-eklenti:' || current_setting('pusula.plugin_id') THEN\n" +
      "    RAISE EXCEPTION 'EKLENTI_SEMA_AYRILMIS' USING ERRCODE = 'P0001';\n" +
      "  END IF;\n" +
      "END $$;\n" +
      "DO $$\n" +
      "DECLARE pw text := current_setting('pusula.plugin_pw');\n" +
      "BEGIN\n" +
      "  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '@OWNER@') THEN\n" +
      "    CREATE ROLE @OWNER@ NOLOGIN NOSUPERUSER NOCREATEDB NOCREATEROLE NOBYPASSRLS NOREPLICATION NOINHERIT;\n" +
      "  END IF;\n" +
      "  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '@APP@') THEN\n" +
      "    EXECUTE format('CREATE ROLE @APP@ LOGIN PASSWORD %L NOSUPERUSER NOCREATEDB NOCREATEROLE NOBYPASSRLS NOREPLICATION NOINHERIT CONNECTION LIMIT @LIMIT@', pw);\n" +
      "  ELSE\n" +
      "    EXECUTE format('ALTER ROLE @APP@ LOGIN PASSWORD %L NOSUPERUSER NOCREATEDB NOCREATEROLE NOBYPASSRLS NOREPLICATION NOINHERIT CONNECTION LIMIT @LIMIT@', pw);\n" +
      "  END IF;\n" +
      "END $$;\n" +
      "CREATE SCHEMA IF NOT EXISTS @SCHEMA@ AUTHORIZATION @OWNER@;\n" +
      "DO $$ BEGIN EXECUTE format('COMMENT ON SCHEMA @SCHEMA@ IS %L', 'pusula-eklenti:' || current_setting('pusula.plugin_id')); END $$;\n" +
      "REVOKE ALL ON SCHEMA @SCHEMA@ FROM PUBLIC;\n" +
      "GRANT CONNECT ON DATABASE pusula TO @APP@;\n" +
      "GRANT USAGE ON SCHEMA @SCHEMA@ TO @APP@;\n" +
      "ALTER DEFAULT PRIVILEGES FOR ROLE @OWNER@ IN SCHEMA @SCHEMA@ GRANT SELECT, INSERT, UPDATE, DELETE ON TABLES TO @APP@;\n" +
      "ALTER DEFAULT PRIVILEGES FOR ROLE @OWNER@ IN SCHEMA @SCHEMA@ GRANT USAGE, SELECT ON SEQUENCES TO @APP@;\n" +
      "ALTER DEFAULT PRIVILEGES FOR ROLE @OWNER@ IN SCHEMA @SCHEMA@ GRANT EXECUTE ON FUNCTIONS TO @APP@;\n" +
      "GRANT SELECT, INSERT, UPDATE, DELETE ON ALL TABLES IN SCHEMA @SCHEMA@ TO @APP@;\n" +
      "GRANT USAGE, SELECT ON ALL SEQUENCES IN SCHEMA @SCHEMA@ TO @APP@;\n" +
      "DO $$ BEGIN\n" +
      "  IF to_regclass('@SCHEMA@.pusula_goc') IS NOT NULL THEN REVOKE INSERT, UPDATE, DELETE, TRUNCATE ON @SCHEMA@.pusula_goc FROM @APP@; END IF;\n" +
      "END $$;\n" +
      "ALTER ROLE @APP@ IN DATABASE pusula SET search_path = @SCHEMA@, pg_catalog;\n" +
      "ALTER ROLE @APP@ IN DATABASE pusula SET statement_timeout = '30s';\n" +
      "ALTER ROLE @APP@ IN DATABASE pusula SET lock_timeout = '5s';\n" +
      "ALTER ROLE @APP@ IN DATABASE pusula SET idle_in_transaction_session_timeout = '60s';";
   /// <summary>
   /// Invoked on every operation, so the superuser connection string is fetched anew each time
   /// rather than held by the instance.
   /// </summary>
   readonly Func<CancellationToken, Task<string>> superConnectionString;
   readonly int port;
   /// <summary>
   /// Socket directory and port are not used for this class's own connections; they are only handed
   /// back in the PluginDbAccess from PrepareAsync.
   /// </summary>
   readonly string socketDirectory;

   /// <summary>Süper kullanıcı bağlantı dizesi sağlayıcısı, Unix yuva dizini ve PostgreSQL bağlantı noktası.</summary>
   public PluginDatabase(Func<CancellationToken, Task<string>> superConnectionString, string socketDirectory, int port)
   {
      this.superConnectionString = superConnectionString;
      this.socketDirectory = socketDirectory;
      this.port = port;
   }
   /// <summary>32 rasgele bayttan üretilen, Base64 URL-güvenli 43 karakterlik parola.</summary>
   public static string NewPassword() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

   /// <summary>Şemayı ve sahip/uygulama rollerini tek işlemde hazırlar, uygulama rolüne yeni bir parola verir ve
   /// bu rolün diğer açık bağlantılarını sonlandırır.</summary>
   public async Task<PluginDbAccess> PrepareAsync(string pluginId, string schema, CancellationToken cancellationToken)
   {
      // Both checks run before any connection opens, so bad input throws ArgumentException with no
      // database changes; when TryCreate gives no reason, PLUGIN_CODE_INVALID is used.
      if (!PluginSchema.TryCreate(schema, out PluginSchemaNames? names, out string? blocked)) { throw new ArgumentException(blocked ?? "PLUGIN_CODE_INVALID"); }
      if (!PluginManifestValidator.IsPluginId(pluginId)) { throw new ArgumentException("EKLENTI_KIMLIK"); }
      // A fresh password on every call means each PrepareAsync rotates the app role's credentials,
      // and earlier PluginDbAccess passwords stop working for new logins.
      string password = NewPassword();
      string setupSql = SetupSql.Replace("@OWNER@", names.OwnerRole, StringComparison.Ordinal)
         .Replace("@APP@", names.AppRole, StringComparison.Ordinal).Replace("@SCHEMA@", names.Schema, StringComparison.Ordinal).Replace("@LIMIT@", AppConnectionLimit.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
      // With pooling off, disposing the connection closes the physical session; the database is
      // forced to pusula, the name used in SetupSql's grants and role settings.
      NpgsqlConnectionStringBuilder builder = new(await superConnectionString(cancellationToken).ConfigureAwait(false)) { Pooling = false, Database = "pusula" };
      await using NpgsqlConnection connection = new(builder.ConnectionString);
      await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
      await using NpgsqlTransaction transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
      // set_config with is_local true scopes both values to this transaction, so the password is
      // bound as a parameter and the settings disappear at commit or rollback.
      await using (NpgsqlCommand secretCommand = new("SELECT set_config('pusula.plugin_pw', @pw, true), set_config('pusula.plugin_id', @id, true)", connection, transaction))
      {
         secretCommand.Parameters.AddWithValue("pw", password);
         secretCommand.Parameters.AddWithValue("id", pluginId);
         await secretCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
      }
      try
      {
         await using NpgsqlCommand setupCommand = new(setupSql, connection, transaction);
         // All of SetupSql runs as one command inside the transaction. The ownership error is
         // rethrown as PluginLaunchException; any other database error propagates, and the
         // uncommitted transaction is rolled back when disposed, leaving no partial roles or
         // schema.
         await setupCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
      }
      catch (PostgresException ex) when (ex.SqlState == "P0001" && ex.MessageText == "EKLENTI_SEMA_AYRILMIS")
      { throw new PluginLaunchException("EKLENTI_SEMA_AYRILMIS", "sema baska eklentinin"); }
      // The commit comes before termination, so the new password and role settings are in effect
      // before old app-role sessions are cut.
      await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
      // Uygulama rolünün eski parolayla açılmış diğer bağlantıları sonlandırılır.
      await using NpgsqlCommand terminate = new("SELECT count(pg_terminate_backend(pid)) FROM pg_stat_activity WHERE usename = @role AND pid <> pg_backend_pid()", connection);
      // The count result is discarded; pid <> pg_backend_pid() keeps this session out of the
      // termination.
      terminate.Parameters.AddWithValue("role", names.AppRole);
      await terminate.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
      return new(socketDirectory, port, "pusula", names.AppRole, password);
   }

   /// <summary>Sahip role geçici bir parolayla giriş izni verir, eklentinin göçlerini bu rolle tek işlemde sırayla uygular
   /// ve sonunda sahip rolün giriş iznini kaldırıp bağlantılarını sonlandırır.</summary>
   public async Task<PluginMigrationOutcome> MigrateAsync(string schema, int targetVersion, IReadOnlyList<PluginMigration> migrations, CancellationToken cancellationToken)
   {
      // Unlike PrepareAsync, no plugin id is checked; the schema name alone selects both role
      // names.
      if (!PluginSchema.TryCreate(schema, out PluginSchemaNames? names, out string? blocked)) { throw new ArgumentException(blocked ?? "PLUGIN_CODE_INVALID"); }
      Task<string> cs = superConnectionString(cancellationToken);
      string password = NewPassword();
      NpgsqlConnectionStringBuilder builder = new(await cs.ConfigureAwait(false)) { Pooling = false, Database = "pusula" };
      await using NpgsqlConnection connection = new(builder.ConnectionString);
      await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
      // This first transaction gives the owner role LOGIN, the fresh password and a
      // single-connection limit, and it must commit before the owner role can log in below.
      await using (NpgsqlTransaction transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
      {
         await using (NpgsqlCommand granted = new("SELECT set_config('pusula.plugin_pw', @pw, true)", connection, transaction))
         {
            granted.Parameters.AddWithValue("pw", password);
            await granted.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
         }
         // ALTER ROLE accepts no bind parameters, so the password reaches it through
         // current_setting and format %L inside a DO block.
         await using (NpgsqlCommand grantOwner = new($"DO $$ BEGIN EXECUTE format('ALTER ROLE {names.OwnerRole} LOGIN PASSWORD %L CONNECTION LIMIT 1', current_setting('pusula.plugin_pw')); END $$; " + $"GRANT CONNECT ON DATABASE pusula TO {names.OwnerRole}", connection, transaction))
            await grantOwner.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
         await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
      }
      // Every exit from here, returned, rolled back or thrown, passes through the finally block
      // that locks the owner role again.
      try
      {
         // Copies the superuser settings but logs in as the owner role. Migration objects are
         // therefore owned by it, and the default privileges from SetupSql give the app role
         // access to them.
         NpgsqlConnectionStringBuilder pluginBuilder = new(builder.ConnectionString) { Username = names.OwnerRole, Password = password, Pooling = false };
         await using NpgsqlConnection pluginConnection = new(pluginBuilder.ConnectionString);
         await pluginConnection.OpenAsync(cancellationToken).ConfigureAwait(false);
         // All migrations and ledger rows share this one transaction, so a rollback at any check
         // undoes every migration applied during this call.
         await using NpgsqlTransaction current = await pluginConnection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

         // Runs a statement on the owner connection within current, binding each name/value pair;
         // it serves both fixed SQL and raw migration text.
         async Task ExecuteSqlAsync(string sql, params (string Name, object Value)[] parameters)
         {
            await using NpgsqlCommand command = new(sql, pluginConnection, current);
            foreach ((string name, object value) in parameters)
            {
               command.Parameters.AddWithValue(name, value);
            }
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
         }

         // SET LOCAL lasts only for this transaction and makes unqualified names in migrations and
         // ledger statements resolve to the plugin schema.
         await ExecuteSqlAsync("SET LOCAL search_path = " + names.Schema + ", pg_catalog").ConfigureAwait(false);
         // Ledger with one row per applied version; surum is the primary key, so recording the
         // same version twice fails.
         await ExecuteSqlAsync("CREATE TABLE IF NOT EXISTS pusula_goc (surum integer PRIMARY KEY, dosya text NOT NULL, sha256 text NOT NULL, zaman timestamptz NOT NULL DEFAULT now())").ConfigureAwait(false);
         int installed;
         await using (NpgsqlCommand version = new("SELECT coalesce(max(surum), 0) FROM pusula_goc", pluginConnection, current))
         {
            // An empty ledger yields 0 through coalesce, so the first migration expected is
            // version 1.
            installed = Convert.ToInt32(await version.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
         }
         // A schema newer than the target is refused unchanged, e.g. installed 5 and target 3
         // returns EKLENTI_SEMA_YENI with both versions 5.
         if (installed > targetVersion) { await current.RollbackAsync(cancellationToken).ConfigureAwait(false); return new(false, "EKLENTI_SEMA_YENI", installed, installed); }
         int current_sequence = installed;
         foreach (PluginMigration migration in migrations.Where(m => m.Version > installed && m.Version <= targetVersion).OrderBy(m => m.Version))
         {
            // Sorted versions must rise by exactly one: installed 2, target 5, versions 3 and 5
            // fails at 5 with EKLENTI_GOC_SIRA. A duplicate 3 fails the same way at its second
            // copy.
            if (migration.Version != current_sequence + 1) { await current.RollbackAsync(cancellationToken).ConfigureAwait(false); return new(false, "EKLENTI_GOC_SIRA", installed, installed); }
            int sqlFailure = 0;
            // Only PostgresException is caught; the rollback follows the catch and uses
            // CancellationToken.None so cancellation cannot skip it, while other exceptions
            // propagate.
            try { await ExecuteSqlAsync(migration.Sql).ConfigureAwait(false); } catch (PostgresException) { sqlFailure = 1; }
            if (sqlFailure == 1) { await current.RollbackAsync(CancellationToken.None).ConfigureAwait(false); return new(false, "EKLENTI_GOC_HATASI", installed, installed); }
            // The ledger row is written in the same transaction as its migration, so a later
            // failure removes both.
            await ExecuteSqlAsync(
               "INSERT INTO pusula_goc (surum, dosya, sha256) VALUES (@v, @f, @s)",
               ("v", migration.Version),
               ("f", migration.Path),
               ("s", migration.Sha256)).ConfigureAwait(false);
            current_sequence = migration.Version;
         }
         // Migrations that stop short are rejected whole: installed 0, target 3, versions 1 and 2
         // leaves current_sequence at 2 and returns EKLENTI_GOC_EKSIK.
         if (current_sequence < targetVersion) { await current.RollbackAsync(cancellationToken).ConfigureAwait(false); return new(false, "EKLENTI_GOC_EKSIK", installed, installed); }
         // The app role may hold write rights on the ledger through the owner's default privileges
         // or SetupSql's grants; these two statements leave it only SELECT.
         await ExecuteSqlAsync($"REVOKE INSERT, UPDATE, DELETE, TRUNCATE ON pusula_goc FROM {names.AppRole}").ConfigureAwait(false);
         await ExecuteSqlAsync($"GRANT SELECT ON pusula_goc TO {names.AppRole}").ConfigureAwait(false);
         await current.CommitAsync(cancellationToken).ConfigureAwait(false);
         // When nothing was applied, installed equals current_sequence and the code is
         // EKLENTI_GOC_GEREKMEDI.
         return new(true, installed == current_sequence ? "EKLENTI_GOC_GEREKMEDI" : "EKLENTI_GOC_TAMAM", installed, current_sequence);
      }
      finally
      {
         // Sahip rolün giriş izni ve parolası kaldırılır, açık bağlantıları sonlandırılır.
         await using NpgsqlCommand release = new($"ALTER ROLE {names.OwnerRole} NOLOGIN PASSWORD NULL CONNECTION LIMIT -1;\nSELECT count(pg_terminate_backend(pid)) FROM pg_stat_activity WHERE usename = '{names.OwnerRole}';", connection);
         await release.ExecuteNonQueryAsync(CancellationToken.None).ConfigureAwait(false);
      }
   }

   /// <summary>Eklentinin şemasını ve rollerini, rollerin sahip olduğu nesnelerle birlikte kaldırır.</summary>
   public async Task RemoveAsync(string schema, CancellationToken cancellationToken)
   {
      if (!PluginSchema.TryCreate(schema, out PluginSchemaNames? names, out string? blocked)) { throw new ArgumentException(blocked ?? "PLUGIN_CODE_INVALID"); }
      // The IF EXISTS checks skip a missing schema or role, so repeating the call after a
      // successful removal raises no error.
      NpgsqlConnectionStringBuilder builder = new(await superConnectionString(cancellationToken).ConfigureAwait(false)) { Pooling = false, Database = "pusula" };
      await using NpgsqlConnection connection = new(builder.ConnectionString);
      await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
      // App-role sessions are ended first, then the schema is dropped with CASCADE. DROP OWNED BY
      // then clears each role's remaining objects and privileges, which DROP ROLE requires, all in
      // one multi-statement command.
      await using NpgsqlCommand drop = new($@"SELECT count(pg_terminate_backend(pid)) FROM pg_stat_activity WHERE usename = '{names.AppRole}' AND pid <> pg_backend_pid();
DROP SCHEMA IF EXISTS {names.Schema} CASCADE;
DO $$ BEGIN
  IF EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '{names.AppRole}') THEN DROP OWNED BY {names.AppRole}; DROP ROLE {names.AppRole}; END IF;
  IF EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '{names.OwnerRole}') THEN DROP OWNED BY {names.OwnerRole}; DROP ROLE {names.OwnerRole}; END IF;
END $$;", connection);
      await drop.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
   }
}
